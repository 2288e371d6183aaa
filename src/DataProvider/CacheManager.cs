/*
 * Manages the cache side of one owner connection: it works out where and how the cache database
 * lives from connection properties, opens and closes the cache databases, copies query results
 * into cache tables, and keeps schema metadata in memory. Properties such as cacheprovider,
 * cacheconnection, cachelocation and cacheoptions are read again on each call, so CreateDatabase
 * and GetCacheConnectionString follow the owner's current settings. Schema metadata goes through
 * the Store and Retrieve methods into a static MetadataCache chosen by cacheKey, or into the
 * instance TableCache when schemacacheduration is 0. Cache transactions, object locks and the
 * per-key caches live in static tables shared by every instance and guarded by the lock object
 * taken from BaseConnection. LoadCacheSettings and the metadata methods use whatever key
 * EnsureCacheFolder last stored, so EnsureCacheFolder has to run before them.
 */
namespace DataProvider
{
	      
	      /// <summary>
	      /// One instance serves one owner connection; only the static tables below are shared
	      /// between instances.
	      /// </summary>
	      internal sealed class CacheManager
	      {
    	    // Public Fields
    	    public MetadataCache TableCache = new MetadataCache();
    	    /// <summary>
    	    /// Created on first use by GetSchemaCache and disconnected by CloseDatabases.
    	    /// </summary>
    	    public MetadataConnection Schema = null;
    	    /// <summary>
    	    /// Set by ValidateConnection whenever a cache connection string resolves;
    	    /// CloseDatabases only releases its connection.
    	    /// </summary>
    	    public DatabaseCache ActiveDatabase = null;
    	    /// <summary>
    	    /// Only closed here, in CloseDatabases, where a failure is logged and rethrown.
    	    /// </summary>
    	    public DatabaseCache TempDatabase = null;
    	    /// <summary>
    	    /// Attached by LoadCacheSettings when querycache is positive, looked up and shared by
    	    /// cacheKey.
    	    /// </summary>
    	    public QueryCache QueryCache = null;
    	    /// <summary>
    	    /// SQLite file in the product data folder, replaced by EnsureMetadataDatabase when
    	    /// stale and filled by SyncCacheEntries.
    	    /// </summary>
    	    public DatabaseCache MetadataDatabase = null;
    	    /// <summary>
    	    /// Disconnected first in CloseDatabases.
    	    /// </summary>
    	    public DatabaseCache PrimaryDatabase = null;
    	    /// <summary>
    	    /// Appended when the cache location names a folder or comes from the configured
    	    /// location; EnsureMetadataDatabase does not use it.
    	    /// </summary>
    	    public string CacheFileName = "cache.db";
    	    
      	  // Private Fields
      	  private BaseConnection connection;
      	  /// <summary>
      	  /// Stays -1 until LoadCacheSettings finds a querycache property.
      	  /// </summary>
      	  private int queryCacheLimit = -1;
    	    /// <summary>
    	    /// Owner connection string stored by EnsureCacheFolder; keys both the shared
    	    /// MetadataCache and the QueryCache.
    	    /// </summary>
    	    private string cacheKey = "";
    	    /// <summary>
    	    /// Maximum entry age for the per-key schema cache; 0 switches storage and lookups to
    	    /// the instance TableCache.
    	    /// </summary>
    	    private int schemaCacheDuration = 3600;
    	   	/// <summary>
    	   	/// Open cache transactions by upper-cased id, shared by every CacheManager in the
    	   	/// process.
    	   	/// </summary>
    	   	private static TypedHashtable<string, DatabaseCache> transactions = new TypedHashtable<string, DatabaseCache>(); 
    		  /// <summary>
    		  /// The same object BaseConnection exposes as LockObject, so these static tables are
    		  /// serialised with everything else that locks it.
    		  /// </summary>
    		  private static object syncRoot = BaseConnection.LockObject;
    	   	/// <summary>
    	   	/// Lock objects by upper-cased name, handed out by GetKeyLock.
    	   	/// </summary>
    	   	public static TypedHashtable<string, object> ObjectLocks = new TypedHashtable<string, object>();
    	   	/// <summary>
    	   	/// Per-key schema caches by lower-cased cacheKey, created by GetTableCache.
    	   	/// </summary>
    	   	public static TypedHashtable<string, MetadataCache> TableCaches = new TypedHashtable<string, MetadataCache>();
    	   	
		    // Constructors
		    public CacheManager(BaseConnection owner)
		    {
		       // The owner supplies the connection properties, logging and schema queries used by
		       // every method here.
		       connection = owner;
		    }
    	    
