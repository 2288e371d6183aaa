using System;
using System.Reflection;
using System.Text;
using EvdeFen.Sql;

namespace DataProvider {
	/**
	 * Top level connection object.
	 */
	internal abstract class BaseConnection : IDataConnection, ICounterSink {

		/** Global Lock for synchronized block */
		public static Object LockObject = new Object();

		/** Global counter for unique IDs. */
		private static long nextId = 1;

	    private CacheManager cacheManager;
	    private IResultSetHandler resultSetHandler;
		private TypedHashtable<string,string> properties = new TypedHashtable<string,string>();
		private FormatOptions2 settings = new FormatOptions2();
		private string instanceName = IdGenerator.NewHexId();

		/** logfile */
		private string logFile = null;

		/** Identifier for this connection. */
		private string connectionId = null;

		/** flag to specify if connection has been opened or not */
		private bool isOpen = false;

		private IDataAccess dataAccess;
		private QueryResultContext eventListener;
		private BulkRowsTable bulkRows;
		private DbOption dbOption;

	    /** Execution Event Listener for parsed queries. */
	    private IProgressSink progressSink = null;

	    /** Progress Event Listener for parsed queries. */
	    private ILoggerSink loggerSink = null;
	    internal ConnectionModeFlags emptyValueMode = ConnectionModeFlags.AllEmpty;
	    internal ConnectionModeFlags nullValueMode = ConnectionModeFlags.AllNull;
	    private ValueConverter valueConverter;
	    private FunctionResolver functionResolver = new FunctionResolver();
	    private bool logVerbose = false;

		/** Default constructor */
		public BaseConnection () : this ((string)null) {}

		/** Initialize the connection with a DSN Name. */
		public BaseConnection(string dsn) {
			connectionId = NextInstanceId();
			cacheManager = new CacheManager(this);
			resultSetHandler = null;
			settings.SetDefaultText(dsn);
		}

		/** @inheritDoc */
		protected internal abstract IFormulaFactory CreateDriver();

		/** @inheritDoc */
		protected internal virtual DbOption CreateDbOption() {
			if (dbOption == null) {
				dbOption = MySqlProviderOptions.OptionBuilder.Build();
			}
			return dbOption;
		}

		public String ResolveCatalog() {
			String catalog;
			String prop = MySqlProviderOptions.OptionBuilder.GetConfigAsString(DbOptions.CatalogProperty);
			if (ValueHelper.IsNullOrEmpty(prop)) {
				// default
				catalog = GetConnectionProperty("catalog");
			} else {
				// from provider.xml
				catalog = GetConnectionProperty(prop);
			}
			if (ValueHelper.IsNullOrEmpty(catalog)) {
				catalog = "";
			}
			if (IsUpperCaseIdentifiers()) {
				catalog = catalog.ToUpper();
			}
			return catalog;
		}

		public String ResolveSchema() {
			String schema = GetMultiSchemaName();
			if ((schema == null) || (schema.Length == 0)) {
				String prop = MySqlProviderOptions.OptionBuilder.GetConfigAsString(DbOptions.SchemaProperty);
				if (ValueHelper.IsNullOrEmpty(prop)) {
					// default
					schema = GetConnectionProperty("schema");
				} else {
					// from provider.xml
					schema = GetConnectionProperty(prop);
				}
			}
			if (IsUpperCaseIdentifiers() && schema != null) {
				schema = schema.ToUpper();
			}
			return schema;
		}

   		public bool IsConnected() {
   			return isOpen;
   		}

		/**
		 * Open the connection.
		 * @exception ProviderException if error occurs.
		 */
		public virtual void Open() {
			SqlTextBuilder str = new SqlTextBuilder();
			String edition = settings.GetDefaultText();

			try {
				OpenInternal();
			} catch (Exception e) {
				str.Append("Failed to open MySQL connection. Version: [16.0.6012.0].");
				if (!ValueHelper.IsNullOrEmpty(edition)) {
					str.Append(" Edition: [" + edition + "].");
				}
				WriteLog(str.ToString(), 0);
				WriteLog("Connection String: " + BuildConnectionString(false, true), 0);
				throw new ProviderException("ConnectionException", ExceptionFormatter.GetMessage(e));
			}
			str.Append(MessageCatalog.Format("Opened {0} connection. Version: {1}.", "MySQL", "16.0.6012.0"));
			if (!ValueHelper.IsNullOrEmpty(edition)) {
			    str.Append(MessageCatalog.Format("Edition: [{0}].", edition));
			}
			WriteLog(str.ToString(), 1);

			WriteLog(MessageCatalog.Format("Connection String: {0}", BuildConnectionString(false, true)), 1);
		}

		/**
		 * Close the connection.
		 * @exception ProviderException if error occurs.
		 */
		public virtual void Close() {
			try {
				if(isOpen){
					Disconnect();
					ResetConnection();
				}
			} catch (Exception e) {
				WriteLog("Failed to close MySQL connection. " + ValueHelper.GetErrorMessage(e), 1);
				throw new ProviderException("ConnectionException", ExceptionFormatter.GetMessage(e));
			}
			WriteLog(MessageCatalog.Format("Closed {0} connection.", "MySQL"), 1);
			Logger2.A(logFile);
			logFile = null;
		}

		/**
		 * Determine if the connection is valid.
		 *
		 * @exception ProviderException if error occurs.
		 */
		public void TestConnection() {
		    IDataAccess sysAd = GetDataAccess();
			try {
				sysAd.TestConnection();
			} catch (Exception e) {
				throw new ProviderException("ConnectionException", ExceptionFormatter.GetMessage(e));
			}
		}

		/**
		 * Returns a list of names of available catalogs.
		 *
		 * @return list of available catalogs
		 *
		 * @exception ProviderException if error occurs.
		 */
		public String[] GetCatalogs2() {
			String[] catalogs = null;
			if (MySqlProviderOptions.OptionBuilder.GetConfigAsBoolean(DbOptions.SupportsMultipleCatalogs, false)) {
				try {
					catalogs = GetDataAccess().GetCatalogs();
				} catch (Exception) {
				}
			} else {
				catalogs = new String[] {"EvdeFen"};
			}
			return catalogs;
		}

		/**
		 * Returns a list of available schemas.
 		 *
 		 * @param catalog retrieve schemas for specified catalog; null to retrieve
 		 * global schemas, empty string to retrieve schemas for current catalog
		 * @return list of available schemas.
		 * @exception ProviderException if error occurs.
		 */
		public SchemaInfo[] GetSchemas2(String catalog) {
			SchemaInfo[] schema = null;
			if (MySqlProviderOptions.OptionBuilder.GetConfigAsBoolean(DbOptions.SupportsMultipleSchemas, false)) {
				try {
					schema = GetDataAccess().GetSchemas(catalog);
				} catch (Exception) {
				}
			} else {
				schema = new SchemaInfo[] { new SchemaInfo("EvdeFen", "MySQL") };
			}
			return schema;
		}

