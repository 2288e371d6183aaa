/*
 * Holds up to a fixed number of key/value pairs in two parallel IndexLists. Get and Put each take
 * a found pair out and hand it back to p at index 0. A new key arriving at full capacity first
 * drops the pair at the last index. All three public methods hold the keys list's monitor, which
 * keeps both lists in step across threads.
 */
using System;
using System.Threading;

namespace DataProvider
{
    internal class LruCache<TKey, TValue>
    {
        private int capacity;
        private IndexList<TKey> keys;
        /// <summary>
        /// Parallel to keys: the value for the key at index i sits at index i here, so each TakeAt
        /// or p call is made on both lists with the same index.
        /// </summary>
        private IndexList<TValue> values;

        public LruCache() : this(20) { }

        public LruCache(int capacity)
        {
            this.capacity = capacity;
            keys = new IndexList<TKey>(capacity);
            values = new IndexList<TValue>(capacity);
        }

        public bool ContainsKey(TKey key)
        {
            bool lockTaken = false;
            IndexList<TKey> listLock = null;
            try
            {
                Monitor.Enter(listLock = keys, ref lockTaken);
                return keys.Contains(key);
            }
            finally
            {
                if (lockTaken) Monitor.Exit(listLock);
            }
        }

        public TValue Get(TKey key)
        {
            bool lockTaken = false;
            IndexList<TKey> listLock = null;
            try
            {
                Monitor.Enter(listLock = keys, ref lockTaken);
                int index = keys.IndexOf(key);
                // An absent key throws ProviderException instead of returning a default value.
                if (index < 0)
                    throw new ProviderException("LRUCache", "Invalid key.");

                TValue value = values.GetItem(index);
                keys.TakeAt(index);
                values.TakeAt(index);
                keys.p(key, 0);
                values.p(value, 0);

                return value;
            }
            finally
            {
                if (lockTaken) Monitor.Exit(listLock);
            }
        }

        public void Put(TKey key, TValue value)
        {
            bool lockTaken = false;
            IndexList<TKey> listLock = null;
            try
            {
                Monitor.Enter(listLock = keys, ref lockTaken);
                int index = keys.IndexOf(key);

                // A known key has its old pair taken out, so it is never stored twice and no
                // eviction happens; with capacity 20 and 20 pairs held, a new key first drops
                // index 19.
                if (index >= 0)
                {
                    keys.TakeAt(index);
                    values.TakeAt(index);
                }
                else if (keys.GetCount() == capacity)
                {
                    keys.TakeAt(keys.GetCount() - 1);
                    values.TakeAt(values.GetCount() - 1);
                }

                keys.p(key, 0);
                values.p(value, 0);
            }
            finally
            {
                if (lockTaken) Monitor.Exit(listLock);
            }
        }
    }
}
