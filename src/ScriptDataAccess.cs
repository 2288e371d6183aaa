/*
 * Routes transaction control, metadata lookups, query execution and connection lifecycle calls
 * either to sys_*.rsd scripts or to the wrapped InnerAccess object. For each operation the code
 * joins a fixed script file name to Connection.GetDataPath() with ValueHelper.W. It takes the
 * script branch when ValueHelper.U on that path or the dialect's y on the file name returns true.
 * Scripts run through RunQuery or RunRequest with a HeaderCollection of named inputs, and the
 * IValueBag rows they return are read field by field into TableInfo, ColumnInfo, SchemaInfo,
 * SpInfo or SpParameterInfo arrays. Catalogs, schemas and procedures merge script rows with
 * InnerAccess results, while tables, columns, transactions and queries use InnerAccess only when
 * the script branch is not taken or yields nothing. Connect, TestConnection and Disconnect call
 * InnerAccess first and then the script.
 */
using System;
using System.Data.Common;
using EvdeFen.Sql;

namespace DataProvider
{
    /// <summary>
    /// Every method copes with InnerAccess being null, usually by returning a default (true, -1, an
    /// empty array or null) instead of delegating.
    /// </summary>
    class ScriptDataAccess : SqlDataAccessBase, EvdeFen.Sql.IDataAccess, EvdeFen.Sql.IDataNode
    {
        internal static char[] PathSeparators;

        /// <summary>
        /// Only hands iDat to the base constructor; all state used below is reached through
        /// inherited members such as Connection and InnerAccess.
        /// </summary>
        public ScriptDataAccess(EvdeFen.Sql.IDataAccess iDat)
            : base(iDat)
        {
        }

        // The transaction script sys_transaction.rsd takes precedence over the native source.
        // It is invoked with the Verb GETAUTOCOMMIT, SETAUTOCOMMIT, BEGIN, COMMIT, ROLLBACK or SETISOLATIONLEVEL.
        public override bool GetAutoCommit()
        {
            // The result falls back to true when the script returns null or no rows, and also when
            // no script branch applies and InnerAccess is null.
            bool b;
            string a = "sys_transaction.rsd";
            // The script branch is taken if either check passes; only when both z1 and z2 are
            // false is the call handed to InnerAccess.
            bool z1 = ValueHelper.U(ValueHelper.W(Connection.GetDataPath(), a));

            bool z2 = this.GetSqlDialect().y(a);
            if ((z1) || (z2))
            {
                HeaderCollection x1 = new HeaderCollection();
                x1.Put("Verb","GETAUTOCOMMIT");
                string x2 = ValueHelper.W(Connection.GetDataPath(), a);
                // The only input is the Verb header, with no query or parameters; the same file
                // serves every transaction verb and is told which one through this header.
                ExpressionList<IValueBag> x3=RunQuery(null, null, 0, x2, x1, 0, AuthTrigger.Metadata);

                if (x3 != null && x3.GetCount() > 0)
                {
                    // Only the first row is read, and ToBool is given true as its fallback. For
                    // example, a first row with autocommit "false" yields false, and any further
                    // rows are ignored.
                    b = ValueHelper.ToBool(x3.GetItem(0).GetValue("autocommit"), true);
                }
                else
                {
                    b = true;
                }
            }
            else
            {
                if (InnerAccess != null)
                {
                    b = InnerAccess.GetAutoCommit();
                }
                else
                {
                    b = true;
                }
            }

            return b;
        }

        public override void SetAutoCommit(bool aCommit)
        {
            
            // Follows the same gate as GetAutoCommit but returns nothing, so the rows produced by
            // the script are discarded.
            string a = "sys_transaction.rsd";
            bool z1 = ValueHelper.U(ValueHelper.W(Connection.GetDataPath(), a));
            bool z2 = this.GetSqlDialect().y(a);
            if ((z1) || (z2))
            {
                HeaderCollection x1 = new HeaderCollection();
                x1.Put("Verb","SETAUTOCOMMIT");
                // The flag reaches the script as the literal text "true" or "false", not as a
                // boolean.
                x1.Put("AutoCommit", aCommit ? "true" : "false");
                string x2 = ValueHelper.W(Connection.GetDataPath(), a);
                RunQuery(null, null, 0, x2, x1, 0, AuthTrigger.Metadata);
            }
            else
            {
                // With neither a script branch nor an InnerAccess, the request is dropped without
                // any error.
                if (InnerAccess != null)
                {
                    InnerAccess.SetAutoCommit(aCommit);
                }
            }
            
        }

        public override void BeginTransaction()
        {
            
            // Sends Verb BEGIN; as in the other transaction setters, the RunQuery result is not
            // inspected.
            string a = "sys_transaction.rsd";
            bool z1 = ValueHelper.U(ValueHelper.W(Connection.GetDataPath(), a));
            bool z2 = this.GetSqlDialect().y(a);
            if ((z1) || (z2))
            {
                HeaderCollection x1 = new HeaderCollection();
                x1.Put("Verb","BEGIN");
                string x2 = ValueHelper.W(Connection.GetDataPath(), a);
                RunQuery(null, null, 0, x2, x1, 0, AuthTrigger.Metadata);
            }
            else
            {
                if (InnerAccess != null)
                {
                    InnerAccess.BeginTransaction();
                }
            }
            
        }