	   /**
		 * Retrieves a description of the tables available in a catalog. Only
		 * table descriptions matching the catalog, schema, and table name
		 * criteria are returned. They are ordered by TABLE_NAME.
		 *
		 * @param catalog a catalog name; "" to get tables privily for connected user; null to ignore
		 * @param schemaPattern a schema name; "" to get clumns without schema; null to ignore
		 * and tables from remote schemas
		 * @return list of available tables.
		 * @throws ProviderException if error occurs.
		 */
		public virtual TableInfo[] GetTables(String catalog, String schemaPattern) {
			Object mutex = BaseConnection.LockObject;
			SqlTextBuilder buf = new SqlTextBuilder();
			long start = SystemUtil.UnixTimeMillis();

			IDataAccess conn;
			TableInfo[] @out;
			try {
                lock(mutex)
                {
                    conn = GetDataAccess();
                    if (this.GetBooleanProperty("cachemetadata", false)) {
                        conn = new CachingDataAccess(this, conn);
                    }
                    ExpressionList<TableInfo> rows = new ExpressionList<TableInfo>();
                    @out = conn.GetTables(catalog, schemaPattern);
                    TableInfo[] info;
                    TableInfo t;
                    if (IsUpperCaseIdentifiers()) {
                        info = @out;
                        for (int ii = 0; ii < info.Length; ii++) {
                            t = info[ii];
                            TableInfo newt = new TableInfo(ApplyIdentifierCase(t.GetCatalogName()), ApplyIdentifierCase(t.GetSchemaName()), ApplyIdentifierCase(t.GetTableName()), t.GetTableType(), t.GetProperties(), t.GetRemark(), t.GetIsHidden(), t.GetExtraInfo());
                            rows.Add(newt);
                        }
                        @out = rows.ToTypedArray(typeof(TableInfo));
                    }
                    info = @out;
                    for (int i = 0; i < info.Length; i++) {
                        t = info[i];
                        cacheManager.StoreTableInfo(t.GetTableName(), t, CacheKind.Table);
                    }
                    long end = SystemUtil.UnixTimeMillis();
                    buf.Append(MessageCatalog.Format("Success: {0} results ({1} ms).", @out.Length, end - start));
                    WriteLog(buf.ToString(), 1);
                }
			} catch (Exception e) {
				buf.Append(MessageCatalog.Format("Error: {0}", ValueHelper.GetErrorMessage(e)));
				WriteLog(buf.ToString(), 1);
				throw e;
			}
			return @out;
        }

	   /**
		 * Retrieves a description of the views available in a catalog. Only
		 * view descriptions matching the catalog, schema, and view name
		 * criteria are returned. They are ordered by TABLE_NAME.
		 *
		 * @param catalog a catalog name; "" to get views privily for connected user; null to ignore
		 * @param schemaPattern a schema name; "" to get clumns without schema; null to ignore
		 * and views from remote schemas
		 * @return list of available views.
		 * @throws ProviderException if error occures.
		 */
		public virtual TableInfo[] GetViews(String catalog, String schemaPattern) {
			Object mutex = BaseConnection.LockObject;
			SqlTextBuilder buf = new SqlTextBuilder();
			long start = SystemUtil.UnixTimeMillis();

			IDataAccess conn;
			TableInfo[] @out;
			try {
                lock(mutex)
                {
                    conn = GetDataAccess();
                    if (this.GetBooleanProperty("cachemetadata", false)) {
                        conn = new CachingDataAccess(this, conn);
                    }
                    ExpressionList<TableInfo> rows = new ExpressionList<TableInfo>();
                    @out = conn.GetViews(catalog, schemaPattern);
                    TableInfo[] info;
                    TableInfo t;
                    if (IsUpperCaseIdentifiers()) {
                        info = @out;
                        for (int ii = 0; ii < info.Length; ii++) {
                            t = info[ii];
                            TableInfo newv = new TableInfo(ApplyIdentifierCase(t.GetCatalogName()), ApplyIdentifierCase(t.GetSchemaName()), ApplyIdentifierCase(t.GetTableName()), t.GetTableType(), t.GetProperties(), t.GetRemark(), t.GetIsHidden(), t.GetExtraInfo());
                            rows.Add(newv);
                        }
                        @out = rows.ToTypedArray(typeof(TableInfo));
                    }
                    info = @out;
                    for (int i = 0; i < info.Length; i++) {
                        t = info[i];
                        cacheManager.StoreTableInfo(t.GetTableName(), t, CacheKind.View);
                    }
                    long end = SystemUtil.UnixTimeMillis();
                    buf.Append(MessageCatalog.Format("Success: {0} results ({1} ms).", @out.Length, end - start));
                    WriteLog(buf.ToString(), 1);
                }
			} catch (Exception e) {
				buf.Append(MessageCatalog.Format("Error: {0}", ValueHelper.GetErrorMessage(e)));
				WriteLog(buf.ToString(), 1);
				throw e;
			}
			return @out;
        }

		/**
		 * Retrieves a description of table columns available in the specified catalog.
		 * Only column descriptions matching the catalog, schema, and column name
		 * criteria are returned. They are ordered by TABLE_NAME, and then
		 * by ORDINAL_POSITION.
		 *
		 * @param catalog a catalog name; "" to get clumns privily for connected user; null to ignore
		 * @param schemaPattern a schema name; "" to get clumns without schema; null to ignore
		 * and columns from remote schemas
		 * @param tableNamePattern a table name pattern; null to ignore and columns from all tables
		 * @return list of columns as ColumnInfo objects.
		 * @throws ConnectionException if error occures.
		 */
		public virtual ColumnInfo[] GetColumns(String catalog, String schemaPattern, String tableNamePattern) {
			SqlTextBuilder buf = new SqlTextBuilder();

			buf.Append(MessageCatalog.Format("Executed column schema query: [{0}], ", tableNamePattern));

			long start = SystemUtil.UnixTimeMillis();
			int lvl = 1;
			try {
				Object mutex = CacheManager.GetKeyLock(tableNamePattern);
                lock(mutex)
                {
                    ColumnInfo[] ti = null;
                    cacheManager.ClearCaches();
                    ColumnInfo[] cols = cacheManager.RetrieveColumns(tableNamePattern);

                    if (cols == null) {
                        IDataAccess conn = GetDataAccess();
                        if (this.GetBooleanProperty("cachemetadata", false)) {
                            conn = new CachingDataAccess(this, conn);
                        }
                        cols = conn.GetColumns(catalog, schemaPattern, tableNamePattern);
                        ExpressionList<ColumnInfo[]> rows = new ExpressionList<ColumnInfo[]>();
                        if(MySqlProviderOptions.OptionBuilder.GetConfigAsBoolean(DbOptions.AllowListExtraColumns)) {
                            TypedHashtable<string, ExpressionList<ColumnInfo>> nRows = new TypedHashtable<string, ExpressionList<ColumnInfo>>();
                            int cnt = 0;
                            foreach (ColumnInfo cur in cols) {
                                string tableName = cur.GetTableName();
                                if (ValueHelper.IsNullOrEmpty(tableName)) {
                                    tableName = tableNamePattern;
                                }
                                string tableNameKey = tableName.ToLower();
                                ExpressionList<ColumnInfo> ordinalPositionKey;
                                if(nRows.ContainsKey(tableNameKey)) {
                                    ordinalPositionKey = nRows.Get(tableNameKey);
                                } else {
                                    ordinalPositionKey = new ExpressionList<ColumnInfo>();
                                    nRows.Put(tableNameKey, ordinalPositionKey);
                                    cnt = 0;
                                }
                                ordinalPositionKey.Add(new ColumnInfo(cnt++, cur));
                            }
                            NodeEnumerator keys = nRows.GetKeys();
                            while(keys.MoveNext()) {
                                ExpressionList<ColumnInfo> cur = nRows.Get((string)keys.GetCurrent());
                                rows.Add(cur.ToArray());
                            }
                        } else {
                            rows.Add(cols);
                        }
                        Enumerator<ColumnInfo[]> resultEnum = rows.GetEnumerator2();
                        try {
                            while(resultEnum.MoveNext()) {
                                ColumnInfo[] info = (ColumnInfo[])resultEnum.get_Current();
                                if (IsUpperCaseIdentifiers()) {
                                    ExpressionList<ColumnInfo> custom = new ExpressionList<ColumnInfo>();
                                    ColumnInfo c;
                                    foreach (ColumnInfo t in info) {
                                        c = new ColumnInfo(t.GetOrdinal(), t.GetId(), ApplyIdentifierCase(t.GetCatalogName()), ApplyIdentifierCase(t.GetSchemaName()), ApplyIdentifierCase(t.GetTableName()), ApplyIdentifierCase(t.GetColumnName()), t.GetDataType(), t.GetColumnSize(), t.GetPrecision(), t.GetScale(), t.GetDataTypeName(), t.GetIsDbGenerated(), t.GetIsOwnedByDB(), t.GetIsHidden(), t.GetIsNullable(), t.GetIsReadonly(), t.GetIsKey(), t.GetIsAutoIncrement(), t.GetDescription(), t.GetReference(), t.GetExtraInfo());
                                        custom.Add(c);
                                    }
                                    info = custom.ToTypedArray(typeof(ColumnInfo));
                                }
                                String name = null;
                                if (info.Length > 0) {
                                    name = info[0].GetTableName();
                                }
                                if (ValueHelper.IsNullOrEmpty(name)) {
                                    name = tableNamePattern;
                                }
                                if (ti == null && name != null && ValueHelper.EqualsIgnoreCase(name, tableNamePattern)) {
                                    ti = info;
                                }
                                if (cacheManager.RetrieveColumns(name) == null) {
                                    cacheManager.StoreColumns(name, info);
                                }
                            }
                        } finally {
                            if (resultEnum != null) {
                                ((IDisposable)resultEnum).Dispose();
                            }
                        }
                    } else {
                        ti = cols;
                        lvl = 4;
                    }

                    if (ti == null || ti.Length <= 0) {
                        throw ErrorFactory3.Create("ConnectionException", "Unable to retrieve columns for table [{0}].", tableNamePattern);
                    }

                    long end = SystemUtil.UnixTimeMillis();
                    buf.Append(MessageCatalog.Format("Success: {0} results ({1} ms).", cols.Length, (end - start)));
                    WriteLog(buf.ToString(), lvl);
                    return ti;
                }
			} catch (Exception ee) {
				buf.Append(MessageCatalog.Format("Error: {0}", ValueHelper.GetErrorMessage(ee)));
				WriteLog(buf.ToString(), 1);
				throw ee;
			}
		}

