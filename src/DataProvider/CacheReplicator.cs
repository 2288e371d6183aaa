using EvdeFen.Sql;
using System;
using System.Data;

namespace DataProvider {
  // class to provide replication of a table into the cache
  class CacheReplicator {
    // internal variables used
    protected internal StatementBase Executor;
    protected internal BaseConnection Connection;
    protected internal DatabaseCache Context;
    protected internal string TimeColumn;
    /// <summary>
    /// This table is named after FROM in queries sent through Connection, so it is read from the
    /// data source. It comes from the cache statement when one is given.
    /// </summary>
    protected internal string CacheTableName;
    /// <summary>
    /// This table is named after CACHE and looked up through Context, so it is the table in the
    /// cache database.
    /// </summary>
    protected internal string SourceTableName;
    protected internal string MinFunction;
    protected internal SqlTextBuilder SelectColumns;
    protected internal SqlParser Parser;

    // this boolean DOES NOT mean that deleted records are populated.  If they were available,
    // this would get more complicated and we would not want to replicate deleted records.
    // instead, this is used as a way to indicate if deleted tables are possibly stored in the cache
    // if they are NOT required given the replication type, they will be ignored.
    protected internal bool SupportDeleted = false;

    /// <summary>
    /// When true, GETDELETED starts one day before the given minimum, unless that minimum was
    /// clamped to the 28-day limit.
    /// </summary>
    protected internal bool BufferDeleted = true;

    protected internal int IntervalMinutes = 0;
    protected internal bool AlterSchema = false;
    protected internal bool AutoCommit = false;
    protected internal bool SchemaOnly = false;
    protected internal bool SkipDeleted = false;

    // tables that we don't query GETDELETED from, and the primary key columns of the table
    internal ExpressionList<string> SkipGetDeletedTables = new ExpressionList<string>();
    internal ExpressionList<string> PrimaryKeyColumns = new ExpressionList<string>();

    // constructor which sets up information from the parsed query
    internal CacheReplicator(BaseConnection info, StatementBase replicate, SqlParser query) {
      this.Connection = info;
      this.Executor = replicate;
      CacheManager rconn = this.Connection.GetSchemaCache();
      this.Parser = query;
      this.Context = rconn.CreateDatabase();
      this.Context.Logger = Connection;
      this.CacheTableName = (query.GetReplicate().GetCacheStatement() == null ? query.GetReplicate().GetTableName() : query.GetReplicate().GetCacheStatement().GetTableName());
      this.SourceTableName = query.GetReplicate().GetTableName();

      string[] cachedColumns = ParseColumns(MySqlProviderOptions.OptionBuilder.GetConfigAsString(DbOptions.ReplicationTimeCheckColumn));
      // FindTimeColumn accepts null and returns "*", so the unsupported check below can follow it.
      // A configured name counts only if it exists in the columns of CacheTableName.
      this.TimeColumn = FindTimeColumn(Connection.FindColumns(null, null, CacheTableName), cachedColumns);

      this.BufferDeleted = MySqlProviderOptions.OptionBuilder.GetConfigAsBoolean(DbOptions.ReplicationGetDeletedBuffer, true);

      if (cachedColumns == null) {
        throw ErrorFactory3.Create("ReplicationException", "Replication is not currently supported for this data source.");
      }

      if (query.GetReplicate().GetAlterSchema()) {
        this.AlterSchema = true;
      }

      if (query.GetReplicate().GetAutoCommit()) {
        this.AutoCommit = true;
      }

      if (query.GetReplicate().GetSchemaOnly()) {
        this.SchemaOnly = true;
      }

      if (query.GetReplicate().GetSkipDeleted()) {
        this.SkipDeleted = true;
      }

      // check if deleted rows are supported, as we do not want to use GetDeleted if we are not caching the deleted info.
      this.SupportDeleted = MySqlProviderOptions.OptionBuilder.GetConfigAsBoolean(DbOptions.ReplicationSupportDeleted, false);

      // The skip list is only loaded when GETDELETED may run; otherwise it stays empty.
      if (this.SupportDeleted && !this.SkipDeleted) {

        // tables that we know are not populated
        string tables = MySqlProviderOptions.OptionBuilder.GetConfigAsString(DbOptions.ReplicationSkipGetDeleted);
        if (!ValueHelper.IsNullOrEmpty(tables)) {
          string[] unsupportedTables = ValueHelper.NF(tables, ',');
          foreach (string unsupportedTable in unsupportedTables) {
            SkipGetDeletedTables.Add(unsupportedTable);
          }
        }
      }

      // replicate min function
      MinFunction = MySqlProviderOptions.OptionBuilder.GetConfigAsString(DbOptions.ReplicationMinFunction, null);

      // This is the window size handed to CalculateBuffer, with 180 as the fallback given to
      // ValueHelper.ToInt.
      this.IntervalMinutes = ValueHelper.ToInt(this.Connection.GetConnectionProperty("ReplicateInterval"), 180);

      this.SelectColumns = new SqlTextBuilder();
      // With no cache statement every column is selected, which also lets CheckQuery pass.
      if (query.GetReplicate().GetCacheStatement() == null) {
        SelectColumns.Append("*");
      }
      else {
        SqlBuilder builder = SqlBuilder.CreateBuilder();
        SelectColumns.Append(builder.BuildColumns(query.GetReplicate().GetCacheStatement().GetColumns()));
      }
    }

