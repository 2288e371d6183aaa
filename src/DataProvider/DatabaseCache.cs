/*
 * Manages a cache database through a DatabaseSession: it creates or reconciles one table per
 * cached query, writes rows into it inside a transaction, and maintains a set of asys_ metadata
 * tables that describe tables, columns, procedures and primary-key constraints. A caching run
 * starts with BeginCache, which opens the connection, ensures the table and turns off auto-commit;
 * ApplyUpdate, ApplyDelete and Apply then write rows through a CacheCommandBuilder, committing in
 * batches; FinishCache commits or rolls back, resets the builder and releases the connection.
 * Connections are reference-counted: each OpenConnection increments openCount and each
 * ReleaseConnection decrements it, so nested helpers can open and release freely while only the
 * outermost release closes the session. Adding a column and dropping a table are serialized across
 * all instances by one static lock.
 */
namespace DataProvider
{
    using System;
    using System.Data;
    using System.Data.Common;
    using System.Threading;

    using EvdeFen.Sql;

    /// <summary>
    /// One instance runs a single caching operation at a time: isCaching rejects a second
    /// BeginCache until FinishCache clears it, and the run's table name, query, handler and command
    /// builder live in instance fields.
    /// </summary>
    internal class DatabaseCache
    {
        /// <summary>
        /// Optional sink used by Log; when it is null every log message is silently dropped.
        /// </summary>
        public ICounterSink Logger = null;
        /// <summary>
        /// Set at the end of BeginCache and cleared in FinishCache's finally block; FinishCache
        /// commits or rolls back only while it is true.
        /// </summary>
        private bool isCaching = false;
        /// <summary>
        /// Rebuilt on each real open as the provider name followed by a bracketed description of
        /// the connection string, and reused by the open, release and close log messages.
        /// </summary>
        private string connectionDescription;
        /// <summary>
        /// Every statement, reader, transaction call and identifier quoting goes through this
        /// session; it is created once in the constructor and never replaced.
        /// </summary>
        private DatabaseSession session;
        /// <summary>
        /// Copied from BeginCache's commitAlways argument; when true FinishCache commits even if it
        /// is called with commit set to false.
        /// </summary>
        private bool commitOnFinish = false;
        /// <summary>
        /// Receives Notify messages and the OnInsert, OnUpdate and OnDelete callbacks; FinishCache
        /// sets it to null, so Notify does nothing outside a run.
        /// </summary>
        private IResultSetHandler handler;
        /// <summary>
        /// Built with a reference to this instance; BeginCache replaces it for every run and
        /// FinishCache resets its commands.
        /// </summary>
        private CacheCommandBuilder commandBuilder;
        /// <summary>
        /// The query of the current run, handed out by GetStatement and cleared by FinishCache.
        /// </summary>
        private SqlStatement statement;

        /// <summary>
        /// Uses the default database kind and a fresh ProviderOptions2, so identifier-case settings
        /// come from those defaults.
        /// </summary>
        public DatabaseCache(string driver, string connectionString)
            : this(driver, connectionString, CacheDbType.Default, new ProviderOptions2())
        {
        }

        /// <summary>
        /// Validates both settings before anything else, then builds the session; ApplyOptions has
        /// to follow the session's creation because it configures the session's dialect.
        /// </summary>
        public DatabaseCache(string driver, string connectionString, CacheDbType kind, ProviderOptions2 cacheOptions)
        {
            // A null or empty driver fails here, before any session or connection exists.
            if ((driver == null) || (driver.Length <= 0))
            {
                throw ErrorFactory3.New("CacheException", "No driver for the cache database was configured. Set this with the CacheDriver property.");
            }

            // A null or empty connection string is rejected the same way.
            if ((connectionString == null) || (connectionString.Length <= 0))
            {
                throw ErrorFactory3.New("CacheException", "The connection string to the cache was not configured. Set this with the CacheConnection property.");
            }

            this.session = new DatabaseSession(driver, connectionString, kind, cacheOptions);
            // Applies the identifier-case options to the new session's dialect and stores them for
            // CreateTable and CheckCommitBatch.
            this.ApplyOptions(cacheOptions);
            this.commandBuilder = new CacheCommandBuilder(this);
        }

        /// <summary>
        /// Name of the table the active run writes to; EnsureChangeSet refuses writes while it is
        /// null or empty, and FinishCache clears it before committing.
        /// </summary>
        private string changeSetName = null;
        /// <summary>
        /// Counts nested opens since the last real open. Example: BeginCache opens (1), TableExists
        /// opens (2) and releases (1), and FinishCache releases (0), which closes the session.
        /// </summary>
        private int openCount = 0;
        /// <summary>
        /// When true, ReleaseConnection neither decrements the count nor closes the session; only
        /// Disconnect closes it then.
        /// </summary>
        private bool keepOpen = false;
        private int rowLimit = 5000;

        public bool CloseOnDispose = true;

        private TypedHashtable<string, ExpressionList<string>> tableColumns =
            new TypedHashtable<string, ExpressionList<string>>();

        /// <summary>
        /// Replaced wholesale by ApplyOptions; CreateTable reads IsCacheEnabled from it and
        /// CheckCommitBatch reads GetRetryCount as the batch size.
        /// </summary>
        private ProviderOptions2 options = new ProviderOptions2();
        /// <summary>
        /// Number of writes since the last batch commit; CheckCommitBatch increments and resets it.
        /// </summary>
        private int pendingRows = 0;
        /// <summary>
        /// When true, BeginCache leaves auto-commit as it is, FinishCache neither commits nor rolls
        /// back, and CheckCommitBatch never commits.
        /// </summary>
        internal bool IsPassThrough = false;

        /// <summary>
        /// The steps run in a fixed order: store the query and table name, open the connection,
        /// create or reconcile the table, then turn off auto-commit so the row writes that follow
        /// share one transaction. isCaching is set only after all of these succeed, so a failure in
        /// EnsureTable leaves no run marked active.
        /// </summary>
        public void BeginCache(string tableName, SqlStatement query, ColumnInfo[] columns, bool alterSchema,
            bool commitAlways, IResultSetHandler resultHandler)
        {
            // Overlapping runs are refused because the table name, handler and builder of the
            // active run would be overwritten.
            if (this.isCaching)
            {
                throw ErrorFactory3.New("CacheException",
                    "Cannot cache until the previous caching operation has completed.");
            }

            this.statement = query;
            this.changeSetName = tableName;
            this.handler = resultHandler;
            this.OpenConnection();
            // Schema work runs before auto-commit is switched off below.
            this.EnsureTable(tableName, this.statement, columns, alterSchema);
            if (!this.IsPassThrough)
            {
                this.session.SetAutoCommit(false);
            }

            this.isCaching = true;
            // A fresh builder is made for every run, so commands built for an earlier table are
            // not reused.
            this.commandBuilder = new CacheCommandBuilder(this);
            this.commitOnFinish = commitAlways;
        }

        public SqlStatement GetStatement()
        {
            return this.statement;
        }