        public override void CommitTransaction()
        {
            
            // Sends Verb COMMIT; falls back to InnerAccess only when the script gate fails.
            string a = "sys_transaction.rsd";
            bool z1 = ValueHelper.U(ValueHelper.W(Connection.GetDataPath(), a));
            bool z2 = this.GetSqlDialect().y(a);
            if ((z1) || (z2))
            {
                HeaderCollection x1 = new HeaderCollection();
                x1.Put("Verb","COMMIT");
                string x2 = ValueHelper.W(Connection.GetDataPath(), a);
                RunQuery(null, null, 0, x2, x1, 0, AuthTrigger.Metadata);
            }
            else
            {
                if (InnerAccess != null)
                {
                    InnerAccess.CommitTransaction();
                }
            }
            
        }

        public override void RollbackTransaction()
        {
            
            // Sends Verb ROLLBACK; falls back to InnerAccess only when the script gate fails.
            string a = "sys_transaction.rsd";
            bool z1 = ValueHelper.U(ValueHelper.W(Connection.GetDataPath(), a));
            bool z2 = this.GetSqlDialect().y(a);
            if ((z1) || (z2))
            {
                HeaderCollection x1 = new HeaderCollection();
                x1.Put("Verb","ROLLBACK");
                string x2 = ValueHelper.W(Connection.GetDataPath(), a);
                RunQuery(null, null, 0, x2, x1, 0, AuthTrigger.Metadata);
            }
            else
            {
                if (InnerAccess != null)
                {
                    InnerAccess.RollbackTransaction();
                }
            }
            
        }
        public override int GetIsolationLevel()
        {
            // Unlike the setter, this getter consults only InnerAccess and never the transaction
            // script; without InnerAccess it reports -1.
            int b;
            if (InnerAccess != null)
            {
                b = InnerAccess.GetIsolationLevel();
            }
            else
            {
                b = -1;
            }

            return b;
        }
        public override void SetIsolationLevel(int aIsoLevel)
        {
            
            string a = "sys_transaction.rsd";
            bool z1 = ValueHelper.U(ValueHelper.W(Connection.GetDataPath(), a));
            bool z2 = this.GetSqlDialect().y(a);
            if ((z1) || (z2))
            {
                HeaderCollection x1 = new HeaderCollection();
                x1.Put("Verb","SETISOLATIONLEVEL");
                // Translates the numeric level into text for the script: 4096 becomes READ
                // COMMITTED, 256 READ UNCOMMITTED, 65536 REPEATABLE READ and 1048576 SERIALIZABLE.
                // -1 is also sent as REPEATABLE READ.
                switch (aIsoLevel)
                {
                    case 4096:
                        x1.Put("IsolationLevel", "READ COMMITTED");
                        break;
                    case 256:
                        x1.Put("IsolationLevel", "READ UNCOMMITTED");
                        break;
                    case 65536:
                        x1.Put("IsolationLevel", "REPEATABLE READ");
                        break;
                    case 1048576:
                        x1.Put("IsolationLevel", "SERIALIZABLE");
                        break;
                    case -1:
                        x1.Put("IsolationLevel", "REPEATABLE READ");
                        break;
                    default:        
                        // Any other number throws here, before the script is run. The InnerAccess
                        // branch below passes aIsoLevel through unchecked.
                        throw new ProviderException("ConnectionException", ErrorFactory3.Format("Feature is not supported.", ""));
                }
                string x2 = ValueHelper.W(Connection.GetDataPath(), a);
                RunQuery(null, null, 0, x2, x1, 0, AuthTrigger.Metadata);
            }
            else
            {
                if (InnerAccess != null)
                {
                    InnerAccess.SetIsolationLevel(aIsoLevel);
                }
            }
            
        }
        public override string[] GetCatalogs()
        {
            // InnerAccess catalogs go in first and script catalogs are appended after them, with
            // no duplicate removal. For example, inner ["A"] plus script rows A and B gives
            // ["A","A","B"].
            ExpressionList<string> list = new ExpressionList<string>();

            if (InnerAccess != null)
            {
                string[] fromSource = InnerAccess.GetCatalogs();
                if (fromSource != null)
                {
                    foreach (string str in fromSource)
                        list.Add(str);
                }
            }

            string b = "sys_catalogs.rsd";
            // When the script gate fails but InnerAccess exists, the inner list is returned alone.
            // The throw below happens only when both sources are missing.
            if ((ValueHelper.U(ValueHelper.W(Connection.GetDataPath(), b))) || (this.GetSqlDialect().y(b)))
            {
                string c = ValueHelper.W(Connection.GetDataPath(), b);
                // Runs with no input headers under AuthTrigger.Scripted, whereas the transaction
                // calls use AuthTrigger.Metadata.
                ExpressionList<IValueBag> d=RunQuery(null, null, 0, c, null, 0, AuthTrigger.Scripted);

                if (d != null)
                {
                    using (Enumerator<IValueBag> enumerator = d.GetEnumerator2())
                    {
                        while (enumerator.MoveNext())
                        {
                            IValueBag entry = enumerator.Current;
                            // Only the BaseCatalogName field of each row is used.
                            list.Add(entry.GetValue("BaseCatalogName"));
                        }
                    }
                }

            }
            else if (InnerAccess == null)
            {
                throw ErrorFactory3.Create("ConnectionException", "Invalid object name '{0}'.", b);
            }

            return list.ToTypedArray(typeof(string));


        }
        public override SchemaInfo[] GetSchemas(string aCatalog)
        {
            // InnerAccess schemas come first, followed by the script's rows, and nothing is
            // deduplicated.
            ExpressionList<SchemaInfo> list = new ExpressionList<SchemaInfo>();

            if (InnerAccess != null)
            {
                SchemaInfo[] fromSource = InnerAccess.GetSchemas(aCatalog);
                if (fromSource != null)
                {
                    foreach (SchemaInfo si in fromSource)
                        list.Add(si);
                }
            }

            string b = "sys_schemas.rsd";
            if ((ValueHelper.U(ValueHelper.W(Connection.GetDataPath(), b))) || (this.GetSqlDialect().y(b)))
            {
                string c = ValueHelper.W(Connection.GetDataPath(), b);

                HeaderCollection d = new HeaderCollection();
                // The catalog filter reaches the script only as an input header. Returned rows are
                // not compared to aCatalog here, unlike GetProcedures and LoadTables.
                if (aCatalog != null)
                {
                    d.Put("BaseCatalogName", aCatalog);
                }

                ExpressionList<IValueBag> e = RunQuery(null, null, 0, c, d, 0, AuthTrigger.Scripted);

                if (e != null)
                {
                    using (Enumerator<IValueBag> enumerator = e.GetEnumerator2())
                    {
                        while (enumerator.MoveNext())
                        {
                            IValueBag entry = enumerator.Current;
                            // Each row becomes a SchemaInfo built from its BaseCatalogName and
                            // BaseSchemaName values.
                            list.Add(new SchemaInfo(entry.GetValue("BaseCatalogName"), entry.GetValue("BaseSchemaName")));
                        }
                    }
                }

            }
            else if (InnerAccess == null)
            {
                throw ErrorFactory3.Create("ConnectionException", "Invalid object name '{0}'.", b);
            }

            return list.ToTypedArray(typeof(SchemaInfo));
        }      

