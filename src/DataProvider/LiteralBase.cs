/*
 * Base for leaf expression nodes. A leaf has no table alias and a fixed row index of int.MaxValue.
 * Its node array holds only itself, which ends the recursion that composites run through
 * GetNodesAsArray.
 */
using DataProvider;
using System;

namespace DataProvider
{
    internal abstract class LiteralBase : ExpressionBase, IStatementNode, IExprNode, IListItem
    {
        protected LiteralBase(String name, IExprNode parent)
            : base(name, parent)
        {
        }
        public override String GetTableAlias()
        {
            String result;
            result = null;
            return result;
        }

        public override int GetRowIndex()
        {
            int result;
            result = int.MaxValue;
            return result;
        }

        public override IExprNode[] GetNodesAsArray()
        {
            IExprNode[] result;
            result = new IExprNode[] { this };
            return result;
        }
        /// <summary>
        /// Returns false here; subclasses may override it.
        /// </summary>
        public virtual bool IsPseudoColumn()
        {
            bool result;
            result = false;
            return result;
        }
    }
}
