/*
 * Provides the shared execution pipeline for the provider's statements. ExecuteQuery2 stores the
 * parameters, logs the query at verbosity 2 or higher and attaches the data access to this
 * statement. Unless a prepared query exists, it runs InitializeExecution, ValidateExecution and
 * Prepare. It then stamps the time, calls the subclass's Execute and passes the result through
 * ProcessResultSet. PrepareStatement can prepare ahead through the data access, setting
 * PreparedQuery so later runs skip the preparation steps. Static helpers resolve the target table,
 * choose the SQL dialect, read normalization options and check whether a column may be written.
 */
namespace DataProvider {
    using System;
    using EvdeFen.Sql;

    internal abstract class StatementBase : IDataStatement, IDataNode {
        protected internal BaseConnection Context;
        protected internal int Behavior;
        protected internal SqlParser Query;
        protected internal int CommandType;
        protected internal bool HasResults;
        protected internal IResultSet Result;
        protected internal SqlTable Table;
        protected internal TypedHashtable<string, ColumnInfoCollection> ColumnMaps;
        protected internal SQLQuery PreparedQuery;
        /// <summary>
        /// True only while PrepareStatement runs; ApplyDateFormats skips parameter binding during
        /// that window.
        /// </summary>
        private bool isPreparing;
        /// <summary>
        /// Unix milliseconds stamped just before each Execute call.
        /// </summary>
        public long ExecutionTime;
        protected internal abstract IResultSet Execute();
        protected internal ExpressionList<QueryParameter> Parameters = new ExpressionList<QueryParameter>();
        /// <summary>
        /// Accumulates counted rows across every processed result of this statement.
        /// </summary>
        public long TotalRows = 0;

        protected internal StatementBase() {
            this.Behavior = 0;
        }

        /// <summary>
        /// The parent passed in is discarded, and GetParent always returns null.
        /// </summary>
        public void SetParent(IDataNode a) {
        }

        public IDataNode GetParent() {
            IDataNode a = (IDataNode) null;
            return a;
        }

        /// <summary>
        /// Replaces Parameters outright, bypassing the date conversion that SetParameters applies.
        /// Any exception from preparation, execution or result processing is logged with the query
        /// text and rethrown as a ProviderException carrying only the formatted message.
        /// </summary>
        public virtual IResultSet ExecuteQuery2(ExpressionList<QueryParameter> a) {
            this.Parameters = a;
            string q;
            if (this.Context.GetVerbosity() >= 2) {
                this.Context.WriteLog(MessageCatalog.Format("Executed query: [{0}].", new object [1] {(object) this.Query.GetOriginal()}), 2);
                var b = this.Parameters == null || this.Parameters.GetCount() <= 0;
                if (b == false) {
                    var c = new SqlTextBuilder();
                    // Lists parameters as name = value, using the index for unnamed ones, e.g. 0 =
                    // 5, @p = null.
                    for (int d = 0; d < this.Parameters.GetCount(); d++) {
                        QueryParameter e = this.Parameters.GetItem(d);
                        if (d != 0) {
                            c.Append(", ");
                        }

                        c.Append(e.GetName() == null ? d.ToString() : e.GetName());
                        c.Append(" = ");
                        c.Append(e.GetOriginalValue() == null ? "null" : e.GetOriginalValue());
                    }

                    this.Context.WriteLog(MessageCatalog.Format("Error: {0}", new object [1] {(object) c.ToString()}), 2);
                }
            }

            var f = this.Context.GetDataAccess();
            f.SetParent(this);
            try {
                // A prepared query already went through Prepare, so only the execution steps
                // repeat.
                if (this.PreparedQuery == null) {
                    this.InitializeExecution();
                    this.ValidateExecution();
                    this.Prepare();
                }

                this.StampExecutionTime();
                var s = this.Execute();
                // A null result means the subclass does not handle this statement type.
                if (s == null) {
                    throw ErrorFactory3.Create("ExecuteException", "The query cannot be executed: {0} is not supported.", new object [1] {(object) this.Query.GetStatementType()});
                }

                this.Result = this.ProcessResultSet(s);
                return this.Result;
            }
            catch (Exception e) {
                q = this.Query == null ? "<NULL>" : this.Query.GetOriginal();
                this.Context.WriteLog("Query Failed: [" + q + "]. Error: " + ExceptionFormatter.GetMessage(e), 0);
                throw new ProviderException("EvdeFenStatement", ExceptionFormatter.GetMessage(e));
            }
        }