		/**
		 * Retrieves a description of stored procedures available in a catalog.
		 * Only procedure descriptions matching the catalog, schema, and procedure
		 * name criteria are returned. They are ordered by PROCEDURE_NAME.
		 *
		 * @param catalog a catalog name; "" to get procedures privily for connected user; null to ignore
		 * @param schemaPattern a schema name; "" to get procedures without schema; null to ignore
		 * and procedures from remote schemas
		 * @return list of procedures as SpInfo objects.
		 * @exception ProviderException if error occurs.
		 */
		public virtual SpInfo[] GetProcedures(String catalog, String schemaPattern) {
			Object mutex = BaseConnection.LockObject;
			SqlTextBuilder buf = new SqlTextBuilder();
			long start = SystemUtil.UnixTimeMillis();
			IDataAccess conn;
			SpInfo[] @out;
			try {
                lock(mutex)
                {
                    conn = GetDataAccess();
                    if (this.GetBooleanProperty("cachemetadata", false)) {
                        conn = new CachingDataAccess(this, conn);
                    }
                    ExpressionList<SpInfo> rows = new ExpressionList<SpInfo>();
                    @out = conn.GetProcedures(catalog, schemaPattern);
                    if (IsUpperCaseIdentifiers()) {
                        SpInfo[] info = @out;
                        SpInfo t;
                        for (int ii = 0; ii < info.Length; ii++) {
                            t = info[ii];
                            SpInfo newsp = new SpInfo(ApplyIdentifierCase(t.GetCatalogName()), ApplyIdentifierCase(t.GetSchemaName()), ApplyIdentifierCase(t.GetProcedureName()), t.GetProcedureType(), t.GetDescription(), t.GetExtraInfo());
                            rows.Add(newsp);
                        }
                        @out = rows.ToTypedArray(typeof(SpInfo));
                    }
                    long end = SystemUtil.UnixTimeMillis();
                    buf.Append(MessageCatalog.Format("Success: {0} results ({1} ms).", @out.Length, end - start));
                    WriteLog(buf.ToString(), 1);
                }
			} catch (Exception e) {
				buf.Append(MessageCatalog.Format("Error: {0}", ValueHelper.GetErrorMessage(e)));
				WriteLog(buf.ToString(), 1);
				throw e;
			}
			return @out;
        }


		/**
		 * Retrieves a description of stored procedure parameters available in a catalog.
		 * Only procedure parameter descriptions matching the catalog, schema,
		 * procedure name and parameter name criteria are returned. They are ordered
		 * by PROCEDURE_NAME and ORDINAL_POSITION.
		 *
		 * @param catalog a catalog name; "" to get procedures privily for connected user; null to ignore
		 * @param schemaPattern a schema name; "" to get procedures without schema; null to ignore
		 * and procedures from remote schemas
		 * @param tableNamePattern possibly schema qualified procedure name
		 * @return list of procedures parameters as SpParameterInfo objects.
		 * @exception ProviderException if error occurs.
		 */
		public virtual SpParameterInfo[] GetProcedureParameters(String catalog, String schemaPattern, String tableNamePattern) {
			Object mutex = BaseConnection.LockObject;
			SqlTextBuilder buf = new SqlTextBuilder();
			buf.Append(MessageCatalog.Format("Executed procedure parameters schema query: [{0}]. ", tableNamePattern));
			long start = SystemUtil.UnixTimeMillis();
			try {
                lock(mutex)
                {
                    IDataAccess conn = GetDataAccess();
                    if (this.GetBooleanProperty("cachemetadata", false)) {
                        conn = new CachingDataAccess(this, conn);
                    }
                    ExpressionList<SpParameterInfo> rows = new ExpressionList<SpParameterInfo>();
                    SpParameterInfo[] @out = conn.GetProcedureParameters(catalog, schemaPattern, tableNamePattern);
                    if (IsUpperCaseIdentifiers()) {
                        SpParameterInfo[] info = @out;
                        for (int ii = 0; ii < info.Length; ii++) {
                            SpParameterInfo t = info[ii];
                            SpParameterInfo newsp = new SpParameterInfo(t.GetOrdinal(), t.GetId(), ApplyIdentifierCase(t.GetCatalogName()), ApplyIdentifierCase(t.GetSchemaName()), ApplyIdentifierCase(t.GetProcedureName()), ApplyIdentifierCase(t.GetParameterName()), t.GetParamType(), t.GetDataType(), t.GetColumnSize(), t.GetPrecision(), t.GetScale(), t.GetIsNullable(), t.GetDataTypeName(), t.GetDescription(), t.GetExtraInfo());
                            rows.Add(newsp);
                        }
                        @out = rows.ToTypedArray(typeof(SpParameterInfo));
                    }
                    long end = SystemUtil.UnixTimeMillis();
                    buf.Append(MessageCatalog.Format("Success: {0} results ({1} ms).", @out.Length, end - start));
                    WriteLog(buf.ToString(), 1);
                    return @out;
                }
			} catch (Exception e) {
				buf.Append(MessageCatalog.Format("Error: {0}", ValueHelper.GetErrorMessage(e)));
				WriteLog(buf.ToString(), 1);
				throw e;
			}
		}

	    /**
		 * Returns a list of available tables and views.
		 *
		 * @param name a table name; null to get list of all tables and views.
		 * @return list of available tables and views.
		 * @exception ProviderException if error occurs.
		 */
		public TableInfoList ListTables(String sr, String ps, String name) {
			return MatchTables(sr, ps, name, CacheKind.Table, false, true);
		}

		/**
		 * Returns a list of available views.
		 *
		 * @param name a view name; null to get list of all views.
		 * @return list of available views.
		 * @exception ProviderException if error occurs.
		 */
		public TableInfoList ListViews(String xa, String xf, String name) {
			return MatchTables(xa, xf, name, CacheKind.View, false, true);
		}

		/**
		 * Returns a list of available stored procedures.
		 *
		 * @param name a stored procedure name or qualifed name with schema; null to get list of all stored procedures.
		 * @return list of available stored procedures.
		 * @exception ProviderException if error occurs.
		 */
		public ProcedureInfoList FindProcedures(String ui, String uk, String name) {
			return FilterProcedures(ui, uk, name, true);
		}

