/*
 * Value list that keeps a size and a nesting dimension separate from its item count. AddFlattened
 * expands list items one level into this set. Nest builds a new set from the current items with a
 * dimension one higher. The hash code, also returned by GetValue, combines all items in order.
 */
using System.Collections;
using System.Collections.Generic;

namespace DataProvider
{
    internal class ValueSet : ExpressionList<IListItem>, IExprList, IList<IListItem>, ICollection<IListItem>, IEnumerable<IListItem>, IEnumerable
    {
        /// <summary>
        /// Set at construction and not tied to how many items are added.
        /// </summary>
        private int size;
        private int dimension = 1;
        private ValueSet(int size, int dimension)
            : base()
        {
            this.size = size;
            this.dimension = dimension;
        }
        public ValueSet(int size)
            : this(size, 1)
        {
        }

        private ValueSet(IExprList source, int dimension)
            : base()
        {
            foreach (IListItem item in source)
            {
                AddFlattened(item);
            }
            // Takes the source's stored size, not its item count.
            this.size = source.GetSize();
            this.dimension = dimension;
        }
        public int GetSize()
        {
            int result;
            result = size;
            return result;
        }

        public int GetDimension()
        {
            int result;
            result = dimension;
            return result;
        }

        public IExprList Nest()
        {
            IExprList result = new ValueSet((IExprList)this, dimension + 1);
            return result;
        }
        public void AddFlattened(IListItem item)
        {
            if (item is IExprList)
            {
                // Only one level is expanded; a list nested inside the list is added as a single
                // item.
                foreach (IListItem child in (IExprList)item)
                {
                    Add(child);
                }
            }
            else
            {
                Add(item);
            }
        }


        public override int GetHashCode()
        {
            int result;
            int hash;
            hash = 1;
            foreach (object item in this)
            {
                // Order-sensitive: for items hashing to 2 then 3, hash = 31*(31*1+2)+3 = 1026, and
                // an empty set hashes to 1. In the default unchecked context, overflow wraps.
                hash = 31 * hash + ((item == null) ? 0 : item.GetHashCode());
            }
            result = hash;
            return result;
        }
        public object GetValue()
        {
            object result;

            // Returns the hash code, boxed, as the value of the set.
            result = GetHashCode();
            return result;
        }
    }
}
