/*
 * List wrapper that keeps its items in an inner List<T> and forwards both generic and non-generic
 * list members to it. Enumeration goes through GetEnumerator2, which builds an Enumerator<T> over
 * this wrapper. The implicit conversion and SetList replace the inner list with the caller's
 * instance, so later changes through either reference affect the same storage. GetItem, SetItem,
 * InsertItem and GetCount are thin aliases over the indexer and List<T> methods.
 */
using DataProvider;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace DataProvider
{
    public class ExpressionList<T> : IList<T>, ICollection<T>, IEnumerable<T>, IList, ICollection, IEnumerable
    {
        /// <summary>
        /// Backing store, replaced as a whole by SetList.
        /// </summary>
        private List<T> items = new List<T>();
        public static implicit operator ExpressionList<T>(List<T> list)
        {
            ExpressionList<T> result;
            result = new ExpressionList<T>();
            // Wraps the given list without copying it.
            result.SetList(list);
            return result;
        }
        public void Add(T item)
        {
            this.items.Add(item);
        }

        public void InsertItem(int index, T item)
        {
            this.items.Insert(index, item);
        }

        /// <summary>
        /// A null argument makes List&lt;T&gt;.AddRange throw ArgumentNullException.
        /// </summary>
        public void AddRange(ICollection<T> collection)
        {
            this.items.AddRange(collection);
        }

        public T GetItem(int index)
        {
            T result;
            // Goes through the indexer, so an index outside 0..Count-1 throws
            // ArgumentOutOfRangeException.
            result = this[index];
            return result;
        }

        public void SetItem(int index, T item)
        {
            this[index] = item;
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            IEnumerator result;
            result = GetEnumerator2();
            return result;
        }

        IEnumerator<T> IEnumerable<T>.GetEnumerator()
        {
            IEnumerator<T> result;
            result = GetEnumerator2();
            return result;
        }
        /// <summary>
        /// Both explicit GetEnumerator implementations route here, so foreach through either
        /// interface uses the same Enumerator&lt;T&gt;.
        /// </summary>
        public Enumerator<T> GetEnumerator2()
        {
            Enumerator<T> result;
            result = new Enumerator<T>(this);
            return result;
        }

        public void SetList(List<T> list)
        {
            // Stores the reference as given, so the caller and this wrapper share one list.
            this.items = list;
        }
        public T this[int index]
        {
            get
            {
                T result;
                result = this.items[index];
                return result;
            }
            set
            {
                this.items[index] = value;
            }
        }

        public int GetCount()
        {
            int result;
            result = this.items.Count;
            return result;
        }

        public T[] ToArray()
        {
            T[] result;
            result = ToTypedArray(typeof(T));
            return result;
        }
        /// <summary>
        /// Copies item by item into a new array of length GetCount(); an empty list yields an empty
        /// array.
        /// </summary>
        public T[] ToTypedArray(Type type)
        {
            T[] result;
            T[] array;
            int index;
            array = new T[GetCount()];
            for (index = 0; index < GetCount(); index++)
            {
                array[index] = GetItem(index);
            }
            result = array;
            return result;
        }

        public bool Contains(T item)
        {
            bool result;
            result = this.items.Contains(item);
            return result;
        }
        /// <summary>
        /// Virtual so derived lists can extend clearing.
        /// </summary>
        public virtual void Clear()
        {
            this.items.Clear();
        }
        public int IndexOf(T item)
        {
            int result;
            result = this.items.IndexOf(item);
            return result;
        }
        public int Count
        {
            get
            {
                int result;
                result = GetCount();
                return result;
            }
        }
        public void RemoveAt(int index)
        {
            this.items.RemoveAt(index);
        }
        public void CopyTo(T[] array, int arrayIndex)
        {
            this.items.CopyTo(array, arrayIndex);
        }
        /// <summary>
        /// The non-generic list properties report whatever the inner List&lt;T&gt; reports.
        /// </summary>
        bool IList.IsReadOnly
        {
            get
            {
                bool result;
                result = ((IList)this.items).IsReadOnly;
                return result;
            }
        }
        bool IList.IsFixedSize
        {
            get
            {
                bool result;
                result = ((IList)this.items).IsFixedSize;
                return result;
            }
        }
        Object IList.this[int index]
        {
            get
            {
                object result;
                result = ((IList)this.items)[index];
                return result;
            }
            // Writes go through List<T>'s IList implementation, which throws ArgumentException
            // when the value is not a T.
            set
            {
                ((IList)this.items)[index] = value;
            }
        }
        void IList.Remove(object value)
        {
            ((IList)this.items).Remove(value);
        }

        void IList.Insert(int index, object value)
        {
            ((IList)this.items).Insert(index, value);
        }

        int IList.IndexOf(object value)
        {
            int result;
            result = ((IList)this.items).IndexOf(value);
            return result;
        }
        bool IList.Contains(object value)
        {
            bool result;
            result = ((IList)this.items).Contains(value);
            return result;
        }
        /// <summary>
        /// Returns the index where the item was placed, as reported by the inner list.
        /// </summary>
        int IList.Add(object value)
        {
            int result;
            result = ((IList)this.items).Add(value);
            return result;
        }
        void ICollection.CopyTo(Array array, int index)
        {
            ((ICollection)this.items).CopyTo(array, index);
        }
        bool ICollection.IsSynchronized
        {
            get
            {
                bool result;
                result = ((ICollection)this.items).IsSynchronized;
                return result;
            }
        }
        Object ICollection.SyncRoot
        {
            get
            {
                object result;
                result = ((ICollection)this.items).SyncRoot;
                return result;
            }
        }
        bool ICollection<T>.IsReadOnly
        {
            get
            {
                bool result;
                result = ((ICollection<T>)this.items).IsReadOnly;
                return result;
            }
        }
        public void Insert(int index, T item)
        {
            this.items.Insert(index, item);
        }

        /// <summary>
        /// Removes the first item equal by Equals and reports whether one was found.
        /// </summary>
        public bool Remove(T item)
        {
            bool result;
            result = this.items.Remove(item);
            return result;
        }

        /// <summary>
        /// Sorts in place. List&lt;T&gt;.Sort is not stable, so equal items may change order.
        /// </summary>
        public void Sort(Comparison<T> comparison)
        {
            this.items.Sort(comparison);
        }
    }
}