        /// <summary>
        /// Prepares ahead only when the AllowPreparedStatement connection property is true and the
        /// data access returns a prepared result. Otherwise PreparedQuery is cleared and
        /// ExecuteQuery2 prepares on every run.
        /// </summary>
        public void PrepareStatement() {
            this.isPreparing = true;
            try {
                var a = this.Context.GetDataAccess();
                var b = new SQLQuery(this.Query, this.CommandType);
                IResultSet c = (IResultSet) null;
                var y = ValueHelper.ToBool(this.Context.GetConnectionProperty("AllowPreparedStatement"), false);
                if (y) {
                    c = a.PrepareQuery(b);
                }

                var g = c == null;
                if (g) {
                    this.PreparedQuery = (SQLQuery) null;
                }
                else {
                    // Runs while isPreparing is true, so ApplyDateFormats does not bind parameters
                    // here.
                    this.Prepare();
                    this.PreparedQuery = b;
                    var e = new TypedHashtable<string, ExpressionList<ColumnInfo>>();
                    if (this.ColumnMaps != null) {
                        var h = this.ColumnMaps.GetKeys();
                        {
                            // Stores i.L() under each column map key and hands the table to the
                            // SQLQuery along with the prepared result.
                            while (h.MoveNext()) {
                                string f = (string) h.GetCurrent();
                                ColumnInfoCollection i = this.ColumnMaps.Get(f);
                                e.Put(f, i.L());
                            }
                        }
                    }

                    this.PreparedQuery.SetPrepared(c, e);
                }
            }
            finally {
                this.isPreparing = false;
            }
        }

        public BaseConnection GetContext() {
            var a = this.Context;
            return a;
        }

        public SqlParser GetQuery() {
            var a = this.Query;
            return a;
        }

        public int GetCommandType() {
            var a = this.CommandType;
            return a;
        }

        public int GetBehavior() {
            var a = this.Behavior;
            return a;
        }

        public void SetBehavior(int a) {
            this.Behavior = a;
        }

        public ExpressionList<QueryParameter> GetCommandParameters() {
            var a = this.Parameters;
            return a;
        }

        /// <summary>
        /// Parameters of data type 5 or 6 holding a DateTime get their value replaced by its string
        /// form. Utc values are converted to local time first, and the text follows the current
        /// culture. A null list is stored as is.
        /// </summary>
        public void SetParameters(ExpressionList<QueryParameter> a) {
            string j;
            if (a != null) {
                var e = a.GetEnumerator2();
                try {
                    while (e.MoveNext()) {
                        var b = e.Current;
                        var c = b.GetDataType() == 6 || b.GetDataType() == 5;
                        if (c && b.GetOriginalValue() is DateTime) {
                            try {
                                var f = (DateTime) b.GetOriginalValue();
                                j = "";
                                if (f.Kind == DateTimeKind.Utc) {
                                    j = f.ToLocalTime().ToString();
                                }
                                else {
                                    j = f.ToString();
                                }

                                b.SetValue(j);
                            }
                            catch (Exception) {
                                throw new ProviderException("Error", "Failed parsing date value for parameter " + b.GetName());
                            }
                        }
                    }
                }
                finally {
                    if (e != null) {
                        e.Dispose();
                    }
                }
            }

            this.Parameters = a;
        }

        /// <summary>
        /// Closes and drops the current result and closes any prepared result, ignoring errors. It
        /// always clears PreparedQuery, so the next ExecuteQuery2 runs the full preparation again.
        /// </summary>
        public void CloseResults() {
            if (this.Result != null) {
                this.Result.Close();
                this.Result = (IResultSet) null;
            }

            if (this.PreparedQuery != null) {
                var a = this.PreparedQuery.GetPreparedResult();
                if (a != null) {
                    try {
                        a.Close();
                    }
                    catch (Exception) {
                    }
                }
            }

            this.PreparedQuery = (SQLQuery) null;
        }

