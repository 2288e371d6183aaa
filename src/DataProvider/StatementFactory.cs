/*
 * Turns command text into an executable statement object bound to a connection. CreateCommand
 * chooses a path from the integer behavior. A value of 1 parses every statement in the text and
 * wraps more than one in a ChainedStatement. A value of 4 treats the text as a stored procedure.
 * Any other value parses a single statement, first removing an enclosing brace pair. Each parsed
 * statement is typed by CreateFromParser, which tests parser results in a fixed priority order.
 * CreateCommand then sets Context, Query and CommandType on the result, overwriting whatever
 * CreateFromParser set.
 */
using System;

using EvdeFen.Sql;

namespace DataProvider
{
    internal class StatementFactory : IFormulaFactory
    {
        public StatementBase CreateCommand(BaseConnection connection, int behavior, string commandText)
        {
            // Stays null only when behavior is 1 and parsing yields no statements, which leads to
            // the exception below.
            StatementBase statement = null;
            bool offline = connection.GetBooleanProperty("offline", false);
            SqlParser parser = null;
            // Each parsed statement gets its own object from CreateFromParser. With two
            // statements, the two results become the members of one ChainedStatement.
            if (behavior == 1)
            {
                SqlParser[] parsers = SqlParser.ParseAll(commandText);
                if (parsers.Length == 1)
                {
                    parser = parsers[0];
                    statement = this.CreateFromParser(connection, parsers[0]);
                }
                else if (parsers.Length > 1)
                {
                    // The chain records only the first parser as its Query, so the failed-parse
                    // check below sees only the first statement's parse result.
                    parser = parsers[0];
                    StatementBase[] statements = new StatementBase[parsers.Length];
                    for (int index = 0; index < statements.Length; index++)
                    {
                        statements[index] = this.CreateFromParser(connection, parsers[index]);
                    }
                    statement = new ChainedStatement(connection, statements);
                }
            }
            else if (behavior == 4)
            {
                // Giving this parser the UNKNOWNORSP type means its parse failure is never thrown
                // by the check below.
                parser = new SqlParser(commandText, null, StatementType.UNKNOWNORSP);
                statement = new StoredProcedureStatement();
            }
            else
            {
                string inner;
                // The start test runs on the trimmed text but the end test on the raw text, so a
                // trailing space after "}" skips unwrapping. When both tests pass, the substring
                // from index 1 to the last character is trimmed and parsed.
                if ((commandText != null) && (commandText.Length > 2) && commandText.Trim().StartsWith("{") && commandText.EndsWith("}"))
                {
                    inner = StringHelper.Substring(commandText, 1, commandText.Length - 1).Trim();
                    parser = SqlParser.Parse(inner);
                }
                else
                {
                    parser = SqlParser.Parse(commandText);
                }
                // A callable found by the parser, such as one written inside braces, makes this a
                // stored procedure call instead of a typed statement.
                if (parser.GetCallable() != null)
                {
                    statement = new StoredProcedureStatement();
                }
                else
                {
                    statement = this.CreateFromParser(connection, parser);
                }
            }
            if (statement == null)
            {
                throw ErrorFactory3.CreateException("EvdeFenStatement", "Invalid statement for the command type specified. " + commandText, new object[0]);
            }
            // Parse failures surface only when the connection is online and not passing queries
            // through. Otherwise the statement keeps a parser that may carry an unthrown failure.
            if (!(offline || connection.UsesQueryPassthrough()))
            {
                if (parser != null)
                {
                    if (parser.GetFailedParseException() != null && parser.GetStatementType() != StatementType.UNKNOWNORSP)
                    {
                        throw parser.GetFailedParseException();
                    }
                }
            }
            // These assignments replace those made in CreateFromParser, so CommandType ends up as
            // the caller's behavior value rather than 1.
            statement.Context = connection;
            statement.Query = parser;
            statement.CommandType = behavior;
            return statement;
        }

