/*
 * Serves SQL statements from in-memory tables, held per instance in tableCache and keyed by
 * lower-cased table name. ExecuteQuery sends SELECT to ExecuteSelect, which filters a copy of a
 * table's rows with FilterRows and MatchesCondition and wraps the result in a QueryResultSet.
 * INSERT, CREATE TABLE and DROP change the cache and return an update-count result. Transaction,
 * catalog, procedure and PrepareQuery calls go to the IDataAccess given to the constructor, with
 * fixed defaults when it is null. SetConnection must run before a SELECT or GetDbOption, because
 * both use the connection.
 */
using System;
using System.Collections.Generic;
using EvdeFen.Sql;


namespace DataProvider
{
    /// <summary>
    /// Keeps tables in memory and executes queries against them.
    /// </summary>
    internal class MetadataConnection : IDataAccess, IDataNode
    {
        /// <summary>
        /// The lock is static, so all instances share it even though each has its own tableCache.
        /// AddTable, DropTable, ExecuteSelect and ExecuteInsert take it around their cache access.
        /// </summary>
        private static object syncRoot = new object();

        /// <summary>
        /// Set only by SetConnection. It supplies DbOption and is passed to the formula registry,
        /// the column resolver and each QueryResultSet that ExecuteSelect builds.
        /// </summary>
        private BaseConnection connection;
        /// <summary>
        /// May be null. Every delegating member checks it and falls back to a default value or does
        /// nothing.
        /// </summary>
        private IDataAccess access;
        private IDataNode parent;

        /// <summary>
        /// The data-table catalog (for faster access).
        /// </summary>
        private TypedHashtable<string, CachedItem> tableCache = new TypedHashtable<string, CachedItem>();

        public MetadataConnection(IDataAccess acc)
        {
            access = acc;
        }

        #region IDataNode members

        public void SetParent(IDataNode parent)
        {
            this.parent = parent;
        }

        public IDataNode GetParent()
        {
            IDataNode ret = this.parent;
            return ret;
        }

        public DbOption GetDbOption()
        {
            // Needs SetConnection to have run first, since connection is only assigned there.
            DbOption ret = connection.CreateDbOption();
            return ret;
        }

        #endregion

        #region implemented methods

        public void SetConnection(IDataConnection conn)
        {
            // The cast means conn must be a BaseConnection; any other IDataConnection throws
            // InvalidCastException.
            connection = (BaseConnection)conn;
        }

        public bool GetAutoCommit()
        {
            // With no access, auto-commit reports true. The other delegating members fall back to
            // isolation level 0, empty arrays, or a null result set from PrepareQuery.
            if (this.access != null)
            {
                return this.access.GetAutoCommit();
            }
            return true;
        }

        public void SetAutoCommit(bool autocommit)
        {
            if (this.access != null)
            {
                this.access.SetAutoCommit(autocommit);
            }
        }

        public void BeginTransaction()
        {
            if (this.access != null)
            {
                this.access.BeginTransaction();
            }
        }

        public void CommitTransaction()
        {
            if (this.access != null)
            {
                this.access.CommitTransaction();
            }
        }

        public void RollbackTransaction()
        {
            if (this.access != null)
            {
                this.access.RollbackTransaction();
            }
        }

        public int GetIsolationLevel()
        {
            if (this.access != null)
            {
                return this.access.GetIsolationLevel();
            }
            return 0;
        }

        public void SetIsolationLevel(int level)
        {
            if (this.access != null)
            {
                this.access.SetIsolationLevel(level);
            }
        }

        public string[] GetCatalogs()
        {
            if (this.access != null)
            {
                return this.access.GetCatalogs();
            }
            return new string[0];
        }

        public SchemaInfo[] GetSchemas(string catalog)
        {
            if (this.access != null)
            {
                return this.access.GetSchemas(catalog);
            }
            return new SchemaInfo[0];
        }

        public TableInfo[] GetTables(string catalog, string schema)
        {
            if (this.access != null)
            {
                return this.access.GetTables(catalog, schema);
            }
            return new TableInfo[0];
        }