        public override TableInfo[] GetTables(string aCatalog, string aSchema)
        {
            // LoadTables returns null only when the sys_tables.rsd gate fails. An empty array from
            // the script is returned as-is and does not fall back to InnerAccess.
            TableInfo[] fromMetadata = LoadTables(aCatalog, aSchema, CacheKind.Table);
            if (fromMetadata != null)
            {
                return fromMetadata;
            }

            if (InnerAccess != null)
            {
                return InnerAccess.GetTables(aCatalog, aSchema);
            }
            else
            {
                return new TableInfo[0];
            }
        }
        public override TableInfo[] GetViews(string aCatalog, string aSchema)
        {
            // Same flow as GetTables, but CacheKind.View makes LoadTables use sys_views.rsd.
            TableInfo[] fromMetadata = LoadTables(aCatalog, aSchema, CacheKind.View);
            if (fromMetadata != null)
            {
                return fromMetadata;
            }

            if (InnerAccess != null)
            {
                return InnerAccess.GetViews(aCatalog, aSchema);
            }
            else
            {
                return new TableInfo[0];
            }
        }
        public override ColumnInfo[] GetColumns(string aCatalog, string aSchema, string aTable)
        {
            // A non-null array, even an empty one, means the script branch was taken, so
            // InnerAccess is consulted only when the gate fails.
            ColumnInfo[] fromMetadata = LoadTableColumns(aCatalog, aSchema, aTable);
            if (fromMetadata != null)
            {
                return fromMetadata;
            }

            if (InnerAccess != null)
            {
                return InnerAccess.GetColumns(aCatalog, aSchema,aTable);
            }
            else
            {
                return new ColumnInfo[0];
            }
        }

