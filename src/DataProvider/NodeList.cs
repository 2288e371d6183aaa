// Untyped list (Java Vector style) used by the script engine and the writers.
using System.Collections;
using System.Collections.Generic;

namespace DataProvider
{
    public class NodeList : ExpressionList<object>
    {
        public void c(object value) { Add(value); }
        public void i(object value, int index) { Insert(index, value); }
        public void Set(int index, object value) { SetItem(index, value); }

        public new int Count() { return GetCount(); }
        public int Size() { return GetCount(); }

        public object Get(int index) { return GetItem(index); }
        public object ItemAt(int index) { return GetItem(index); }
        public object ValueAt(int index) { return GetItem(index); }

        public object h(int index) { object item = GetItem(index); RemoveAt(index); return item; }
        public object m(int index) { return h(index); }

        public void Sort() { Sort(Comparer<object>.Default.Compare); }

        public NodeEnumerator Iterate() { return new NodeEnumerator(this); }
        public NodeEnumerator Enumerate() { return Iterate(); }
        public IEnumerator GetEnumerator() { return GetEnumerator2(); }
    }
}