    // Execute the given query with the given parameters against the backend replication endpoint.
    private IResultSet ExecuteQuery(ExpressionList<QueryParameter> parameters, string query) {
      // A new command is created per query, and the caller closes the returned result set.
      StatementBase replicate = new StatementFactory().CreateCommand(this.Connection, 1, query);
      IResultSet rs = replicate.ExecuteQuery2(parameters);
      return rs;
    }

    // does the cached table already exist?
    public bool TableExists() {
      return Context.TableExists(SourceTableName);
    }

    // returns the number of rows in the cached table
    public int CountCachedRows() {
      System.Data.IDataReader reader = null;
      int count = 0;

      SqlTextBuilder log = new SqlTextBuilder();
      long startTime = SystemUtil.UnixTimeMillis();

      try {
        Context.OpenConnection();
        DbProvider provider = Context.GetDriver().GetDialect();
        // COUNT of the time column counts its non-null values; with TimeColumn "*" this becomes
        // COUNT(*).
        string cacheQuery = provider.BuildSelectSql(SqlParser.Parse("SELECT COUNT(" + TimeColumn + ") AS Count FROM [" + SourceTableName + "]"));

        log.Append("Executed cache query: " + cacheQuery);

        reader = Context.ExecuteReaderRaw(cacheQuery, System.Data.CommandBehavior.Default, null, 3);
        while (reader.Read()) {
          int index = reader.GetOrdinal("Count");
          if (!reader.IsDBNull(index)) {
            object value = reader.GetValue(index);
            count = Convert.ToInt32(value);
          }
        }
      }
      catch (System.Exception ex) {
        // Errors are logged and leave the count at 0, which GetDeletedCount treats as an empty
        // cache.
        log.Append("Error: " + ValueHelper.GetErrorMessage(ex));
        this.Connection.WriteLog(log.ToString(), 0);
      }
      finally {
        // Each cleanup step swallows its own exception so the other one still runs.
        try {
          Context.ReleaseConnection();
        }
        catch (System.Exception) { }

        if (reader != null) {
          try {
            reader.Close();
          }
          catch (System.Exception) { }
        }
      }

      long endTime = SystemUtil.UnixTimeMillis();

      log.Append(" Success: ");
      log.Append("(").Append(endTime - startTime).Append(" ms)");
      this.Connection.WriteLog(log.ToString(), 1);

      return count;
    }

    // gets the maximum last modified date from the table.
    public DateTimeValue GetMaxCacheDate() {
      // * check not allowed for last modified time, so skip all configurations related to that
      if (StringHelper.EqualsIgnoreCase(TimeColumn, "*")) {
        return null;
      }

      System.Data.IDataReader reader = null;
      // This stays null when the cached table has no non-null time values or the query fails.
      // Replicate then tries ReplicateStartDate.
      DateTimeValue maximum = null;

      SqlTextBuilder log = new SqlTextBuilder();
      long startTime = SystemUtil.UnixTimeMillis();

      try {
        Context.OpenConnection();
        DbProvider provider = Context.GetDriver().GetDialect();
        string cacheQuery = provider.BuildSelectSql(SqlParser.Parse("SELECT MAX(" + TimeColumn + ") AS Max FROM [" + SourceTableName + "]"));

        log.Append(MessageCatalog.Format("Executing cache query: [{0}] ", new object[] { cacheQuery }));

        reader = Context.ExecuteReaderRaw(cacheQuery, System.Data.CommandBehavior.Default, null, 3);
        while (reader.Read()) {
          int index = reader.GetOrdinal("Max");
          if (!reader.IsDBNull(index)) {
            object value = reader.GetValue(index);
            maximum = DateTimeValue.q(ValueHelper.Ah(value));
          }
        }
      }
      catch (System.Exception ex) {
        log.Append(MessageCatalog.Format("Error: {0}", new object[] { ValueHelper.GetErrorMessage(ex) }));
        this.Connection.WriteLog(log.ToString(), 0);
      }
      finally {
        try {
          Context.ReleaseConnection();
        }
        catch (System.Exception) { }

        if (reader != null) {
          try {
            reader.Close();
          }
          catch (System.Exception) { }
        }
      }

      long endTime = SystemUtil.UnixTimeMillis();

      log.Append(MessageCatalog.Format("Success: ({0} ms).", new object[] { endTime - startTime }));
      this.Connection.WriteLog(log.ToString(), 1);

      return maximum;
    }

