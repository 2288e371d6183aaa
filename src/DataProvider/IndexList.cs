// Typed list with the index-based member names its callers use (Java Vector style).
using System.Collections.Generic;

namespace DataProvider
{
    public class IndexList<T> : ExpressionList<T>
    {
        public IndexList() { }
        public IndexList(int capacity) { SetList(new List<T>(capacity)); }

        public void Add(object value) { base.Add((T)value); }
        public new int Count() { return GetCount(); }
        public int GetSize() { return GetCount(); }

        public T Get(int index) { return GetItem(index); }
        public T GetAt(int index) { return GetItem(index); }

        public T TakeAt(int index) { T item = GetItem(index); RemoveAt(index); return item; }

        public void V(T value, int index) { SetItem(index, value); }
        public void p(T value, int index) { Insert(index, value); }
        public void c(ICollection<T> values) { AddRange(values); }

        public IEnumerator<T> GetEnumerator() { return GetEnumerator2(); }
    }
}
