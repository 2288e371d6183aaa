/*
 * Runs a statement aimed at the cache itself and reports its outcome as an affected-row count.
 * Execute records whether the cache clause wraps a select or get-deleted statement. It then uses
 * the cacheDatabase field when set, otherwise the schema cache's active database, and hands the
 * statement to the schema cache. ProcessResultSet logs either the write count or, when offline, a
 * page summary. It then swaps any QueryResultSet for an empty result that carries only that count.
 */
namespace DataProvider {
    using System;
    using EvdeFen.Sql;

    internal sealed class CachedSelectStatement : ReaderStatement {
        /// <summary>
        /// Set in Execute and read in ProcessResultSet, so it always describes the most recently
        /// executed query.
        /// </summary>
        private bool isCacheWrite;
        private DatabaseCache cacheDatabase = null;

        public CachedSelectStatement() {
        }

        protected internal override IResultSet Execute() {
            var a = this.Query;
            this.isCacheWrite = (a.GetCache() != null) &&
                     (a.GetCache().GetCacheStatement() is SqlSelectStatement ||
                      a.GetCache().GetCacheStatement() is SqlGetDeletedStatement);
            var j = this.Context.GetSchemaCache();
            var g = this.cacheDatabase;
            if (g == null) {
                g = j.ActiveDatabase;
            }

            if (g == null) {
                throw ErrorFactory3.Create("ExecutionException", "Cannot execute command: Cache has not been configured.", new object [0]);
            }

            var b = (SqlCacheStatement) a.GetStatement();
            // A cache statement with no inner statement is accepted only as a rename or
            // transaction statement.
            if (b.GetCacheStatement() == null) {
                var c = b.IsRenameStatement() || b.IsTransactionStatement();
                if (c == false) {
                    throw ErrorFactory3.Create("ExecutionException", "Invalid query [{0}].", new object [1] {(object) this.Query.GetOriginal()});
                }
            }

            // Bare rename or transaction statements and select-backed ones go to
            // ExecuteCacheStatement; get-deleted ones go to ExecuteCacheSelect.
            if (b.GetCacheStatement() == null || b.GetCacheStatement() is SqlSelectStatement) {
                var d = j.ExecuteCacheStatement(g, b, this.Parameters);
                return d;
            }

            if (b.GetCacheStatement() is SqlGetDeletedStatement) {
                var e = j.ExecuteCacheSelect(g, b, this.Parameters);
                return e;
            }

            // Any other inner statement kind is rejected, with its SQL rebuilt in the configured
            // dialect for the message.
            throw ErrorFactory3.Create("CacheStatement", "Unsupported cache query: {0}", new object [1] {(object) StatementBase.CreateSqlBuilder().Build(b.GetCacheStatement())});
        }

        protected internal override IResultSet ProcessResultSet(IResultSet a) {
            // Read before base processing and before the result may be closed, so the count
            // survives the replacement below.
            var c = a.GetRowsAffected();
            if (this.isCacheWrite) {
                this.Context.WriteLog(MessageCatalog.Format("Cache: {0} rows inserted or updated.", new object [1] {(object) c}), 1);
            }
            else if (this.Context.GetBooleanProperty("offline", false)) {
                var e = SqlUtilities.CountRows(a);
                this.TotalRows += e;
                SqlUtilities.LogPageResult(this.Context, this.Query, this.Behavior, (QueryContext) null, e, SystemUtil.UnixTimeMillis(), this.TotalRows, (long) this.ExecutionTime);
            }

            a = base.ProcessResultSet(a);
            // Row data is dropped and close errors are ignored, so the caller still receives the
            // count c.
            if (a != null && a is QueryResultSet) {
                try {
                    a.Close();
                }
                catch (Exception) {
                }

                a = new EmptyResultWrapper(c);
            }

            IResultSet i = a;
            return i;
        }
    }
}
