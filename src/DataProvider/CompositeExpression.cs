/*
 * Expression node that holds an ordered list of child expressions and, through ValueSet, is also a
 * value list. BindParameter fills the weights with 1 per child when none were given, then binds
 * each child. ResolveValue builds a fresh composite with no parent, the same name, flag and
 * weights, and flattens each child's resolved value into it. CompareToGroup walks two composites
 * position by position and scales the first difference by that position's weight. Each instance
 * passes the next value of a static counter to ValueSet as its size, and most node queries return
 * fixed defaults.
 */
using System;

namespace DataProvider
{
    internal class CompositeExpression : ValueSet, IStatementNode, IExprNode, IListItem
    {
        private IExprNode parent;
        private bool ignoreSize;
        private String name;
        /// <summary>
        /// Per-position multipliers used by CompareToGroup. Null until supplied to the constructor
        /// or filled by BindParameter.
        /// </summary>
        private int[] weights;
        private CompositeExpression(String name, bool ignoreSize, int[] weights)
            : this(name, (IExprNode)null, ignoreSize, weights)
        {
        }
        /// <summary>
        /// -1 until SetRowIndex is called.
        /// </summary>
        private int rowIndex = -1;
        /// <summary>
        /// Passed to ValueSet as the size argument and incremented on each construction.
        /// </summary>
        private static int counter = 0;

        public CompositeExpression(String name, IExprNode parent, bool ignoreSize, int[] weights)
            : base(counter++)
        {
            this.parent = parent;
            this.ignoreSize = ignoreSize;
            this.name = name;
            this.weights = weights;
        }
        public CompositeExpression(String name, IExprNode parent)
            : this(name, parent, false, null)
        {
        }
        public IExprNode GetParentNode()
        {
            IExprNode result;
            result = parent;
            return result;
        }
        public void ReplaceChild(IStatementNode oldChild, IStatementNode newChild)
        {
            // Position of the current item, used to insert the replacement where the old child
            // was.
            int index = 0;
            if (oldChild == null)
            {
                // A null old child means append rather than replace.
                Add(newChild);
            }
            else
            {
                foreach (IListItem item in this)
                {
                    if ((object)item == (object)oldChild)
                    {
                        // The loop returns right after changing the list, so enumeration never
                        // continues over the modified list.
                        Remove(oldChild);
                        this.InsertItem(index, newChild);
                        return;
                    }
                    index++;
                }
            }
        }
        public bool HasExpression()
        {
            bool result;
            // Stops at the first child that reports false. An empty composite returns true.
            foreach (IListItem item in this)
            {
                if (!((IExprNode)item).HasExpression())
                {
                    result = false;
                    return result;
                }
            }
            result = true;
            return result;
        }

        public bool IsCondition()
        {
            bool result;
            result = false;
            return result;
        }

        public bool IsInverted()
        {
            bool result;
            result = false;
            return result;
        }

        public bool HasTableReference()
        {
            bool result;
            result = false;
            return result;
        }

        public bool IsScoped()
        {
            bool result;
            result = false;
            return result;
        }

        public bool IsGrouped()
        {
            bool result;
            result = GetParentNode() != null && GetParentNode().IsGrouped();
            return result;
        }

        public bool IsOrdered()
        {
            bool result;
            result = GetParentNode() != null && GetParentNode().IsOrdered();
            return result;
        }

