// Enumerators over an ExpressionList<T>: Current is a field so that get_Current() can be called as well.
using System;
using System.Collections;
using System.Collections.Generic;

namespace DataProvider
{
    public class ItemEnumerator<T> : IEnumerator<T>
    {
        private readonly ExpressionList<T> list;
        private int index = -1;
        public T Current;

        public ItemEnumerator(ExpressionList<T> list) { this.list = list; }

        public bool MoveNext()
        {
            if (index + 1 >= list.GetCount()) { index = list.GetCount(); Current = default(T); return false; }
            index++;
            Current = list.GetItem(index);
            return true;
        }

        public T get_Current() { return Current; }
        public void Reset() { index = -1; Current = default(T); }
        public void Dispose() { }
        T IEnumerator<T>.Current { get { return Current; } }
        object IEnumerator.Current { get { return Current; } }
    }

    public class Enumerator<T> : ItemEnumerator<T>
    {
        public Enumerator(ExpressionList<T> list) : base(list) { }
    }
}
