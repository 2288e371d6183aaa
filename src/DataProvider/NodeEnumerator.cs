// Enumerator over a snapshot of a collection (keys of a map, items of a NodeList).
using System.Collections;

namespace DataProvider
{
    public class NodeEnumerator
    {
        private readonly object[] items;
        private int index = -1;

        public NodeEnumerator(ICollection values)
        {
            items = new object[values.Count];
            values.CopyTo(items, 0);
        }

        public bool MoveNext()
        {
            if (index < items.Length) index++;
            return index < items.Length;
        }
        public bool HasNext() { return MoveNext(); }

        public object GetCurrent() { return items[index]; }
        public object Next() { return GetCurrent(); }
    }
}
