// Ordered list used throughout the SQL syntax tree.
using System;
using System.Collections;
using System.Collections.Generic;

namespace EvdeFen.Sql {
    public class SqlCollection<T> : IEnumerable<T> {
        private readonly List<T> items = new List<T>();
        public SqlCollection() { }
        public SqlCollection(IEnumerable<T> source) { if (source != null) items.AddRange(source); }
        public void Add(T item) { items.Add(item); }
        public T Get(int index) { return items[index]; }
        public void Set(int index, T item) { items[index] = item; }
        public int Size() { return items.Count; }
        public void Clear() { items.Clear(); }
        public int IndexOf(T item) { return items.IndexOf(item); }
        public SqlCollectionEnum<T> GetEnumerator() { return new SqlCollectionEnum<T>(items); }
        IEnumerator<T> IEnumerable<T>.GetEnumerator() { return items.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return items.GetEnumerator(); }
    }

    public class SqlCollectionEnum<T> : IEnumerator<T> {
        private readonly List<T> items;
        private int index = -1;
        internal SqlCollectionEnum(List<T> list) { items = list; }
        public bool MoveNext() { return ++index < items.Count; }
        public T Current { get { return items[index]; } }
        object IEnumerator.Current { get { return Current; } }
        public void Reset() { index = -1; }
        public void Dispose() { }
    }
}