        public TableInfo[] GetViews(string catalog, string schema)
        {
            if (this.access != null)
            {
                return this.access.GetViews(catalog, schema);
            }
            return new TableInfo[0];
        }

        public ColumnInfo[] GetColumns(string catalog, string schema, string table)
        {
            // Catalog and schema are not used; the lookup is by table name only, case-insensitive,
            // and does not create a missing table.
            CachedItem t = GetTable(table, false);

            if (t == null)
            {
                // A table that was never created or inserted into, or that has been dropped, gives
                // this error.
                throw ErrorFactory3.Create("ExecuteException", "Unable to get table columns. {0}", table);
            }

            // A table created by INSERT has no stored columns, so its columns come from the names
            // in its first row.
            return t.GetColumns();
        }

        public SpInfo[] GetProcedures(string catalog, string schema)
        {
            if (this.access != null)
            {
                return this.access.GetProcedures(catalog, schema);
            }
            return new SpInfo[0];
        }

        public SpParameterInfo[] GetProcedureParameters(string catalog, string schema, string proc)
        {
            if (this.access != null)
            {
                return this.access.GetProcedureParameters(catalog, schema, proc);
            }
            return new SpParameterInfo[0];
        }

        public EvdeFen.Sql.IResultSet PrepareQuery(SQLQuery query)
        {
            if (this.access != null)
            {
                return this.access.PrepareQuery(query);
            }
            return null;
        }

        /// <summary>
        /// Executes the given query.
        /// 
        /// The query should be already parameterized and optimized.
        /// </summary>
        public IResultSet ExecuteQuery(SQLQuery query, ExpressionList<QueryParameter> parameters, int commandTimeout)
        {
            SqlParser stmt = query.GetQuery();

            int updateResult = 0;

            // Only the first matching statement kind is handled. SELECT returns its own result
            // set; the other kinds return an update count.
            if (stmt.GetSelect() != null)
            {
                return ExecuteSelect(stmt);
            }
            else if (stmt.GetInsert() != null)
            {
                updateResult = this.ExecuteInsert(stmt.GetInsert());
            }
            else if (stmt.GetCreateTable() != null)
            {
                CreateTable(stmt.GetCreateTable());
            }
            else if (stmt.GetDrop() != null)
            {
                DropTable(stmt.GetDrop());
            }

            // INSERT yields 1. CREATE TABLE, DROP and any unrecognized statement yield 0.
            return this.CreateUpdateResult(updateResult);
        }

        /// <summary>
        /// The data lives only in memory, so there is nothing to test, open or close.
        /// </summary>
        public void TestConnection()
        {
        }

        public void Connect()
        {
        }

        public void Disconnect()
        {
        }


        #endregion

        public void Clear()
        {
            // Swapping in a new map drops every table at once.
            tableCache = new TypedHashtable<string, CachedItem>();
        }

        private void AddTable(CachedItem table)
        {
            lock (syncRoot)
            {
                // Lower-casing the key makes "Orders" and "orders" the same table. CachedItem
                // keeps the name with its original casing.
                string n = table.GetName().ToLower();

                tableCache.Put(n, table);
            }
        }

        private void CreateTable(SqlCreateTableStatement stmt)
        {
            SqlTable table = stmt.GetTable();

            string n = table.GetName().ToLower();

            // With IF NOT EXISTS an existing table is left unchanged and no error is raised.
            // Without it, the statement fails.
            if (tableCache.ContainsKey(n))
            {
                if (!stmt.GetCreateIfNotExists())
                {
                    throw ErrorFactory3.Create("ExecuteException", "The table [{0}] already exists.", table.GetName());
                }

                return;
            }

            ExpressionList<ColumnInfo> cols = new ExpressionList<ColumnInfo>();

            // Ordinals follow declaration order. CREATE TABLE t (a INT, b TEXT) gives a ordinal 0
            // and b ordinal 1.
            int ord = 0;

            foreach (SqlColumnDefinition scd in stmt.GetColumnDefinitions())
            {
                ColumnInfo col = ColumnMetadataFactory.BuildColumnInfo(null, null, table.GetName(), scd.ColumnName,
                    scd.ColumnSize, ord++, scd.GetDataTypeAsMIRORELType(),
                    scd.IsKey, false, scd.IsNullable ? "true" : "false", "", "", scd.Scale, false, "false", false);

                cols.Add(col);
            }

            // The new table starts with an empty row list and an explicit column list. GetColumns
            // returns that list even before any row is inserted.
            this.AddTable(new CachedItem(table.GetName(), cols, new ExpressionList<IValueBag>()));
        }