    	    // Public Methods
    	    public static ExpressionList<IValueBag> ReadRows(System.Data.IDataReader reader, BaseConnection conn)
    	    {
    	        System.Data.DataTable schemaTable;
    	        int x;
    	        object value;
    	        string tableName, columnName, key, text;
    	        System.DateTime date;
    	        ElementInfo element;
    	        CacheRowWriter writer;
    	        IValueBag row;
    	        ExpressionList<IValueBag> k;
    	        try
    	        {
        	        k = new ExpressionList<IValueBag>();
    	            schemaTable = reader.GetSchemaTable();
    	            string[] names = new string[reader.FieldCount];
        	        for (x=0; x < names.Length; x++)
        	        {
            	        names[x] = reader.GetName(x);
        	        }
        	        // Unless UseInternalName is on, reader names are replaced by each column's
        	        // internalcolumnname, found through the schema table's BaseTableName at the
        	        // same ordinal; this relies on schema rows lining up with field ordinals.
        	        if (!MySqlProviderOptions.OptionBuilder.GetConfigAsBoolean(EvdeFen.Sql.DbOptions.UseInternalName))
        	        {
            	        TypedHashtable<string, TypedHashtable<string, string>> internalNames = new TypedHashtable<string, TypedHashtable<string, string>>();
            	        for (x = 0; x < names.Length; x++)
            	        { 
                	        tableName = schemaTable.Rows[x]["BaseTableName"] as string;
                	        if (!ValueHelper.IsNullOrEmpty(tableName) && !ValueHelper.IsNullOrEmpty(names[x]))
                	        {
                    	        tableName = tableName.ToLower();
                    	        // Columns are fetched once per lower-cased table name within this
                    	        // call; a table without internal names still gets an empty map, so
                    	        // it is not fetched again. Example: two result columns from one
                    	        // table cause a single FindColumns call.
                    	        if (!internalNames.ContainsKey(tableName))
                    	        {
                        	        ColumnInfoCollection table = conn.FindColumns(null, null, tableName);
                        	        TypedHashtable<string, string> columnMap = new TypedHashtable<string, string>();
                        	        for (int index = 0; index < table.Count(); index++)
                        	        { 
                            	        string name = table.GetColumnName3(index);
                            	        string internalName = table.GetExtraInfo3(index, "internalcolumnname");
                            	        if (!ValueHelper.IsNullOrEmpty(name) && !ValueHelper.IsNullOrEmpty(internalName))
                            	        {
                                	        columnMap.Put(name, internalName);
                            	        }
                        	        }
                        	        internalNames.Put(tableName, columnMap);
                    	        }
                    	        // A column keeps its reader name when its table has no
                    	        // internalcolumnname entry for it.
                    	        if (internalNames.ContainsKey(tableName) && internalNames.Get(tableName).ContainsKey(names[x]))
                    	        {
                        	        names[x] = internalNames.Get(tableName).Get(names[x]);
                    	        }
                	        }
            	        }
        	        }
        	        // Each row gets its own ElementInfo and writer, filled column by column using
        	        // the possibly renamed names array.
        	        while (reader.Read())
        	        {
            	        element = new ElementInfo();
            	        writer = new CacheRowWriter(element);
            	        writer.SetWritable(true);
                    row = writer;
            	        for (x=0; x < names.Length; x++)
            	        {
                	        columnName = names[x];
                	        value = reader.GetValue(x);
                	        // Null and DBNull are stored as empty text, so a missing value and an
                	        // empty string look the same in the row.
                	        if (value == null || value == System.DBNull.Value)
                    	        value = ""; 
                	        key = ValueHelper.AT(columnName);
                	        text = ValueHelper.Ah(value);
        	                // With ReportsGMTTime on, DateTime values are reformatted through
        	                // DateTimeValue with the pattern yyyy-MM-dd HH:mm:ss, replacing the
        	                // text from ValueHelper.Ah; otherwise that text is kept.
        	                if (value is System.DateTime)
        	                {
            	                date = (System.DateTime)value;
            	                if (MySqlProviderOptions.OptionBuilder.GetConfigAsBoolean(EvdeFen.Sql.DbOptions.ReportsGMTTime, false))
            	                {
                	                DateTimeValue dateValue = new DateTimeValue(date);
                	                text = dateValue.n("yyyy-MM-dd HH:mm:ss", true);
            	                }
        	                }
        	                row.Set(key, text);
        	            }
    	                k.Add(row);
        	        }
    	        }
    	        finally
    	        {
        	        // The reader is closed whether or not reading failed; an error from Close is
        	        // dropped so it cannot replace the original exception or the result.
        	        try{reader.Close();} catch (System.Exception){}
    	        }
                return k;
    	    }
    	    
    	    public void ValidateConnection()
    	    {
        	    // Only the provider named Community.CsharpSqlite.SQLiteClient.SqliteConnection,
        	    // the default from GetCacheProvider, may go without cacheconnection, because
        	    // GetCacheConnectionString derives a file connection string for it; any other
        	    // provider with none set fails here.
        	    string providerName = this.GetCacheProvider();
        	    string cacheConnection = GetCacheConnectionString();
        	    if (!StringHelper.EqualsIgnoreCase(providerName, "Community.CsharpSqlite.SQLiteClient.SqliteConnection") && ValueHelper.IsNullOrEmpty(cacheConnection))
                throw ErrorFactory3.Create("ConnectionException", "The Cache Connection property was not set.", new object[0]);
        	    // ActiveDatabase is replaced by a fresh DatabaseCache; an earlier instance in the
        	    // field is not closed here.
        	    if (!ValueHelper.IsNullOrEmpty(cacheConnection))
        	    {
            	    ActiveDatabase = this.CreateDatabase();
        	    }
    	    }
    	    
    	    public void CloseDatabases()
    	    {
      	      // Databases are closed in a fixed order; an exception from one of the first three
      	      // propagates and skips the later ones. No field is cleared afterwards.
      	      if (PrimaryDatabase != null)
      	      {
                PrimaryDatabase.Disconnect();
      	      }

      	      if (ActiveDatabase != null)
      	      {
                // ActiveDatabase releases its connection instead of disconnecting.
                ActiveDatabase.ReleaseConnection();
      	      }

      	      if (Schema != null)
      	      {
                Schema.Disconnect();
      	      }

                if (TempDatabase != null)
                {
        	          // A failure closing TempDatabase is logged at level 3 and rethrown as a new
        	          // exception carrying the original message; the success line is logged only
        	          // when Disconnect returns.
        	          try
        	          {
        	              TempDatabase.Disconnect(); } catch (System.Exception error)
            	          {
                	          string message = "Temp database failed to close. Error: " + ValueHelper.GetErrorMessage(error);
                		        connection.WriteLog(message, 3);
                		        throw new System.Exception(ErrorFactory3.Format("Temp database creation failed. Error: {0}", new object[] { ValueHelper.GetErrorMessage(error) }));
                    	  }
        	          connection.WriteLog("Temp database closed successfully.", 3);
        	      }
    	    }
    	    