        public override SpInfo[] GetProcedures(string aCatalog, string aSchema)
        {
            // Here script rows come first and InnerAccess procedures are appended, the reverse of
            // GetCatalogs. InnerAccess is queried whether or not the script branch ran.
            ExpressionList<SpInfo> list = new ExpressionList<SpInfo>();

            string b = "sys_sps.rsd";
            if ((ValueHelper.U(ValueHelper.W(Connection.GetDataPath(), b))) || (this.GetSqlDialect().y(b)))
            {
                string c = ValueHelper.W(Connection.GetDataPath(), b);
                ExpressionList<IValueBag> d = null;
                HeaderCollection f = new HeaderCollection();

                // Catalog and schema are sent as headers only when given; the returned rows are
                // filtered again below.
                if (aCatalog != null)
                {
                    f.Put("BaseCatalogName", aCatalog);
                }
                if (aSchema != null)
                {
                    f.Put("BaseSchemaName", aSchema);
                }
                d = RunQuery(null, null, 0, c, f, 0, AuthTrigger.Metadata);

                using (Enumerator<IValueBag> enumerator = d.GetEnumerator2())
                {
                    while (enumerator.MoveNext())
                    {
                        IValueBag entry = enumerator.Current;

                        string catalog = entry.GetValue("BaseCatalogName");
                        string schema = entry.GetValue("BaseSchemaName");
                        string entryName = entry.GetValue("ProcedureName");
                        string entryType = entry.GetValue("ProcedureType");
                        // A missing or empty ProcedureType defaults to "PROCEDURE".
                        if (ValueHelper.IsNullOrEmpty(entryType))
                            entryType = "PROCEDURE";
                        string entryDescription = entry.GetValue("Description");

                        // A row is kept when the filter argument is null, the row's value is null,
                        // or the two match case-insensitively. With aSchema "dbo", rows with
                        // schema "DBO" or null are kept and a row with "sales" is dropped.
                        bool isCatalog = (aCatalog == null) || (catalog == null) || StringHelper.EqualsIgnoreCase(aCatalog, catalog);
                        bool isSchema = (aSchema == null) || (schema == null) || StringHelper.EqualsIgnoreCase(aSchema, schema);
                        if ((isCatalog) && (isSchema))
                        {
                            list.Add(new SpInfo(GetCatalogOrDefault(catalog), GetSchemaOrDefault(schema), entryName, entryType, entryDescription, null));
                        }
                    }
                }

            }

            if (InnerAccess != null)
            {
                SpInfo[] fromSource = InnerAccess.GetProcedures(aCatalog,aSchema);
                if (fromSource != null)
                {
                    foreach (SpInfo sp in fromSource)
                        list.Add(sp);
                }
            }

            return list.ToTypedArray(typeof(SpInfo));
        }
        public override SpParameterInfo[] GetProcedureParameters(string aCatalog, string aSchema, string aSpName)
        {
            // Parameters come from the same sys_sps.rsd script as GetProcedures, with the
            // procedure's name passed as the ProcedureName header.
            string b = "sys_sps.rsd";
            if ((ValueHelper.U(ValueHelper.W(Connection.GetDataPath(), b))) || (this.GetSqlDialect().y(b)))
            {
                HeaderCollection d = new HeaderCollection();
                IValueBag d1 = OptionsFactory.CreateDefaultRow();
                d1.Set("description", "Stored procedure listing from sys script.");
                string com= ValueHelper.W(Connection.GetDataPath(), b);
                d.Put("ProcedureName",aSpName);
                if (aCatalog != null)
                {
                    d.Put("BaseCatalogName", aCatalog);
                }
                if (aSchema != null)
                {
                    d.Put("BaseSchemaName", aSchema);
                }
                ExpressionList<IValueBag> ol = RunQuery(null, null, 0, com, d, 0, AuthTrigger.Metadata);
                // z2 gives each accepted parameter an ordinal starting at 0 and counts only rows
                // that are kept. Rows (P,p1), (empty name), (P,p2) produce ordinals 0 and 1.
                int z2=0;
                ExpressionList<SpParameterInfo> spInfo = new ExpressionList<SpParameterInfo>();

                using (Enumerator<IValueBag> enumerator = ol.GetEnumerator2())
                {
                    while (enumerator.MoveNext())
                    {
                        IValueBag entry = enumerator.Current;
                        string catalog = entry.GetValue("BaseCatalogName");
                        string schema = entry.GetValue("BaseSchemaName");
                        string entryName = entry.GetValue("ProcedureName");

                        // Rows without a ProcedureName are skipped. Rows are not compared to
                        // aSpName here, so any filtering by name depends on the script's output.
                        if (!ValueHelper.IsNullOrEmpty(entryName))
                        {
                            string paramName = entry.GetValue("ParameterName");
                            string paramDir = entry.GetValue("Direction");
                            string paramType = entry.GetValue("SystemDataType");
                            string paramLen = entry.GetValue("ColumnSize");
                            // A missing or empty ColumnSize becomes "2000" before it is passed on
                            // as the parameter length.
                            if (ValueHelper.IsNullOrEmpty(paramLen))
                                paramLen = "2000";
                            string precision = entry.GetValue("NumericScale");
                            string paramDescription = entry.GetValue("Description");

                            // The row's NumericScale is passed in the precision argument position,
                            // and z2++ supplies the ordinal before incrementing.
                            spInfo.Add(ColumnMetadataFactory.CreateSpParameterInfo(GetCatalogOrDefault(catalog), GetSchemaOrDefault(schema), entryName, paramName, paramDir, paramType, paramLen, precision, paramDescription, z2++));
                        }
                    }
                }

                return spInfo.ToTypedArray(typeof(SpParameterInfo));
            }
            else
            {
                // When the gate fails, InnerAccess answers; with no InnerAccess either, the empty
                // array at the end is returned.
                if (InnerAccess != null)
                {
                    return InnerAccess.GetProcedureParameters(aCatalog,aSchema,aSpName);
                }
            }

            return new SpParameterInfo[0];
        }
        public override IResultSet ExecuteQuery(SQLQuery query, ExpressionList<QueryParameter> parameters, int queryOptions)
        {
            IResultSet rs = null;

            // Parameters are bound into the parsed statement unless CacheFlags.HasFlagTwo reports
            // that flag in queryOptions. Binding uses the PreferredDateFormats setting, or an
            // empty list when it is not configured.
            SqlParser statement = query.GetQuery();
            if (!CacheFlags.HasFlagTwo(queryOptions))
            {
                SqlUtilities.BindStatementParameters(statement, parameters, MySqlProviderOptions.OptionBuilder.GetConfigAsStringArray(DbOptions.PreferredDateFormats, new string[0]));
            }

            // CREATE TABLE and DROP statements bypass the data scripts. If CreateTable or
            // DropTable returns null because their gate fails, rs stays null and InnerAccess
            // handles the query below.
            if (statement.GetCreateTable() != null)
            {
                rs = CreateTable(query);
            }
            else if (statement.GetDrop() != null)
            {
                rs = DropTable(query);
            }
            else
            {
                int cType = query.GetCommandType();
                // Paging state is reset before the target name is resolved for this statement.
                this.ResetPagingState();
                string tableName = GetTargetName(statement, cType);
                // Names that IsDeletedTable recognises have their suffix removed, so the script
                // receives the stripped name in the Table header.
                if (ColumnMetadataFactory.IsDeletedTable(tableName))
                {
                    tableName = ColumnMetadataFactory.StripTableSuffix(tableName);
                }

                // Command type 1 with no EXEC in the statement selects sys_data.rsd; every other
                // case selects sys_call.rsd.
                bool isCall = (cType == 1) && (statement.GetExec()==null);

                string src;
                if (isCall)
                {
                    src = ValueHelper.W(Connection.GetDataPath(), "sys_data.rsd");
                }
                else
                {
                    src = ValueHelper.W(Connection.GetDataPath(), "sys_call.rsd");
                }

                // The U check uses the full joined path, while the dialect's y check receives only
                // the file name taken from that path.
                if ((ValueHelper.U(src)) || (this.GetSqlDialect().y(System.IO.Path.GetFileName(src))))
                {
                    // CommandBuilder turns the statement, command type and parameters into
                    // headers, and the resolved table name is then put under Table.
                    HeaderCollection vars = new CommandBuilder(Connection).BuildParameters(statement, cType, parameters);
                    vars.Put("Table", tableName);

                    rs = ExecuteStatement(query, parameters, queryOptions, src, vars);
                }
            }

            // InnerAccess runs the query when the script gate failed, when CreateTable or
            // DropTable returned null, or when ExecuteStatement produced nothing. With no
            // InnerAccess, null is returned.
            if (rs == null)
            {
                if (InnerAccess != null)
                {
                    rs = InnerAccess.ExecuteQuery(query, parameters, queryOptions);
                }
            }

            return rs;

        }
        public override void TestConnection()
        {
            
            // InnerAccess is tested first, so an exception from it stops the method before the
            // connect script runs.
            if (InnerAccess != null)
            {
                InnerAccess.TestConnection();
            }

            string b = "sys_connect.rsd";
            if ((ValueHelper.U(ValueHelper.W(Connection.GetDataPath(), b))) || (this.GetSqlDialect().y(b)))
            {
                string c = ValueHelper.W(Connection.GetDataPath(), b);
                RunQuery(null, null, 0, c, null, 0, AuthTrigger.Scripted);
            }
            else if (InnerAccess == null)
            {
                // Error "600" is raised only when there is neither a connect script nor an
                // InnerAccess.
                throw ErrorFactory3.Create("600", "This provider does not support testing connections.");
            }
            
        }
        public override void Connect()
        {
            
            // InnerAccess connects first. The sys_connect.rsd script then runs only when the
            // UseConnectionPooling setting is true and its gate passes; otherwise nothing further
            // happens.
            if (InnerAccess != null)
            {
                InnerAccess.Connect();
            }

            if (MySqlProviderOptions.OptionBuilder.GetConfigAsBoolean(DbOptions.UseConnectionPooling))
            {
                string a = "sys_connect.rsd";
                if ((ValueHelper.U(ValueHelper.W(Connection.GetDataPath(), a))) || (this.GetSqlDialect().y(a)))
                {
                    string b = ValueHelper.W(Connection.GetDataPath(), a);
                    RunQuery(null, null, 0, b, null, 0, AuthTrigger.Scripted);
                }
            }
            
        }
        public override void Disconnect()
        {
            if (InnerAccess != null)
            {
                // This call is outside the try block, so a failure from InnerAccess propagates and
                // the disconnect script is skipped.
                InnerAccess.Disconnect();
            }

            try
            {
                string a = "sys_disconnect.rsd";
                if ((ValueHelper.U(ValueHelper.W(Connection.GetDataPath(), a))) || (this.GetSqlDialect().y(a)))
                {
                    string b = ValueHelper.W(Connection.GetDataPath(), a);
                    HeaderCollection c = new HeaderCollection();
                    // The disconnect script runs with an empty header collection under
                    // AuthTrigger.DataAccess.
                    RunQuery(null, null, 0, b, c, 0, AuthTrigger.DataAccess);
                }
            }
            catch (Exception e)
            {
                // Any exception from the disconnect script is written to the connection log at
                // level 0 and not rethrown, so Disconnect itself does not fail on it.
                Connection.WriteLog(ExceptionFormatter.GetMessage(e), 0);
            }
        }
        internal ColumnInfo[] BuildColumnInfos(string aTable, ExpressionList<IValueBag> entries, bool full)
        {
          // Converts script rows into ColumnInfo objects. When full is false, hidden columns are
          // skipped, and the ordinal j advances only for columns that are emitted, so the ordinals
          // stay contiguous.
          ExpressionList<EvdeFen.Sql.ColumnInfo> list = new ExpressionList<EvdeFen.Sql.ColumnInfo>();
          int j = 0;

          bool mIsMultischema = MySqlProviderOptions.OptionBuilder.GetConfigAsBoolean(DbOptions.SupportsMultipleSchemas);
          bool normalizeSchema = this.Connection.GetBooleanProperty("Normalizeschema", false);
          for (int i = 0; (i < entries.GetCount()); i++)
          {
              IValueBag entry = entries.GetItem(i);

              // Sys_* tables use different name for DataType.
              string schemaDataType = entry.GetValue("SystemDataType");
              // SystemDataType goes through MapIgnoredType before it is used to cap the size and
              // format the scale.
              schemaDataType = MapIgnoredType(schemaDataType);

              // The scale is taken from DECIMAL_DIGITS, then NumericScale, then scale; the first
              // non-null value wins, so an empty string still counts as present.
              string tempScale = entry.GetValue("DECIMAL_DIGITS");

              if (tempScale == null)
              {
                  tempScale = entry.GetValue("NumericScale");
              }
              if (tempScale == null)
              {
                  tempScale = entry.GetValue("scale");
              }

              string size = entry.GetValue("ColumnSize");

              // Do not allow the size attribute to exceed what is ordained by the data type.
              size = ApplyMaxPrecision(size, schemaDataType);
              // The scale is formatted from the already capped size, so the size capping must
              // happen first.
              tempScale = SqlDataAccessBase.FormatTypeSize(size, tempScale, schemaDataType);

              // Nullability is read from IsNullable, then IS_NULLABLE, and is passed on as text
              // without conversion.
              string nullable = entry.GetValue("IsNullable");
              if (nullable == null)
              {
                  nullable = entry.GetValue("IS_NULLABLE");
              }

              string currentTable = aTable;

              // In multi-schema mode each row's own TableName is used, falling back to aTable when
              // it is null or empty.
              if (mIsMultischema)
              {
                  currentTable = entry.GetValue("TableName");
                  if (ValueHelper.IsNullOrEmpty(currentTable))
                      currentTable = aTable;
              }
              else
                  currentTable = aTable;

              string ownedBy = entry.GetValue("IS_OWNED_BY_DB");

              // A column is hidden if IsHidden is true, or if the Normalizeschema property is on
              // and Normalized is present and false. Normalized "false" hides the column, while an
              // empty Normalized value leaves it visible.
              var isHidden = ValueHelper.ToBool(entry.GetValue("IsHidden"), false);
              if (!isHidden && normalizeSchema)
              {
                  var normalized = entry.GetValue("Normalized");
                  if (!(ValueHelper.IsNullOrEmpty(normalized) || ValueHelper.ToBool(normalized, true)))
                  {
                      isHidden = true;
                  }
              }

              // With full true, hidden columns are kept and carry their isHidden flag.
              // LoadTableColumns always passes true.
              if (!full && isHidden)
              {
                  continue;
              }

              string columnName = entry.GetValue("ColumnName");
              // Upper-casing applies only to the column and table names, not to the catalog or
              // schema.
              if (this.Connection.IsUpperCaseIdentifiers())
              {
                  if (columnName != null)
                  {
                      columnName = columnName.ToUpper();
                  }
                  if (currentTable != null)
                  {
                      currentTable = currentTable.ToUpper();
                  }
              }

              // Catalog and schema default to the connection's resolved values. Only in
              // multi-schema mode does a row's non-null BaseCatalogName or BaseSchemaName replace
              // them.
              string catalog = this.Connection.ResolveCatalog();
              string schema = this.Connection.ResolveSchema();

              if (mIsMultischema)
              {
                  if (entry.GetValue("BaseCatalogName") != null)
                  {
                      catalog = entry.GetValue("BaseCatalogName");
                  }
                  if (entry.GetValue("BaseSchemaName") != null)
                  {
                      schema = entry.GetValue("BaseSchemaName");
                  }
              }

              // The row's TableName is used here only when currentTable is still null, that is,
              // when aTable was null.
              if (currentTable == null && entry.GetValue("TableName") != null)
              {
                  currentTable = entry.GetValue("TableName");
              }
              if (columnName == null && entry.GetValue("ColumnName") != null)
              {
                  columnName = entry.GetValue("ColumnName");
              }
              bool isKey = ValueHelper.ToBool(entry.GetValue("IsKey"), false);
              bool isReadOnly = ValueHelper.ToBool(entry.GetValue("IsReadOnly"), false);
              bool isGenerated = ValueHelper.ToBool(entry.GetValue("IsDBGenerated"), false);
              bool isAutoIncrement = ValueHelper.ToBool(entry.GetValue("IsAutoIncrement"),false);
              string desc = entry.GetValue("Description");
              string spec = entry.GetValue("PROPERTIES");
              string refs = entry.GetValue("REFERENCES");

              // Every non-null field of the row is also attached as a property map, so
              // script-specific columns travel with the ColumnInfo.
              var props = ToValueMap(entry);

              // j++ assigns the ordinal before incrementing it, so the first emitted column gets
              // 0.
              EvdeFen.Sql.ColumnInfo col = ColumnMetadataFactory.BuildColumnInfo(catalog, schema, currentTable, columnName, size, j++, schemaDataType, isKey, isReadOnly, nullable, desc, spec, tempScale, isGenerated, ownedBy, isHidden, isAutoIncrement, refs, props);

              list.Add(col);
          }

          return list.ToTypedArray(typeof(ColumnInfo));
        }

