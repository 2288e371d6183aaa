/*
 * Answers metadata queries from the schema cache's metadata database. It makes sure that database
 * exists, opens it and syncs the cache entries. It then runs the meta query and returns the rows
 * as a result set named "DUAL" with boolean conversion turned off. On failure it tries to drop
 * each asys_ table, releases the connection and rethrows the error.
 */
namespace DataProvider {
    using System;
    using System.Data;
    using EvdeFen.Sql;

    internal sealed class MetaQueryStatement : ReaderStatement {
        protected internal override IResultSet Execute() {
            var a = this.Context.GetSchemaCache();
            a.EnsureMetadataDatabase();
            var b = a.MetadataDatabase;
            try {
                b.OpenConnection();
                a.SyncCacheEntries();
                if (b != null) {
                    var g = b.ExecuteReader(this.Query.GetMetaQuery().GetQuery(), CommandBehavior.Default, this.Parameters);
                    CacheResultSet j = this.BuildResultSet(b, "DUAL", g);
                    // Boolean conversion is switched off so metadata column values are returned as
                    // the reader gives them.
                    j.SetConvertBooleans(false);
                    return j;
                }
            }
            catch (Exception e) {
                var v = new [] {
                    "asys_tables",
                    "asys_tablecolumns",
                    "asys_procedures",
                    "asys_procedureparameters",
                    "asys_constraints",
                    "asys_constraintcolumns"
                };
                // Each drop has its own empty catch, so a table that fails to drop does not stop
                // the remaining drops or hide the original error.
                for (var k = 0; k < v.Length; k++) {
                    try {
                        b.DropTable(v [k]);
                    }
                    catch (Exception) {
                    }
                }

                b.ReleaseConnection();
                throw ErrorFactory.K(e);
            }

            NullCursor t = new NullCursor();
            return t;
        }
    }
}