        /// <summary>
        /// Each change flag decides whether its setting is pushed to the dialect's rebuild options:
        /// change flag 1 sets upper-case identifier storage from IsInitialized and change flag 2
        /// sets lower-case storage from IsDirty. Case preservation is always set, from
        /// IsForceReload, whatever flags are present.
        /// </summary>
        internal void ApplyOptions(ProviderOptions2 newOptions)
        {
            this.options = newOptions;
            bool flag;
            if (this.options.HasChangeFlag(1))
            {
                flag = this.options.IsInitialized();
                this.session.GetDialect().GetRebuildOptions().SetStoresUpperCaseIdentifiers(flag);
            }

            if (this.options.HasChangeFlag(2))
            {
                flag = this.options.IsDirty();
                this.session.GetDialect().GetRebuildOptions().SetStoresLowercaseIdentifiers(flag);
            }

            this.session.GetDialect().SetPreserveCase(this.options.IsForceReload());
        }

        internal ProviderOptions2 GetOptions()
        {
            return this.options;
        }

        public string GetChangeSetName()
        {
            return this.changeSetName;
        }

        /// <summary>
        /// Clears changeSetName first, so EnsureChangeSet rejects further writes even if the commit
        /// throws. The transaction is committed when either commit or commitOnFinish is true and
        /// rolled back otherwise. The finally block always resets the builder, clears the run state
        /// and releases the connection that BeginCache opened; an exception from Commit or Rollback
        /// still reaches the caller after that cleanup.
        /// </summary>
        public void FinishCache(bool commit)
        {
            try
            {
                this.changeSetName = null;
                // With no active run, or in pass-through mode, there is nothing to commit, but the
                // finally block still runs and still releases one connection count.
                if (this.isCaching && !this.IsPassThrough)
                {
                    if (commit || this.commitOnFinish)
                    {
                        this.session.Commit();
                    }
                    else
                    {
                        this.session.Rollback();
                    }
                }
            }
            finally
            {
                if (this.commandBuilder != null)
                {
                    // A failure while resetting commands is swallowed so that the state below is
                    // still cleared and the connection is still released.
                    try
                    {
                        this.commandBuilder.ResetCommands();
                    }
                    catch (Exception)
                    {
                    }
                }

                this.isCaching = false;
                this.statement = null;
                this.handler = null;
                this.ReleaseConnection();
            }
        }

        /// <summary>
        /// Only the first open of a closed session connects: it logs the description and resets the
        /// count to 0 before the increment, so a fresh connection always starts at 1; later calls
        /// only add one.
        /// </summary>
        public virtual void OpenConnection()
        {
            if (this.session.IsClosed())
            {
                this.session.Open();
                this.connectionDescription = this.session.GetDialect().GetProviderName() + "[" + ValueHelper.DescribeConnection(this.session.ConnectionString2()) + "]";
                this.Log(ValueHelper.Format(
                    "Opening connection: {0}.",
                    this.connectionDescription),
                    4);
                this.openCount = 0;
            }

            this.openCount++;
        }

        /// <summary>
        /// Decrements the count and closes the session once it reaches zero or below. Example: with
        /// the count at 2, the first call leaves 1 open and the second closes it. A closed session
        /// or keepOpen makes the call a no-op.
        /// </summary>
        public virtual void ReleaseConnection()
        {
            if (!this.session.IsClosed() && !this.keepOpen)
            {
                if ((this.openCount = this.openCount - 1) <= 0)
                {
                    this.session.Close();
                    this.Log(ValueHelper.Format(
                        "Releasing connection: {0}.",
                        this.connectionDescription),
                        4);
                }
            }
        }

        /// <summary>
        /// Closes the session regardless of how many opens are outstanding and resets the count, so
        /// the next OpenConnection reconnects and starts counting from 1.
        /// </summary>
        public virtual void Disconnect()
        {
            if ((this.session != null) && !this.session.IsClosed())
            {
                this.Log(ValueHelper.Format(
                    "Closing connection: {0}.",
                    this.connectionDescription),
                    2);
                this.openCount = 0;
                this.session.Close();
            }
        }

        internal DatabaseSession GetDriver()
        {
            return this.session;
        }

        /// <summary>
        /// Runs the query with log level 2 and returns the reader the session holds; the caller is
        /// responsible for closing it.
        /// </summary>
        public virtual IDataReader ExecuteReader(
            string sql,
            CommandBehavior behavior,
            ExpressionList<QueryParameter> parameters)
        {
            return this.ExecuteReaderRaw(sql, behavior, parameters, 2);
        }

        /// <summary>
        /// The same as ExecuteReader with a caller-chosen log level; a null parameter list is
        /// allowed because ConvertParameters turns it into an empty list.
        /// </summary>
        public virtual IDataReader ExecuteReaderRaw(
            string sql,
            CommandBehavior behavior,
            ExpressionList<QueryParameter> parameters,
            int logLevel)
        {
            return this.ExecuteReaderCore(sql, behavior, this.ConvertParameters(parameters), logLevel);
        }

        private IDataReader ExecuteReaderCore(
            string sql,
            CommandBehavior behavior,
            ExpressionList<QueryParameter2> parameters,
            int logLevel)
        {
            // Leaves the result in the session, which is why the reader is fetched from the
            // session on the next line.
            this.RunQuery(sql, behavior, parameters, logLevel);
            return this.session.GetReader();
        }

        /// <summary>
        /// Treats sql as a stored-procedure name: it is prepared with PrepareStoredProcedure
        /// instead of Prepare. The query is logged before the connection check, so a call on a
        /// closed session still logs, and this path throws a plain Exception rather than one from
        /// ErrorFactory3.
        /// </summary>
        public virtual IDataReader ExecuteBatchReader(
            string sql,
            CommandBehavior behavior,
            ExpressionList<QueryParameter> parameters)
        {
            ExpressionList<QueryParameter2> converted = this.ConvertParameters(parameters);
            this.Log(this.DescribeQuery(sql, converted), 2);
            if (this.session.IsClosed())
            {
                throw new Exception("You must first connect.");
            }

            this.session.PrepareStoredProcedure(sql);
            this.session.SetCommandBehavior(behavior);
            foreach (QueryParameter2 parameter in converted)
            {
                this.session.AddParameterObject(parameter);
            }

            this.session.ExecuteReader();
            return this.session.GetReader();
        }

        /// <summary>
        /// Returns the session's affected-row count after the statement runs.
        /// </summary>
        public virtual int ExecuteNonQuery(string sql, ExpressionList<QueryParameter> parameters)
        {
            return this.Execute(sql, this.ConvertParameters(parameters));
        }

        /// <summary>
        /// Always returns a list, empty for null input, which lets RunQuery and RunCommand
        /// enumerate parameters without a null check. Each parameter keeps its name, takes its
        /// original value, and has its data type cast straight to DbType.
        /// </summary>
        private ExpressionList<QueryParameter2> ConvertParameters(ExpressionList<QueryParameter> parameters)
        {
            ExpressionList<QueryParameter2> result = new ExpressionList<QueryParameter2>();
            if (parameters != null)
            {
                foreach (QueryParameter parameter in parameters)
                {
                    QueryParameter2 converted
                        = new QueryParameter2((DbType)parameter.GetDataType(), parameter.GetOriginalValue());

                    converted.SetParameterName(parameter.GetName());
                    result.Add(converted);
                }
            }

            return result;
        }

        /// <summary>
        /// Non-query statements issued through this overload are logged at level 4.
        /// </summary>
        private int Execute(string sql, ExpressionList<QueryParameter2> parameters)
        {
            return this.Execute(sql, parameters, 4);
        }

