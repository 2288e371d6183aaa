/*
 * Represents a result with no readable rows that still reports an affected-row count and can carry
 * an in-memory row list. Every cursor move returns false and the position stays 0, so callers
 * learn only GetRowsAffected and, through GetRows, the list that was passed in.
 */
using System.Collections.Generic;

namespace DataProvider {
    class EmptyResultWrapper : CacheResultSetBase {
        private int rowCount;
        private ExpressionList<IValueBag> memoryResultSet;

        /// <summary>
        /// The one-argument form carries no row list, so GetRows returns null.
        /// </summary>
        protected internal EmptyResultWrapper(int rows) : this(null, rows) { }

        protected internal EmptyResultWrapper(ExpressionList<IValueBag> mrs, int rowCount) {
            memoryResultSet = mrs;
            this.rowCount = rowCount;
        }

        public override void AddNextPageWatcher(EvdeFen.Sql.INextPageWatcher watcher) {
        }

        public override bool Previous() {
            bool rc = false;
            return rc;
        }

        public override bool Next() {
            bool rc = false;
            return rc;
        }

        public override bool Absolute(int row) {
            bool rc = false;
            return rc;
        }

        public override int GetPosition() {
            int rc = 0;
            return rc;
        }

        public override int GetRowsAffected() {
            return rowCount;
        }

        /// <summary>
        /// The clone gets the same list reference and count, and CopyTo then copies the base state
        /// into it.
        /// </summary>
        public override CacheResultSetBase Clone() {
            EmptyResultWrapper rc = new EmptyResultWrapper(memoryResultSet, rowCount);
            this.CopyTo(rc);
            return rc;
        }

        internal ExpressionList<IValueBag> GetRows() {
            return memoryResultSet;
        }
    }
}
