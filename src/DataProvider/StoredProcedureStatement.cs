/*
 * Runs stored procedure calls. StoredProcedureStatement loads the procedure's parameter list once
 * from the context, renames positional query parameters such as "@2" to the matching procedure
 * parameter name, and binds them by index before execution. ExecStatement turns the column
 * assignments of an EXEC clause into a fresh parameter list and runs it as a CALL. The two helper
 * collections wrap parameter and table metadata arrays as collections named and ordered by
 * parameter name and table name.
 */
using System;

using SpParameterInfo = EvdeFen.Sql.SpParameterInfo;
using SqlColumn = EvdeFen.Sql.SqlColumn;

namespace DataProvider {
    #region Helpers
    class StoredProcedureParameterList : NamedCollection<SpParameterInfo> {
        public StoredProcedureParameterList() : base(new SpParameterInfo[] { }) { }
        public StoredProcedureParameterList(SpParameterInfo[] arr) : base(arr) { }

        public SpParameterInfo GetParameter(int index) { return base.GetAt(index); }

        public string GetParameterId(int index) { return base.GetAt(index).GetId(); }
        public string GetCatalogName3(int index) { return base.GetAt(index).GetCatalogName(); }
        public string GetSchemaName3(int index) { return base.GetAt(index).GetSchemaName(); }
        public string Add(int index) { return base.GetAt(index).GetProcedureName(); }
        public string GetParameterName2(int index) { return base.GetAt(index).GetParameterName(); }
        public string GetDataTypeName3(int index) { return base.GetAt(index).GetDataTypeName(); }
        public int GetAt(int index) { return base.GetAt(index).GetColumnSize(); }
        public int GetParamType2(int index) { return base.GetAt(index).GetParamType(); }
        public int GetOrdinal3(int index) { return base.GetAt(index).GetOrdinal(); }

        public override string GetExtraInfo3(int index, string tag) { return base.GetAt(index).GetExtraInfo(tag); }
        public override string GetExtraInfo2(String key, String tag) { return this.GetByName(key).GetExtraInfo(tag); }
        public override string[] ListExtraInfo(int index, string tag) { return base.GetAt(index).ListExtraInfoNames(); }

        public override string[] ListExtraInfo(string key) {
            return this.GetByName(key).ListExtraInfoNames();
        }

        public override int Compare(SpParameterInfo o1, SpParameterInfo o2) {
            // If either side is null the result is 0, so null entries have no defined order.
            return (o1 == null || o2 == null) ? 0 : o1.GetParameterName().CompareTo(o2.GetParameterName());
        }

        protected internal override string GetName(SpParameterInfo entry) { return entry.GetParameterName(); }
    }

    /// <summary>
    /// The table counterpart of the parameter list, named and ordered by table name.
    /// </summary>
    class TableInfoList : NamedCollection<EvdeFen.Sql.TableInfo> {
        public TableInfoList(EvdeFen.Sql.TableInfo[] arr) : base(arr) { }
        public TableInfoList() : base(new EvdeFen.Sql.TableInfo[] { }) { }

        public EvdeFen.Sql.TableInfo GetTableInfo(int index) { return GetAt(index); }

        public string GetCatalogName2(int index) { return GetAt(index).GetCatalogName(); }
        public string GetSchemaName2(int index) { return GetAt(index).GetSchemaName(); }
        public string GetTableName2(int index) { return GetAt(index).GetTableName(); }

        public override string GetExtraInfo3(int index, string tag) { return GetAt(index).GetExtraInfo(tag); }
        public override string GetExtraInfo2(string key, string tag) { return this.GetByName(key).GetExtraInfo(tag); }
        public override string[] ListExtraInfo(int index, string tag) { return GetAt(index).ListExtraInfoNames(); }

        public override string[] ListExtraInfo(string key) {
            return this.GetByName(key).ListExtraInfoNames();
        }

        public override int Compare(EvdeFen.Sql.TableInfo o1, EvdeFen.Sql.TableInfo o2) {
            return (o1 == null || o2 == null) ? 0 : o1.GetTableName().CompareTo(o2.GetTableName());
        }

        protected internal override string GetName(EvdeFen.Sql.TableInfo entry) { return entry.GetTableName(); }
    }

#endregion
#region Statments
    class StoredProcedureStatement : StatementBase {
        /// <summary>
        /// Filled on the first LoadParameters call and reused afterwards.
        /// </summary>
        protected internal StoredProcedureParameterList cachedParameters;

        /// <summary>
        /// Looks up the procedure by the catalog, schema and name from GetSqlTable, so a subclass
        /// that overrides GetSqlTable changes which procedure is queried. Lookup failures are
        /// rethrown as ProviderException.
        /// </summary>
        public StoredProcedureParameterList LoadParameters() {
            if (this.cachedParameters == null) {
                var st = this.GetSqlTable();
                try {
                    var catalog = st.GetCatalog();
                    var schema = st.GetSchema();
                    var name = st.GetName();

                    this.cachedParameters = Context.FindProcedureParameters(catalog, schema, name);
                } catch (Exception e) {
                    throw new ProviderException("StoredProcedureStatement", ExceptionFormatter.GetMessage(e));
                }
            }
            return this.cachedParameters;
        }

        /// <summary>
        /// The query is sent with this statement's command type and behavior, using Parameters as
        /// they were bound by Prepare.
        /// </summary>
        protected internal override EvdeFen.Sql.IResultSet Execute() {
            EvdeFen.Sql.IDataAccess da = Context.GetDataAccess();
            EvdeFen.Sql.SQLQuery sq = new EvdeFen.Sql.SQLQuery(Query, this.GetCommandType());
            int behavior = GetBehavior();
            EvdeFen.Sql.IResultSet rs = da.ExecuteQuery(sq, Parameters, behavior);
            return rs;
        }