    // gets the minimum last modified date from the source table.
    public DateTimeValue GetMinCacheDate() {
      // * check not allowed for last modified time, so skip all configurations related to that
      if (StringHelper.EqualsIgnoreCase(TimeColumn, "*")) {
        return null;
      }

      // This runs against the source through Connection, not Context, using the configured
      // MinFunction name.
      string cachedQuery = "SELECT " + MinFunction + "(" + TimeColumn + ") AS Min FROM [" + this.CacheTableName + "]";
      IResultSet results = null;
      try {
        results = this.ExecuteQuery(null, cachedQuery);
        // Only the first row is read. Any failure, including a value that is not a
        // System.DateTime, returns null.
        if (results.GetColumnCount() == 1) {
          while (results.Next()) {
            return new DateTimeValue((System.DateTime)results.GetValue(0));
          }
        }
      }
      catch (System.Exception) { }
      finally {
        if (results != null) {
          try {
            results.Close();
          }
          catch (System.Exception) { }
        }
      }

      return null;
    }
    // calls CACHE ... GETDELETED FROM ... WHERE LASTMODIFIED >= <minimum>
    public int GetDeletedCount(DateTimeValue checkForMinimum) {

      if (SkipGetDeletedTables.GetCount() > 0 && SkipGetDeletedTables.Contains(CacheTableName)) {
        return 0;
      }

      // if given no check for minimum, just return 0 as there is no GetDeleted available.
      if (checkForMinimum == null) {
        return 0;
      }

      // check if we actually have something cached.
      int cachedRows = CountCachedRows();
      // Without cached rows there is nothing to remove, so GETDELETED is not sent.
      if (cachedRows <= 0) {
        return 0;
      }

      // never look further back than the oldest allowed date
      DateTimeValue start = new DateTimeValue(checkForMinimum.V());
      DateTimeValue oldest = DateTimeValue.k();
      oldest.AddDays(-28);
      if (start.z(oldest) < 0) {
        start = oldest;
      }
      else if (BufferDeleted) {
        start.AddDays(-1);
      }

      string cachedQuery = "CACHE [" + SourceTableName + "] GETDELETED FROM [" + CacheTableName + "] WHERE " + TimeColumn + " >= '" + start.ToString() + "'";
      IResultSet results = null;
      int affected = 0;
      try {
        results = this.ExecuteQuery(null, cachedQuery);
        affected = results.GetRowsAffected();
      }
      catch (System.Exception ex) {
        // With ReplicateIgnoreDeletedErrors true the failure is only logged and the count stays 0.
        if (!ValueHelper.ToBool(this.Connection.GetConnectionProperty("ReplicateIgnoreDeletedErrors"), false)) {
          throw ex;
        }
        this.Connection.WriteLog(MessageCatalog.Format("Warning: ReplicateIgnoreDeletedErrors is set to true, an error occured in GETDELETED but was ignored.", new object[0]), 1);
      }
      finally {
        if (results != null) {
          try {
            results.Close();
          }
          catch (System.Exception) { }
        }
      }
      return affected;
    }