        /// <summary>
        /// Logs, checks that the session is open, prepares the text, binds the parameters in list
        /// order, executes and returns the affected count. A null parameter list is accepted here
        /// and binds nothing; the log line is written even when the connection check then throws.
        /// </summary>
        private int Execute(string sql, ExpressionList<QueryParameter2> parameters, int logLevel)
        {
            this.Log(this.DescribeQuery(sql, parameters), logLevel);
            if (this.session.IsClosed())
            {
                throw ErrorFactory3.New("ExecuteException", "You must first connect.");
            }

            this.session.Prepare(sql, false);
            if (parameters != null)
            {
                foreach (QueryParameter2 parameter in parameters)
                {
                    this.session.AddParameterObject(parameter);
                }
            }

            this.session.ExecuteNonQuery();
            return this.session.GetAffectedCount();
        }

        /// <summary>
        /// Runs a command already built by the CacheCommandBuilder instead of preparing text; sql
        /// is used only for the log line, so it must describe the command but is never executed
        /// itself.
        /// </summary>
        private int Execute(DbCommand command, string sql, ExpressionList<QueryParameter2> parameters)
        {
            this.Log(this.DescribeQuery(sql, parameters), 4);
            if (this.session.IsClosed())
            {
                throw ErrorFactory3.New("ExecuteException", "You must first connect.");
            }

            this.session.SetCommand(command);
            if (parameters != null)
            {
                foreach (QueryParameter2 parameter in parameters)
                {
                    this.session.AddParameterObject(parameter);
                }
            }

            this.session.ExecuteNonQuery();
            return this.session.GetAffectedCount();
        }

        /// <summary>
        /// Reader counterpart of the DbCommand overload of Execute: the rows stay in the session,
        /// and the caller must call Read and CloseReader before the next command. Parameters must
        /// not be null here because the list is enumerated without a check.
        /// </summary>
        private void RunCommand(
            DbCommand command,
            string sql,
            CommandBehavior behavior,
            ExpressionList<QueryParameter2> parameters,
            int logLevel)
        {
            this.Log(this.DescribeQuery(sql, parameters), logLevel);
            if (this.session.IsClosed())
            {
                throw ErrorFactory3.New("ExecuteException", "You must first connect.");
            }

            this.session.SetCommand(command);
            this.session.SetCommandBehavior(behavior);
            foreach (QueryParameter2 parameter in parameters)
            {
                this.session.AddParameterObject(parameter);
            }

            this.session.ExecuteReader();
        }

        /// <summary>
        /// Logs at level 2.
        /// </summary>
        private void RunCommand(DbCommand command, string sql, CommandBehavior behavior, ExpressionList<QueryParameter2> parameters)
        {
            this.RunCommand(command, sql, behavior, parameters, 2);
        }

        public int GetAffectedCount()
        {
            return this.session.GetAffectedCount();
        }

        /// <summary>
        /// Text-based reader path used by ExecuteReaderCore; the parameters must be non-null, which
        /// ConvertParameters guarantees.
        /// </summary>
        private void RunQuery(string sql, CommandBehavior behavior, ExpressionList<QueryParameter2> parameters, int logLevel)
        {
            this.Log(this.DescribeQuery(sql, parameters), logLevel);
            if (this.session.IsClosed())
            {
                throw ErrorFactory3.New("ExecuteException", "You must first connect.");
            }

            this.session.Prepare(sql, false);
            this.session.SetCommandBehavior(behavior);
            foreach (QueryParameter2 parameter in parameters)
            {
                this.session.AddParameterObject(parameter);
            }

            this.session.ExecuteReader();
        }

        private string DescribeQuery(string sql, ExpressionList<QueryParameter2> parameters)
        {
            SqlTextBuilder text = new SqlTextBuilder();
            text.Append(MessageCatalog.Format("Executing cache query: [{0}] ", sql));
            if ((parameters != null) && (parameters.GetCount() > 0))
            {
                bool first = true;
                SqlTextBuilder args = new SqlTextBuilder();
                for (int index = 1; index <= parameters.GetCount(); index++)
                {
                    if (!first)
                    {
                        args.Append(",");
                    }

                    QueryParameter2 parameter = parameters.GetItem(index - 1);
                    string name
                        = (parameter.GetParameterName() == null) ? "p" + index : parameter.GetParameterName();

                    string value
                        = (parameter.GetParameterValue() == null) ? "NULL" : parameter.GetParameterValue().ToString();

                    args.Append(name).Append("=").Append("'").Append(value).Append("'");
                    first = false;
                }

                text.Append(MessageCatalog.Format("Args: [{0}].", args.ToString()));
            }

            string result = text.ToString();
            return result;
        }

        /// <summary>
        /// Delete-tracking queries of type SqlGetDeletedStatement skip table handling entirely;
        /// otherwise a missing table is created from the column list and an existing one is
        /// reconciled with the query.
        /// </summary>
        private void EnsureTable(
            string tableName,
            SqlStatement query,
            ColumnInfo[] columns,
            bool alterSchema)
        {
            if (!(query is SqlGetDeletedStatement))
            {
                if (!this.TableExists(tableName))
                {
                    this.CreateTable(tableName, columns);
                }
                else
                {
                    this.UpdateSchema(tableName, query, columns, alterSchema);
                }
            }
        }

        /// <summary>
        /// Probes the table with a query that returns no rows; if building or running the probe
        /// throws for any reason, including a closed or failing connection, the table is reported
        /// as missing. The finally block releases the connection before closing the reader and
        /// ignores errors from either step.
        /// </summary>
        public bool TableExists(string tableName)
        {
            IDataReader reader = null;
            bool exists = false;
            try
            {
                this.OpenConnection();
                DbProvider dialect = this.GetDriver().GetDialect();
                // A null name is treated as empty, and closing brackets are doubled so the name
                // stays inside the bracketed identifier: a]b becomes [a]]b].
                string escapedName = (tableName ?? string.Empty).Replace("]", "]]");
                string sql
                    = dialect.BuildSelectSql(SqlParser.Parse("SELECT * FROM [" + escapedName + "] WHERE 0=1"));

                // Passing null parameters is allowed because ExecuteReaderRaw converts them to an
                // empty list.
                reader = this.ExecuteReaderRaw(sql, CommandBehavior.Default, null, 4);
                exists = true;
            }
            catch (Exception)
            {
                exists = false;
            }
            finally
            {
                try
                {
                    this.ReleaseConnection();
                }
                catch (Exception)
                {
                }

                if (reader != null)
                {
                    try
                    {
                        reader.Close();
                    }
                    catch (Exception)
                    {
                    }
                }
            }

            return exists;
        }

