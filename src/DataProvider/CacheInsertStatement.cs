/*
 * Runs an insert into the cache database that is currently active. Prepare passes the query
 * through a ParameterizingModifier with the statement's parameter list. When that reports a
 * change, Prepare rebuilds the SQL in the Sqlite dialect and re-parses it, then resolves the
 * target table. Execute opens a connection on the active cache database and creates the target
 * table if it is missing. It then runs the query through a SessionDataAccess session,
 * disconnecting the session before releasing the connection, even when a step throws.
 */
namespace DataProvider {
    using System;
    using EvdeFen.Sql;

    internal sealed class CacheInsertStatement : ReaderStatement {
        protected internal override void Prepare() {
            // Guarantees the modifier and later execution get a list even when null parameters
            // were passed in.
            if (this.Parameters == null) {
                this.Parameters = new ExpressionList<QueryParameter>();
            }

            var d = new ParameterizingModifier(this.Context, this.Parameters);
            // A true result means the query tree was altered, so Query is replaced by a fresh
            // parse of the rebuilt text and everything after works on the modified form.
            if (d.Modify(this.Query)) {
                var c = SqlBuilder.CreateBuilder("Sqlite");
                this.Query = SqlParser.Parse(c.Build(this.Query.GetStatement()));
            }

            // Resolved from the possibly re-parsed query; Execute uses its name when it has to
            // create the cache table.
            this.Table = this.GetTable2();
            base.Prepare();
        }

        protected internal override IResultSet Execute() {
            var i = this.Context.GetSchemaCache();
            // With no active cache database there is nowhere to write, so this fails before any
            // connection is opened.
            if (i.ActiveDatabase == null) {
                throw ErrorFactory3.Create("ExecutionException", "Cannot execute command: Cache has not been configured.",
                    new object [0]);
            }

            var d = i.ActiveDatabase;
            d.OpenConnection();
            try {
                // Only insert statements can trigger table creation, because the insert's column
                // list supplies the new table's columns.
                if (this.Query.GetInsert() != null) {
                    CacheInsertStatement.EnsureCacheTable(this.Context, d, this.Table.GetName(), this.Query.GetInsert().GetColumns(), this.Parameters);
                }

                var c = new SessionDataAccess(this.Context, d);
                try {
                    c.Connect();
                    var b = c.ExecuteQuery(new SQLQuery(this.Query, this.CommandType), this.Parameters, this.Behavior);
                    return b;
                }
                catch (Exception e) {
                    this.Context.WriteLog("Executed query: " + this.Query.GetOriginal() + ". ", 0);
                    this.Context.WriteLog("Cache failed: " + ValueHelper.GetErrorMessage(e) + ".", 0);
                    throw ErrorFactory.K(e);
                }
                finally {
                    // Disconnects the session before the outer finally releases the database
                    // connection, keeping the nesting order.
                    c.Disconnect();
                }
            }
            finally {
                d.ReleaseConnection();
            }
        }

        /// <summary>
        /// Does nothing when table g already exists. With the FlexibleSchema option on, it builds
        /// CREATE TABLE from the insert columns in j, skipping any column that is not a
        /// SqlGeneralColumn. With the option off, it runs a CACHE SCHEMA ONLY SELECT for g through
        /// a new command on connection a and closes the result straight away.
        /// </summary>
        private static void EnsureCacheTable(BaseConnection a, DatabaseCache b, string g, SqlCollection<SqlColumn> j, ExpressionList<QueryParameter> l) {
            if (b.TableExists(g) == false) {
                var m = b.GetDriver();
                var o = MySqlProviderOptions.OptionBuilder.GetConfigAsBoolean(DbOptions.FlexibleSchema, false);
                if (o) {
                    var q = new SqlTextBuilder();
                    // Example: two general columns holding 1 and 'x' give the first quoted name
                    // with the number type name, a comma, then the second quoted name with the
                    // type name built with size 65535.
                    for (int r = 0; r < j.Size(); r++) {
                        SqlColumn t = j.Get(r);
                        if (t is SqlGeneralColumn) {
                            var u = t.EvaluateValue();
                            var v = u.GetValueType();
                            string y;
                            // The type is chosen from the evaluated value, not from any declared
                            // column type: numbers and datetimes get their own names, and every
                            // other value type gets the sized one.
                            if (v == SqlValueType.NUMBER) {
                                y = m.GetSqlTypeName(8, -1, -1, -1);
                            }
                            else if (v == SqlValueType.DATETIME) {
                                y = m.GetSqlTypeName(6, -1, -1, -1);
                            }
                            else {
                                y = m.GetSqlTypeName(16, 65535, -1, -1);
                            }

                            // Puts a separator only between columns, never before the first.
                            if (q.GetLength() > 0) {
                                q.Append(", ");
                            }

                            q.Append(m.QuoteIdentifier2(t.GetColumnName())).Append(" ").Append(y);
                        }
                    }

                    var x = new SqlTextBuilder();
                    x.Append("CREATE TABLE ").Append(m.QuoteIdentifier2(g)).Append(" (").Append(q).Append(")");
                    b.ExecuteNonQuery(x.ToString(), new ExpressionList<QueryParameter>());
                }
                else {
                    // Closing brackets in the name are doubled so it stays one bracketed
                    // identifier, e.g. a]b becomes [a]]b]; a null name concatenates as nothing.
                    var z = "CACHE SCHEMA ONLY SELECT * FROM [" + (g == null ? g : g.Replace("]", "]]")) + "]";
                    var aa = new StatementFactory().CreateCommand(a, 1, z);
                    try {
                        var ab = aa.ExecuteQuery2((ExpressionList<QueryParameter>) null);
                        ab.Close();
                    }
                    finally {
                        // Auto-commit is switched back on and the command's results closed even if
                        // the schema query throws.
                        b.GetDriver().SetAutoCommit(true);
                        aa.CloseResults();
                    }
                }
            }
        }
    }
}