		/**
		 * Returns a list of available stored procedure parameters.
		 *
		 * @param name a stored procedure name or qualifed name with schema; null to get the parameters of all stored procedures.
		 * @return list of available stored procedure parameters.
		 * @exception ProviderException if error occurs.
		 */
		public StoredProcedureParameterList FindProcedureParameters(String wd, String wf, String name) {
			if (ValueHelper.IsNullOrEmpty(name)) {
				ProcedureInfoList sps = FindProcedures(wd, wf, null);
				StoredProcedureParameterList rows = new StoredProcedureParameterList();
				for (int i = 0; i < sps.Count(); i++) {
					String catalog = sps.GetCatalog(i);
					String schema = sps.GetSchema(i);
					String proc = sps.GetProcedureName2(i);
					StoredProcedureParameterList thisSp = FindProcedureParameters(catalog, schema, proc);
					rows.AppendCollection(thisSp);
				}
				return rows;
			} else {
				try {
					return GetProcedureParams(wd, wf, name, true);
				} catch (Exception e) {
					throw new ProviderException("ConnectionException", ExceptionFormatter.GetMessage(e));
				}
			}
		}

		/**
		 * Returns the columns of the table in this connection, or of all tables
		 * and views if no table name is given.
		 *
		 * @param name3 a table name.
		 * @return a ColumnInfoCollection object.
		 * @exception ProviderException if error occurs.
		 */
	    public ColumnInfoCollection FindColumns(String name1, String name2, String name3) {
			name3 = name3 != null ? name3 : "";
			String tableName = ColumnMetadataFactory.StripTableSuffix(name3);
			if(!ValueHelper.IsNullOrEmpty(tableName)) {
			    try {
				    return FilterColumns(name1, name2, tableName, false, true);
			    } catch (Exception e) {
				    throw new ProviderException("ConnectionException", ExceptionFormatter.GetMessage(e));
			    }
			} else {
				TableInfoList tables = new TableInfoList();
				tables.AppendCollection(ListTables(name1, name2, null));
				tables.AppendCollection(ListViews(name1, name2, null));
				ColumnInfoCollection retval1 = new ColumnInfoCollection();
				for (int i = 0; i < tables.Count(); i++) {
					String catalog = tables.GetCatalogName2(i);
					String schema = tables.GetSchemaName2(i);
					String table = tables.GetTableName2(i);
					ColumnInfoCollection cols = FindColumns(catalog, schema, table);
					retval1.AppendCollection(cols);
				}
				return retval1;
			}
		}

		/**
		 * Returns a list of table columns that have keys defined for them.
		 *
		 * @param catalog a table catalog, may not be null.
		 * @param schema a table schema
		 * @param name a table name, may not be null.
		 * @exception ProviderException if error occurs.
		 */
		public ColumnInfoSet GetKeyColumns(String catalog, String schema, String name) {
			ColumnInfoCollection allCols = FindColumns(catalog, schema, name);
			ExpressionList<ColumnInfo> targetCols = new ExpressionList<ColumnInfo>();
			for (int i = 0; i < allCols.Count(); i++) {
				ColumnInfo column = allCols.GetColumnAt(i);
				bool defaultValue = column.GetIsKey();
				String reference = column.GetReference();
				bool defaultValue1 = ValueHelper.IsNullOrEmpty(reference);
				if (!defaultValue1 && reference.IndexOf('.') == -1) {
					throw ErrorFactory3.Create("ConnectionException", "Reference [{0}] does not contain table name and column name.", reference);
				}
				if (defaultValue || !defaultValue1) {
					targetCols.Add(column);
				}
			}
			return new ColumnInfoSet((ColumnInfo[])targetCols.ToTypedArray(typeof(ColumnInfo)));
		}

		/** Gets the stored bulk rows table, or a new one if none is set. */
		public BulkRowsTable GetSqlBuilder() {
			return bulkRows != null ? bulkRows : new BulkRowsTable(this);
		}

		/** Compute all tables inside the table tree description. */
		public TypedHashtable<string,ColumnInfoCollection> GetTableMap(SqlTable table, SqlCollection<SqlJoin> joins){
			TypedHashtable<string,ColumnInfoCollection> columns = new TypedHashtable<string,ColumnInfoCollection>();
			CollectTables(columns, table, joins);
			return columns;
		}

	    /** Get the Bulk Action interprator. */
		public QueryResultContext GetListener() {
			return eventListener;
		}

	    /**
	      * Get all available connection property names.
	      * @return A list of available prop names.
	      */
		public ExpressionList<string> ListConnectionPropertyNames() {
			ExpressionList<string> a = new ExpressionList<string>();
			NodeEnumerator names = properties.GetKeys();
			while (names.MoveNext()) {
				string key = (string)names.GetCurrent();
				a.Add(key);
			}
			return a;
		}

		/**
		 * Sets connection property.
		 * @param a property name.
         * @param f property value.
		 */
		public void SetConnectionProperty(String a, String f) {
		    if(!IsConnected() || a == null || a.StartsWith("_")) {
				StoreConnectionProperty(a, f);
			}
		}

		/**
		 * Gets connection property.
		 * @param property to fetch.
		 * @return property.
		 */
		public String GetConnectionProperty(String a) {
			String property = ValueHelper.AJ(a);
			if (properties.ContainsKey(property)) {
				return properties.Get(property);
			} else if (ValueHelper.EqualsIgnoreCase("_userconnection", a)) {
			    return connectionId;
			} else if (ValueHelper.EqualsIgnoreCase("_defaultlocation", a)) {
				String retval = GetConnectionProperty("Location");
				if (retval == null || retval.Length <= 0) {
				    try {
				        ScriptFile p = new ScriptFile(GetCacheKey());
						retval = p.i();
				    } catch (Exception) {}
				}
				return retval;
			} else {
			    return null;
			}
		}

		/**
		 * Gets boolean connection property.
		 * @param a property to fetch.
         * @param f default value.
		 * @return property.
		 */
		public bool GetBooleanProperty(String a, bool f) {
		    try {
		        return ValueHelper.ToBool(GetConnectionProperty(a), f);
		    } catch(ProviderException) {
		        return f;
		    }
		}

		/**
		 * Gets integer connection property.
		 * @param a property to fetch.
         * @param f default value.
		 * @return property.
		 */
		public int GetIntProperty(String a, int f) {
		    try {
		        return ValueHelper.ToInt(GetConnectionProperty(a), f);
		    } catch(ProviderException){
		        return f;
		    }
		}

		/**
		 * Sets the verbose flag of this connection.
		 * @param a the new value.
		 */
		public void SetLogVerbose(bool a) {
			logVerbose = a;
		}

		/**
		 * Gets the verbose flag of this connection.
		 * @return the current value.
		 */
		public bool IsLogVerbose() {
			return logVerbose;
		}

		/**
		 * Writes a verbose message to the current verbose handler of this
		 * connection.
		 * @param a the verbose message to write.
		 * @param f the verbosity level of the message.
		 */
		public void WriteLog(string a, int f) {
			try {
				if (logFile != null) {
				    Logger2.d(logFile).y(f, "[Connection: {0}]\t{1}", connectionId, a);
				}
				if (loggerSink != null) {
					if ((f == -1) || (f <= GetVerbosity())) {
						loggerSink.Log(a);
					}
				}
			} catch (Exception){}
		}

		/**
		 * Start a new transaction group on the currently running database (DMP) connection.
		 *
		 * @throws ConnectionException if there is an error.
		 */
		public void BeginTransaction() {
		    IDataAccess conn = GetDataAccess();
			try {
				conn.BeginTransaction();
			} catch (Exception e) {
				throw new ProviderException("ConnectionException", ExceptionFormatter.GetMessage(e));
			}
		}