        private void DropTable(SqlDropStatement stmt)
        {
            SqlTable table = stmt.GetTable();

            lock (syncRoot)
            {
                string n = table.GetName().ToLower();

                // Dropping a table that does not exist is silently accepted.
                if (tableCache.ContainsKey(n))
                {
                    tableCache.Remove(n);
                }
            }
        }


        private IResultSet ExecuteSelect(SqlParser query)
        {
            SqlQueryStatement selectStmt = query.GetSelect();

            // Only the statement's single table name is used; rows come from that one cached
            // table.
            string tName = selectStmt.GetTableName();

            ExpressionList<IValueBag> table = new ExpressionList<IValueBag>();
            ColumnInfo[] colset = null;

            lock (syncRoot)
            {
                // create is false, so a SELECT never creates a table.
                CachedItem t = GetTable(tName, false);

                if (t != null)
                {
                    // GetRows returns a new list holding the same row objects. Inserts made after
                    // the lock is released do not change this list.
                    table = t.GetRows();
                    colset = t.GetColumns();
                }
            }

            if (colset == null)
            {
                // Raised when the table is missing, because colset is then still null.
                throw ErrorFactory3.Create("ExecuteException", "Unable to retrieve columns for table [{0}].", tName);
            }

            // Filters.

            table = FilterRows(table, selectStmt.GetCriteria());

            // The column set is registered under the lower-cased name, matching the cache key
            // convention, so formulas and wildcard expansion can resolve the table.
            TypedHashtable<string, ColumnInfoCollection> tables = new TypedHashtable<string, ColumnInfoCollection>();
            tables.Put(tName.ToLower(), new ColumnInfoCollection(colset));

            FormulaRegistry selectResolver = new FormulaRegistry(connection);
            selectResolver.Register(query, tables);

            // Wildcards are expanded against the registered columns before the metadata resolver
            // visits the rewritten SELECT.
            SqlParser parsed = WildcardExpander.RewriteStatement(query, tables, null);

            SqlColumnMetadataResolver callback = new SqlColumnMetadataResolver(connection, selectResolver, null, null, selectStmt.GetTableName(), tables);
            parsed.GetSelect().Accept(callback);

            // The result set reads the already-filtered rows; projection is driven by the
            // rewritten statement.
            IResultSet res = new QueryResultSet(table, parsed.GetSelect(), connection, null);

            return res;
        }

        private int ExecuteInsert(SqlInsertStatement stmt)
        {
            string tname = stmt.GetTable().GetName();

            // Starts from a default row and sets only the columns that have a value.
            IValueBag row = OptionsFactory.CreateDefaultRow();

            foreach (SqlColumn col in stmt.GetColumns())
            {
                string val = col.EvaluateValue().GetValueAsString(null);

                // A value that is null, or whose text is NULL in any letter case, is skipped. That
                // column is then absent from the row, and a later lookup of it reads as missing.
                if (val != null && !val.ToUpper().Equals("NULL"))
                {
                    string fn = ValueHelper.Nb(col.GetColumnName(), true);

                    row.Set(fn, val);
                }
            }

            lock (syncRoot)
            {
                // create is true, so inserting into an unknown table makes one with no stored
                // columns. Its columns are then taken from the names in its first row.
                CachedItem t = GetTable(tname, true);
                t.AddRow(row);
            }

            // Each INSERT adds exactly one row, so the count is fixed at 1.
            int result = 1;

            return result;
        }


