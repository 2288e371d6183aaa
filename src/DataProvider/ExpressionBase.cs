/*
 * Abstract base for named expression nodes that keep a parent link and a lazily created column
 * template. Most tree queries, such as IsCondition, IsGrouped or IsOrdered, walk up the parent
 * chain and return false at the root. A node therefore inherits these flags from its ancestors
 * unless a subclass overrides them. Subclasses supply children, evaluation, binding and the column
 * template through the abstract members.
 */
using DataProvider;
using System;

namespace DataProvider
{
    internal abstract class ExpressionBase : DataValue, IExprNode
    {
        private IExprNode parent;
        private String name;
        /// <summary>
        /// Template made once by CreateColumnInfo on first request and reused after that.
        /// </summary>
        private EvdeFen.Sql.ColumnInfo columnInfo;
        protected abstract EvdeFen.Sql.ColumnInfo CreateColumnInfo();
        protected ExpressionBase(String name, IExprNode parent)
            : base(null)
        {
            this.parent = parent;
            this.name = name;
        }

        public EvdeFen.Sql.ColumnInfo GetColumnInfoAt(int index)
        {
            EvdeFen.Sql.ColumnInfo result;
            if (columnInfo == null)
            {
                columnInfo = CreateColumnInfo();
            }
            // Each call returns a new ColumnInfo built from the cached template and the given
            // index.
            result = new EvdeFen.Sql.ColumnInfo(index, columnInfo);
            return result;
        }

        public abstract void ReplaceChild(IStatementNode oldChild, IStatementNode newChild);
        public abstract ExpressionList<IStatementNode> GetChildren();
        public abstract bool HasExpression();

        /// <summary>
        /// Does nothing by default; nodes that track a row position override it.
        /// </summary>
        public virtual void SetRowIndex(int index)
        {
        }

        public virtual String GetColumnAlias()
        {
            String result;
            // The alias defaults to the name given at construction.
            result = GetDisplayName();
            return result;
        }

        public virtual bool IsCondition()
        {
            bool result;
            // Example: a node whose grandparent reports a condition returns true through two hops,
            // while a root node returns false.
            result = GetParentNode() != null && GetParentNode().IsCondition();
            return result;
        }

        public virtual bool IsInverted()
        {
            bool result;
            result = GetParentNode() != null && GetParentNode().IsInverted();
            return result;
        }

        public virtual bool HasTableReference()
        {
            bool result;
            result = GetParentNode() != null && GetParentNode().HasTableReference();
            return result;
        }

        public virtual bool IsScoped()
        {
            bool result;
            result = GetParentNode() != null && GetParentNode().IsScoped();
            return result;
        }

        public virtual bool IsGrouped()
        {
            bool result;
            result = GetParentNode() != null && GetParentNode().IsGrouped();
            return result;
        }

        public virtual bool IsOrdered()
        {
            bool result;
            result = GetParentNode() != null && GetParentNode().IsOrdered();
            return result;
        }

        public abstract String GetTableAlias();
        public abstract int GetRowIndex();
        public abstract void BindParameter(IQueryContext context);
        public abstract IListItem ResolveValue(IExprList row);
        public abstract IListItem ResolveSource(IExprList row);

        public String GetDisplayName()
        {
            String result;
            result = this.name;
            return result;
        }

        public abstract IExprNode[] GetNodesAsArray();
        public IExprNode GetParentNode()
        {
            IExprNode result;
            result = parent;
            return result;
        }
    }
}