		/**
		 * Commit a transaction group on the currently running database connection.
		 *
		 * @throws ConnectionException if there is an error.
		 */
		public void CommitTransaction() {
		    IDataAccess conn = GetDataAccess();
			try {
				conn.CommitTransaction();
			} catch (Exception e) {
				throw new ProviderException("ConnectionException", ExceptionFormatter.GetMessage(e));
			}
		}

		/**
		 * Rollback a transaction group on the currently running database connection.
		 *
		 * @throws ConnectionException if there is an error.
		 * @see #BeginTransaction
		 * @see #CommitTransaction
		 */
		public void RollbackTransaction() {
		    IDataAccess conn = GetDataAccess();
			try {
				conn.RollbackTransaction();
			} catch (Exception e) {
				throw new ProviderException("ConnectionException", ExceptionFormatter.GetMessage(e));
			}
		}

		/**
		 * Set the isolation level on the transactions.
		 *
		 * @throws ConnectionException if there is an error.
		 * @see #BeginTransaction
		 * @see #CommitTransaction
		 * @see #RollbackTransaction
		 */
		public void SetIsolationLevel(int a) {
		    IDataAccess conn = GetDataAccess();
			try {
				conn.SetIsolationLevel(a);
			} catch (Exception e) {
				throw new ProviderException("ConnectionException", ExceptionFormatter.GetMessage(e));
			}
		}

	    /**
	      * Determine whether or not to treat SQL as query passthru or in enhanced mode
	      * @return true if SQL should be treated as query passthru.
	      */
	    public bool UsesQueryPassthrough() {
	        bool retval = this.GetBooleanProperty("QueryPassthrough",false);
		    if(!retval)
            {
                retval = !MySqlProviderOptions.OptionBuilder.GetConfigAsBoolean(DbOptions.ParseSql, true);
            }
	        return retval;
	    }

		/** Get the driver configuration object. */
		public FormatOptions2 GetSettings() {
			return settings;
		}

        public virtual IDataAccess GetDataAccess()
        {
            if(dataAccess == null)
            {
                MySqlConnectionContext mode;
                if(this.GetBooleanProperty("supportenhancedsql", false) && !UsesQueryPassthrough()) {
                    mode = MySqlConnectionContext.EnhancedSql;
                } else {
                    mode = MySqlConnectionContext.ServerOnly;
                }
                dataAccess = MySqlProviderOptions.CreateDataAccess(mode);
                // tables, views and procedures of the .rsd/.mirorel scripts under Location; sys_*.rsd scripts answer catalogs, schemas and transactions
                if (!ValueHelper.IsNullOrEmpty(GetLocation())) {
                    IDataAccess inner = dataAccess is DataAccessNode ? ((DataAccessNode)dataAccess).InnerAccess : dataAccess; // the client-side engine goes on top of the scripts
                    dataAccess = ValueHelper.U(ValueHelper.W(GetDataPath(), "sys_catalogs.rsd")) ? new ScriptDataAccess(new MirorelDataAccess(inner)) : (IDataAccess)new MirorelDataAccess(inner);
                    if (mode == MySqlConnectionContext.EnhancedSql) dataAccess = new DataAccessNode(dataAccess);
                }
                String initiateOAuth = GetConnectionProperty("initiateoauth");
                if (!ValueHelper.IsNullOrEmpty(initiateOAuth) && !StringHelper.EqualsIgnoreCase(initiateOAuth, "OFF")) dataAccess = new OAuthConnection(dataAccess);
                dataAccess.SetConnection(this);
            }
            return dataAccess;
        }

		/**
		 * Resolve functions in msql.
		 */
		public IFunctionResolver GetFunctionResolver() {
			return functionResolver;
		}

		public ValueConverter GetValueConverter() {
			if (valueConverter == null) {
				valueConverter = ValueConverter.Instance.Clone();
				valueConverter.SetCulture(settings.GetCulture());
				valueConverter.SetKeepUnknownValues(this.GetBooleanProperty("replaceinvaliddateswithnull", false));
				valueConverter.SetNormalizeDates(ConvertsDateTimeToGmt());
			}
			return valueConverter;
		}

		/**
		 * Registers a custom function
		 * Custom functions can be defined by implementing the Function class.
		 * @see Function
		 * @param function
		 */
		public void RegisterFunction(IFunction function) {
		functionResolver.RegisterSessionFunction(function);
		}

		/**
		 * Resolve a function and its operarands
		 * @param a
		 * @return
		 */
		public IFunction ResolveFunction(string a) {
			return functionResolver.ResolveFunction(a);
		}

        /** Get the DD Accumulator. */
        internal CacheManager GetSchemaCache() {
            return cacheManager;
        }

        /** @inheritDoc */
        internal RebuildOptions GetRebuildOptions() {
            RebuildOptions retval = RebuildOptions.SQLite;
            String q1 = MySqlProviderOptions.OptionBuilder.GetConfigAsString(DbOptions.IdentifierOpenQuote, null);
            String q2 = MySqlProviderOptions.OptionBuilder.GetConfigAsString(DbOptions.IdentifierCloseQuote, null);
            if(q1 != null && q2 != null) {
	            retval = new RebuildOptions(q1 + "{0}" + q2, "@", true, false, true, false, false);
            }
            return retval;
        }

	    /** Get the connection timeout. */
	    internal int GetTimeout() {
	        int retval = 15;
	        try {
	            retval = BoolParser.U(GetConnectionProperty("Timeout"));
	        } catch (Exception) {}
	        return retval;
	    }

	    internal string ResolveFilePath(string sub, bool exists) {
	        try {
		        if (ValueHelper.IsNullOrEmpty(sub)) {
		            return sub;
		        }
		        if (ValueHelper.z(sub)) {
		            return sub;
		        }
		        String subFromWebAppData = MapWebPath(sub);
		        if (subFromWebAppData != null) {
		            return subFromWebAppData;
		        }
		        String absuri = ValueHelper.W(System.IO.Directory.GetCurrentDirectory(), sub);
		        if (exists && ValueHelper.U(absuri)) {
		            return absuri;
		        }
		        if (ValueHelper.g(absuri)) {
		            return absuri;
		        }
		        return System.IO.Path.Combine(System.IO.Directory.GetParent(System.Reflection.Assembly.GetExecutingAssembly().Location).ToString(), sub);
	        } catch (Exception) {
	            return null;
	        }
	    }

        internal String GetLocation() {
			String location = GetConnectionProperty("Location");
			location = ExpandLocation(location);
			return location == null ? "" : location;
		}

		internal String GetDataPath() {
			String schema = ResolveSchema();
			if (schema == null || StringHelper.EqualsIgnoreCase(schema, "MySQL")) { // no schema or schema not valid
				return GetLocation();
			} else {
				return ValueHelper.W(GetLocation(), schema);
			}
		}

		internal String GetMultiSchemaName() {
		    if (!MySqlProviderOptions.OptionBuilder.GetConfigAsBoolean(DbOptions.AllowMultipleSchemas)) {
		        return "";
		    }
			String s = GetConnectionProperty("schema");
			if (s == null || s.Length == 0) {
				s = GetConnectionProperty("profile");
			}
			return s;
		}

		internal String GetLogFile() {
			String log = GetConnectionProperty("Logfile");
			log = ExpandLocation(log);
			return log == null ? "" : log;
		}

		internal int GetVerbosity() {
			int ver = 1;
			try {
				String property = GetConnectionProperty("Verbosity");
				if (property != null && !property.Equals("")) {
					ver = ValueHelper.ToInt(GetConnectionProperty("Verbosity"), 1);
				}
			} catch(ProviderException){
				ver = 1;
			}
			return ver;
		}

		internal bool IsUpperCaseIdentifiers() {
			return this.GetBooleanProperty("UpperCaseIdentifiers", false);
		}

		internal bool ConvertsDateTimeToGmt() {
			return this.GetBooleanProperty("convertdatetimetogmt", false);
		}