        private CachedItem GetTable(string name, bool create)
        {
            // The key is lower-cased, but a table created here keeps the name as given.
            // ExecuteSelect and ExecuteInsert call this while holding syncRoot.
            string n = name.ToLower();

            CachedItem table;

            if (tableCache.ContainsKey(n))
            {
                table = tableCache.Get(n);
            }
            else if (!create)
            {
                return null;
            }
            else
            {
                table = new CachedItem(name, null, new ExpressionList<IValueBag>());
                tableCache.Put(n, table);
            }

            return table;
        }

        private CacheResultSetBase CreateUpdateResult(int updateRowCount)
        {
            // The wrapper carries only the affected-row count; it has no rows.
            CacheResultSetBase rs = new EmptyResultWrapper(updateRowCount);

            return rs;
        }

        /// <summary>
        /// Filters the data as given in the condition.
        /// </summary>
        internal static ExpressionList<IValueBag> FilterRows(ExpressionList<IValueBag> rows, SqlConditionNode condition)
        {
            // A null condition matches every row, because MatchesCondition returns true for
            // anything that is neither an SqlCondition nor an SqlCriteria.
            ExpressionList<IValueBag> newTable = new ExpressionList<IValueBag>();

            foreach (IValueBag map in rows)
            {
                if (MatchesCondition(map, condition))
                {
                    newTable.Add(map);
                }
            }

            return newTable;
        }

        /// <summary>
        /// Filters the record based on the condition.
        /// </summary>
        private static bool MatchesCondition(IValueBag record, SqlExpression condition)
        {
            if (condition is SqlCondition)
            {
                // AND and OR recurse into both sides. A condition with any other logical operator
                // falls through to the final return and matches.
                if (((SqlCondition)condition).GetLogicOp() == SqlLogicalOperator.And)
                {
                    return MatchesCondition(record, ((SqlCondition)condition).GetLeft()) && MatchesCondition(record, ((SqlCondition)condition).GetRight());
                }
                else if (((SqlCondition)condition).GetLogicOp() == SqlLogicalOperator.Or)
                {
                    return MatchesCondition(record, ((SqlCondition)condition).GetLeft()) || MatchesCondition(record, ((SqlCondition)condition).GetRight());
                }
            }
            else if (condition is SqlCriteria)
            {
                SqlCriteria crit = (SqlCriteria)condition;

                // Criteria with a formula on either side cannot be matched against stored strings
                // and are rejected.
                if (crit.GetLeft() is SqlFormulaColumn || crit.GetRight() is SqlFormulaColumn)
                {
                    throw ErrorFactory3.Create("", "This query expression is not supported.");
                }

                string val;

                try
                {
                    // A right side that cannot be evaluated is treated as null, which for equality
                    // matches only rows where the column is missing or null.
                    val = crit.GetRight() == null ? null : crit.GetRight().Evaluate().GetValueAsString(null);
                }
                catch (Exception)
                {
                    val = null;    
                }

                string strippedName = ValueHelper.Nb(crit.GetResolvedLeftName(), true);

                string val_table = null;

                try
                {
                    // An unknown column is not an error here; val_table stays null, as if the
                    // value were missing.
                    val_table = record.GetValue(strippedName);
                }
                catch (ProviderException)
                {
                    // Invalid column. Neglect it.
                }

                // Non-equality operators are delegated by rebuilding the criterion with the row's
                // value as a string literal on the left and evaluating it. A result that cannot be
                // read as a bool counts as false.
                if (crit.GetOperator() != ComparisonType.EQUAL)
                {
                    // LIKE, <>, IN, IS NULL ...: the row's value against the criteria's operator
                    return new SqlCriteria(new SqlValueExpression(SqlValueType.STRING, val_table), crit.GetOperator(), crit.GetCustomOp(), crit.GetRight(), crit.GetEscape()).Evaluate().GetValueAsBool(false);
                }

                if (val == null)
                {
                    // For equality, a null right side matches only a null or missing row value.
                    return val_table == null;
                }

                // Equality is case-insensitive on strings, so WHERE name = 'ABC' matches a row
                // holding "abc".
                return StringHelper.EqualsIgnoreCase(val, val_table);
            }

            return true;
        }
    }
}