        /// <summary>
        /// Builds one CREATE TABLE statement in which every column gets the SQL type the session
        /// maps from its data type, size, precision and scale, and key columns are gathered for a
        /// composite primary key. Example: key column Id and plain column Name produce CREATE TABLE
        /// t (Id type, Name type, PRIMARY KEY (Id)) with quoted names. The handler sees the
        /// statement at level 3 before it runs, and the connection count is released even if
        /// execution fails.
        /// </summary>
        private void CreateTable(string tableName, ColumnInfo[] columns)
        {
            this.OpenConnection();
            SqlTextBuilder sql = new SqlTextBuilder();
            SqlTextBuilder keys = new SqlTextBuilder();
            sql.Append("CREATE TABLE ").Append(this.session.QuoteIdentifier2(tableName)).Append(" (");
            bool first = true;
            try
            {
                for (int index = 0; index < columns.Length; index++)
                {
                    if (!first)
                    {
                        sql.Append(", ");
                    }

                    string columnName = columns[index].GetColumnName();
                    string typeName
                        = this.session.GetSqlTypeName(
                            columns[index].GetDataType(),
                            columns[index].GetColumnSize(),
                            columns[index].GetPrecision(),
                            columns[index].GetScale());

                    sql.Append(this.session.QuoteIdentifier2(columnName)).Append(" ").Append(typeName);
                    if (columns[index].GetIsKey())
                    {
                        if (keys.Length() > 0)
                        {
                            keys.Append(", ");
                        }

                        keys.Append(this.session.QuoteIdentifier2(columnName));
                    }

                    first = false;
                }

                // The primary-key clause is added only when there are key columns and
                // IsCacheEnabled is true; its closing "))" closes both the key list and the column
                // list, while the else branch closes only the column list.
                if ((keys.Length() > 0) && this.options.IsCacheEnabled())
                {
                    sql.Append(", PRIMARY KEY (").Append(keys).Append("))");
                }
                else
                {
                    sql.Append(")");
                }

                this.Notify(3, sql.ToString());
                this.Execute(sql.ToString(), new ExpressionList<QueryParameter2>(), 2);
            }
            finally
            {
                this.ReleaseConnection();
            }
        }