		internal int GetDefaultColumnSize() {
			String s = GetConnectionProperty("defaultcolumnsize");
			if (s == null || s.Length <= 0) {
			    s = "2000";
			}
			return SqlUtilities.ParseInt(s);
		}

		internal void ApplyStoredSettings() {
			if(properties.ContainsKey("other")){
				ApplySettingsSection(properties.Get("other"));
			}
			if(properties.ContainsKey("applicationsettings")){
				ApplySettingsSection(properties.Get("applicationsettings"));
			}
			if(properties.ContainsKey("profilesettings")){
				ApplySettingsSection(properties.Get("profilesettings"));
			}
		}

		internal void ApplySettingsSection(String c) {
		    HeaderCollection t = SqlUtilities.ParseKeyValues(c);
		    NodeEnumerator names = t.S();
			while (names.MoveNext()) {
				String key = (String)names.GetCurrent();
				StoreConnectionProperty(key, (String)t.Get(key));
			}
		}

        internal String GetInstanceName() {
            return instanceName;
        }

		internal String GetConnectionString(bool a) {
			return BuildConnectionString(a, false);
		}

		internal String BuildConnectionString(bool verbosity,bool evaluate) {
			SqlTextBuilder b = new SqlTextBuilder();
			NodeList keys = new NodeList();
			NodeEnumerator names = properties.GetKeys();
			while (names.MoveNext()) {
				String key = (String)names.GetCurrent();
				keys.Add(key);
			}
			keys.Sort();
			for (int i = 0; i < keys.GetCount(); i++) {
				String key = (String)keys.GetItem(i);
				String val = properties.Get(key);
				if (val.Equals("") || key.Equals("connectionobject")) {
					continue;
				}
				if (verbosity && key.StartsWith("_")) {
					continue;
				}
				if (verbosity && !IsCacheKeyProperty(key)) {
					continue;
				}
				if (evaluate) {
					if (ValueHelper.EqualsIgnoreCase(key, "RTK")) {
						continue;
					}
					val = ValueHelper.NH(key, val);
				}
				val = "\"" + val.Replace("\"", "\"\"") + "\"";
				if (b.GetLength() > 0) {
					b.Append(";");
				}
				b.Append(ValueHelper.Format("{0}={1}", key, val));
			}
			return b.ToString();
		}

		internal String GetCacheKey() {
			return cacheManager.ResolveCacheFilePath();
		}

	    /**
	      * Get list of available tables, views.
	      *
	      * @param k a table, view name.
	      * @return list of available tables, views
	      * @exception ProviderException if invalid arg specified.
	      */
		internal TableInfoList FilterTables(String a, String f, String k, CacheKind toExclude, bool excludeHidden, bool sort) {
			TableInfo[] tihArr = null;
			if (!ValueHelper.IsNullOrEmpty(k)) {
				TableInfo ti = cacheManager.RetrieveTableInfo(k, toExclude);
				if (ti != null) {
					tihArr = new TableInfo[] { ti };
				}
			}
			if (tihArr == null) {
				// note that if name == null, the entire list will be retrieved, if not
				// we will get descriptions for just this table
				try {
				    if (toExclude == CacheKind.View) {
				        tihArr = GetViews(a, f);
				    } else {
				        tihArr = GetTables(a, f);
				    }
				} catch (Exception e) {
				    throw new ProviderException("ConnectionException", ExceptionFormatter.GetMessage(e));
				}
			}
			if (!excludeHidden || k != null) {
				ExpressionList<TableInfo> rows = new ExpressionList<TableInfo>();
				foreach (TableInfo ti in tihArr) {
					// remove any tables/columns that the user can't see
					if (excludeHidden && ti.GetIsHidden()) {
						continue;
					}
					// we have to handle wild cards because the user could return
					// many tables. Always filter by name so caller doesn't have to
					// also check.
					if (k != null && !StringHelper.EqualsIgnoreCase(k, ti.GetTableName())) {
						continue;
					}
					rows.Add(ti);
				}
				tihArr = rows.ToTypedArray(typeof(TableInfo));
			}
			TableInfoList toReturn = new TableInfoList(tihArr);
			// not all remote data sources will return a sorted result set,
			// so allow option to sort upon request
			if (MySqlProviderOptions.OptionBuilder.GetConfigAsBoolean(DbOptions.SortTables, true)) {
				toReturn.Sort();
			}
			return toReturn;
		}

	    /**Get information about columns of a table. */
		internal ColumnInfoCollection FilterColumns(String a, String f, String k, bool n, bool r) {
			ColumnInfo[] cols;
			try {
				cols = GetColumns(a, f, k);
				if (!n) {
					ExpressionList<ColumnInfo> rows = new ExpressionList<ColumnInfo>();
					foreach (ColumnInfo ci in cols) {
						// remove any tables/columns that the user can't see
						if(!ci.GetIsHidden()) {
						    rows.Add(ci);
						}
					}
					cols = rows.ToTypedArray(typeof(ColumnInfo));
				}
			} catch (Exception e) {
				throw new ProviderException("ConnectionException", ExceptionFormatter.GetMessage(e));
			}
			return new ColumnInfoCollection(cols);
		}

		/** Get list of available stored procedures. */
		internal ProcedureInfoList FilterProcedures(String a, String f, String k, bool n) {
			SpInfo[] info = null;
			try {
				info = GetProcedures(a, f);
			} catch (Exception e) {
				throw new ProviderException("ConnectionException", ExceptionFormatter.GetMessage(e));
			}
			if (info != null && k != null) {
				ExpressionList<SpInfo> rows = new ExpressionList<SpInfo>();
				foreach (SpInfo ti in info) {
					// we have to handle wild cards because the user could return
					// many sps. Always filter by name so caller doesn't have to
					// also check.
					if (k != null && !StringHelper.EqualsIgnoreCase(k, ti.GetProcedureName())) {
						continue;
					}
					rows.Add(ti);
				}
				info = rows.ToTypedArray(typeof(SpInfo));
			}
			ProcedureInfoList toReturn = new ProcedureInfoList(info);
			if (MySqlProviderOptions.OptionBuilder.GetConfigAsBoolean(DbOptions.SortProcedures, true)) {
				toReturn.Sort();
			}
			return toReturn;
		}


		/** Get list of available stored procedure parameters. */
		internal StoredProcedureParameterList GetProcedureParams(String a, String f, String k, bool n) {
			SqlTextBuilder buf = new SqlTextBuilder();
			buf.Append(MessageCatalog.Format("Executed procedure parameters schema query: [{0}]. ", k));
			long start = SystemUtil.UnixTimeMillis();
			SpParameterInfo[] info;
			try {
				info = GetProcedureParameters(a, f, k);
			} catch (Exception e) {
				throw new ProviderException("ConnectionException", ExceptionFormatter.GetMessage(e));
			}
			StoredProcedureParameterList toReturn = new StoredProcedureParameterList(info);
			return toReturn;
		}

		/**
		 * Close the connection.
		 * @exception ProviderException if error occures.
		 */
		internal void ResetConnection() {
			try {
				QueryResultContext executer = GetListener();
				if (executer != null) {
					executer.CloseResultSets();
				}
				cacheManager.CloseDatabases();
				properties = new TypedHashtable<string, string>();
				isOpen = false;
				dataAccess = null;
				valueConverter = null;
				dbOption = null;
			} finally {
				ConnectionPool.GetInstance().RemoveConnection(instanceName);
			}
		}

	    /**
	      * Set the interpreter for bulk operations(DMP).
	      */
		internal void SetEventListener(QueryResultContext a) {
			eventListener = a;
		}

        internal void ValidateLocation() {
			String location = GetLocation();
			if (!ValueHelper.IsNullOrEmpty(location)) {
				String path = ValueHelper.i(location);
				if (!ValueHelper.U(path)) {
					throw ErrorFactory3.Create("ConnectionException", "The file or the folder provided in the connection string does not exist. Location: {0}", location);
				}
			}
		}

