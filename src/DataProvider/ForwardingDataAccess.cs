/*
 * Wraps an inner IDataAccess: transaction, catalog, connection and prepare calls are forwarded
 * when an inner object is set, with fixed defaults such as auto-commit true, level 0, empty arrays
 * or null otherwise. ExecuteQuery does the work for select queries: it rewrites a copy of the
 * parsed query with FormulaAliasModifier, binds parameters, runs it on the inner access, groups
 * the returned column metadata by table, expands wildcards, registers formulas and constants,
 * resolves column metadata and wraps the rows in a ResultSetWrapper built on the original
 * statement. Other statements pass through unchanged.
 */
using System;

using EvdeFen.Sql;

namespace DataProvider {
    //
    // Summary:
    //     Data access layer that forwards calls to an inner data access object and
    //     resolves formula columns in the results of select queries.
    internal class ForwardingDataAccess : IDataAccess, IDataNode {
        protected internal IDataNode parentNode;

        /// <summary>
        /// May be null; every forwarding method checks it.
        /// </summary>
        protected internal IDataAccess innerAccess;

        /// <summary>
        /// Set by SetConnection, which also hands the connection to the inner access.
        /// </summary>
        protected internal BaseConnection connection;

        public void SetParent(IDataNode parentNode) {
            this.parentNode = parentNode;
        }

        public IDataNode GetParent() {
            IDataNode parent = parentNode;
            return parent;
        }

        public void SetConnection(IDataConnection conn) {
            // The connection must be a BaseConnection or the cast throws.
            connection = (BaseConnection) conn;
            if (innerAccess != null) {
                innerAccess.SetConnection(conn);
            }
        }

        public DbOption GetDbOption() {
            // A new option object is created on every call.
            DbOption option = connection.CreateDbOption();
            return option;
        }

        //
        // Summary:
        //     Transaction methods
        public bool GetAutoCommit() {
            bool result;
            if (innerAccess != null) {
                result = innerAccess.GetAutoCommit();
            } else {
                result = true;
            }
            return result;
        }

        public void SetAutoCommit(bool autoCommit) {
            if (innerAccess != null) {
                innerAccess.SetAutoCommit(autoCommit);
            }
        }

        public void BeginTransaction() {
            if (innerAccess != null) {
                innerAccess.BeginTransaction();
            }
        }

        public void CommitTransaction() {
            if (innerAccess != null) {
                innerAccess.CommitTransaction();
            }
        }

        public void RollbackTransaction() {
            if (innerAccess != null) {
                innerAccess.RollbackTransaction();
            }
        }

        public int GetIsolationLevel() {
            int result;
            if (innerAccess != null) {
                result = innerAccess.GetIsolationLevel();
            } else {
                result = 0;
            }
            return result;
        }

        public void SetIsolationLevel(int level) {
            if (innerAccess != null) {
                innerAccess.SetIsolationLevel(level);
            }
        }

        public string[] GetCatalogs() {
            string[] result;
            if (innerAccess != null) {
                result = innerAccess.GetCatalogs();
            } else {
                result = new string[0];
            }
            return result;
        }

        public SchemaInfo[] GetSchemas(string catalog) {
            SchemaInfo[] result;
            if (innerAccess != null) {
                result = innerAccess.GetSchemas(catalog);
            } else {
                result = new SchemaInfo[0];
            }
            return result;
        }

        public TableInfo[] GetTables(string catalog, string schema) {
            TableInfo[] result;
            if (innerAccess != null) {
                result = innerAccess.GetTables(catalog, schema);
            } else {
                result = new TableInfo[0];
            }
            return result;
        }

        public TableInfo[] GetViews(string catalog, string schema) {
            TableInfo[] result;
            if (innerAccess != null) {
                result = innerAccess.GetViews(catalog, schema);
            } else {
                result = new TableInfo[0];
            }
            return result;
        }

        public ColumnInfo[] GetColumns(string catalog, string schema, string table) {
            ColumnInfo[] result;
            if (innerAccess != null) {
                result = innerAccess.GetColumns(catalog, schema, table);
            } else {
                result = new ColumnInfo[0];
            }
            return result;
        }

        public SpInfo[] GetProcedures(string catalog, string schema) {
            SpInfo[] result;
            if (innerAccess != null) {
                result = innerAccess.GetProcedures(catalog, schema);
            } else {
                result = new SpInfo[0];
            }
            return result;
        }

        public SpParameterInfo[] GetProcedureParameters(string catalog, string schema, string procedure) {
            SpParameterInfo[] result;
            if (innerAccess != null) {
                result = innerAccess.GetProcedureParameters(catalog, schema, procedure);
            } else {
                result = new SpParameterInfo[0];
            }
            return result;
        }

        /// <summary>
        /// Prepared queries get no formula handling.
        /// </summary>
        public IResultSet PrepareQuery(SQLQuery sqlQuery) {
            IResultSet result;
            if (innerAccess != null) {
                result = innerAccess.PrepareQuery(sqlQuery);
            } else {
                result = null;
            }
            return result;
        }