        /// <summary>
        /// CompareColumns fills the added and removed lists; a name present in both is reported to
        /// the handler as a possible rename. Added columns need alterSchema and ALTER TABLE
        /// support, otherwise the run fails; removed columns are passed to DropColumn only when the
        /// session reports nested-transaction support.
        /// </summary>
        private void UpdateSchema(
            string tableName,
            SqlStatement query,
            ColumnInfo[] columns,
            bool alterSchema)
        {
            ExpressionList<SqlColumn> addedColumns = new ExpressionList<SqlColumn>();
            ExpressionList<string> removedColumns = new ExpressionList<string>();
            SqlCollection<SqlColumn> queryColumns = query.GetColumns();
            this.CompareColumns(tableName, query, addedColumns, removedColumns);
            foreach (SqlColumn added in addedColumns)
            {
                foreach (string removed in removedColumns)
                {
                    // A rename is suspected when an added query column's metadata column name
                    // equals a removed cached name, ignoring case; the inner break stops at the
                    // first match for that added column.
                    if ((added.GetMetadata() != null)
                        && added
                            .GetMetadata()
                            .GetInfo()
                            .GetColumnName()
                            .ToLower()
                            .Equals(removed.ToLower()))
                    {
                        this.Notify(
                            4,
                            "Possible renaming of columns was detected. Columns have been added and removed from the table. Column: [" + added
                                .GetMetadata()
                                .GetInfo()
                                .GetColumnName() + "].");
                        break;
                    }
                }
            }

            try
            {
                if (addedColumns.GetCount() > 0)
                {
                    // This throw sits inside the try block, so the catch below rewraps it with the
                    // "Unable to alter the table schema" message.
                    if (!alterSchema || !this.session.SupportsAlterTable())
                    {
                        throw ErrorFactory3.New("EnsureSchemaException",
                            "Unable to cache data. The table schema has been modified.");
                    }

                    foreach (SqlColumn added in addedColumns)
                    {
                        // The added column's position in the query's column list is used to index
                        // the columns array, so columns must be parallel to query.GetColumns();
                        // the new column is named after the column's alias.
                        int index = queryColumns.IndexOf(added);
                        if (index > -1)
                        {
                            string typeName
                                = this.session.GetSqlTypeName(
                                    columns[index].GetDataType(),
                                    columns[index].GetColumnSize(),
                                    columns[index].GetPrecision(),
                                    columns[index].GetScale());

                            this.AddColumn(tableName, added.GetAlias(), typeName);
                        }
                    }
                }

                if ((removedColumns.GetCount() > 0) && this.session.SupportsNestedTransactions())
                {
                    foreach (string removed in removedColumns)
                    {
                        this.DropColumn(tableName, removed);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure while adding or dropping columns becomes an EnsureSchemaException
                // carrying the original message.
                throw ErrorFactory3.Create("EnsureSchemaException",
                    "Unable to alter the table schema. Error: {0}",
                    ValueHelper.GetMessage(ex));
            }
        }

        /// <summary>
        /// Reads the cached table's schema without rows, logs type or size mismatches between
        /// cached columns and query columns matched by alias, then diffs names case-insensitively.
        /// Query aliases missing from the cache go to addedColumns and cached names missing from
        /// the query go to removedColumns. Returns 1 when anything was added, otherwise -1 when
        /// something was removed, otherwise 0. Example: cached A, B and query aliases a, C give
        /// added [C], removed [B] and a result of 1.
        /// </summary>
        internal int CompareColumns(
            string tableName,
            SqlStatement query,
            ExpressionList<SqlColumn> addedColumns,
            ExpressionList<string> removedColumns)
        {
            this.OpenConnection();
            try
            {
                string sql
                    = "SELECT * FROM " + this.session.QuoteIdentifier2(tableName) + " WHERE 0=1";

                IDataReader reader
                    = this.ExecuteReaderRaw(sql, CommandBehavior.SchemaOnly, null, 4);

                ExpressionList<string> cachedNames = new ExpressionList<string>();
                int fieldCount = reader.FieldCount;
                for (int field = 0; field < fieldCount; field++)
                {
                    cachedNames.Add(reader.GetName(field));
                }

                DataTable schema = reader.GetSchemaTable();
                for (int row = 0; row < fieldCount; row++)
                {
                    // The schema table has one row per result field in field order, which is why
                    // the same row index serves as the field index.
                    Type type = (Type)schema.Rows[row]["DataType"];
                    int cachedType;
                    try
                    {
                        // The cached column's .NET type is mapped to a DbType code so it can be
                        // compared with the query column's data type.
                        cachedType = (int)SqlUtilities.ToDbType(type);
                    }
                    catch
                    {
                        // A type with no mapping falls back to code 13 so the comparison below
                        // still runs instead of aborting.
                        cachedType = 13;
                    }

                    string columnName = schema.Rows[row]["ColumnName"] as string;
                    int columnSize = (int)schema.Rows[row]["ColumnSize"];
                    foreach (SqlColumn column in query.GetColumns())
                    {
                        // Query columns without metadata have nothing to compare against and are
                        // skipped.
                        if (column.GetMetadata() == null)
                        {
                            continue;
                        }

                        ColumnInfo info
                            = column.GetMetadata().GetInfo();

                        if (ValueHelper.EqualsIgnoreCase(columnName, column.GetAlias()))
                        {
                            string dataTypeName = info.GetDataTypeName();
                            int dataType = info.GetDataType();
                            // Mismatches are only logged at level 1 and never change the added or
                            // removed lists; size is checked only when the type codes match and
                            // equal 16.
                            if (dataType != cachedType)
                            {
                                this.Log(MessageCatalog.Format(
                                    "Column {0} datatype '{1}' does not match the datatype found in the cache.",
                                    column.GetColumnName(),
                                    dataTypeName),
                                    1);
                            }
                            else if ((dataType == 16) && (columnSize != info.GetColumnSize()))
                            {
                                this.Log(MessageCatalog.Format(
                                    "Column {0} size ({1}) does not match the column size found in the cache ({2}).",
                                    column.GetColumnName(),
                                    info.GetColumnSize(),
                                    columnSize),
                                    1);
                            }
                        }
                    }
                }

                // The reader is closed here, and the name diff below works only from the collected
                // cachedNames.
                reader.Close();
                SqlCollection<SqlColumn> queryColumns = query.GetColumns();
                foreach (SqlColumn column in queryColumns)
                {
                    string alias = column.GetAlias();
                    bool found = false;
                    for (int index = 0; index < cachedNames.GetCount(); index++)
                    {
                        if (ByteConverter.EqualsIgnoreCase(cachedNames.GetItem(index), alias))
                        {
                            found = true;
                            break;
                        }
                    }

                    if (!found)
                    {
                        addedColumns.Add(column);
                    }
                }

                foreach (string cachedName in cachedNames)
                {
                    bool found = false;
                    foreach (SqlColumn column in queryColumns)
                    {
                        if (ByteConverter.EqualsIgnoreCase(cachedName, column.GetAlias()))
                        {
                            found = true;
                            break;
                        }
                    }

                    if (!found)
                    {
                        removedColumns.Add(cachedName);
                    }
                }
            }
            finally
            {
                this.ReleaseConnection();
            }

            return (addedColumns.GetCount() > 0)
                ? 1 : ((removedColumns.GetCount() > 0) ? -1 : 0);
        }

        /// <summary>
        /// Passes drop=true, which only notifies the handler; no SQL is issued to remove the
        /// column.
        /// </summary>
        private void DropColumn(string tableName, string columnName)
        {
            this.AlterColumn(tableName, columnName, null, true);
        }

        private void AddColumn(string tableName, string columnName, string typeName)
        {
            this.AlterColumn(tableName, columnName, typeName, false);
        }

        /// <summary>
        /// The drop path only reports at level 4 that the column will stay in the database. The add
        /// path builds ALTER TABLE ... ADD with quoted table and column names plus the given type,
        /// shows it to the handler at level 3, and runs it under the static lock with its own
        /// open/release pair.
        /// </summary>
        private void AlterColumn(string tableName, string columnName, string typeName, bool drop)
        {
            string sql;
            bool lockTaken;
            if (drop)
            {
                this.Notify(4, "Column '" + columnName
                    + "' is missing. This column will not be dropped from the database.");
            }
            else
            {
                sql
                    = "ALTER TABLE " + this.session.QuoteIdentifier2(tableName)
                    + " ADD " + this.session.QuoteIdentifier2(columnName) + " " + typeName;

                this.Notify(3, sql);
                lockTaken = false;
                try
                {
                    // The ref form of Monitor.Enter sets lockTaken only once the lock is held, so
                    // the finally block exits only a lock that was actually acquired.
                    Monitor.Enter(syncRoot, ref lockTaken);
                    this.OpenConnection();
                    try
                    {
                        this.Execute(sql, null);
                    }
                    finally
                    {
                        this.ReleaseConnection();
                    }
                }
                finally
                {
                    if (lockTaken)
                    {
                        Monitor.Exit(syncRoot);
                    }
                }
            }
        }

        /// <summary>
        /// Messages are dropped when no handler is set, which is always the case outside a run
        /// after FinishCache.
        /// </summary>
        private void Notify(int level, string message)
        {
            if (this.handler != null)
            {
                this.handler.OnMessage(level, message);
            }
        }

        /// <summary>
        /// Allowed only during an active run; removes every row from the run's table through the
        /// same session, so it follows the commit mode BeginCache set.
        /// </summary>
        public void ClearChangeSet()
        {
            this.EnsureChangeSet();
            string sql
                = ValueHelper.Format(
                    "DELETE FROM {0}",
                    this.session.QuoteIdentifier2(this.changeSetName));

            this.Execute(sql, new ExpressionList<QueryParameter2>());
        }

        /// <summary>
        /// Holds the static lock for the whole check and drop, so it cannot interleave with a
        /// column addition from another instance. A table that does not exist is left alone without
        /// error; TableExists nests its own open and release inside this one.
        /// </summary>
        public void DropTable(string tableName)
        {
            bool lockTaken = false;
            try
            {
                Monitor.Enter(syncRoot, ref lockTaken);
                this.OpenConnection();
                try
                {
                    if (this.TableExists(tableName))
                    {
                        this.Execute("DROP TABLE " + this.session.QuoteIdentifier2(tableName), null);
                    }
                }
                finally
                {
                    this.ReleaseConnection();
                }
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(syncRoot);
                }
            }
        }

        /// <summary>
        /// Every write path calls this; a run must be active, that is, BeginCache was called and
        /// FinishCache has not yet cleared the name.
        /// </summary>
        private void EnsureChangeSet()
        {
            if (ValueHelper.IsNullOrEmpty(this.changeSetName))
            {
                throw ErrorFactory3.New("EnsureChangeSetException",
                    "Can only modify cache while in a changeset that is active");
            }
        }

        /// <summary>
        /// Batching applies only outside pass-through mode and when GetRetryCount is positive. The
        /// check runs before each write: once pendingRows reaches the limit, the earlier writes are
        /// committed, auto-commit is switched off again for the next transaction and the counter
        /// restarts. Example with a limit of 3: writes 1 to 3 raise the count to 3, and write 4
        /// first commits those three, then counts itself as 1.
        /// </summary>
        private void CheckCommitBatch()
        {
            if (!this.IsPassThrough && (this.options.GetRetryCount() > 0))
            {
                if (this.pendingRows >= this.options.GetRetryCount())
                {
                    this.session.Commit();
                    this.Log("Submitting Transaction: ", 2);
                    this.session.SetAutoCommit(false);
                    this.pendingRows = 0;
                }

                this.pendingRows++;
            }
        }

        /// <summary>
        /// Inserts one row. The handler's OnInsert is called before EnsureChangeSet, so it fires
        /// even when the run check then throws; the batch check comes before the insert, so a batch
        /// commit never includes this row.
        /// </summary>
        public void ApplyUpdate(IResultSet row)
        {
            if (this.handler != null)
            {
                this.handler.OnInsert(this.changeSetName, row);
            }

            this.EnsureChangeSet();
            this.CheckCommitBatch();
            // The parameter values are taken from the builder right after it returns the command
            // for this row; the insert SQL text is passed only for logging.
            DbCommand command = this.commandBuilder.GetInsertCommand(row);
            ExpressionList<QueryParameter2> parameters = this.commandBuilder.GetCachedRows();
            this.Execute(command, this.commandBuilder.GetInsertSql(), parameters);
        }

        /// <summary>
        /// Deletes one row with the same sequence as ApplyUpdate: handler callback, run check,
        /// batch check, then the builder's delete command and parameters.
        /// </summary>
        public void ApplyDelete(IResultSet row)
        {
            if (this.handler != null)
            {
                this.handler.OnDelete(this.changeSetName, row);
            }

            this.EnsureChangeSet();
            this.CheckCommitBatch();
            DbCommand command = this.commandBuilder.GetDeleteCommand(row);
            ExpressionList<QueryParameter2> parameters = this.commandBuilder.GetCachedRows();
            this.Execute(command, this.commandBuilder.GetDeleteSql(), parameters);
        }

        /// <summary>
        /// Runs the builder's select for the row's key and reports whether at least one row came
        /// back. A null select command counts as not present, so Apply falls back to an insert. The
        /// reader is closed before returning so the next command can use the session.
        /// </summary>
        private bool RowExists(IResultSet row)
        {
            DbCommand command = this.commandBuilder.GetSelectCommand(row);
            if (command == null)
            {
                return false;
            }

            ExpressionList<QueryParameter2> parameters = this.commandBuilder.GetCachedRows();
            this.RunCommand(command, this.commandBuilder.GetSelectSql(), CommandBehavior.Default, parameters, 5);
            bool exists = this.session.Read();
            this.session.CloseReader();
            return exists;
        }

        /// <summary>
        /// Updates one row after the usual callback, run check and batch check. When the builder
        /// reports GetNeedsRefresh, the update command runs as a reader and the result is 1 if it
        /// returned a row and 0 otherwise; in all other cases it is the affected-row count.
        /// </summary>
        private int UpdateRow(IResultSet row)
        {
            if (this.handler != null)
            {
                this.handler.OnUpdate(this.changeSetName, row);
            }

            this.EnsureChangeSet();
            this.CheckCommitBatch();
            DbCommand command = this.commandBuilder.GetUpdateCommand(row);
            ExpressionList<QueryParameter2> parameters = this.commandBuilder.GetCachedRows();
            if (this.commandBuilder.GetNeedsRefresh())
            {
                this.RunCommand(command, this.commandBuilder.GetUpdateSql(), CommandBehavior.Default, parameters);
                bool updated = this.session.Read();
                this.session.CloseReader();
                return updated ? 1 : 0;
            }
            else
            {
                return this.Execute(command, this.commandBuilder.GetUpdateSql(), parameters);
            }
        }

        /// <summary>
        /// Delegates SQL generation for the parsed query to the session.
        /// </summary>
        public virtual string TranslateQuery(SqlParser query)
        {
            return this.session.BuildSql(query);
        }

        /// <summary>
        /// Executes the SQL that the session's RenameTable builds from tableName and newName,
        /// inside its own open/release pair.
        /// </summary>
        public void RunScript(string tableName, string newName)
        {
            this.OpenConnection();
            try
            {
                string sql = this.session.RenameTable(tableName, newName);
                this.Execute(sql, null);
            }
            finally
            {
                this.ReleaseConnection();
            }
        }

        /// <summary>
        /// Upsert: the key-based existence check chooses between update and insert. Only the chosen
        /// write calls CheckCommitBatch, so each Apply counts as one write toward the batch limit.
        /// </summary>
        public void Apply(IResultSet row)
        {
            this.EnsureChangeSet();
            if (this.RowExists(row))
            {
                this.UpdateRow(row);
            }
            else
            {
                this.ApplyUpdate(row);
            }
        }

        /// <summary>
        /// Counts table names that start with asys_table, ignoring case; CreateSystemTables creates
        /// two such tables, asys_tables and asys_tablecolumns, so two or more matches count as
        /// present. Any exception yields false, and the finally block releases the connection even
        /// on the early return.
        /// </summary>
        public bool AreSystemTablesPresent()
        {
            try
            {
                this.OpenConnection();
                string[] tableNames = this.session.GetTableNames();
                int systemTables = 0;
                for (int index = 0; index < tableNames.Length; index++)
                {
                    string name = tableNames[index];
                    if (name.ToLower().StartsWith("asys_table"))
                    {
                        systemTables++;
                    }
                }

                if (systemTables >= 2)
                {
                    return true;
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                this.ReleaseConnection();
            }

            return false;
        }

        /// <summary>
        /// Creates the six metadata tables in a fixed order under one outer open; each one is
        /// dropped first if it exists, so any metadata already stored in them is lost.
        /// </summary>
        public void CreateSystemTables()
        {
            this.OpenConnection();
            try
            {
                this.CreateTablesTable();
                this.CreateTableColumnsTable();
                this.CreateProceduresTable();
                this.CreateProcedureParametersTable();
                this.CreateConstraintsTable();
                this.CreateConstraintColumnsTable();
            }
            finally
            {
                this.ReleaseConnection();
            }
        }

        /// <summary>
        /// columnDefinitions holds name/type pairs: even indexes are column names and odd indexes
        /// are their SQL types, so the array length must be even. Example: {"Id", t, "Name", t}
        /// with key "Id" gives CREATE TABLE q(name) (q(Id) t, q(Name) t, PRIMARY KEY (q(Id))). An
        /// existing table is dropped before being recreated.
        /// </summary>
        private void CreateSystemTable(string tableName, string[] columnDefinitions, string primaryKey)
        {
            this.OpenConnection();
            try
            {
                ExpressionList<QueryParameter2> parameters = new ExpressionList<QueryParameter2>();
                if (this.TableExists(tableName))
                {
                    this.Execute("DROP TABLE " + this.session.QuoteIdentifier2(tableName), parameters);
                }

                SqlTextBuilder sql = new SqlTextBuilder("CREATE TABLE ");
                sql.Append(this.session.QuoteIdentifier2(tableName)).Append(" (");
                // Stepping by two visits each pair once; index > 0 holds for every pair after the
                // first, which triggers the separator.
                for (int index = 0; index < columnDefinitions.Length; index = index + 2)
                {
                    if (index > 0)
                    {
                        sql.Append(", ");
                    }

                    sql.Append(this.session.QuoteIdentifier2(columnDefinitions[index]))
                        .Append(" ")
                        .Append(columnDefinitions[index + 1]);
                }

                sql.Append(", PRIMARY KEY (")
                    .Append(this.session.QuoteIdentifier2(primaryKey))
                    .Append("))");

                this.Log("Running command: " + sql.ToString(), 2);
                this.Execute(sql.ToString(), parameters);
                this.Log("Command completed successfully: " + sql.ToString(), 2);
            }
            finally
            {
                this.ReleaseConnection();
            }
        }

        /// <summary>
        /// Keyed on ConstraintId, so only one row per constraint fits; RegisterPrimaryKeys gives
        /// every key column its own constraint name to stay within that.
        /// </summary>
        private void CreateConstraintColumnsTable()
        {
            string text = this.session.GetSqlType("string", 200);
            this.CreateSystemTable(
                "asys_constraintcolumns",
                new string[]
                {
                    "Id",
                    text,
                    "ConstraintId",
                    text,
                    "ColumnId",
                    text
            },
                "ConstraintId");
        }

        /// <summary>
        /// One row per constraint; ConstraintType uses a shorter string type than the other columns
        /// and receives the literal PRIMARY KEY.
        /// </summary>
        private void CreateConstraintsTable()
        {
            string text = this.session.GetSqlType("string", 200);
            string shortText = this.session.GetSqlType("string", 40);
            this.CreateSystemTable(
                "asys_constraints",
                new string[]
                {
                    "Id",
                    text,
                    "TableName",
                    text,
                    "ConstraintName",
                    text,
                    "ConstraintType",
                    shortText
            },
                "Id");
        }

        /// <summary>
        /// Column order here fixes the positional VALUES order in RegisterProcedureParameter;
        /// Direction's short string type receives IN or INOUT.
        /// </summary>
        private void CreateProcedureParametersTable()
        {
            string text = this.session.GetSqlType("string", 200);
            string shortText = this.session.GetSqlType("string", 10);
            string number = this.session.GetSqlType("int", 0);
            this.CreateSystemTable(
                "asys_procedureparameters",
                new string[]
                {
                    "Id",
                    text,
                    "ProcedureName",
                    text,
                    "ParameterName",
                    text,
                    "Ordinal",
                    number,
                    "Direction",
                    shortText,
                    "DataType",
                    text,
                    "Scale",
                    number
            },
                "Id");
        }

        /// <summary>
        /// Column order matches the five positional values written by RegisterProcedureRow.
        /// </summary>
        private void CreateProceduresTable()
        {
            string text = this.session.GetSqlType("string", 200);
            this.CreateSystemTable(
                "asys_procedures",
                new string[]
                {
                    "Id",
                    text,
                    "CatalogName",
                    text,
                    "SchemaName",
                    text,
                    "ProcedureName",
                    text,
                    "ProcedureType",
                    text
            },
                "Id");
        }

        /// <summary>
        /// Column order matches the nine positional values written by RegisterColumn; the flag
        /// columns are stored as ints.
        /// </summary>
        private void CreateTableColumnsTable()
        {
            string text = this.session.GetSqlType("string", 200);
            string number = this.session.GetSqlType("int", 0);
            this.CreateSystemTable(
                "asys_tablecolumns",
                new string[]
                {
                    "Id",
                    text,
                    "TableName",
                    text,
                    "ColumnName",
                    text,
                    "Ordinal",
                    number,
                    "IsNullable",
                    number,
                    "DataType",
                    text,
                    "IsDbGenerated",
                    number,
                    "IsOwnedByDB",
                    number,
                    "Scale",
                    number
            },
                "Id");
        }

        /// <summary>
        /// Column order matches the five positional values written by RegisterTableRow.
        /// </summary>
        private void CreateTablesTable()
        {
            string text = this.session.GetSqlType("string", 200);
            this.CreateSystemTable(
                "asys_tables",
                new string[]
                {
                    "Id",
                    text,
                    "TableName",
                    text,
                    "TableType",
                    text,
                    "CatalogName",
                    text,
                    "SchemaName",
                    text
            },
                "Id");
        }

        /// <summary>
        /// Writes the table row, one column row per entry, then constraint rows for key columns.
        /// The outer open keeps the connection alive across the nested open/release pairs of the
        /// helpers, which would otherwise connect and disconnect for each insert.
        /// </summary>
        public void RegisterTable(
            string catalogName,
            string schemaName,
            string tableName,
            bool isView,
            ColumnInfoCollection columns)
        {
            try
            {
                this.OpenConnection();
                this.RegisterTableRow(catalogName, schemaName, tableName, (isView ? "VIEW" : "TABLE"));
                for (int index = 0; index < columns.GetCount(); index++)
                {
                    this.RegisterColumn(tableName, columns, index);
                }

                this.RegisterPrimaryKeys(tableName, columns);
            }
            finally
            {
                this.ReleaseConnection();
            }
        }

        private string ParameterName(string name)
        {
            string prefix = this.session.GetParameterPrefix();
            string result = prefix + name;
            return result;
        }

        /// <summary>
        /// For each key column, adds an asys_constraints row whose Id and ConstraintName are both
        /// pk_&lt;table&gt;_&lt;column&gt; (for example pk_Orders_OrderId), then an
        /// asys_constraintcolumns row whose Id and ConstraintId are both that name and whose
        /// ColumnId is the column's id. The parameter values are positional, so their order must
        /// match the placeholders and the table's column order.
        /// </summary>
        private void RegisterPrimaryKeys(string tableName, ColumnInfoCollection columns)
        {
            this.OpenConnection();
            try
            {
                for (int index = 0; index < columns.GetCount(); index++)
                {
                    if (columns.IsKey(index))
                    {
                        string columnName = columns.GetColumnName3(index);
                        string sql
                            = "INSERT INTO asys_constraints VALUES (" + this
                                .ParameterName("p0") + "," + this
                                .ParameterName("p1") + "," + this
                                .ParameterName("p2") + ",'PRIMARY KEY')";

                        ExpressionList<QueryParameter2> parameters = new ExpressionList<QueryParameter2>();
                        string constraintName = "pk_" + tableName + "_" + columnName;
                        parameters.Add(new QueryParameter2(DatabaseSession.StringType, constraintName));
                        parameters.Add(new QueryParameter2(DatabaseSession.StringType, tableName));
                        parameters.Add(new QueryParameter2(DatabaseSession.StringType, constraintName));
                        this.Execute(sql, parameters);
                        // The list is reused for the second insert, so it is emptied first to
                        // avoid carrying over the three earlier values.
                        parameters.Clear();
                        sql
                            = "INSERT INTO asys_constraintcolumns VALUES (" + this
                            .ParameterName("p0") + "," + this
                            .ParameterName("p1") + "," + this
                            .ParameterName("p2") + ")";

                        parameters.Add(new QueryParameter2(DatabaseSession.StringType, constraintName));
                        parameters.Add(new QueryParameter2(DatabaseSession.StringType, constraintName));
                        parameters.Add(new QueryParameter2(DatabaseSession.StringType, columns.GetColumnId(index)));
                        this.Execute(sql, parameters);
                    }
                }
            }
            finally
            {
                this.ReleaseConnection();
            }
        }

        /// <summary>
        /// Inserts one asys_tablecolumns row with nine positional values in the table's column
        /// order; the Id is the column id that RegisterPrimaryKeys later uses as ColumnId. The
        /// DataType column stores the name SchemaDefinitions maps from the data type with varchar
        /// as default, and the Scale column stores the numeric flag derived from the normalized
        /// type name.
        /// </summary>
        private void RegisterColumn(string tableName, ColumnInfoCollection columns, int index)
        {
            this.OpenConnection();
            try
            {
                string sql
                    = "INSERT INTO asys_tablecolumns VALUES (" + this.ParameterName("p0") + "," + this
                    .ParameterName("p1") + "," + this
                    .ParameterName("p2") + "," + this
                    .ParameterName("p3") + "," + this
                    .ParameterName("p4") + "," + this
                    .ParameterName("p5") + "," + this
                    .ParameterName("p6") + "," + this
                    .ParameterName("p7") + "," + this
                    .ParameterName("p8") + ")";

                string typeName = columns.GetDataTypeName2(index);
                // Lowercased once, so both checks below test the original name: bool becomes
                // boolean and decimal becomes double before the numeric flag is derived.
                string lowerTypeName = typeName.ToLower();
                if (lowerTypeName.Equals("bool"))
                {
                    typeName = "boolean";
                }

                if (lowerTypeName.Equals("decimal"))
                {
                    typeName = "double";
                }

                ExpressionList<QueryParameter2> parameters = new ExpressionList<QueryParameter2>();
                parameters.Add(new QueryParameter2(DatabaseSession.StringType, columns.GetColumnId(index)));
                parameters.Add(new QueryParameter2(DatabaseSession.StringType, tableName));
                parameters.Add(new QueryParameter2(DatabaseSession.StringType, columns.GetColumnName3(index)));
                parameters.Add(new QueryParameter2(DatabaseSession.IntType, columns.GetOrdinal2(index)));
                parameters.Add(new QueryParameter2(DatabaseSession.IntType, columns.IsNullable(index)));
                parameters.Add(new QueryParameter2(DatabaseSession.StringType, SchemaDefinitions.GetSqlTypeName(columns.GetDataType2(index), "varchar")));
                parameters.Add(new QueryParameter2(DatabaseSession.IntType, columns.IsDbGenerated(index)));
                parameters.Add(new QueryParameter2(DatabaseSession.IntType, columns.IsOwnedByDb(index)));
                parameters.Add(new QueryParameter2(DatabaseSession.IntType, ColumnMetadataFactory.GetNumericFlag(typeName)));
                this.Execute(sql, parameters);
            }
            finally
            {
                this.ReleaseConnection();
            }
        }

        /// <summary>
        /// Id and TableName both receive the table name; the values follow asys_tables' column
        /// order of Id, TableName, TableType, CatalogName, SchemaName.
        /// </summary>
        private void RegisterTableRow(string catalogName, string schemaName, string tableName, string tableType)
        {
            this.OpenConnection();
            try
            {
                string sql
                    = "INSERT INTO asys_tables VALUES (" + this.ParameterName("p0") + "," + this
                    .ParameterName("p1") + "," + this
                    .ParameterName("p2") + "," + this
                    .ParameterName("p3") + "," + this
                    .ParameterName("p4") + ")";

                ExpressionList<QueryParameter2> parameters = new ExpressionList<QueryParameter2>();
                parameters.Add(new QueryParameter2(DatabaseSession.StringType, tableName));
                parameters.Add(new QueryParameter2(DatabaseSession.StringType, tableName));
                parameters.Add(new QueryParameter2(DatabaseSession.StringType, tableType));
                parameters.Add(new QueryParameter2(DatabaseSession.StringType, catalogName));
                parameters.Add(new QueryParameter2(DatabaseSession.StringType, schemaName));
                this.Execute(sql, parameters);
            }
            finally
            {
                this.ReleaseConnection();
            }
        }

        /// <summary>
        /// Stores the procedure row, then one parameter row per distinct parameter id, compared in
        /// upper case. The first occurrence of an id wins, except that an entry with parameter type
        /// 1 is replaced by a later one of another type. Example: id x at position 0 with type 1
        /// and id X at position 3 with type 2 register only position 3.
        /// </summary>
        public void RegisterProcedure(string catalogName, string schemaName, string procedureName, StoredProcedureParameterList parameters)
        {
            this.OpenConnection();
            try
            {
                this.RegisterProcedureRow(catalogName, schemaName, procedureName, "PROCEDURE");
                TypedHashtable<string, int> positions = new TypedHashtable<string, int>();
                for (int index = 0; index < parameters.GetCount(); index++)
                {
                    string id = parameters.GetParameterId(index).ToUpper();
                    if (positions.ContainsKey(id))
                    {
                        int existingType = parameters.GetParamType2(positions.Get(id));
                        int currentType = parameters.GetParamType2(index);
                        if ((existingType == 1) && (currentType != 1))
                        {
                            positions.Put(id, index);
                        }
                    }
                    else
                    {
                        positions.Put(id, index);
                    }
                }

                // Each remaining id maps to the position of the parameter chosen for it, and only
                // those positions are written.
                NodeEnumerator keys = positions.GetKeys();
                while (keys.MoveNext())
                {
                    string key = (string)keys.GetCurrent();
                    int position = positions.Get(key);
                    this.RegisterProcedureParameter(procedureName, parameters, position);
                }
            }
            finally
            {
                this.ReleaseConnection();
            }
        }

        /// <summary>
        /// Inserts one asys_procedureparameters row with seven positional values: the Ordinal is
        /// passed as its string form under the int type, Direction is IN for parameter type 1 and
        /// INOUT otherwise, and the numeric flag from the data type name fills the Scale column.
        /// </summary>
        private void RegisterProcedureParameter(string procedureName, StoredProcedureParameterList parameters, int index)
        {
            this.OpenConnection();
            try
            {
                string sql
                    = "INSERT INTO asys_procedureparameters VALUES (" + this.ParameterName("p0") + "," + this
                    .ParameterName("p1") + "," + this
                    .ParameterName("p2") + "," + this
                    .ParameterName("p3") + "," + this
                    .ParameterName("p4") + "," + this
                    .ParameterName("p5") + "," + this
                    .ParameterName("p6") + ")";

                ExpressionList<QueryParameter2> values = new ExpressionList<QueryParameter2>();
                values.Add(new QueryParameter2(DatabaseSession.StringType, parameters.GetParameterId(index)));
                values.Add(new QueryParameter2(DatabaseSession.StringType, procedureName));
                values.Add(new QueryParameter2(DatabaseSession.StringType, parameters.GetParameterName2(index)));
                values.Add(new QueryParameter2(DatabaseSession.IntType, string.Concat(parameters.GetOrdinal3(index))));
                values.Add(new QueryParameter2(DatabaseSession.StringType, (parameters.GetParamType2(index) == 1 ? "IN" : "INOUT")));
                string dataTypeName = parameters.GetDataTypeName3(index);
                values.Add(new QueryParameter2(DatabaseSession.StringType, dataTypeName));
                values.Add(new QueryParameter2(DatabaseSession.IntType, ColumnMetadataFactory.GetNumericFlag(dataTypeName)));
                this.Execute(sql, values);
            }
            finally
            {
                this.ReleaseConnection();
            }
        }

        /// <summary>
        /// Id and ProcedureName both receive the procedure name; the values follow asys_procedures'
        /// column order.
        /// </summary>
        private void RegisterProcedureRow(
            string catalogName,
            string schemaName,
            string procedureName,
            string procedureType)
        {
            this.OpenConnection();
            try
            {
                string sql
                    = "INSERT INTO asys_procedures VALUES (" + this.ParameterName("p0") + "," + this
                    .ParameterName("p1") + "," + this
                    .ParameterName("p2") + "," + this
                    .ParameterName("p3") + "," + this
                    .ParameterName("p4") + ")";

                ExpressionList<QueryParameter2> parameters = new ExpressionList<QueryParameter2>();
                parameters.Add(new QueryParameter2(DatabaseSession.StringType, procedureName));
                parameters.Add(new QueryParameter2(DatabaseSession.StringType, catalogName));
                parameters.Add(new QueryParameter2(DatabaseSession.StringType, schemaName));
                parameters.Add(new QueryParameter2(DatabaseSession.StringType, procedureName));
                parameters.Add(new QueryParameter2(DatabaseSession.StringType, procedureType));
                this.Execute(sql, parameters);
            }
            finally
            {
                this.ReleaseConnection();
            }
        }

        /// <summary>
        /// The level is passed through to the sink unchanged; with no sink the message is
        /// discarded.
        /// </summary>
        public void Log(string message, int level)
        {
            if (this.Logger != null)
            {
                this.Logger.WriteLog(message, level);
            }
        }

        /// <summary>
        /// Static, so one lock is shared by every instance in the process; AlterColumn and
        /// DropTable take it around their schema changes.
        /// </summary>
        private static object syncRoot = new Object();
    }
}