        private void OpenInternal() {
			settings.SetCulture(ParseCulture(GetConnectionProperty("culture")));
			ValidateLocation();
			// Cache the options now so we can utilize specific options throughout the connection lifetime
			dbOption = CreateDbOption();
			ApplyStoredSettings();
			LoadRuntimeSettings();
			LoadDynamicProperties();
			cacheManager.ValidateConnection();
			cacheManager.EnsureCacheFolder(true);
			ApplyValueModes();
			InitializeLogging();
			if (!GetBooleanProperty("offline", false)) { Connect(); ApplyDefaultCatalogAndSchema(); }
			cacheManager.LoadCacheSettings();
			String maxConnections = properties.Get("maxconnections");
			if (maxConnections != null && maxConnections.Length > 0) {
				try {
					int max = int.Parse(maxConnections);
					ConnectionPool.SetMaxConnections(max);
				} catch (Exception) {
					throw ErrorFactory3.Create("ConnectionException", "The MaxConnections property requires an integer value.");
				}
			}
			ApplyCustomFunctionSetting();
			ConnectionPool.GetInstance().AddConnection(instanceName, this);
			isOpen = true;
		}

        internal void StoreConnectionProperty(string a, string f) {
		    String property = ValueHelper.AJ(a);
		    property = ValueHelper.A(property, "\\s+", "");
		    if(properties == null) {
		        properties = new TypedHashtable<String, String>();
		    }
		    if(f != null) {
		        // handle the catalog, schema properties
		        String cat = MySqlProviderOptions.OptionBuilder.GetConfigAsString(DbOptions.CatalogProperty);
		        String sch = MySqlProviderOptions.OptionBuilder.GetConfigAsString(DbOptions.SchemaProperty);
		        if(!ValueHelper.IsNullOrEmpty(cat) && ValueHelper.EqualsIgnoreCase(property, cat)) {
		            properties.Put("catalog",f);
		        } else if(!ValueHelper.IsNullOrEmpty(sch) && ValueHelper.EqualsIgnoreCase(property, sch)) {
		            properties.Put("schema",f);
		        }
		        properties.Put(property, f);
		        if(a.Equals("uid")) {
		            properties.Put("user", f);
		        }
		        if(a.Equals("pwd")) {
		            properties.Put("password", f);
		        }
		    }
		    cacheManager.EnsureCacheFolder(false);
		}

        /** Get a dmp catalog. */
		private TableInfoList MatchTables(String sr, String ps, String k, CacheKind toExclude, bool e, bool t) {
			int flag = 0;
			String postName = null;
			if (k != null) {
				if (k.Equals("%")) {
					flag = 0;
				} else if (k.StartsWith("%") && k.EndsWith("%")) {
					flag = 4;
					k = StringHelper.Substring(k, 1, k.Length - 1);
				} else if (k.EndsWith("%")) {
					flag = 2;
					k = StringHelper.Substring(k, 0, k.Length - 1);
				} else if (k.StartsWith("%")) {
					flag = 3;
					k = StringHelper.Substring(k, 1);
				} else {
					flag = 1;
					postName = k;
				}
			}
			if (k != null) {
				k = ValueHelper.ToLower(k);
			}
			TableInfoList tables = FilterTables(sr, ps, postName, toExclude, e, t);
			if (flag != 0) {
				tables.Filter(flag, k);
			}
			return tables;
		}

		private void ApplyDefaultCatalogAndSchema() {
		    if (GetConnectionProperty("catalog") == null) {
		        String[] cats = GetCatalogs2();
		        if (cats != null && cats.Length > 0) {
		            StoreConnectionProperty("catalog", cats[0]);
		        }
		    }
		    if (GetConnectionProperty("schema") == null) {
		        SchemaInfo[] sch = GetSchemas2(ResolveCatalog());
		        if (sch != null && sch.Length > 0) {
		            StoreConnectionProperty("schema", sch[0].GetSchemaName());
		        }
		    }
		}

		private void InitializeLogging() {
			try {
				String logfile = ResolveLogFilePath();
				int verbosity = GetVerbosity();
				if (ValueHelper.IsNullOrEmpty(logfile) && progressSink != null) {
					logfile = "sinkevent://" + GetInstanceName();
				}
				if (logfile != null && logfile.Length > 0) {
				    if (progressSink != null) {
						StoreConnectionProperty("logfile", logfile);
						int sinkVerbosity = ValueHelper.ToInt(GetConnectionProperty("Verbosity"), 3);
						if (sinkVerbosity < 3) {
							sinkVerbosity = 3;
						}
						StoreConnectionProperty("verbosity", ValueHelper.AR(sinkVerbosity));
				    }
					Logger2 vbl = Logger2.F(logfile, verbosity, GetMaxLogFileSize());
					if (progressSink != null) {
						vbl.e(progressSink);
					}
					logFile = vbl.U();
				}
			} catch (Exception) {}
		}

		private string ResolveLogFilePath() {
			String loguri = GetLogFile();
			if ((loguri != null) && (loguri.Length > 0)) {
				String basedir = GetBaseDirectory(); // cwd
				if (!System.IO.Path.IsPathRooted(loguri)) {
					loguri = ValueHelper.W(basedir, loguri);
				}
			}
			return loguri;
		}

		private string GetBaseDirectory() {
			String loc = GetLocation();
			if (loc != null) {
				return loc;
			} else {
				return System.IO.Directory.GetCurrentDirectory();
			}
		}

		private string GetMaxLogFileSize() {
			String size = GetConnectionProperty("maxlogfilesize");
			return size;
		}

	    /**
	      * Set runtimesettings
	      */
		private void LoadRuntimeSettings() {
			String runtimeSettings = properties.Get("runtimesettings");
			if(runtimeSettings == null || runtimeSettings.Length == 0) {
				return;
			}
			ScriptFile f = new ScriptFile(runtimeSettings);
			if (!f.B()) {
				throw ErrorFactory3.Create("ConnectionException", "Loading runtime settings failed. The file specified does not exist. File: {0}.", runtimeSettings);
			}
			String value = ValueHelper.F(runtimeSettings);
			int idx = 0;
			for (; idx < value.Length; idx++) {
				if (!char.IsWhiteSpace(value[idx])) {
					break;
				}
			}
			int lastIdx = value.Length - 1;
			for (; lastIdx > idx; lastIdx--) {
				if (!char.IsWhiteSpace(value[lastIdx])) {
					break;
				}
			}
			value = StringHelper.Substring(value, idx, lastIdx + 1).Replace("\r\n", "\n").Replace("\n", ";");
			HeaderCollection p = SqlUtilities.ParseKeyValues(value);
		    NodeEnumerator names = p.S();
			while (names.MoveNext()) {
				String key = (String) names.GetCurrent();
				StoreConnectionProperty(key, (String)p.Get(key));
			}
		}

		private void LoadDynamicProperties() {
		    if(!dbOption.GetHasDynamicProperty()) {
		        return;
		    }
		    ExpressionList<ColumnInfo> sysConnectCols = GetDynamicColumns();
		    Enumerator<ColumnInfo> enumm = sysConnectCols.GetEnumerator2();
		    try {
		        while(enumm.MoveNext()) {
		            ColumnInfo col = enumm.get_Current();
		            String colName = col.GetColumnName();
		            if(colName != null) {
		                colName = ValueHelper.A(colName.ToLower(), "\\s+", "");
		                if(!properties.ContainsKey(colName)) {
		                    String defaultValue = col.GetExtraInfo("info:default");
		                    properties.Put(colName, (defaultValue == null ? "" : defaultValue));
		                }
		            }
		        }
		    } finally {
		        if(enumm != null) {
		            ((IDisposable)enumm).Dispose();
		        }
		    }
		}

