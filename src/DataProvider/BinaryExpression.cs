/*
 * Base for expression nodes with two operands. Subclasses supply ComputeValue and ComputeRow, and
 * this class evaluates both children against a row and passes the two results to them. SetLeft and
 * SetRight set the operands and drop the cached child list, so GetChildren rebuilds it on its next
 * call. Parameter binding and the expression check visit whichever operands are present, while
 * evaluation asserts that both are set.
 */
using DataProvider;
using System;

namespace DataProvider
{
    internal abstract class BinaryExpression : LiteralBase
    {
        private IStatementNode left;
        private IStatementNode right;
        /// <summary>
        /// List of the non-null operands, built lazily and reset to null whenever an operand
        /// changes.
        /// </summary>
        private ExpressionList<IStatementNode> children;
        internal static byte[] cachedBytes;
        protected abstract IListItem ComputeValue(IListItem leftValue, IListItem rightValue);
        protected abstract IListItem ComputeRow(IListItem leftValue, IListItem rightValue);

        protected BinaryExpression(String name, IExprNode parent)
            : base(name, parent)
        {
        }

        internal void SetLeft(IStatementNode node)
        {
            left = node;
            // Clears the cached list so GetChildren reflects the new operand.
            children = null;
        }

        internal void SetRight(IStatementNode node)
        {
            right = node;
            children = null;
        }

        internal IStatementNode GetLeft()
        {
            IStatementNode result;
            result = left;
            return result;
        }

        internal IStatementNode GetRight()
        {
            IStatementNode result;
            result = right;
            return result;
        }

        /// <summary>
        /// Matches by reference, not by Equals. If the same node is both operands, both sides are
        /// replaced.
        /// </summary>
        public override void ReplaceChild(IStatementNode oldChild, IStatementNode newChild)
        {
            if ((object)left == (object)oldChild)
            {
                SetLeft(newChild);
            }
            if ((object)right == (object)oldChild)
            {
                SetRight(newChild);
            }
        }

        public override bool HasExpression()
        {
            bool result;
            // A missing operand counts as satisfied, so a node with no operands returns true.
            result = (left == null || left.HasExpression()) && (right == null || right.HasExpression());
            return result;
        }

        public override void BindParameter(IQueryContext context)
        {
            if (left != null)
            {
                ((IExprNode)left).BindParameter(context);
            }
            if (right != null)
            {
                ((IExprNode)right).BindParameter(context);
            }
        }

        public override ExpressionList<IStatementNode> GetChildren()
        {
            ExpressionList<IStatementNode> result;
            if (children != null)
            {
                result = children;
            }
            else
            {
                // With no operands at all, children stays null and null is returned rather than an
                // empty list.
                if (left != null || right != null)
                {
                    children = new ExpressionList<IStatementNode>();
                    if (left != null)
                    {
                        children.Add(left);
                    }
                    if (right != null)
                    {
                        children.Add(right);
                    }
                }
                result = children;
            }
            return result;
        }

        public override IListItem ResolveValue(IExprList row)
        {
            IListItem result;
            Assertion.Assert(left != null && right != null);
            // The left operand is resolved before the right, and both results go to the subclass's
            // ComputeValue.
            result = ComputeValue(((IExprNode)left).ResolveValue(row), ((IExprNode)right).ResolveValue(row));
            return result;
        }

        public override IListItem ResolveSource(IExprList row)
        {
            IListItem result;
            Assertion.Assert(left != null && right != null);
            // Mirrors ResolveValue but resolves sources and combines them through ComputeRow.
            result = ComputeRow(((IExprNode)left).ResolveSource(row), ((IExprNode)right).ResolveSource(row));
            return result;
        }
    }
}
