/*
 * Loads query results into a cache database. An offline context gets an empty cursor instead.
 * Otherwise it uses the schema cache's active database under autocache, or else a new cache built
 * from the schema cache's provider and connection string. It then makes that cache the primary
 * database and runs the load query as a "CACHE WITH TRUNCATE" statement.
 */
namespace DataProvider {
    using EvdeFen.Sql;

    internal sealed class LoadMemoryStatement : ReaderStatement {
        protected internal override IResultSet Execute() {
            if (this.Context.GetBooleanProperty("offline", false)) {
                var d = new NullCursor();
                return d;
            }

            var c = this.Context.GetSchemaCache();
            DatabaseCache b;
            if (this.Context.GetBooleanProperty("autocache", false)) {
                b = c.ActiveDatabase;
            }
            else {
                b = new DatabaseCache(c.GetCacheProvider(), c.GetCacheConnectionString());
            }

            b.Logger = this.Context;
            if (this.Context.GetVerbosity() > 10) {
                b.CloseOnDispose = false;
            }

            // MemoryQueryStatement reads PrimaryDatabase when neither offline nor autocache is
            // set, so later memory queries read from this cache.
            c.PrimaryDatabase = b;
            var a = SqlParser.Parse("CACHE WITH TRUNCATE " + this.Query.GetLoadMemoryQuery().GetQuery());
            var e = c.ExecuteCacheStatement(b, a.GetCache(), this.Parameters != null ? this.Parameters : new ExpressionList<QueryParameter>());
            return e;
        }
    }
}