        /// <summary>
        /// With no statement, the result is an empty-named table. With passthrough, it is the
        /// statement's table. For command type 1 or EXEC queries, it is the resolved table, and a
        /// null table stays null. For callables, it is the statement's table. Every other case gets
        /// an empty-named table.
        /// </summary>
        public static SqlTable ResolveTable(BaseConnection a, SqlParser b, int g) {
            SqlTable j;
            if (b.GetStatement() == null) {
                j = new SqlTable("");
            }
            else if (a.UsesQueryPassthrough()) {
                if (b.GetStatement() != null) {
                    j = b.GetStatement().GetTable();
                }
                else {
                    j = new SqlTable("");
                }
            }
            else if (g == 1 || b.GetExec() != null) {
                var k = b.GetStatement().GetTable();
                if (k != null) {
                    k = k.Resolve();
                }

                j = k;
            }
            else {
                if (b.GetCallable() != null) {
                    j = b.GetStatement().GetTable();
                }
                else {
                    j = new SqlTable("");
                }
            }

            return j;
        }

        /// <summary>
        /// The dialect comes from the Dialect option, defaulting to Sqlite; creation errors are
        /// rethrown as ProviderException.
        /// </summary>
        protected internal static SqlBuilder CreateSqlBuilder() {
            try {
                return SqlBuilder.CreateBuilder(MySqlProviderOptions.OptionBuilder.GetConfigAsString(DbOptions.Dialect, "Sqlite"));
            }
            catch (Exception e) {
                throw new ProviderException("", ExceptionFormatter.GetMessage(e));
            }
        }

        /// <summary>
        /// Returns null when no names are configured. Each name is matched case-insensitively and
        /// switches its option on, and unknown names are ignored. The name UnnecessaryAlias maps to
        /// UnnecessaryTableAlias. Example: criteria plus Foo builds options with only Criteria on.
        /// </summary>
        protected internal static NormalizationOption LoadNormalizationOptions() {
            var a = MySqlProviderOptions.OptionBuilder.GetConfigAsStringArray(DbOptions.NormalizationOptions, new string [0]);
            if (a != null && a.Length > 0) {
                var d = new NormalizationOptionBuilder();
                var b = a;
                for (var e = 0; e < b.Length; e++) {
                    var f = b [e];
                    if (StringHelper.EqualsIgnoreCase(f, "ImplicitNaturalJoin")) {
                        d.Config(NormalizationOptions.ImplicitNaturalJoin, true);
                    }
                    else if (StringHelper.EqualsIgnoreCase(f, "ImplicitCrossJoin")) {
                        d.Config(NormalizationOptions.ImplicitCrossJoin, true);
                    }
                    else if (StringHelper.EqualsIgnoreCase(f, "ImplicitCommaJoin")) {
                        d.Config(NormalizationOptions.ImplicitCommaJoin, true);
                    }
                    else if (StringHelper.EqualsIgnoreCase(f, "TableExprWithQuery")) {
                        d.Config(NormalizationOptions.TableExprWithQuery, true);
                    }
                    else if (StringHelper.EqualsIgnoreCase(f, "CriteriaWithSubQuery")) {
                        d.Config(NormalizationOptions.CriteriaWithSubQuery, true);
                    }
                    else if (StringHelper.EqualsIgnoreCase(f, "CriteriaWithNot")) {
                        d.Config(NormalizationOptions.CriteriaWithNot, true);
                    }
                    else if (StringHelper.EqualsIgnoreCase(f, "Criteria")) {
                        d.Config(NormalizationOptions.Criteria, true);
                    }
                    else if (StringHelper.EqualsIgnoreCase(f, "UnnecessaryAlias")) {
                        d.Config(NormalizationOptions.UnnecessaryTableAlias, true);
                    }
                    else if (StringHelper.EqualsIgnoreCase(f, "FixUniqueAlias")) {
                        d.Config(NormalizationOptions.FixUniqueAlias, true);
                    }
                    else if (StringHelper.EqualsIgnoreCase(f, "CriteriaInJoin")) {
                        d.Config(NormalizationOptions.CriteriaInJoin, true);
                    }
                    else if (StringHelper.EqualsIgnoreCase(f, "OperationExpression")) {
                        d.Config(NormalizationOptions.OperationExpression, true);
                    }
                }

                var c = d.Build();
                return c;
            }

            return null;
        }