    	    public void EnsureMetadataDatabase()
    	    {
        	    // A failure creating the product data folder surfaces as a CacheException with the
        	    // system message as argument.
        	    string folder = SqlUtilities.GetProductDataFolder();
       		    System.IO.DirectoryInfo directory = new System.IO.DirectoryInfo(folder);
       		    if (!directory.Exists)
       		    {
      			      try
      			      {
      				        directory.Create();         
      			      }
      			      catch (System.Exception ex)
      			      {
           					throw ErrorFactory3.Create("CacheException", "The metadata used for additional design-time integration could not be loaded.", 
      				          new object[]{ex.Message});
                }
       		    }
       		    
       		    // The metadata file name is fixed as cache.db in the product data folder.
       		    string path = System.IO.Path.Combine(folder, "cache.db");
       		    System.IO.FileInfo file = new System.IO.FileInfo(path);
       		    // A file not accessed for more than 30 minutes is discarded. Example: last access
       		    // 45 minutes ago gives 45 > 30, so MetadataDatabase is disconnected and cleared
       		    // first, the file is deleted, and a new DatabaseCache is built below.
       		    if (file.Exists && System.DateTime.Now.Subtract(file.LastAccessTime).TotalMinutes > 30)
       		    {
      			      if (MetadataDatabase != null)
      			      {
                    MetadataDatabase.Disconnect();
                    MetadataDatabase = null;
      			      }
      			      try
      			      {
      				        file.Delete();
      			      }
      			      catch (System.Exception ex)
      			      {
         					throw ErrorFactory3.Create("CacheException", "The metadata used for additional design-time integration could not be loaded.", 
      				        new object[]{ex.Message});
                }
       		    }
       		    
       		    // Reused across calls; rebuilt only when never created or dropped above.
       		    if (MetadataDatabase == null)
       		    {
      			      MetadataDatabase = new DatabaseCache(DbProvider.CsharpSqlite.GetProviderName(), "data source=file:" + path);
       		    }
       		    
       		    // A new FileInfo reads the file's current state after the possible deletion;
       		    // setting the access time restarts the 30-minute window, and a file that does not
       		    // exist yet is left alone.
       		    file = new System.IO.FileInfo(path);
       		    if (file.Exists)
       		    {
      			      file.LastAccessTime = System.DateTime.Now;
       		    }
    	    }
    	    
    	    public void SyncCacheEntries()
    	    {
    	        // Runs only when a metadata database exists and its system tables are absent;
    	        // otherwise existing entries stay untouched. It then registers every table, then
    	        // every view, then every procedure of the owner connection.
    	        if (MetadataDatabase == null || MetadataDatabase.AreSystemTablesPresent()) return;
    	        MetadataDatabase.CreateSystemTables();
      	      ExpressionList<string> tableNames = new ExpressionList<string>();
    	        // Empty catalog and schema are turned into null before being recorded with each
    	        // entry.
    	        string catalog = connection.ResolveCatalog();
      	      if (ValueHelper.IsNullOrEmpty(catalog)) catalog = null;
    	        string schema = connection.ResolveSchema();
      	      if (ValueHelper.IsNullOrEmpty(schema)) schema = null;
    	        // Names are collected first and registered afterwards, with one FindColumns call
    	        // on the owner per table.
    	        TableInfoList tables = connection.ListTables(null, null, null);
    		      for (int x = 0; x < tables.Count(); x++)
            {
                tableNames.Add(tables.GetTableName2(x));
            }
            Enumerator<string> names = tableNames.GetEnumerator2();
            try
            {
                while (names.MoveNext())
                {
              	    string tableName = names.Current;
              	    ColumnInfoCollection columns = connection.FindColumns(null, null, tableName);
              	    // false marks a table; the view pass below passes true.
              	    MetadataDatabase.RegisterTable(catalog, schema, tableName, false, columns);
                }
            }
            finally
            {
                if (names != null) ((System.IDisposable)names).Dispose();
            }
      	      ExpressionList<string> viewNames = new ExpressionList<string>();
    	        TableInfoList views = connection.ListViews(null, null, null);
    		      for (int x = 0; x < views.Count(); x++)
            {
                viewNames.Add(views.GetTableName2(x));
            }
            names = viewNames.GetEnumerator2();
            try
            {
                while (names.MoveNext())
                {
              	    string viewName = names.Current;
              	    ColumnInfoCollection columns = connection.FindColumns(null, null, viewName);
              	    MetadataDatabase.RegisterTable(catalog, schema, viewName, true, columns);
                }
            }
            finally
            {
                if (names != null) ((System.IDisposable)names).Dispose();
            }
    	        ProcedureInfoList procedures = connection.FindProcedures(null, null, null);
    		      for (int x = 0; x < procedures.Count(); x++)
            {
          	    string procedureName = procedures.GetProcedureName2(x);
          	    // Each procedure's parameters are fetched on their own before it is registered.
          	    StoredProcedureParameterList parameters = connection.FindProcedureParameters(null, null, procedureName);
          	    MetadataDatabase.RegisterProcedure(catalog, schema, procedureName, parameters);
            }
    	    }
    	    
    	    public void EnsureCacheFolder(bool force)
    	    {
      	      // cacheKey starts empty, so the first call must pass force = true; once set, any
      	      // later call refreshes it from the current connection string.
      	      if (force || !ValueHelper.IsNullOrEmpty(cacheKey))
      	      {
                cacheKey = connection.GetConnectionString(true);
      	      }
    	    }
    	    
    	    public int GetQueryCacheLimit()
    	    {
      	      // -1 means no querycache property was seen; 0 remains after a value failed to parse.
      	      return queryCacheLimit;
    	    }
    	    
    	    public void LoadCacheSettings()
    	    {
      	      string pi = connection.GetConnectionProperty("querycache");
      	      // The field is set to 0 before parsing, so after a non-numeric value it holds 0 when
      	      // the ConnectionException is thrown.
      	      if(pi != null && pi.Length > 0)
      	      {
          	      queryCacheLimit = 0;
          	      try
          	      {
              	      queryCacheLimit = int.Parse(pi);
    		            }
    		            catch (System.Exception){
              	      throw ErrorFactory3.Create("ConnectionException", "The QueryCache property requires a numeric value.", new object[0]);
          	      }
          	      // Only a positive limit attaches a QueryCache, found by cacheKey or created when
          	      // none exists; 0 or a negative value leaves the field as it was.
          	      if (queryCacheLimit > 0)
          	      {
              	      QueryCache = QueryCache.Find(cacheKey);
              	      if (QueryCache == null) 
                    {
                  	    QueryCache = QueryCache.GetOrCreate(cacheKey);
                    }
          	      }
      	      }
      	      pi = connection.GetConnectionProperty("schemacacheduration");
      	      // The default 3600 becomes the age limit passed to the per-key MetadataCache; a
      	      // value of 0 routes storage and lookups to the instance TableCache, read with a
      	      // fixed limit of 7200. A non-integer leaves 0 and throws.
      	      if(pi != null && pi.Length > 0)
      	      {
          	      schemaCacheDuration = 0;
          	      try
          	      {
              	      schemaCacheDuration = int.Parse(pi);
    		            }
    		            catch (System.Exception){
              	      throw ErrorFactory3.Create("ConnectionException", "The SchemaCacheDuration property requires an integer value.", new object[0]);
          	      }
      	      }
    	    }
    	    