        protected internal override bool ShouldIncludeSchema(ExpressionList<IValueBag> e3)
        {
            // Returns true for every input, and e3 is never read.
            bool result = true;

            return result;
        }

        private ColumnInfo[] LoadTableColumns(string catalog, string schema, string table)
        {
            // Returns null only when the gate fails, which lets GetColumns fall back to
            // InnerAccess. When the offline property is true the script is not run, so an empty
            // array is returned and no fallback happens.
            ExpressionList<IValueBag> entries = new ExpressionList<IValueBag>();

            string b = "sys_tablecolumns.rsd";
            if ((ValueHelper.U(ValueHelper.W(Connection.GetDataPath(), b))) || (this.GetSqlDialect().y(b)))
            {
                string c = ValueHelper.W(Connection.GetDataPath(), b);
                HeaderCollection d = new HeaderCollection();
                // TableName is always put, even when table is null; catalog and schema are added
                // only when given.
                d.Put("TableName",table);

                if (catalog != null)
                {
                    d.Put("BaseCatalogName", catalog);
                }
                if (schema != null)
                {
                    d.Put("BaseSchemaName", schema);
                }

                // Because entries starts empty, the offline property alone decides whether the
                // script runs.
                if (entries.GetCount() == 0)
                {
                    if (Connection.GetBooleanProperty("offline", false) == false)
                    {
                        entries = RunQuery(null, null, 0, c, d, 0, AuthTrigger.Metadata);
                    }
                }
                return BuildColumnInfos(table, entries, true);

            }
            return null;
        }
        private TableInfo[] LoadTables(string catalog, string schema, CacheKind type)
        {
            string b;
            // CacheKind.View reads sys_views.rsd; every other kind reads sys_tables.rsd.
            if (type == CacheKind.View)
            {
                b = "sys_views.rsd";
            }
            else
            {
                b = "sys_tables.rsd";
            }

            if ((ValueHelper.U(ValueHelper.W(Connection.GetDataPath(), b))) || (this.GetSqlDialect().y(b)))
            {
                string c = ValueHelper.W(Connection.GetDataPath(), b);

                HeaderCollection d = new HeaderCollection();
                if (catalog != null)
                {
                    d.Put("BaseCatalogName", catalog);
                }
                if (schema != null)
                {
                    d.Put("BaseSchemaName", schema);
                }

                ExpressionList<IValueBag> entries = null;
                ExpressionList<TableInfo> list = new ExpressionList<TableInfo>();

                if ((entries == null) || (entries.GetCount() < 1))
                {
                    // entries is null at this point, so the script always runs once the gate
                    // passes.
                    entries = RunQuery(null, null, 0, c, d, 0, AuthTrigger.Metadata);
                }

                using (Enumerator<IValueBag> enumerator = entries.GetEnumerator2())
                {
                    while (enumerator.MoveNext())
                    {
                        IValueBag entry = enumerator.Current;
                        string catalogEntry = entry.GetValue("BaseCatalogName");
                        string schemaEntry = entry.GetValue("BaseSchemaName");
                        string entryName = entry.GetValue("TableName");
                        string entryDescription = entry.GetValue("Description");
                        bool isHidden = ValueHelper.ToBool(entry.GetValue("IsHidden"),false);

                        // Uses the same matching as GetProcedures: a null on either side, or a
                        // case-insensitive match, keeps the row. With catalog "Main", rows with
                        // "MAIN" or no catalog are kept.
                        bool IsCatalog = (catalog == null) || (catalogEntry == null) || StringHelper.EqualsIgnoreCase(catalog, catalogEntry);
                        bool IsSchema = (schema == null) || (schemaEntry == null) || StringHelper.EqualsIgnoreCase(schema, schemaEntry);

                        if ((IsCatalog) && (IsSchema))
                        {
                            HeaderCollection tmap = ToValueMap(entry);
                            // The table type is "VIEW" or "TABLE" according to the requested kind,
                            // not according to any field in the row.
                            list.Add(new TableInfo(GetCatalogOrDefault(catalogEntry), GetSchemaOrDefault(schemaEntry), entryName, (type == CacheKind.View) ? "VIEW" : "TABLE", null, entryDescription, isHidden, tmap));
                        }
                    }
                }

                return list.ToTypedArray(typeof(TableInfo));
            }

            return null;
        }