        public void BindParameter(IQueryContext context)
        {
            int index;

            if (weights == null)
            {
                // Default weights hold one entry per current child, for example {1, 1, 1} for
                // three children. The array is sized at this call, so it covers only the children
                // present now.
                weights = new int[GetCount()];
                for (index = 0; index < weights.Length; index++)
                {
                    weights[index] = 1;
                }
            }
            foreach (IListItem item in this)
            {
                ((IExprNode)item).BindParameter(context);
            }
        }
        public IListItem ResolveValue(IExprList row)
        {
            IListItem result;
            CompositeExpression resolved;
            // The copy shares this weights array, has no parent and takes its size argument from
            // the counter.
            resolved = new CompositeExpression(name, this.ignoreSize, weights);
            foreach (IListItem item in this)
            {
                // A child that resolves to a list contributes its items, flattened by one level.
                resolved.AddFlattened(((IExprNode)item).ResolveValue(row));
            }
            result = resolved;
            return result;
        }
        public IListItem ResolveSource(IExprList row)
        {
            IListItem result;
            // Returns itself unresolved, unlike ResolveValue.
            result = this;
            return result;
        }
        /// <summary>
        /// Values passed in are ignored; the contents are the child list.
        /// </summary>
        public void SetValue(Object value)
        {
        }
        public void UpdateValue(object value)
        {
        }
        public bool IsNull()
        {
            bool result;
            // True only when every item is null, and also when the composite is empty.
            foreach (IListItem item in this)
            {
                if (!item.IsNull())
                {
                    result = false;
                    return result;
                }
            }
            result = true;
            return result;
        }
        public int CompareTo2(IListItem other)
        {
            int result;
            // Orders by the difference of hash codes. A null other gives int.MaxValue.
            result = other == null ? int.MaxValue : GetHashCode() - other.GetHashCode();
            return result;
        }

        public int CompareToGroup(CompositeExpression other)
        {
            int result;
            int index;
            int comparison;
            IListItem otherItem;
            if (other == null)
            {
                result = int.MaxValue;
            }
            else if (this == other)
            {
                result = 0;
            }
            else
            {
                index = 0;
                foreach (IListItem item in this)
                {
                    otherItem = other.GetItem(index);
                    comparison = item.CompareTo2(otherItem);
                    if (comparison != 0)
                    {
                        // Example: the items first differ at position 1 with comparison -1, and
                        // weights are {1, 3}, so the result is -3. This relies on weights having
                        // been set.
                        comparison *= weights[index];
                        result = comparison;
                        return result;
                    }
                    index++;
                }
                // When all compared positions are equal, ignoreSize makes the composites equal.
                // Otherwise the difference of their GetSize values decides, and here those are the
                // counter values taken at construction.
                result = this.ignoreSize ? 0 : GetSize() - other.GetSize();
            }
            return result;
        }

        public int GetKindOrdinal()
        {
            int result;
            // Reports the Null kind regardless of contents.
            result = ValueBase.TypeKind.Null.GetOrdinal();
            return result;
        }

        public ExpressionList<IStatementNode> GetChildren()
        {
            ExpressionList<IStatementNode> result;
            result = new ExpressionList<IStatementNode>();
            foreach (IListItem item in this)
            {
                // Each item is cast to IStatementNode, and a new list is built on every call.
                result.Add((IStatementNode)item);
            }
            return result;
        }
        public String GetColumnAlias()
        {
            String result;
            result = null;
            return result;
        }

        public String GetTableAlias()
        {
            String result;
            result = null;
            return result;
        }

        public int GetRowIndex()
        {
            int result;
            result = this.rowIndex;
            return result;
        }

        public void SetRowIndex(int index)
        {
            this.rowIndex = index;
        }

        public EvdeFen.Sql.ColumnInfo GetColumnInfoAt(int index)
        {
            EvdeFen.Sql.ColumnInfo result;
            result = null;
            return result;
        }

        public String GetDisplayName()
        {
            String result;
            result = name;
            return result;
        }
        public IExprNode[] GetNodesAsArray()
        {
            IExprNode[] result;
            ExpressionList<IExprNode> nodes;

            nodes = new ExpressionList<IExprNode>();
            // Flattens recursively, appending each child's own node array in child order.
            foreach (IExprNode child in GetChildren())
            {
                foreach (IExprNode node in child.GetNodesAsArray())
                {
                    nodes.Add(node);
                }
            }
            result = nodes.ToTypedArray(typeof(IExprNode));
            return result;
        }

        public bool IsPseudoColumn()
        {
            bool result;
            result = false;
            return result;
        }
    }
}