    	    public EvdeFen.Sql.IResultSet ExecuteCacheStatement(DatabaseCache database, EvdeFen.Sql.SqlCacheStatement statement, ExpressionList<EvdeFen.Sql.QueryParameter> parameters)
    	    {
        	    // Transaction databases are created through the CacheManager the owner returns
        	    // from GetSchemaCache.
        	    CacheManager manager = connection.GetSchemaCache();
    	        int r = 0;
    	        // Open, commit and rollback statements require a non-empty transaction id.
    	        if (statement.GetOpenTransaction() || statement.GetCommitTransaction() || statement.GetRollbackTransaction())
    	        {
              if (statement.GetTransactionId() == null || statement.GetTransactionId().Length <= 0)
              {
                  throw ErrorFactory3.Create("ExecutionException", "Transaction Id was missing.", new object[0]);
              }
    	        }
      	      // Ids are upper-cased in the shared transactions table, so tx1 and TX1 name the same
      	      // transaction.
      	      if (statement.GetTransactionId() != null && statement.GetTransactionId().Length > 0)
      	      {
          	      if (statement.GetOpenTransaction())
          	      {
              	      if (transactions.ContainsKey(statement.GetTransactionId().ToUpper()))
              	      {
                  	      throw ErrorFactory3.Create("ExecutionException", "Transaction [{0}] is already open.", new object[]{statement.GetTransactionId()});
              	      }
                      // Opening only creates and registers a pass-through DatabaseCache with
                      // auto-commit off and reports 0 rows; no cache statement runs.
                      DatabaseCache transactionDatabase = manager.CreateDatabase();
                      transactions.Put(statement.GetTransactionId().ToUpper(), transactionDatabase);
                      transactionDatabase.IsPassThrough = true;
                      transactionDatabase.OpenConnection();
                      transactionDatabase.GetDriver().SetAutoCommit(false);
                      return new EmptyResultWrapper(r);
          	      }
          	      else
          	      {
                      // Any other statement with an id runs against that transaction's database,
                      // replacing the database argument; an unknown id fails.
                      database = transactions.Get(statement.GetTransactionId().ToUpper());
              	      if (database == null)
              	      {
                  	      throw ErrorFactory3.Create("ExecutionException", "The transaction [{0}] does not exist.", new object[]{statement.GetTransactionId()});
              	      }
              	      if (statement.GetCommitTransaction())
              	      {
              		        // Commit and rollback both disconnect and remove the id, so the same
              		        // id can be opened again later.
              		        database.GetDriver().Commit();
              		        database.Disconnect();
              		        transactions.Remove(statement.GetTransactionId().ToUpper());
              		        return new EmptyResultWrapper(r);
              	      }
              	      if (statement.GetRollbackTransaction())
              	      {
              		        database.GetDriver().Rollback();
              		        database.Disconnect();
              		        transactions.Remove(statement.GetTransactionId().ToUpper());
              		        return new EmptyResultWrapper(r);
              	      }
          	      }
      	      }
      	      // A rename runs before the optional cache statement; a rename without a cache
      	      // statement ends with 0 rows.
      	      if (statement.IsRenameStatement())
      	      {
          	      EvdeFen.Sql.SqlTable table = statement.GetTable();
          	      string renameTo = statement.GetRenameTo();
          	      database.RunScript(table.GetName(), renameTo);
      	      }
      	      if (statement.GetCacheStatement() == null)
      	      {
      		        return new EmptyResultWrapper(r);
      	      }
    	        // The cache statement is rebuilt as SQL with the owner's rebuild options and run
    	        // through a new command on the owner, with that command's own caching turned off.
    	        EvdeFen.Sql.SqlBuilder builder = EvdeFen.Sql.SqlBuilder.CreateBuilder();
    	        builder.SetBuildOptions(connection.GetRebuildOptions());
    	        builder.SetStatement(statement.GetCacheStatement());
    	        string str1 = builder.Build();
    	        string str2 = statement.GetTable().GetName();
    	        StatementBase command = new StatementFactory().CreateCommand(connection, 1, str1);
    		      if (command is CacheableQuery)
    		      {
        		        ((CacheableQuery)command).SetCacheEnabled(false);
    		      }
    		      if (statement.GetSchemaOnly())
    		      {
      		        command.SetBehavior(2);
    		      }
    	        EvdeFen.Sql.IResultSet results = command.ExecuteQuery2(parameters);
    	        // Each effective flag is the statement's own flag or the option set by a
    	        // cacheoptions entry in BuildCacheOptions: WithTruncate gives truncate,
    	        // DropExisting dropExisting, AutoCommit autoCommit, AlterSchema alterSchema and
    	        // ContinueOnError continueOnError.
    	        ProviderOptions2 options = database.GetOptions();
    	        bool truncate = statement.GetTruncate() || options.IsPooled();
    	        bool dropExisting = statement.GetDropExisting() || options.IsLoaded();
    	        bool autoCommit = statement.GetAutoCommit() || options.IsTracingEnabled();
    	        bool alterSchema = statement.GetAlterSchema() || options.IsReadOnly();
    	        bool continueOnError = statement.GetContinueOnError() || options.IsShared();
    	        // The success values set below work out so that FinishCache receives true when
    	        // every row was applied and false when any exception leaves the try block.
    	        bool success = false;
    	        int rowCount = 0;
    	        try
    	        {
        	        // An existing cache table is dropped before BeginCache sets up the cache from
        	        // the resolved columns; with truncate the change set is cleared and rows go
        	        // through ApplyUpdate instead of Apply.
        	        if (dropExisting)
                  database.DropTable(str2);
        	        database.BeginCache(str2, ResolveColumns(command, results), results.GetMetadata(), alterSchema, autoCommit, null);
        	        if (truncate)
        		        database.ClearChangeSet();
        	        SqlTextBuilder errors = new SqlTextBuilder();
        	        // With continueOnError a failing row is recorded and the loop goes on;
        	        // rowCount counts every row read, failed or not. Example: if the 3rd row
        	        // fails, the message reads Failed to cache row [3] followed by the error, and
        	        // rowCount still reaches the total.
        	        while (results.Next())
        	        {
            	        try
            	        {
                	        if (truncate)
                    	        database.ApplyUpdate(results);
                	        else
                    	        database.Apply(results); }
                	        catch (System.Exception ex)
                	        {
                    	        if (continueOnError)
                        	        errors.Append("Failed to cache row [").Append((object)(rowCount+1)).Append("] ").Append(ValueHelper.GetErrorMessage(ex)).Append(System.Environment.NewLine);
                    	        else
                        	        throw ex;
            	        }
                	    rowCount++;
        	        }
        	       // Collected row errors still fail the whole call once all rows were tried, so
        	       // FinishCache receives false.
        	       if (errors.GetLength() > 0) throw new System.Exception(errors.ToString());
            	   success = false;
            	   r = rowCount;
    	        }
    	        catch (System.Exception e)
    	        {
        	        // Only the statement's own AutoCommit flag, not the option, adds the count,
        	        // e.g. Cache update affected: 12. after 12 rows; the failure is logged at
        	        // level 0 and rethrown.
        	        if (rowCount > 0 && statement.GetAutoCommit())
        		        e = new System.Exception((ValueHelper.GetErrorMessage(e) + " Cache update affected: " + rowCount + "."));
        	        connection.WriteLog("Cache failed: " + ValueHelper.GetErrorMessage(e), 0);
        	        success = true;
        	       throw e;
    	        }
    	        finally
    	        {
        	        database.FinishCache((!success));
        	        // FinishCache runs before the result set is closed on every path that entered
        	        // the try block.
        	        results.Close();
    	        }
    	        return new EmptyResultWrapper(r);
    	    }
    	    
