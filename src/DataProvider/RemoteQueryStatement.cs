/*
 * Runs a command directly against the DatabaseCache given at construction. Only command type 1
 * with no EXEC part is handled. With the NormalizeQuery property on, the SQL is first parsed and
 * translated by the database. Selects return a CacheResultSet built from an opened reader. Other
 * statements run as non-queries and return the affected-row count. Any other command throws when
 * offline and otherwise returns null.
 */
namespace DataProvider {
    using System;
    using System.Data;
    using EvdeFen.Sql;

    internal sealed class RemoteQueryStatement : ReaderStatement {
        public RemoteQueryStatement(DatabaseCache a) {
            this.database = a;
        }

        protected internal override IResultSet Execute() {
            var a = this.database;
            if (this.CommandType == 1 && this.Query.GetExec() == null) {
                a.OpenConnection();
                var b = this.Query.GetOriginal();
                SqlParser d = null;
                var e = this.ShouldNormalizeQuery();
                // Parse or translation errors are swallowed, leaving b as the original text.
                if (e) {
                    try {
                        d = SqlParser.Parse(b);
                        b = a.TranslateQuery(d);
                    }
                    catch (Exception) {
                    }
                }

                // The select test uses the original text, not the translated one.
                if (SqlParser.IsSelect(this.Query.GetOriginal())) {
                    var f = this.OpenQueryReader(a, b, this.Behavior);
                    CacheResultSet k = this.BuildResultSet(a, this.Query.GetStatement().GetTableName(), f);
                    return k;
                }

                try {
                    var g = a.ExecuteNonQuery(b, this.Parameters);
                    return new EmptyResultWrapper(g);
                }
                finally {
                    a.ReleaseConnection();
                }
            }

            if (this.Context.GetBooleanProperty("offline", false)) {
                throw ErrorFactory.V(450);
            }

            return null;
        }

        private bool ShouldNormalizeQuery() {
            var b = false;
            var a = this.Context.GetBooleanProperty("NormalizeQuery", b);
            return a;
        }

        private DatabaseCache database;
    }
}