        protected internal override void InitializeExecution() {
            // The statement is writable unless the "readonly" property is true, and query
            // passthrough overrides that. For example, readonly=true without passthrough throws,
            // while readonly=true with passthrough runs.
            bool writable = !Context.GetBooleanProperty("readonly", false) || Context.UsesQueryPassthrough();
            if (!writable) {
                throw ErrorFactory3.Create("ExecuteException", 
                                       "The read-only data source supports only SELECT queries.", 
                                       new object []{});
            }
        }

        // Map the parameter names to the position in the list of parameters.
        protected internal override void Prepare() {
            StoredProcedureParameterList info = null;
            if (Parameters != null) {
                Enumerator<EvdeFen.Sql.QueryParameter> enumerator = Parameters.GetEnumerator2();
                try {
                    while (enumerator.MoveNext()) {
                        EvdeFen.Sql.QueryParameter aph = enumerator.Current;
                        string name = aph.GetName();
                        if (name != null && name.Length > 0) {
                            if (name.StartsWith("@")) {
                                name = StringHelper.Substring(name, 1);
                            }
                            int pos = -1;
                            char ch;
                            // Only names starting with a digit from 1 to 9 are positional. For
                            // example, "@2" becomes "2", then pos 2, and it is renamed to the
                            // procedure's parameter at index 1. A name like "2a" fails to parse,
                            // and the swallowed exception leaves it unchanged.
                            if (name.Length > 0 && ((ch = name[0]) >= '1' && ch <= '9')) {
                                try {
                                    pos = Int32.Parse(name);
                                    // The procedure's parameters are fetched only when a
                                    // positional name is found, and at most once per Prepare.
                                    if (info == null) {
                                        info = this.LoadParameters();
                                    }
                                    // A position beyond the procedure's parameter count keeps its
                                    // numeric name.
                                    if ((pos - 1) < info.Count()) {
                                        aph.SetName(info.GetParameterName2(pos - 1));
                                    }
                                } catch (Exception) {
                                }
                            }
                        }
                    }
                } finally {
                    if (enumerator != null) {
                        ((IDisposable)enumerator).Dispose();
                    }
                }
            }
            // Binding must come after renaming so that positional names have already been replaced
            // by procedure parameter names.
            SqlUtilities.BindParametersByIndex(Query, Parameters, MySqlProviderOptions.OptionBuilder.GetConfigAsStringArray(EvdeFen.Sql.DbOptions.PreferredDateFormats, new string[] { }));
        }

        protected internal virtual EvdeFen.Sql.SqlTable GetSqlTable() {
            // A parsed call uses its statement's table. Otherwise the original query text is
            // treated as the procedure name.
            return ((Query.GetCallable() != null) ? Query.GetStatement().GetTable() : new EvdeFen.Sql.SqlTable(Query.GetOriginal()));
        }
    }

    /// <summary>
    /// Handles EXEC statements: the procedure comes from the EXEC clause and the parameters come
    /// from its assignments.
    /// </summary>
    sealed class ExecStatement : StoredProcedureStatement {
        protected internal override EvdeFen.Sql.SqlTable GetSqlTable() {
            return Query.GetExec().GetTable();
        }

        // EXEC name p = v: the server is asked for a procedure call (command type 4) with the named parameters
        protected internal override EvdeFen.Sql.IResultSet Execute() {
            EvdeFen.Sql.SQLQuery call = new EvdeFen.Sql.SQLQuery(EvdeFen.Sql.SqlParser.Parse("CALL " + GetSqlTable().GetFullName('`')), 4);
            return Context.GetDataAccess().ExecuteQuery(call, Parameters, GetBehavior());
        }

        /// <summary>
        /// Replaces Parameters entirely before calling base.Prepare, so the base renaming and
        /// binding work on the list built here.
        /// </summary>
        protected internal override void Prepare() {
            ApplyDateFormats();
            // Take the columns and input them as the input parameters.
            ExpressionList<EvdeFen.Sql.QueryParameter> al = new ExpressionList<EvdeFen.Sql.QueryParameter>();
            foreach (EvdeFen.Sql.SqlColumn an in Query.GetExec().GetColumns()) {
                string name = an.GetColumnName();
                if (name.StartsWith("@")) {
                    name = StringHelper.Substring(name, 1);
                }
                object value;
                // A value parameter takes the original value of the caller-supplied parameter it
                // names, and a missing one raises CommandException with the stripped column name.
                // Otherwise the literal expression is evaluated, giving null when there is none.
                if (an.IsValueParameter()) {
                    string parm = ((EvdeFen.Sql.SqlGeneralColumn)an).GetValueParameterName();
                    EvdeFen.Sql.QueryParameter aph = SqlUtilities.FindParameterByName(Parameters, parm);
                    if (aph == null) {
                        throw ErrorFactory3.Create("CommandException", 
                                                "Unable to bind the parameter: {0}.", 
                                                new object []{name});
                    }
                    value = aph.GetOriginalValue();
                }
                else {
                    value = an.GetValueExpr() == null ? null : an.GetValueExpr().Evaluate().GetOriginalValue();
                }
                // Example: EXEC p @1 = 5 yields a parameter "1" with value 5, which base.Prepare
                // then renames to the procedure's first parameter.
                EvdeFen.Sql.QueryParameter aph1 = new EvdeFen.Sql.QueryParameter(name, value);
                aph1.SetPreferredDateFormats(MySqlProviderOptions.OptionBuilder.GetConfigAsStringArray(EvdeFen.Sql.DbOptions.PreferredDateFormats, 
                                                             new string[] { }));
                al.Add(aph1);
            }
            Parameters = al;
            base.Prepare();
        }
    }
#endregion
}