    	    public EvdeFen.Sql.IResultSet ExecuteCacheSelect(DatabaseCache database, EvdeFen.Sql.SqlCacheStatement statement, ExpressionList<EvdeFen.Sql.QueryParameter> parameters)
    	    {
        	    // Removes cached rows that match each row the statement returns and reports how
        	    // many removals affected something.
        	    int affected = 0;
        	    EvdeFen.Sql.SqlBuilder builder = EvdeFen.Sql.SqlBuilder.CreateBuilder();
        	    // The SQL is built without the owner's rebuild options and the transactions table
        	    // is not consulted here.
        	    string sql = builder.Build(statement.GetCacheStatement());

        	    string tableName = statement.GetTable().GetName();
        	    StatementBase command = new StatementFactory().CreateCommand(connection, 1, sql);
        	    EvdeFen.Sql.IResultSet results = null;
        	    try
        	    {
            	    results = command.ExecuteQuery2(parameters);
            	    // A missing cache table is not an error: 0 is returned and the finally block
            	    // closes the results.
            	    if (!database.TableExists(tableName))
            	    {
                	    return new EmptyResultWrapper(affected);
            	    }
            	    // Only alterSchema and autoCommit fall back to the cacheoptions flags here.
            	    bool alterSchema = statement.GetAlterSchema() || database.GetOptions().IsReadOnly();
            	    bool autoCommit = statement.GetAutoCommit() || database.GetOptions().IsTracingEnabled();
            	    database.BeginCache(tableName, ResolveColumns(command, results), results.GetMetadata(), alterSchema, autoCommit, null);
            	    int count = 0;
            	    // A row counts only when ApplyDelete affected at least one cached row.
            	    // Example: 5 fetched rows of which 3 match give 3.
            	    while(results.Next())
            	    {
                	    database.ApplyDelete(results);
                	    if (database.GetAffectedCount() > 0)
                	    {
                    	    count++;
                	    }
            	    }
            	    database.FinishCache(true);
            	    affected = count;
        	    }
        	    catch (System.Exception error)
        	    {
            	    // FinishCache(false) runs for any failure inside the try, then the exception
            	    // is rethrown.
            	    database.FinishCache(false);
            	    throw error;
        	    }
        	    finally
        	    {
            	    if (results != null) results.Close();
        	    }
        	    return new EmptyResultWrapper(affected);
    	    }
    	    
    	    // The cached statement with SELECT * expanded and each column carrying the metadata of the results.
    	    private static EvdeFen.Sql.SqlStatement ResolveColumns(StatementBase command, EvdeFen.Sql.IResultSet results)
    	    {
    	        // WildcardExpander uses the live results to expand the query; metadata is paired
    	        // by position up to the shorter of the two lists, and columns that already carry
    	        // metadata keep it. Example: 3 columns and 2 metadata entries leave the third
    	        // column as it was.
    	        EvdeFen.Sql.SqlStatement statement = WildcardExpander.ExpandWithResult(command.GetQuery(), results).GetStatement();
    	        EvdeFen.Sql.ColumnInfo[] metadata = results.GetMetadata();
    	        EvdeFen.Sql.SqlCollection<EvdeFen.Sql.SqlColumn> columns = statement.GetColumns();
    	        for (int i = 0; i < metadata.Length && i < columns.Size(); i++)
    	            if (columns.Get(i).GetMetadata() == null) columns.Get(i).SetMetadata(new EvdeFen.Sql.SqlColumnMeta(metadata[i]));
    	        return statement;
    	    }

    	    public DatabaseCache CreateDatabase()
    	    {
      	      // Each call builds a new DatabaseCache from the current properties, so an
      	      // unrecognised cachedbtype throws here; nothing in this method keeps or closes it.
      	      // Its log output goes to the owner.
      	      DatabaseCache h = new DatabaseCache(this.GetCacheProvider(), GetCacheConnectionString(), GetCacheDbType(), BuildCacheOptions());
      	      h.Logger = connection;
      	      return h;
    	    }
    	    
    	    public static object GetKeyLock(string name)
    	    {
      	      object result;
      	      // Names match case-insensitively under syncRoot, so callers asking for Orders or
      	      // ORDERS get the same object to lock on; a new name gets a new object kept in
      	      // ObjectLocks.
      	      lock (syncRoot)
      	      {
          	      string key = name.ToUpper();
          	      if (ObjectLocks.ContainsKey(key))
          	      {
          		        result =  ObjectLocks.Get(key);
          	      }
          	      else
          	      {
          		        result =  (new object());
          		        ObjectLocks.Put(key, result);
          	      }
      	      }
      	      return result;
    	    }
    	    
    	    public void StoreTableInfo(string g, EvdeFen.Sql.TableInfo k, CacheKind m)
    	    {
      	      // The current cacheKey and schemaCacheDuration decide which cache receives the
      	      // entry.
      	      this.PutTableInfo(cacheKey, g, k, m, schemaCacheDuration);
    	    }
    	    