        protected internal virtual void StampExecutionTime() {
            this.ExecutionTime = SystemUtil.UnixTimeMillis();
        }

        /// <summary>
        /// Adds the counted rows to TotalRows and logs the page, passing the converter state when
        /// the result is a CacheResultSetBase. ExecutionTime fills two argument positions, and the
        /// result is returned unchanged.
        /// </summary>
        protected internal virtual IResultSet ProcessResultSet(IResultSet a) {
            var d = SqlUtilities.CountRows(a);
            this.TotalRows += d;
            QueryContext r = (QueryContext) null;
            if (a is CacheResultSetBase) {
                r = ((CacheResultSetBase) a).GetConverterState();
            }

            SqlUtilities.LogPageResult(this.Context, this.Query, this.Behavior, r, d, this.ExecutionTime, this.TotalRows, (long) this.ExecutionTime);
            var o = a;
            return o;
        }

        /// <summary>
        /// By default preparation only binds parameters into the query.
        /// </summary>
        protected internal virtual void Prepare() {
            this.ApplyDateFormats();
        }

        protected internal virtual void ValidateExecution() {
        }

        protected internal virtual void InitializeExecution() {
        }

        /// <summary>
        /// Binds parameters using the PreferredDateFormats option, except while preparing or when
        /// CacheFlags.HasFlagTwo is true for Behavior.
        /// </summary>
        protected internal void ApplyDateFormats() {
            var y = (this.isPreparing || CacheFlags.HasFlagTwo(this.Behavior));
            var f = y == false;
            if (f) {
                SqlUtilities.BindStatementParameters(this.Query, this.Parameters, MySqlProviderOptions.OptionBuilder.GetConfigAsStringArray(DbOptions.PreferredDateFormats, new string [0]));
            }
        }

        protected internal SqlTable GetTable2() {
            SqlTable t = ResolveTable(this.Context, this.Query, this.CommandType);
            return t;
        }

        /// <summary>
        /// Loaded lazily and only once Table is set; for selects, the query's joins are passed
        /// along too. Later calls return the cached maps even if Table changes.
        /// </summary>
        protected internal virtual TypedHashtable<string, ColumnInfoCollection> GetColumnMaps() {
            if (this.ColumnMaps == null && this.Table != null) {
                SqlCollection<SqlJoin> a = null;
                if (this.Query.GetSelect() != null) {
                    a = this.Query.GetSelect().GetJoins();
                }

                this.ColumnMaps = this.Context.GetTableMap(this.Table, a);
            }

            var l = this.ColumnMaps;
            return l;
        }

        /// <summary>
        /// Rebinds parameters to the new query straight away, under the same skip conditions as
        /// ApplyDateFormats.
        /// </summary>
        protected internal void SetQuery(SqlParser a) {
            this.Query = a;
            this.ApplyDateFormats();
        }

        /// <summary>
        /// Throws only when g.W and IsReadOnlyByName are both true for the column name and the
        /// allowreadonlycolumnsinupdate property is off.
        /// </summary>
        protected internal static void CheckColumnWritable(BaseConnection a, SqlColumn b, ColumnInfoCollection g) {
            var i = a.GetBooleanProperty("allowreadonlycolumnsinupdate", false);
            var j = g.W(b.GetColumnName()) && g.IsReadOnlyByName(b.GetColumnName());
            var k = (j == false) || i;
            if (k == false) {
                throw ErrorFactory3.Create("ReadOnlyException", "Column [{0}] could not be updated. This column is read-only.", new object [1] {(object) b.GetColumnName()});
            }
        }
    }
}
