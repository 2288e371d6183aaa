/*
 * Serves a query-cache statement from a QueryCache shared through a key built from the connection
 * string. Prepare parses the wrapped query text and maps its kind to an operation code. It then
 * rewrites the query as a plain SELECT over the affected table. Execute wraps that SELECT in an
 * AutoCacheQuery carrying this statement's context and parameters, and lets the QueryCache run it
 * for the chosen operation. Prepare must run before Execute, because Execute relies on cacheQuery
 * and queryCache set there.
 */
namespace DataProvider {
    using EvdeFen.Sql;

    internal sealed class LocalCacheStatement : StatementBase {
        private QueryCache queryCache = null;
        private SqlParser cacheQuery;
        /// <summary>
        /// Prepended to the connection string so statements on the same connection string share one
        /// cache.
        /// </summary>
        private string cacheKeyPrefix = "LocalCache:";
        /// <summary>
        /// 0 for cache and select statements, 2 for update, 3 for delete; passed unchanged to
        /// QueryCache.Execute.
        /// </summary>
        private int cacheOperation;

        protected internal override void Prepare() {
            // Fetched only once per instance; later Prepare calls reuse the same cache.
            if (this.queryCache == null) {
                this.queryCache = QueryCache.GetOrCreate(this.cacheKeyPrefix + this.Context.GetConnectionString(true));
            }

            this.queryCache.SetFixedTimeout(-1);
            var c = this.Query.GetStatement();
            string d = null;
            if (c is SqlQueryCacheStatement) {
                d = ((SqlQueryCacheStatement) c).GetQuery();
                var a = SqlParser.Parse(d).GetStatement();
                // For a nested cache statement the cached table is dropped first and the select
                // gets no WHERE clause, so it covers the whole table.
                if (a is SqlCacheStatement) {
                    a = ((SqlCacheStatement) a).GetCacheStatement();
                    this.queryCache.DropTable(a.GetTable().GetName());
                    this.cacheOperation = 0;
                    d = this.BuildSelect(a, false, this.cacheOperation);
                }
                else if (a is SqlSelectStatement) {
                    this.cacheOperation = 0;
                    d = this.BuildSelect(a, true, this.cacheOperation);
                }
                else if (a is SqlUpdateStatement) {
                    this.cacheOperation = 2;
                    d = this.BuildSelect(a, true, this.cacheOperation);
                }
                else if (a is SqlDeleteStatement) {
                    this.cacheOperation = 3;
                    d = this.BuildSelect(a, true, this.cacheOperation);
                }
                else {
                    throw new ProviderException("QueryCacheStatement", "Not Implemented.");
                }
            }
            else {
                throw new ProviderException("QueryCacheStatement", "Not Implemented.");
            }

            // Kept parsed for Execute, which hands it to the AutoCacheQuery.
            this.cacheQuery = SqlParser.Parse(d);
        }

        protected internal override IResultSet Execute() {
            StatementBase a = new AutoCacheQuery();
            a.Query = this.cacheQuery;
            a.Context = this.Context;
            a.CommandType = 1;
            a.SetBehavior(0);
            a.SetParameters(this.Parameters);
            var b = this.queryCache.Execute(this.cacheOperation, a);
            IResultSet c = b;
            return c;
        }

        /// <summary>
        /// Builds Sqlite-dialect SELECT text for statement a's table. With b true, non-empty
        /// criteria text is appended as WHERE. Example: UPDATE t SET x=1 WHERE id=5 with g 2 gives
        /// SELECT plus every non-pseudo column of t, FROM t, WHERE plus the id criteria.
        /// </summary>
        private string BuildSelect(SqlStatement a, bool b, int g) {
            var j = SqlBuilder.CreateBuilder("Sqlite");
            var l = a.GetTable();
            var m = new SqlTextBuilder();
            var o = new SqlCollection<SqlColumn>();
            m.Append("SELECT ");
            // A lone wildcard, or any non-select operation, expands to the table's columns from
            // connection metadata; columns flagged IsPseudoColumn are left out.
            if ((a.GetColumns().Size() == 1 && a.GetColumns().Get(0) is SqlWildcardColumn) || g != 0) {
                var q = this.Context.GetColumns(l.GetCatalog(), l.GetSchema(), l.GetName());
                var d = q;
                for (var r = 0; r < d.Length; r++) {
                    var e = d [r];
                    if (ValueHelper.ToBool(e.GetExtraInfo("IsPseudoColumn"), false) == false) {
                        var h = new SqlGeneralColumn(e.GetColumnName());
                        o.Add(h);
                    }
                }
            }
            else {
                // Otherwise only the names of the statement's own columns are kept, each rebuilt
                // as a plain general column.
                var t = a.GetColumns().GetEnumerator();
                try {
                    while (t.MoveNext()) {
                        var c = t.Current;
                        var f = new SqlGeneralColumn(c.GetColumnName());
                        o.Add(f);
                    }
                }
                finally {
                    if (t != null) {
                        t.Dispose();
                    }
                }
            }

            m.Append(j.BuildColumns(o));
            m.Append(" FROM ");
            // The table name is appended as is, without quoting, catalog or schema.
            m.Append(l.GetName());
            if (b) {
                var v = j.BuildCriteria(a.GetCriteria());
                if (v.Length > 0) {
                    m.Append(" WHERE ");
                    m.Append(v);
                }
            }

            var s = m.ToString();
            return s;
        }
    }
}