    	    public EvdeFen.Sql.TableInfo RetrieveTableInfo(string tableName, CacheKind kind)
    	    {
      	      EvdeFen.Sql.TableInfo info = this.LookupTableInfo(cacheKey, tableName, kind, schemaCacheDuration);
      	      return info;
    	    }
    	    
    	    public void StoreColumns(string tableName, EvdeFen.Sql.ColumnInfo[] columns)
    	    {
      	      this.PutColumns(cacheKey, tableName, columns, schemaCacheDuration);
    	    }
    	    
    	    public EvdeFen.Sql.ColumnInfo[] RetrieveColumns(string a)
    	    {
      	      EvdeFen.Sql.ColumnInfo[] columns = LookupColumns(cacheKey, a, schemaCacheDuration);
      	      return columns;
    	    }
    	    
    	    public MetadataConnection GetSchemaCache()
    	    {
      	      // Created once and reused, bound to the owner connection.
      	      if(Schema == null) 
      	      {
          		    Schema = new MetadataConnection(null);
          		    Schema.SetConnection(connection);
      	      }
      	      return Schema;
    	    }
    	    
    	    public void ClearCaches()
    	    {
      	      // 7200 is the age limit for the shared per-key caches; PurgeCaches uses 7200 for the
      	      // instance cache in every case.
      	      this.PurgeCaches(7200);
    	    }
    	    
    	    public string ResolveCacheFilePath()
    	    {
      	      // Returns the configured path when the owner's location yields one; otherwise it
      	      // probes for a writable file near the executing assembly and falls back to the
      	      // application data folder.
      	      connection.ValidateLocation();
      	      string a = "";
      	      string text1 = connection.GetLocation();
      	      string conf = ValueHelper.i(text1);
      	      string fileName = connection.ResolveFilePath(connection.GetLocation(), false);
      	      string cache_file = "cache.db";
      	      // A non-empty value derived from the location wins and is combined with
      	      // CacheFileName through ValueHelper.W; no probing happens.
      	      if (!ValueHelper.IsNullOrEmpty(conf))
      	      {
    		        return ValueHelper.W(conf, (CacheFileName));
      	      }
      	      bool flag = false;
      	      System.IO.FileStream stream = null;
      	      // The probe runs under syncRoot because every caller opens and deletes the same file
      	      // name; without the lock one thread's delete could remove the file another has just
      	      // opened.
      	      lock (syncRoot)
      	      {
          	      try
          	      {
              	      try
              	      {
                  	      System.Reflection.Assembly assembly = System.Reflection.Assembly.GetExecutingAssembly();
                  	      // The probe file is the executing assembly's name plus .db; for an
                  	      // assembly in the global assembly cache no probe runs and flag stays
                  	      // false.
                  	      cache_file = assembly.GetName().Name + ".db";
                  	      if (!assembly.GlobalAssemblyCache)
                  	      {
                      	      a = connection.ResolveFilePath(cache_file, true);
                            // Opening with OpenOrCreate and ReadWrite shows the location is
                            // writable; the file is closed and deleted again in the finally block,
                            // so only its path is kept. Any failure is swallowed and leaves flag
                            // false.
                            stream = System.IO.File.Open(a, System.IO.FileMode.OpenOrCreate, System.IO.FileAccess.ReadWrite);
                      	      flag = true;
                  	      }
              	      }
        	            catch (System.Exception){}
            	    }
                  finally
                  {
                      if (stream != null)
        	            {
                        stream.Close();
                        try
                        {
            		          System.IO.File.Delete(a);
        	              }
          		          catch{}
          	        }
            	    }
      	      }
      	      // Fallback: the same file name in an EvdeFen folder under the application data
      	      // folder, created if missing; if that fails the result is an empty string.
      	      if (!flag)
      	      {
          	      try
          	      {
              	      string text5 = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "EvdeFen");
              	      a = System.IO.Path.Combine(text5, cache_file);
              	      if (!System.IO.Directory.Exists(text5))
              	      {
                  	      System.IO.Directory.CreateDirectory(text5);
              	      }
          	      }
          	      catch (System.Exception){
              	      a = "";
          	      }
      	      }
      	      return a;
    	    }
    	    
    	    public string GetCacheProvider()
    	    {
      	      string v = null;
      	      v = connection.GetConnectionProperty("cacheprovider");
      	      // Missing or empty cacheprovider falls back to the SQLite provider name that
      	      // ValidateConnection and GetCacheConnectionString compare against.
      	      if (v == null || v.Length <= 0)
      	      {
          		    return "Community.CsharpSqlite.SQLiteClient.SqliteConnection";
      	      }
      	      return v;
    	    }
    	    
    	    public string GetCacheConnectionString()
    	    {
      	      string c = connection.GetConnectionProperty("cacheconnection");
      	      // An explicit cacheconnection is returned as is; for the default SQLite provider
      	      // without one, a file connection string is built from the cache location.
      	      if (ValueHelper.IsNullOrEmpty(c) && this.GetCacheProvider().ToLower().Equals("Community.CsharpSqlite.SQLiteClient.SqliteConnection".ToLower()))
      	      {
          		    c = this.GetCacheLocation();
          		    if (ValueHelper.IsNullOrEmpty(c))
          		    {
              		    // With no cachelocation, the resolved path is written back as
              		    // cachelocation so later calls reuse it instead of resolving again.
              		    c = this.ResolveCacheFilePath();
              		    connection.StoreConnectionProperty("cachelocation", c);
          		    }
          		    // A location naming an existing folder gets CacheFileName appended. Example:
          		    // an existing folder /data/app becomes data source=file:/data/app/cache.db
          		    // where / is the separator.
          		    if (System.IO.Directory.Exists(c))
          		    {
              		    c = System.IO.Path.Combine(c, CacheFileName);
          		    }
          		    c = "data source=file:" + c;
      	      }
      	      return c;
    	    }
    	    
    	    public string GetCacheLocation()
    	    {
      	      string h = connection.GetConnectionProperty("cachelocation");
      	      h = BaseConnection.ExpandLocation(h);
      	      return h;
    	    }
    	    