		internal ExpressionList<ColumnInfo> GetDynamicColumns() {
			ExpressionList<ColumnInfo> sysConnectCols = new ExpressionList<ColumnInfo>();
			ColumnInfoCollection tmp;
			try {
				tmp = FilterColumns(null, null, "sys_connect", false, true);
			} catch (ProviderException) {
				tmp = null;
			}
			if (tmp != null) {
				for (int j = 0; j < tmp.Count(); j++) {
					sysConnectCols.Add(tmp.GetColumnAt(j));
				}
			}
			return sysConnectCols;
		}

		private void Connect() {
			SqlTextBuilder buf = new SqlTextBuilder();
			buf.Append("Executed connect: ");
			long start = SystemUtil.UnixTimeMillis();
		    IDataAccess conn;
			try {
				conn = GetDataAccess();
				conn.Connect();
			} catch (Exception e) {
				buf.Append(" Error: " + ValueHelper.GetErrorMessage(e));
				WriteLog(buf.ToString(), 0);
				throw new ProviderException("", ExceptionFormatter.GetMessage(e));
			}
			long end = SystemUtil.UnixTimeMillis();
			buf.Append("Success: (" + (end - start) + " ms)");
			WriteLog(buf.ToString(), 4);
		}

		private void Disconnect() {
			SqlTextBuilder buf = new SqlTextBuilder();
			buf.Append("Executed sys_disconnect: ");
			long start = SystemUtil.UnixTimeMillis();
		    IDataAccess conn;
			try {
				conn = GetDataAccess();
				conn.Disconnect();
			} catch (Exception e) {
				buf.Append(" Error: " + ValueHelper.GetErrorMessage(e));
				WriteLog(buf.ToString(), 0);
				return;
			}
			long end = SystemUtil.UnixTimeMillis();
			buf.Append("Success: (" + (end - start) + " ms)");
			WriteLog(buf.ToString(), 4);
		}

		private string ApplyIdentifierCase(string t) {
			if (IsUpperCaseIdentifiers() && !ValueHelper.IsNullOrEmpty(t)) {
				return t.ToUpper();
			}
			return t;
		}

		private void ApplyCustomFunctionSetting() {
			functionResolver.SetAllowRegisteredFunctions(this.GetBooleanProperty("allowcustomfunctions", false));
		}


		private void ApplyValueModes() {
			if (properties.ContainsKey("emptyvaluemode")) {
				emptyValueMode = ConnectionModeFlags.ParseEmpty(properties.Get("emptyvaluemode"));
			}
			if (properties.ContainsKey("nullvaluemode")) {
				nullValueMode = ConnectionModeFlags.ParseNull(properties.Get("nullvaluemode"));
			}
		}

		private bool IsCacheKeyProperty(String token) {
			bool result = false;
			String ds = MySqlProviderOptions.OptionBuilder.GetConfigAsString(DbOptions.CacheKeyProperties);
			if (!ValueHelper.IsNullOrEmpty(ds)) {
				if (ds.IndexOf(token.ToLower()) != -1) {
					result = true;
				}
			} else if (!token.ToLower().Equals("schemacacheduration") && !token.ToLower().Equals("other")) {
				result = true;
			}
			return result;
		}

		private void CollectTables(TypedHashtable<string,ColumnInfoCollection> tables, SqlTable prod, SqlCollection<SqlJoin> joins) {
			if (prod != null) {
				if (prod.GetQuery() != null) {
					SqlQueryStatement cur = prod.GetQuery();
					SqlTable t = cur.GetTable();
					SqlCollection<SqlJoin> j = cur.GetJoins();
					CollectTables(tables, t, j);
				} else if (prod.IsNestedJoinTable()) {
					CollectTables(tables, prod.GetNestedJoin(), null);
				} else if (prod.GetTableValueFunction() != null) {
				} else if (!ValueHelper.IsNullOrEmpty(prod.GetName())) {
					String name = prod.GetName().ToLower();
					if (!tables.ContainsKey(name)) {
						ColumnInfoCollection targets = FindColumns(prod.GetCatalog(), prod.GetSchema(), prod.GetName());
						tables.Put(name, targets);
					}
				}
			}
			if ((joins != null) && (joins.Size() > 0)) {
				foreach (SqlJoin cur in joins) {
					CollectTables(tables, cur.GetTable(), null);
				}
			}
		}

		// Short names used by MirorelDataAccess and MetaData.
		internal String Nb() { return GetBaseDirectory(); }

		private static System.Globalization.CultureInfo ParseCulture(String culture){
			System.Globalization.CultureInfo cultureInfo = System.Globalization.CultureInfo.InvariantCulture;
			if (!ValueHelper.IsNullOrEmpty(culture)) {
				if(culture.ToLowerInvariant().Equals("invariant")) {
					return cultureInfo;
				}
				cultureInfo = System.Globalization.CultureInfo.GetCultureInfo(culture);
			}
			else {
				cultureInfo = System.Globalization.CultureInfo.InvariantCulture;
			}
			return cultureInfo;
		}

		internal static String NextInstanceId() {
			String guid = "";
			lock (LockObject) {
				guid = "" + nextId++;
			}
			return guid;
		}

		internal static String ExpandLocation(String path1) {
			if ((path1 != null) && (path1.Length > 0) && (path1[0] == '~')) {
				String ret = MapWebPath(path1);
				if (ret != null) {
					path1 = ret;
				}
			}
			return path1;
		}

		// ASP .NET specific
		// This is a special URI prefix that indicates that the
		// rest of the path will be resolved by the web application
		// runtime. This further indicates only the body of the
		// runtime is able to use this prefix as some technologies,
		// notably ASP .NET, do not correctly handle the scenario where
		// a web configuration file (web.config) contains non-resolvable
		// values for configuration properties.
		private static String MapWebPath(String a) {
		    try {
		        Assembly httpAssembly = null;
		        Assembly[] assemblies = System.AppDomain.CurrentDomain.GetAssemblies();
		        for(int i = 0; i < assemblies.Length; i++) {
		            if(assemblies[i].FullName.StartsWith("System.Web")) {
		                httpAssembly = assemblies[i];
		            }
		        }
		        if(httpAssembly == null) {
		            return null;
		        }
		        byte[] keyTok = httpAssembly.GetName().GetPublicKeyToken();
		        StringBuilder buf = new StringBuilder();
		        for(int i = 0; i < keyTok.Length; i++) {
		            buf.Append(keyTok[i].ToString("x2"));
		        }
		        string httpCtxC = "System.Web.HttpContext, System.Web, Version="+System.Environment.Version.Major+"."+System.Environment.Version.Minor+".0.0, Culture=neutral, PublicKeyToken=" + buf.ToString();
		        Type httpCtx = Type.GetType(httpCtxC);
		        if(httpCtx == null) {
		            return a;
		        }
		        PropertyInfo x = httpCtx.GetProperty("Current");
		        object httpCtxV = x.GetValue(null, null);
		        if(httpCtxV == null) {
		            return null;
		        }
		        Type httpCtxType = httpCtxV.GetType();
		        if(httpCtxType == null) {
		            return null;
		        }
		        PropertyInfo y = httpCtxType.GetProperty("Server");
		        if(y == null) {
		            return null;
		        }
		        object httpSvrR = y.GetValue(httpCtxV, null);
		        if(httpSvrR == null) {
		            return null;
		        }
		        httpCtxType = httpSvrR.GetType();
		        MethodInfo mac = httpCtxType.GetMethod("MapPath");
		        if(!(a.Contains("/") || a.Contains("\\"))) {
		            a = "~/app_data/" + a;
		        }
		        try {
				    object b = mac.Invoke(httpSvrR, new Object[] {a});
				    return b as String;
		        } catch(Exception e) {
		            if(e.InnerException != null) {
		                throw e.InnerException;
		            } else {
		                throw e;
		            }
		        }
		    } catch(Exception) {
		        return null;
		    }
		}
	}
}
