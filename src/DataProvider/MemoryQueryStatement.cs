/*
 * Runs the memory query against a cache database and wraps its reader as a result set named after
 * the query's table. Offline or autocache contexts read the active database, and the rest read the
 * primary one. On failure the connection is released and the error is rethrown through
 * ErrorFactory.K.
 */
namespace DataProvider {
    using System;
    using EvdeFen.Sql;

    internal sealed class MemoryQueryStatement : ReaderStatement {
        protected internal override IResultSet Execute() {
            var c = this.Context.GetSchemaCache();
            DatabaseCache d;
            if (this.Context.GetBooleanProperty("offline", false) || this.Context.GetBooleanProperty("autocache", false)) {
                d = c.ActiveDatabase;
            }
            else {
                d = c.PrimaryDatabase;
            }

            var k = this.GetQuery();
            try {
                string g = k.GetMemoryQuery().GetTableName();
                // Behavior 0 goes to OpenQueryReader, which ORs in KeyInfo.
                this.Behavior = 0;
                var h = this.OpenQueryReader(d, k.GetMemoryQuery().GetQuery(), this.Behavior);
                var m = this.BuildResultSet(d, g, h);
                return m;
            }
            catch (Exception e) {
                d.ReleaseConnection();
                throw ErrorFactory.K(e);
            }
        }
    }
}