    	    public ProviderOptions2 BuildCacheOptions()
    	    {
      	      // Individual properties are applied first; the cacheoptions list can only set flags
      	      // to true, so it wins over a property set to false. Example:
      	      // storesuppercaseidentifiers=false plus StoresUppercaseIdentifiers in the list ends
      	      // with Initialized true.
      	      ProviderOptions2 result = new ProviderOptions2();
      	      string value = GetStoresUppercaseIdentifiers();
      	      if (value != null && value.Length > 0)
      	      {
          		    // Malformed values do not throw: ParseBool yields false.
          		    result.SetInitialized(ParseBool(value));
      	      }
      	      value = GetStoresLowercaseIdentifiers();
      	      if (value != null && value.Length > 0)
      	      {
          		    result.SetDirty(ParseBool(value));
      	      }
       	      // cachetransactionsize sets the retry count and cachecommandtimeout the timeout; a
       	      // non-integer gives 0.
       	      value = GetCacheTransactionSize();
      	      if (value != null && value.Length > 0)
      	      {
          		    result.SetRetryCount(ParseInt(value, 0));
      	      }
      	      value = GetCacheCommandTimeout();
      	      if (value != null && value.Length > 0)
      	      {
          		    result.SetTimeout(ParseInt(value, 0));
      	      }
      	      // The enforceprimarykeys property takes precedence; only when it is absent is the
      	      // global EnforcePrimaryKeys option read.
      	      value = this.GetEnforcePrimaryKeys();
      	      if (value != null && value.Length > 0)
      	      {
          		    result.SetCacheEnabled(ParseBool(value));
      	      }
      	      else
      	      {
          		    value = MySqlProviderOptions.OptionBuilder.GetConfigAsString(EvdeFen.Sql.DbOptions.EnforcePrimaryKeys);
          		    if (value != null && value.Length > 0)
          		    {
              		    result.SetCacheEnabled(ParseBool(value));
          		    }
      	      }
      	      string cacheOptions = connection.GetConnectionProperty("cacheoptions");
      	      if (cacheOptions != null && cacheOptions.Length > 0)
      	      {
     	       	// Items are compared case-insensitively and unknown ones are ignored; the flags
     	       	// set here are what ExecuteCacheStatement and ExecuteCacheSelect read back through
     	       	// IsPooled, IsLoaded, IsTracingEnabled, IsReadOnly and IsShared.
     	       	cacheOptions = ValueHelper.A(cacheOptions, "\\s+", "");
          		    string[] options = StringHelper.m(cacheOptions, ",");
          		    foreach (string option in options)
          		    {
              		    if (StringHelper.EqualsIgnoreCase(option, "AutoCommit"))
              		    {
                  		    result.SetTracingEnabled(true);
              		    }
              		    else if (StringHelper.EqualsIgnoreCase(option, "AutoTruncateStrings"))
              		    {
                  		    result.SetLocked(true);
              		    }
              		    else if (StringHelper.EqualsIgnoreCase(option, "AlterSchema"))
              		    {
                  		    result.SetReadOnly(true);
              		    }
              		    else if (StringHelper.EqualsIgnoreCase(option, "WithTruncate"))
              		    {
                  		    result.SetPooled(true);
              		    }
              		    else if (StringHelper.EqualsIgnoreCase(option, "DropExisting"))
              		    {
                  		    result.SetLoaded(true);
              		    }
              		    else if (StringHelper.EqualsIgnoreCase(option, "EnforcePrimaryKeys"))
              		    {
                  		    result.SetCacheEnabled(true);
              		    }
              		    else if (StringHelper.EqualsIgnoreCase(option, "ReplaceInvalidDatesWithNull"))
              		    {
                  		    result.SetForceReload(true);
              		    }
              		    else if (StringHelper.EqualsIgnoreCase(option, "StoresUppercaseIdentifiers"))
              		    {
                  		    result.SetInitialized(true);
              		    }
              		    else if (StringHelper.EqualsIgnoreCase(option, "StoresLowercaseIdentifiers"))
              		    {
                  		    result.SetDirty(true);
              		    }
              		    else if (StringHelper.EqualsIgnoreCase(option, "ContinueOnError"))
              		    {
                  		    result.SetShared(true);
              		    }
              		    else if (StringHelper.EqualsIgnoreCase(option, "TEMP") || StringHelper.EqualsIgnoreCase(option, "TEMPORARY"))
              		    {
                  		    // TEMP and TEMPORARY set the same flag.
                  		    result.SetLazy(true);
              		    }
          		    }
      	    }
      	    return result;
    	    }
    	    
    	    // Private Methods
    	    private string GetStoresUppercaseIdentifiers()
    	    {
      	      // Each of these getters returns the raw property, null or empty when unset;
      	      // BuildCacheOptions checks the length before parsing.
      	      string value = connection.GetConnectionProperty("storesuppercaseidentifiers");
      	      return value;
    	    }
    	    
    	    private string GetStoresLowercaseIdentifiers()
    	    {
      	      string value = connection.GetConnectionProperty("storeslowercaseidentifiers");
      	      return value;
    	    }
    	    
    	    private string GetEnforcePrimaryKeys()
    	    {
      	      string value = connection.GetConnectionProperty("enforceprimarykeys");
      	      return value;
    	    }
    	    
    	    private string GetCacheTransactionSize()
    	    {
      	      string value = connection.GetConnectionProperty("cachetransactionsize");
      	      return value;
    	    }
    	    
    	    private string GetCacheCommandTimeout()
    	    {
      	      string value = connection.GetConnectionProperty("cachecommandtimeout");
      	      return value;
    	    }
    	    
    	    private void PutTableInfo(string key, string tableName, EvdeFen.Sql.TableInfo info, CacheKind kind, int duration)
    	    {
      	      // A null info or an empty name stores nothing; names are stored upper-cased.
      	      if (info == null || tableName.Length == 0)
      	      {
      		        return;
      	      }
      	      MetadataCache cache = GetTableCache(key);
      	      // LOCAL entries go to the table map and GLOBAL ones to the qualified map; any other
      	      // kind stores nothing. With duration 0 the entry is also written to the instance
      	      // TableCache, which is where lookups read in that case.
      	      if (kind == CacheKind.LOCAL)
      	      {
          		    cache.SetTableInfo(tableName.ToUpper(), info);
          		    if (duration == 0)
          		    {
              		    TableCache.SetTableInfo(tableName.ToUpper(), info);
          		    }
      	      }
      	      else if (kind == CacheKind.GLOBAL)
      	      {
          		    cache.SetQualifiedTable(tableName.ToUpper(), info);
          		    if (duration == 0)
          		    {
              		    TableCache.SetQualifiedTable(tableName.ToUpper(), info);
          		    }
      	      }
    	    }
    	    
