/*
 * Runs INSERT, UPDATE and DELETE statements through the context's data access layer and returns
 * the outcome as an in-memory result. Prepare binds the target table, loads its column map,
 * expands asterisks and enforces key-criteria rules before execution. Execute throws on read-only
 * connections without query passthrough. It sends statements sourced from a temp table to per-row
 * execution; otherwise it runs the prepared or freshly built query. It then records rows affected,
 * drops the table's query-cache entry and copies rows out before closing the source.
 * ProcessResultSet then registers a result listener on the context.
 */
using System;
using EvdeFen.Sql;

namespace DataProvider {

  internal class ReadOnlyQuery : StatementBase {
    protected internal override IResultSet Execute() {
      // This check comes first, so a read-only connection never reaches the temp path or the data
      // source.
      if (Context.GetBooleanProperty("readonly", false) && !Context.UsesQueryPassthrough()) {
        throw ErrorFactory3.CreateException("ExecuteException", "The read-only data source supports only SELECT queries.");
      }

      SqlStatement st = Query.GetStatement();
      // Takes the SELECT source of an INSERT, UPDATE or DELETE. Any other statement yields null
      // and skips the temp path.
      SqlQueryStatement from = st is SqlInsertStatement ? ((SqlInsertStatement)st).GetSelect() : st is SqlUpdateStatement ? ((SqlUpdateStatement)st).GetSelect() : st is SqlDeleteStatement ? ((SqlDeleteStatement)st).GetSelect() : null;
      if (from != null && ColumnMetadataFactory.IsTempTable(from.GetTableName())) {
        return ExecuteTempRows(st, from.GetTableName());
      }
      IDataAccess dataAccess = Context.GetDataAccess();
      IResultSet results;
      // A PreparedQuery runs as it is. Otherwise the table is bound again and the parsed query is
      // wrapped with CommandType.
      if (PreparedQuery != null) {
        results = dataAccess.ExecuteQuery(PreparedQuery, Parameters, Behavior);
      }
      else {
        this.Table = GetTable2();

        SQLQuery sqlQuery = new SQLQuery(Query, CommandType);
        results = dataAccess.ExecuteQuery(sqlQuery, Parameters, Behavior);
      }
      // A null result counts as zero rows affected.
      rowsAffected = (results == null) ? 0 : results.GetRowsAffected();

      // Drops the table's cached copy after the write, so later cached reads of that table go back
      // to the source.
      InvalidateQueryCache();
      try {
        // Rows are copied out before the finally block closes the source. Errors from Close are
        // ignored, so they cannot replace the return value or an earlier exception.
        return new EmptyResultWrapper(ReadRows(results), rowsAffected);
      }
      finally {
        try {
          results.Close();
        }
        catch (System.Exception) {
        }
      }
    }

    /// <summary>
    /// Order matters here: the table must be bound before its column map is fetched, and
    /// ValidateKeyCriteria reads ColumnMaps.
    /// </summary>
    protected internal override void Prepare() {
      base.Prepare();
      this.Table = GetTable2();
      ColumnMaps = Context.GetTableMap(this.Table, null);
      ExpandAsterisks();
      ValidateKeyCriteria();
    }

    protected internal override void InitializeExecution() {
      base.InitializeExecution();
    }

    protected internal override IResultSet ProcessResultSet(IResultSet results) {
      results = base.ProcessResultSet(results);
      // The listener is built from the table name, the query and the processed results.
      QueryResultContext resultContext = new QueryResultContext(Context, this.Table.GetName(), Query);
      resultContext.SetSecondResultSet(results);
      Context.SetEventListener(resultContext);
      return results;
    }

    // The batch of a #Temp table: each row held there (BulkRowsTable) runs as one statement; LastResultInfo#Temp keeps each outcome.
    private IResultSet ExecuteTempRows(SqlStatement st, string temp) {
      // Per-row outcomes are written through the schema-cache connection. LastResultInfo is
      // dropped first so it holds only this batch.
      MetadataConnection results = Context.GetSchemaCache().GetSchemaCache();
      results.ExecuteQuery(new SQLQuery(SqlParser.Parse("DROP TABLE [LastResultInfo]"), 1), null, 0);
      // The map is looked up by the lower-cased table name. When no maps are loaded it is null,
      // and then no column counts as a key for UPDATE.
      ColumnInfoCollection columns = ColumnMaps == null ? null : ColumnMaps.Get(st.GetTableName().ToLower());
      int affected = 0;
      foreach (IValueBag row in Context.GetSqlBuilder().ReadBulkRows(temp)) {
        SqlTextBuilder names = new SqlTextBuilder(), values = new SqlTextBuilder(), set = new SqlTextBuilder(), where = new SqlTextBuilder();
        foreach (string name in row.GetNames()) {
          // Values become quoted literals with single quotes doubled, or a bare NULL. For example,
          // O'Neil becomes 'O''Neil'.
          string value = row.GetValue(name) == null ? "NULL" : "'" + row.GetValue(name).Replace("'", "''") + "'";
          names.Append(names.GetLength() > 0 ? ", [" : "[").Append(name.Replace("]", "]]")).Append("]");
          values.Append(values.GetLength() > 0 ? ", " : "").Append(value);
          // For DELETE, every column goes into WHERE, joined with AND. For UPDATE, only key
          // columns go there and the rest go into SET. Example: row {Id=1, Name=A} with key Id
          // gives SET [Name] = 'A' WHERE [Id] = '1'.
          bool key = st is SqlDeleteStatement || (columns != null && columns.W(name) && columns.IsKeyByName(name));
          SqlTextBuilder part = key ? where : set;
          part.Append(part.GetLength() > 0 ? (key ? " AND [" : ", [") : "[").Append(name.Replace("]", "]]")).Append("] = ").Append(value);
        }
        // A ] in a name is doubled, so a]b becomes [a]]b].
        string table = "[" + st.GetTableName().Replace("]", "]]") + "]";
        // INSERT uses names and values, UPDATE uses set and where, and any other statement is
        // built as a DELETE.
        string sql = st is SqlInsertStatement ? "INSERT INTO " + table + " (" + names + ") VALUES (" + values + ")"
          : st is SqlUpdateStatement ? "UPDATE " + table + " SET " + set + " WHERE " + where : "DELETE FROM " + table + " WHERE " + where;
        string error = "";
        int count = 0;
        // Each row runs on its own through a fresh SqlBuilder. A failure is caught, so the
        // remaining rows still run.
        try {
          SqlBuilder builder = CreateSqlBuilder();
          builder.SetStatement(SqlParser.Parse(sql).GetStatement());
          count = Context.GetDataAccess().ExecuteQuery(new SQLQuery(SqlParser.Parse(builder.Build()), 1), null, Behavior).GetRowsAffected();
          affected += count;
        }
        catch (System.Exception e) {
          error = ExceptionFormatter.GetMessage(e).Replace("'", "''");
        }
        // Success is written as the bool's text and is true only with no error and at least one
        // affected row. The error text has its quotes doubled to fit the literal.
        results.ExecuteQuery(new SQLQuery(SqlParser.Parse("INSERT INTO [LastResultInfo] ([Success], [ErrorMessage]) VALUES ('" + (error.Length == 0 && count > 0) + "', '" + error + "')"), 1), null, 0);
      }
      // Only the summed count is returned. Per-row detail stays in LastResultInfo.
      return new EmptyResultWrapper(affected);
    }