        /// <summary>
        /// Branch order decides the type, because a parser can report several parts and the first
        /// non-null test wins. For example, a select from "sys_columns" becomes
        /// MetadataTableProvider even when offline. When offline, every statement that reaches that
        /// test goes to RemoteQueryStatement with the cache's active database, ahead of the cache,
        /// temp-table, select, update, insert and delete tests.
        /// </summary>
        public StatementBase CreateFromParser(BaseConnection connection, SqlParser parser)
        {
            bool offline = connection.GetBooleanProperty("offline", false);
            bool allowUpdategrams = connection.GetBooleanProperty("allowupdategrams", false);
            CacheManager cache = connection.GetSchemaCache();
            StatementBase statement = null;
            if (allowUpdategrams && (parser.GetXml() != null))
            {
                statement = new UpdategramStatement();
            }
            else if (parser.GetCommit() != null)
            {
                statement = new EmptyResultStatement();
            }
            else if (parser.GetReplicate() != null)
            {
                statement = new QueryStatement();
            }
            else if (parser.GetMetaQuery() != null)
            {
                statement = new MetaQueryStatement();
            }
            else if (parser.GetMemoryQuery() != null)
            {
                statement = new MemoryQueryStatement();
            }
            else if (parser.GetLoadMemoryQuery() != null)
            {
                statement = new LoadMemoryStatement();
            }
            else if (parser.GetQueryCacheQuery() != null)
            {
                statement = new LocalCacheStatement();
            }
            else if (parser.GetReset() != null)
            {
                statement = new ResetStatement();
            }
            else if (IsSystemTableQuery(connection, parser))
            {
                statement = new MetadataTableProvider();
            }
            else if (offline)
            {
                statement = new RemoteQueryStatement(cache.ActiveDatabase);
            }
            else if (IsCacheTableStatement(parser))
            {
                statement = new CacheInsertStatement();
            }
            else if (IsTempTableStatement(parser))
            {
                statement = new TableMetadataQuery();
            }
            else if (parser.GetCache() != null)
            {
                statement = new CachedSelectStatement();
            }
            else if (parser.GetSelectInto() != null)
            {
                statement = new SelectIntoQuery();
            }
            else if (parser.GetSelect() != null)
            {
                // Within a select, a FROM LAST form is tested first, then a SCOPE_IDENTITY probe,
                // then the optional dual table, and everything else is auto-cached.
                if (parser.GetSelect().GetFromLast())
                {
                    statement = new FromLastQuery();
                }
                else if (IsScopeIdentityQuery(parser, parser.GetSelect().GetTableName()))
                {
                    statement = new MetadataSelectQuery();
                }
                else if (connection.GetBooleanProperty("IncludeDualTable", false) && parser.GetSelect().GetTableName().ToLower().Equals("dual"))
                {
                    statement = new DummyTableAccess();
                }
                else
                {
                    statement = new AutoCacheQuery();
                }
            }
            else if (parser.GetUpdate() != null)
            {
                statement = new ReadOnlyQuery();
            }
            else if (parser.GetInsert() != null)
            {
                statement = new ReadOnlyQueryBasic();
            }
            else if (parser.GetDelete() != null)
            {
                statement = new ReadOnlyQueryAlt();
            }
            else if (parser.GetExec() != null)
            {
                statement = new ExecStatement();
            }
            else if (parser.GetGetDeleted() != null)
            {
                statement = new PassThroughCacheQuery();
            }
            else if (parser.GetCreateTable() != null)
            {
                statement = new PlainQuery();
            }
            else if (parser.GetDrop() != null)
            {
                statement = new SystemTablesQuery();
            }
            else if (connection.GetBooleanProperty("autocache", false))
            {
                statement = new CachedSelectStatement();
            }
            else if (parser.GetStatement() != null)
            {
                statement = new CachedSelectQuery();
            }
            else
            {
                // Text that matches none of the tests is run as a stored procedure.
                statement = new StoredProcedureStatement();
            }
            if (statement == null)
            {
                throw ErrorFactory3.CreateException("EvdeFenStatement", "Invalid statement for the command type specified. " + parser.GetOriginal(), new object[0]);
            }
            else
            {
                statement.Context = connection;
                statement.Query = parser;
                // Each chained member keeps CommandType 1. A single statement's value is
                // overwritten by CreateCommand.
                statement.CommandType = 1;
            }
            return statement;
        }
        /// <summary>
        /// Returns true only for a select whose table name starts with "sys_" in any letter case. A
        /// missing select or an empty table name gives false.
        /// </summary>
        private static bool IsSystemTableQuery(BaseConnection connection, SqlParser parser)
        {
            string tableName;
            if (parser.GetSelect() == null)
            {
                return false;
            }
            else
            {
                tableName = parser.GetSelect().GetTableName();
                if (!ValueHelper.IsNullOrEmpty(tableName))
                {
                    return tableName.ToLower().StartsWith("sys_");
                }
            }
            return false;
        }
        /// <summary>
        /// Matches a select with an empty, non-null table name and exactly one column. That column
        /// must be a formula column named SCOPE_IDENTITY in any letter case. A null table name
        /// fails at the first test.
        /// </summary>
        private static bool IsScopeIdentityQuery(SqlParser parser, string tableName)
        {
            return (tableName != null && tableName.Equals("") && parser.GetSelect() != null && parser.GetSelect().GetColumns().Size() == 1 && parser.GetSelect().GetColumns().Get(0) is SqlFormulaColumn && parser.GetSelect().GetColumns().Get(0).GetColumnName().ToUpper().Equals("SCOPE_IDENTITY"));
        }
        /// <summary>
        /// Delegates to ColumnMetadataFactory.IsCacheTable. It returns false when there is no
        /// statement or its table name is null.
        /// </summary>
        private static bool IsCacheTableStatement(SqlParser parser)
        {
            string tableName;
            if (parser.GetStatement() == null)
            {
                return false;
            }
            else
            {
                tableName = parser.GetStatement().GetTableName();
                if (tableName != null)
                {
                    return ColumnMetadataFactory.IsCacheTable(tableName);
                }
            }
            return false;
        }
        /// <summary>
        /// Same checks as IsCacheTableStatement, but uses ColumnMetadataFactory.IsTempTable. It is
        /// consulted only after the cache-table test has failed.
        /// </summary>
        private static bool IsTempTableStatement(SqlParser parser)
        {
            string tableName;
            if (parser.GetStatement() == null)
            {
                return false;
            }
            else
            {
                tableName = parser.GetStatement().GetTableName();
                if (tableName != null)
                {
                    return ColumnMetadataFactory.IsTempTable(tableName);
                }
            }
            return false;
        }
    }
}