    	    private void PutColumns(string key, string tableName, EvdeFen.Sql.ColumnInfo[] columns, int duration)
    	    {
      	      // Null or empty arrays and names return early, so an existing entry for that name is
      	      // never overwritten by an empty column list.
      	      if (columns == null || columns.Length == 0 || tableName == null || tableName.Length == 0)
      	      {
      		        return;
      	      }
      	      MetadataCache cache = GetTableCache(key);
      	      cache.SetColumns(tableName.ToUpper(), columns);
      	      if (duration == 0)
      	      {
      		        TableCache.SetColumns(tableName.ToUpper(), columns);
      	      }
      	      connection.WriteLog("Caching " + columns.Length + " columns of the table " + tableName + ".", 5);
    	    }
    	    
    	    private EvdeFen.Sql.TableInfo LookupTableInfo(string key, string tableName, CacheKind kind, int duration)
    	    {
      	      if (tableName == null || tableName.Length <= 0)
      	      {
      		        return null;
      	      }
      	      EvdeFen.Sql.TableInfo found = null;
      	      if (kind == CacheKind.LOCAL)
      	      {
          		    // A non-zero duration reads the per-key cache with that age limit; 0 reads the
          		    // instance TableCache with a fixed limit of 7200, matching where PutTableInfo
          		    // writes in that case.
          		    if (duration != 0)
          		    {
              		    found = GetTableCache(key).GetTableInfo(tableName.ToUpper(), duration);
          		    }
          		    else
          		    {
              		    found = TableCache.GetTableInfo(tableName.ToUpper(), 7200);
      		        }
      	      }
      	      else if (kind == CacheKind.GLOBAL)
      	      {
          		    if (duration != 0)
          		    {
              		    found = GetTableCache(key).GetQualifiedTable(tableName, duration);
          		    }
          		    else
          		    {
              		    found = TableCache.GetQualifiedTable(tableName.ToUpper(), 7200);
      		        }
      	      }
      	      // Callers get the result of Clone() rather than the cached object.
      	      EvdeFen.Sql.TableInfo ti = (found == null) ? null : (found.Clone());
      	      return ti;
    	    }
    	    
    	    private EvdeFen.Sql.ColumnInfo[] LookupColumns(string key, string tableName, int duration)
    	    {
      	      EvdeFen.Sql.ColumnInfo[] columns = null;
      	      // Same routing as LookupTableInfo; a hit is passed through
      	      // ColumnMetadataFactory.CloneColumns and logged at level 5.
      	      if (duration != 0)
      	      {
          		    columns = GetTableCache(key).GetColumns(tableName.ToUpper(), duration);
      	      }
      	      else
      	      {
          		    columns = TableCache.GetColumns(tableName.ToUpper(), 7200);
      	      }
      	      if (columns != null)
      	      {
          		    columns = ColumnMetadataFactory.CloneColumns(columns);
          		    connection.WriteLog("Retrieved " + columns.Length + " cached columns of the table " + tableName + ".", 5);
      	      }
      	      return columns;
    	    }
    	    
    	    private void PurgeCaches(int maxAge)
    	    {
      	      lock (syncRoot)
      	      {
                // A maxAge of 0 or below skips the shared per-key caches; the instance TableCache
                // is purged with 7200 either way.
                if (maxAge > 0)
                {
                    foreach (string str in TableCaches.GetKeyList())
                    {
              		        TableCaches.Get(str).PurgeAll(maxAge);
                    }
                }
                TableCache.PurgeAll(7200);
    	      }
    	    }
    	    
    	    private CacheDbType GetCacheDbType()
    	    {
      	      string v = connection.GetConnectionProperty("cachedbtype");
      	      CacheDbType h = CacheDbType.Generic;
      	      // A missing value means Generic; names match case-insensitively, and anything else
      	      // throws a ConnectionException.
      	      if (v == null || v.Length <= 0)
      	      {
      		        return h;
      	      }
      	      if (StringHelper.EqualsIgnoreCase(v, "MySQL"))
      	      {
          		    return CacheDbType.MySQL;
      	      }
      	      if (StringHelper.EqualsIgnoreCase(v, "SQLServer"))
      	      {
          		    return CacheDbType.SQLServer;
      	      }
      	      if (StringHelper.EqualsIgnoreCase(v, "Oracle"))
      	      {
          		    return CacheDbType.Oracle;
      	      }
      	      if (StringHelper.EqualsIgnoreCase(v, "PostgreSQL"))
      	      {
          		    return CacheDbType.PostgreSQL;
      	      }
      	      if (StringHelper.EqualsIgnoreCase(v, "Generic"))
      	      {
          		    return CacheDbType.Generic;
      	      }
      	      throw ErrorFactory3.Create("ConnectionException", "The value for Cache DB Type was not recognized: [{0}]. Possible values are 'MySQL', 'SQLServer', 'Oracle', and 'Generic'.", 
      		        new object[]{v});
    	    }
    	    
    	    private static MetadataCache GetTableCache(string key)
    	    {
    	        MetadataCache result;
            lock (syncRoot)
            {
                // Keys are lower-cased, so connection strings that differ only in case share one
                // MetadataCache; creation under syncRoot keeps two threads from installing
                // different caches for one key.
                key = key.ToLower();
      	      if ((result = TableCaches.Get(key)) == null)
      	      {
      		        result =  (new MetadataCache());
      		        TableCaches.Put(key, result);
      	      }
            }
            return result;
    	    }
    	    
    	    private static bool ParseBool(string f)
    	    {
    	        // Any parse error is swallowed and gives false.
    	        bool result = false;
    	        try
    	        {result = BoolParser.W(f);} catch (System.Exception){}
    	        return result;
    	    }
    	    
    	    private static int ParseInt(string f, int g)
    	    {
    	        // Returns g when f does not parse as an int, e.g. ParseInt('abc', 0) gives 0.
    	        int result = g;
    	        try
    	        {result = int.Parse(f);} catch (System.Exception){}
    	        return result;
    	    }
    	    
	  }
}