    /// <summary>
    /// A QueryResultSet already holds its rows and is returned directly. Any other result is read
    /// to the end, storing each value's ToString text, or null, under its column name.
    /// </summary>
    private ExpressionList<IValueBag> ReadRows(IResultSet results) {
      if (results is QueryResultSet) {
        return ((QueryResultSet)results).GetRows();
      }

      var rows = new ExpressionList<IValueBag>();
      while (results.Next()) {
        var row = OptionsFactory.CreateDefaultRow();
        EvdeFen.Sql.ColumnInfo[] columns = results.GetMetadata();
        for (int i = 0; i < columns.Length; i++) {
          EvdeFen.Sql.ColumnInfo meta = columns[i];
          object value = results.GetValue(meta.GetOrdinal());
          string name = meta.GetColumnName();
          string val = null;
          if (value != null) {
            val = value.ToString();
          }
          row.SetValue(name, val);
        }

        rows.Add(row);
      }

      return rows;
    }

    private void InvalidateQueryCache() {
      CacheManager cacheManager = Context.GetSchemaCache();
      if (cacheManager.QueryCache != null) {
        cacheManager.QueryCache.DropTable(this.Table.GetName());
      }
    }

    private void ExpandAsterisks() {
      var modified = new AsteriskExpander(Context).Modify(Query);
      // SetQuery runs only when the expander reports a change.
      if (modified) {
        SetQuery(Query);
      }
    }

    /// <summary>
    /// Statements with a SELECT source skip every check. The others need ColumnMaps to contain the
    /// target table.
    /// </summary>
    private void ValidateKeyCriteria() {
      var statement = Query.GetStatement();
      if (statement == null) {
        return;
      }
      bool insertSelect = statement is SqlInsertStatement && ((SqlInsertStatement)statement).GetSelect() != null;
      bool updateSelect = statement is SqlUpdateStatement && ((SqlUpdateStatement)statement).GetSelect() != null;
      bool deleteSelect = statement is SqlDeleteStatement && ((SqlDeleteStatement)statement).GetSelect() != null;
      if (!insertSelect && !updateSelect && !deleteSelect) {
        ColumnInfoCollection columns = ColumnMaps.Get(statement.GetTableName().ToLower());

        // Every SET column of an UPDATE must pass CheckColumnWritable before the key checks run.
        if (statement is EvdeFen.Sql.SqlUpdateStatement) {
          foreach (var column in statement.GetColumns()) {
            StatementBase.CheckColumnWritable(Context, column, columns);
          }
        }

        if (statement is SqlUpdateStatement || statement is SqlDeleteStatement) {
          bool allowUpdateNoKey = MySqlProviderOptions.OptionBuilder.GetConfigAsBoolean(DbOptions.AllowUpdateWithoutKey);
          if (statement.GetCriteria() != null) {
            int keyCount = 0;
            bool onlyKeyCriteria = true;
            // Each key column must appear in the criteria with a right operand, and the first
            // missing one stops the scan. For example, with keys Id and Region and WHERE Id = 1,
            // Region is missing, so the statement throws unless AllowUpdateWithoutKey is on.
            for (int i = 0; i < columns.GetCount(); i++) {
              if (columns.IsKey(i)) {
                keyCount++;
                string columnName = columns.GetColumnName3(i);
                if (SqlUtilities.FindRightOperand(statement.GetCriteria(), columnName) == null) {
                  onlyKeyCriteria = false;
                  break;
                }
              }
            }

            if (!allowUpdateNoKey && (keyCount == 0 || !onlyKeyCriteria)) {
              throw ErrorFactory.Create(405);
            }
          }
          else if (!allowUpdateNoKey) {
            throw ErrorFactory.Create(405);
          }
        }
      }
    }

    /// <summary>
    /// Execute sets this from the data source's count and passes it to the returned wrapper.
    /// </summary>
    private int rowsAffected = 0;
  }
}