    // executes a CACHE + SELECT statement against the specified data source config.
    // if fromDate and toDate are null, the query will be: CACHE SELECT <columns> FROM [<table>]
    // if fromDate is set, rows with <timeColumn> >= fromDate (first run) or > fromDate are selected.
    // if toDate is set, rows with <timeColumn> <= toDate are selected.
    public int CountRowsInRange(DateTimeValue fromDate, DateTimeValue toDate, bool firstRun) {
      int affected = -1;

      string cachedQuery = "CACHE [" + SourceTableName + "]";
      cachedQuery = cachedQuery + " SELECT " + SelectColumns;
      cachedQuery = cachedQuery + " FROM [" + CacheTableName + "]";

      if (fromDate != null || toDate != null) {
        cachedQuery += " WHERE ";

        if (fromDate != null) {
          // The first window includes its lower bound and later ones exclude it, because the
          // previous window's <= upper bound already covered that instant. For example, window 1
          // is >= A and <= B, and window 2 is > B and <= C.
          if (firstRun) {
            cachedQuery = cachedQuery + TimeColumn + " >= '" + fromDate.ToString() + "'";
          }
          else {
            cachedQuery = cachedQuery + TimeColumn + " > '" + fromDate.ToString() + "'";
          }
        }

        if (fromDate != null && toDate != null) {
          cachedQuery += " AND ";
        }

        if (toDate != null) {
          cachedQuery = cachedQuery + TimeColumn + " <= '" + toDate.ToString() + "'";
        }
      }
      IResultSet rs = this.ExecuteQuery(null, cachedQuery);
      try {
        affected = rs.GetRowsAffected();
      }
      finally {
        rs.Close();
      }

      return affected;
    }

    // executes a CACHE + ALTER SCHEMA + SELECT against the specified data source config.
    private void RunAlterSchema() {
      string cachedQuery = "CACHE [" + SourceTableName + "]";
      cachedQuery = cachedQuery + " ALTER SCHEMA";
      cachedQuery = cachedQuery + " SCHEMA ONLY";
      cachedQuery = cachedQuery + " SELECT " + SelectColumns;
      cachedQuery = cachedQuery + " FROM [" + CacheTableName + "]";
      IResultSet rs = this.ExecuteQuery(null, cachedQuery);
    }

    // main replication handler
    public CacheResultSetBase Replicate() {
      BaseConnection connection = this.Connection;
      connection.WriteLog(MessageCatalog.Format("Executed query: [{0}].", new object[] { Parser.GetOriginal() }), 2);

      DateTimeValue maximumTime = null;
      DateTimeValue minimumTime = null;
      long startTime = SystemUtil.UnixTimeMillis();
      // This is true when the cache already holds SourceTableName. Only then are ALTER SCHEMA, the
      // newest cached time and GETDELETED used.
      bool ignoreTables = TableExists();

      bool firstRun = false;
      int deleted = 0;

      // if we are altering the cached schema, do it FIRST before counting the cached rows.
      if (ignoreTables && AlterSchema) {
        RunAlterSchema();
      }

      ColumnInfoCollection schema = this.Connection.FindColumns(null, null, CacheTableName);

      bool hasCheckColumn = false;
      // Keys are collected before CheckQuery, which requires each of them in SelectColumns.
      for (int i = 0; i < schema.Count(); i++) {
        if (!schema.IsKey(i)) {
          continue;
        }
        PrimaryKeyColumns.Add(schema.GetColumnName3(i));
      }
      hasCheckColumn = schema.ContainsName(TimeColumn);

      // we check to see if the datasource allows last modified time in query processing.
      if (!StringHelper.EqualsIgnoreCase(TimeColumn, "*")) {

        // fails early with a more informative exception.
        CheckQuery(hasCheckColumn);

        if (hasCheckColumn) {
          // check if we've pulled data from this table already.  if we haven't, we shouldn't try to do lastModified operations and GetDeleted.
          if (ignoreTables) {
            minimumTime = GetMaxCacheDate();
          }

          // The fallback order is newest cached time, then ReplicateStartDate, then MinFunction on
          // the source. Only the last sets firstRun, so only then does the first window include
          // its lower bound.
          if (minimumTime == null) {
            string starting = connection.GetConnectionProperty("ReplicateStartDate");
            if (!ValueHelper.IsNullOrEmpty(starting)) {
              try {
                minimumTime = DateTimeValue.q(starting);
              }
              catch (System.Exception) {
                throw ErrorFactory3.Create("ReplicationException", "Failed to parse ReplicateStartDate.");
              }
            }
          }

          // fall back to the minimum value in the source table
          if (minimumTime == null && !ValueHelper.IsNullOrEmpty(MinFunction)) {
            minimumTime = GetMinCacheDate();
            firstRun = true;
          }

          // add the interval to the minimum time to get the end of the first window.
          maximumTime = CalculateBuffer(IntervalMinutes, minimumTime);

          // if the table is already cached and deleted rows are supported, remove deleted rows
          if (SupportDeleted && !SkipDeleted && ignoreTables) {
            // GETDELETED uses the window start before the loop moves it.
            deleted = GetDeletedCount(minimumTime);
          }
        }
      }

      int currCache = 0;
      int totalCached = 0;

      while (true) {
        // Each pass queries from minimumTime up to maximumTime. A null maximumTime means no upper
        // bound, and that pass is the last.
        currCache = CountRowsInRange(minimumTime, maximumTime, firstRun);

        // reset first run flag for the first replicate batch exit only
        if (firstRun == true) {
          firstRun = false;
        }

        // A negative count from GetRowsAffected ends the loop without adding to the total.
        if (currCache <= -1) {
          break;
        }

        totalCached += currCache;

        // if we don't have a maximum time, there is no way to page the results.
        if (maximumTime == null) {
          break;
        }

        // no rows in this window, so widen it
        if (currCache == 0) {
          // An empty window keeps its lower bound and grows the upper one by another interval.
          // Once CalculateBuffer returns null, the next pass is open-ended and final.
          maximumTime = CalculateBuffer(IntervalMinutes, maximumTime);
          continue;
        }

        // move the window forward
        minimumTime = new DateTimeValue(maximumTime.V());
        maximumTime = CalculateBuffer(IntervalMinutes, minimumTime);
      }
      EmptyResultWrapper results = new EmptyResultWrapper(totalCached);

      long endTime = SystemUtil.UnixTimeMillis();

      SqlTextBuilder log = new SqlTextBuilder();
      log.Append(MessageCatalog.Format("Executed query: [{0}].  Success: {1} rows deleted {2}  rows inserted/updated ({3} ms).", new object[] { Parser.GetOriginal(), deleted, totalCached, endTime - startTime }));
      this.Connection.WriteLog(log.ToString(), 1);

      return results;
    }

