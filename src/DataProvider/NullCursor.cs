using System;

using EvdeFen.Sql;

namespace DataProvider {
    /// <summary>
    /// Stands for an empty result: every move fails and the position always reads zero.
    /// </summary>
    internal class NullCursor : CacheResultSetBase {
        public NullCursor()
            : base() {
        }
        public override bool Previous() {
            bool result = false;
            return result;
        }
        public override bool Next() {
            bool result = false;
            return result;
        }
        /// <summary>
        /// Move result set to target absolute position.
        /// </summary>
        public override bool Absolute(int position) {
            bool result = false;
            return result;
        }
        /// <summary>
        /// Get current position of the result set.
        /// </summary>
        public override int GetPosition() {
            int count = 0;
            return count;
        }
        /// <summary>
        /// Clone ResultSet virtual component object.
        /// </summary>
        public override CacheResultSetBase Clone() {
            NullCursor rs = new NullCursor();
            // NullCursor adds no fields, so CopyTo carries over all state the clone needs.
            this.CopyTo(rs);
            CacheResultSetBase obj = rs;
            return obj;
        }
        /// <summary>
        /// The watcher is discarded and never notified.
        /// </summary>
        public override void AddNextPageWatcher(INextPageWatcher watcher) {
            
        }
    }
}