        public IResultSet ExecuteQuery(SQLQuery sqlQuery, ExpressionList<QueryParameter> queryParameters, int queryTimeout) {
            // The original parser is kept for post-processing; only the rewritten copy is sent to
            // the source.
            SqlParser originParser = sqlQuery.GetQuery();
            SqlParser parser = originParser;

            if (originParser.GetSelect() != null) {
                parser = NormalizeParser(parser);
                // Parameters are bound unless CacheFlags.HasFlagTwo reports its flag in
                // queryTimeout; dates are parsed with the configured preferred formats.
                if (!CacheFlags.HasFlagTwo(queryTimeout)) {
                    SqlUtilities.BindStatementParameters(parser, queryParameters, MySqlProviderOptions.OptionBuilder.GetConfigAsStringArray(DbOptions.PreferredDateFormats, new string[0]));
                }
                // The rewritten query keeps the original command type.
                sqlQuery = new SQLQuery(parser, sqlQuery.GetCommandType());
            }
            IResultSet set = null;
            if (innerAccess != null) {
                set = innerAccess.ExecuteQuery(sqlQuery, queryParameters, queryTimeout);
            }
            // Metadata work uses the original statement, so aliases and formulas are seen as the
            // user wrote them.
            SqlStatement stmt = originParser.GetStatement();
            SqlTable tableInfo;
            if (stmt != null) {
                tableInfo = stmt.GetTable();
            } else {
                // Without a statement, columns lacking a table name are grouped under an empty
                // name.
                tableInfo = new SqlTable("");
            }
            IResultSet rslt;
            if (originParser.GetSelect() != null) {
                // colItems maps a lowercased table name to its result columns. For a query on
                // orders returning id with no table and name from c resolved to customers, it
                // becomes orders: [id], customers: [name].
                TypedHashtable<string, ColumnInfoCollection> colItems = new TypedHashtable<string, ColumnInfoCollection>();
                ColumnInfo[] columns = set.GetMetadata();
                for (int i = 0; i < columns.Length; i++) {
                    ColumnInfo col = columns[i];
                    string tableName = col.GetTableName();
                    if (ValueHelper.IsNullOrEmpty(tableName)) {
                        tableName = tableInfo.GetName();
                    } else {
                        SqlTable local_table = stmt.GetResolvedTable(tableName);
                        if (local_table != null) {
                            tableName = local_table.GetName();
                        }
                    }
                    string lowerTableName = tableName.ToLower();
                    ColumnInfoCollection list;
                    if (colItems.ContainsKey(lowerTableName)) {
                        list = colItems.Get(lowerTableName);
                    } else {
                        list = new ColumnInfoCollection();
                        colItems.Put(lowerTableName, list);
                        // The internal table name becomes a second key for the same list, added
                        // only when the list is first created.
                        string l = col.GetExtraInfo("InternalTableName");
                        if (!ValueHelper.IsNullOrEmpty(l)) {
                            string lowerName = l.ToLower();
                            colItems.Put(lowerName, list);
                        }
                    }
                    list.Add(col);
                }
                // Expansion runs only when the rewritten select is a wildcard query; the expanded
                // parser replaces the original when it differs, so the registry sees real columns.
                if (!(parser.GetSelect() == null || !parser.GetSelect().IsAsteriskQuery())) {
                    SqlParser newParser = WildcardExpander.ExpandWithResult(originParser, set);
                    if (!newParser.Equals(originParser)) {
                        originParser = newParser;
                    }
                }

                // A fresh registry per query, so formulas from earlier queries are not reused.
                IFormulaResolver result_formula = new FormulaRegistry(connection);
                ((FormulaRegistry) result_formula).Register(originParser, colItems);
                SqlColumnMetadataResolver m = new SqlColumnMetadataResolver(connection, result_formula, tableInfo.GetCatalog(), tableInfo.GetSchema(), tableInfo.GetName(), colItems);
                originParser.GetStatement().Accept(m);
                // The wrapper gets the original statement and whether the source resolves aliases.
                rslt = new ResultSetWrapper(set, originParser.GetStatement(), connection, MySqlProviderOptions.OptionBuilder.GetConfigAsBoolean(DbOptions.SourceResolvesAliases, false));
            } else {
                // Non-select results are returned as the inner access gave them, null included.
                rslt = set;
            }
            return rslt;
        }

        public void TestConnection() {
            if (innerAccess != null) {
                innerAccess.TestConnection();
            }
        }

        public void Connect() {
            if (innerAccess != null) {
                innerAccess.Connect();
            }
        }

        public void Disconnect() {
            if (innerAccess != null) {
                innerAccess.Disconnect();
            }
        }

        //
        // Summary:
        //     Rewrites formula aliases on a copy of the parser and normalizes it when it
        //     was changed; otherwise returns the original parser.
        public SqlParser NormalizeParser(SqlParser s) {
            // Rewriting works on a clone, so the caller's parser is untouched when nothing changes
            // or an error occurs.
            SqlParser parser = (SqlParser) s.Clone();
            FormulaAliasModifier qqVar = new FormulaAliasModifier(parser, connection.GetFunctionResolver(), GetDbOption());
            SqlParser result;
            try {
                // Only a changed parser is normalized, with FixUniqueAlias enabled.
                if (qqVar.Modify(parser)) {
                    NormalizationOptionBuilder nob = new NormalizationOptionBuilder();
                    nob.Config(NormalizationOptions.FixUniqueAlias, true);
                    parser.Normalize(nob.Build());
                    result = parser;
                } else {
                    // When nothing changed the clone is discarded and the original is returned.
                    result = s;
                }
            } catch (Exception e) {
                // Any failure in rewriting or normalizing is rethrown as ProviderException.
                throw new ProviderException("FuncAliasContext", ValueHelper.GetErrorMessage(e));
            }
            return result;
        }
    }
}