    // processes the buffer interval
    private DateTimeValue CalculateBuffer(int bufferSeconds, DateTimeValue lastModified) {
      // This returns null when the interval is zero or negative, when lastModified is null, or
      // when the z check of the result against DateTimeValue.k() is not negative.
      if (bufferSeconds > 0 && lastModified != null) {
        DateTimeValue start = new DateTimeValue(lastModified.V());
        start.AddDays(bufferSeconds);

        if (start.z(DateTimeValue.k()) < 0) {
          return start;
        }
      }
      return null;
    }

    // processes the given config value and splits it if it needs to.
    // null either means this option is not supported, or the datastore directly is not configured correctly.
    private string[] ParseColumns(string cacheCol) {
      // Null tells the constructor that no time-check column is configured, which it reports as
      // unsupported.
      if (ValueHelper.IsNullOrEmpty(cacheCol)) {
        return null;
      }

      if (cacheCol.Contains(",")) {
        return ValueHelper.X(cacheCol, true, ',');
      }
      else {
        return new string[] { cacheCol };
      }
    }

    // returns the first column that is found from the known column name in configuration
    // if none are found, returns '*'.
    private string FindTimeColumn(ColumnInfoCollection metadata, string[] columns) {

      // The first configured name present in metadata wins, so config order sets priority. For
      // example, "Modified,Updated" with both columns present picks Modified.
      string definedColumn = "*";
      if (columns != null) {
        foreach (string col in columns) {
          if (metadata.ContainsName(col)) {
            definedColumn = col;
          }

          if (!definedColumn.Equals("*")) {
            break;
          }
        }
      }

      string result = definedColumn;
      return result;
    }

    // checks that the selected columns include the last modified column and the primary keys.
    private void CheckQuery(bool isChecked) {
      // The comparison is on lowercased text. The time column must appear in brackets, while a key
      // passes if its name appears anywhere in the list.
      string cols = SelectColumns.ToString().ToLower();
      if (cols.Equals("*") == false && isChecked == true && !cols.Contains("[" + TimeColumn.ToLower() + "]")) {
        throw new ProviderException("ReplicationException", "You must SELECT the '" + TimeColumn + "' column, which is used to check last modified time");
      }

      if (cols.Equals("*") == false) {
        Enumerator<string> keys = this.PrimaryKeyColumns.GetEnumerator2();
        try {
          while (keys.MoveNext()) {
            string key = keys.Current;
            if (!cols.Contains(key.ToLower())) {
              throw new ProviderException("ReplicationException", "You must SELECT the primary key '" + key + "' to replicate this table.");
            }
          }
        }
        finally {
          if (keys != null) {
            ((IDisposable)keys).Dispose();
          }
        }
      }
    }
  }
}