        private CacheResultSetBase CreateTable(SQLQuery sqlQuery)
        {
            // Returns null when both ScriptFile.B() and the dialect's y check fail, so that
            // ExecuteQuery falls back to InnerAccess.
            CacheResultSetBase result = null;

            SqlParser query = sqlQuery.GetQuery();
            string file = "sys_tables.rsd";
            string path = ValueHelper.W(Connection.GetDataPath(), file);

            ScriptFile fi = new ScriptFile(path);

            if ((!fi.B())&&(!this.GetSqlDialect().y(file)))
                return result;

            SqlCreateTableStatement create = query.GetCreateTable();

            HeaderCollection var = new HeaderCollection();
            var.Put("table", create.GetTableName());
            var.Put("query", query.GetOriginal());

            // The metadata and existence checks below run only when the SupportDDL setting is
            // false; when it is true the request is sent to the script with no checks.
            if (!MySqlProviderOptions.OptionBuilder.GetConfigAsBoolean(DbOptions.SupportDDL))
            {
                // Only the first row of the script metadata is read. Methods "GET,POST" are
                // lower-cased to "get,post", which contains "post", so CREATE TABLE is allowed.
                string methods = LoadMetadata(file, true).GetItem(0).GetValue("info:methods");
                if ((methods == null) || (!methods.ToLower().Contains("post")))
                {
                    throw ErrorFactory3.Create("ExecuteException", "The query cannot be executed: [CREATE TABLE] is not supported.");
                }
                // The lookup passes null catalog and schema, so a table of that name anywhere
                // counts as existing. With IF NOT EXISTS this returns an empty NullCursor instead
                // of throwing.
                TableInfoList matches = Connection.ListTables(null, null, create.GetTableName());
                if (matches.Count() > 0)
                {
                    if (create.GetCreateIfNotExists())
                    {
                        return new NullCursor();
                    }
                    else
                    {
                        throw ErrorFactory3.Create("ExecuteException", "The table [{0}] already exists.", create.GetTableName());
                    }
                }
            }

            // The original SQL text and the table name travel as the query and table variables,
            // and success is reported as an EmptyResultWrapper of 0.
            this.RunRequest(new SQLQuery(query, 1), null, 0, file, var, 1, AuthTrigger.Ddl);

            return new EmptyResultWrapper(0);
        }
        private CacheResultSetBase DropTable(SQLQuery sqlQuery)
        {
            // Mirrors CreateTable: it returns null when the gate fails, and the checks run only
            // when SupportDDL is false.
            CacheResultSetBase result = null;

            SqlParser query = sqlQuery.GetQuery();
            string file = "sys_tables.rsd";
            string path = ValueHelper.W(Connection.GetDataPath(), file);

            ScriptFile fi = new ScriptFile(path);

            if ((!fi.B()) && (!this.GetSqlDialect().y(file)))
                return result;

            SqlDropStatement drop = query.GetDrop();

            HeaderCollection var = new HeaderCollection();
            var.Put("table", drop.GetTableName());
            var.Put("query", query.GetOriginal());

            if (!MySqlProviderOptions.OptionBuilder.GetConfigAsBoolean(DbOptions.SupportDDL))
            {
                string methods = LoadMetadata(file, true).GetItem(0).GetValue("info:methods");

                // DROP TABLE requires "delete" in the first metadata row's info:methods, compared
                // after lower-casing.
                if ((methods == null) || (!methods.ToLower().Contains("delete")))
                {
                    throw ErrorFactory3.Create("ExecuteException", "The query cannot be executed: [DROP TABLE] is not supported.");
                }

                SqlTable table = drop.GetTable();
                // Unlike CreateTable, this existence lookup passes the parsed catalog and schema.
                // A missing table with IF EXISTS returns an empty NullCursor; without it, the code
                // throws.
                TableInfoList matches = Connection.ListTables(table.GetCatalog(), table.GetSchema(), table.GetName());
                if (matches.Count() <= 0)
                {
                    if (drop.GetDropIfExist())
                    {
                        return new NullCursor();
                    }
                    else
                    {
                        throw ErrorFactory3.Create("ExecuteException", "The table [{0}] does not exist.", drop.GetTableName());
                    }
                }
            }
            // Sent through RunRequest with the same variables as CREATE; only the numeric argument
            // and the "delete" method check differ from CreateTable.
            this.RunRequest(new SQLQuery(query, 1), null, 0, file, var, 3, AuthTrigger.Ddl);

            return new EmptyResultWrapper(0);
        }   

        private static HeaderCollection ToValueMap(IValueBag aWhere)
        {
            // Copies each field's value at index 0 under its name; fields whose index-0 value is
            // null are left out of the map.
            HeaderCollection map = new HeaderCollection();

            string[] names = aWhere.GetNames();

            for (int i = 0; i < names.Length; i++)
            {
                string name = names[i];
                if (aWhere.GetValue(name,0) != null)
                {
                    map.Put(name, aWhere.GetValue(name, 0));
                }
            }

            HeaderCollection tmap = map;
            return tmap;
        }

    }
}
