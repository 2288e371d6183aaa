using EvdeFen.Sql;
using System;
using System.Data;
using System.Data.Common;

namespace DataProvider {
  /// <summary>
  /// Statements are built from the schema passed on the first call and kept until ResetCommands, so
  /// later calls must pass rows with the same column layout. Per-call values go into currentRow,
  /// not into the command.
  /// </summary>
  sealed class CacheCommandBuilder {

    // important sql commands
    string selectQuery;
    string insertQuery;
    string updateQuery;
    string deleteQuery;

    DbCommand select;
    DbCommand update;
    DbCommand insert;
    DbCommand delete;

    // stores the column indexes bound as parameters for each database command
    ExpressionList<int> selectParameters;
    ExpressionList<int> updateParameters;
    ExpressionList<int> insertParameters;
    ExpressionList<int> deleteParameters;

    // information about the current batch row
    ExpressionList<QueryParameter2> currentRow;

    // backend cache
    DatabaseCache cache;

    // database session
    DatabaseSession session;

    // string size warnings
    TypedHashtable<string, int> stringWarnings = new TypedHashtable<string, int>();

    // set when the update has no columns to set and only selects the row
    private bool[] SchemaOnly;

    public CacheCommandBuilder(DatabaseCache replicate) {
      this.cache = replicate;
      this.session = replicate.GetDriver();
      this.currentRow = new ExpressionList<QueryParameter2>();
      // This is a one-element array so BuildUpdateSql can set the flag through its parameter.
      // GetNeedsRefresh reads element 0.
      this.SchemaOnly = new bool[1];
    }

    // closes all the database commands
    public void ResetCommands() {
      // Nulling the fields makes the next Get*Command call rebuild its SQL and parameter list. The
      // old query strings stay readable until then.
      if (insert != null) {
        insert.Dispose();
      }
      if (update != null) {
        update.Dispose();
      }
      if (delete != null) {
        delete.Dispose();
      }
      if (select != null) {
        select.Dispose();
      }
      insert = null;
      update = null;
      delete = null;
      select = null;
    }

    // gets whether or not the update command only selects the current row
    public bool GetNeedsRefresh() {
      // This is false until GetUpdateCommand has built its statement. It is true when every
      // non-skipped column is a key, so the update became a SELECT.
      return SchemaOnly[0];
    }

    // populates values from the current row into the target command.
    private void FillParameters(IResultSet row, ExpressionList<int> parameters) {
      // currentRow is reused. Read GetCachedRows before the next Get*Command call, which clears
      // it.
      currentRow.Clear();
      for (int i = 0; i < parameters.GetCount(); i++) {

        // get some per-column info from the download.
        int tableColumn = parameters.GetItem(i);
        DbType type = ResultSetHelper.GetColumnDbType(row, tableColumn);
        object value = ResultSetHelper.GetColumnValue(row, tableColumn);

        // Only non-null string values are checked, and only when the dialect reports truncate
        // support. Other values pass through unchanged.
        if (type == DbType.String && value != null && session.GetDialect().SupportsTruncate()) {
          // check the value against the column length.
          int columnSize = ResultSetHelper.GetColumnSize2(row, tableColumn);
          if (value.ToString().Length > columnSize) {
            // With this option on, an overlong value is cut and the warning is logged once per
            // column name. Without it the full value is kept and the warning is logged for every
            // such row. For example, columnSize 10 and a 14-character value keep the first 10
            // characters.
            if (cache.GetOptions().T()) {
              string colName = ResultSetHelper.GetColumnName2(row, tableColumn);

              if (!stringWarnings.ContainsKey(colName)) {
                cache.Log("Warning: The size of data for the column '" + colName + "' with size '" + value.ToString().Length + "' is too large for this column and will be truncated.'", 3);
                stringWarnings.Put(colName, value.ToString().Length);
              }
              value = value.ToString().Substring(0, columnSize);
            }
            else {
              cache.Log("Warning: The size of data for the column '" + ResultSetHelper.GetColumnName2(row, tableColumn) + "' with size '" + value.ToString().Length + "' is too large for this column and may be truncated.'", 3);
            }
          }
        }
        currentRow.Add(new QueryParameter2(type, value));
      }
    }

    // gets a string representation of the insert sql statement for this table
    public string GetInsertSql() {
      return insertQuery;
    }
    // gets a string representation of the update sql statement for this table
    public string GetUpdateSql() {
      return updateQuery;
    }
    // gets a string representation of the delete sql statement for this table
    public string GetDeleteSql() {
      return deleteQuery;
    }
    // gets a string representation of the select sql statement for this table
    public string GetSelectSql() {
      return selectQuery;
    }

    // Create Command for inserting rows on this table.
    public DbCommand GetInsertCommand(IResultSet schema) {
      if (insert == null) {
        insertParameters = new ExpressionList<int>();
        insertQuery = BuildInsertSql(schema, insertParameters);

        insert = session.CreateCommand(insertQuery, true);
      }

      // The command's own parameter collection is left empty. Values go into currentRow, which
      // callers get from GetCachedRows.
      insert.Parameters.Clear();

      FillParameters(schema, insertParameters);
      return insert;
    }

    // Create Command for updating rows on this table.
    public DbCommand GetUpdateCommand(IResultSet schema) {
      if (update == null) {
        updateParameters = new ExpressionList<int>();
        updateQuery = BuildUpdateSql(schema, updateParameters, SchemaOnly);

        update = session.CreateCommand(updateQuery, true);
      }

      update.Parameters.Clear();

      FillParameters(schema, updateParameters);
      return update;
    }

    // Create Command for deleting rows on this table.
    public DbCommand GetDeleteCommand(IResultSet schema) {
      if (delete == null) {
        deleteParameters = new ExpressionList<int>();
        deleteQuery = BuildDeleteSql(schema, deleteParameters);

        delete = session.CreateCommand(deleteQuery, true);
      }

      delete.Parameters.Clear();

      FillParameters(schema, deleteParameters);
      return delete;
    }

    // Create Command for reading rows of this table by primary key.
    public DbCommand GetSelectCommand(IResultSet schema) {
      if (select == null) {
        selectParameters = new ExpressionList<int>();
        selectQuery = BuildSelectSql(schema, selectParameters);
        // BuildSelectSql yields null when no column is a key. select then stays null, so every
        // later call rebuilds the list and returns null again.
        if(selectQuery != null)
          select = session.CreateCommand(selectQuery, true);
      }

      if (select != null) {
        select.Parameters.Clear();

        FillParameters(schema, selectParameters);
      }
      return select;
    }

    public ExpressionList<QueryParameter2> GetCachedRows() {
      return currentRow;
    }

    // Form SELECT statement from the given table schema.
    private string BuildSelectSql(IResultSet schema, ExpressionList<int> columns) {
      int fieldCount = ResultSetHelper.GetColumnCount(schema);
      // collect the primary key columns.
      for (int i = 0; i < fieldCount; i++) {
        if (ResultSetHelper.IsKeyColumn(cache, schema, i)) {
          columns.Add(i);
        }
      }

      // Without key columns no row can be addressed, so no SELECT is produced.
      if (columns.GetCount() <= 0) {
        return null;
      }

      SqlTextBuilder primaryKeys = new SqlTextBuilder();

      string parameter = session.GetParameterPrefix();

      primaryKeys.Append("SELECT * FROM ").Append(session.QuoteIdentifier2(cache.GetChangeSetName())).Append(" WHERE ");

      int b = 0;
      for (int i = 0; i < columns.GetCount(); i++) {
        if (b > 0) {
          primaryKeys.Append(" AND ");
        }

        int tableColumn = columns.GetItem(i);
        string columnName = ResultSetHelper.GetColumnName2(schema, tableColumn);
        // append the column name, and add the primary key parameter.
        primaryKeys.Append(session.QuoteIdentifier2(columnName)).Append("=").Append(parameter + "p" + b++);
      }

      return primaryKeys.ToString();
    }

    // Form UPDATE statement from the given table schema.
    private string BuildUpdateSql(IResultSet schema, ExpressionList<int> p, bool[] SchemaOnly) {
      SqlTextBuilder builder = new SqlTextBuilder();
      // The flag is reset here because the array outlives a rebuild after ResetCommands.
      SchemaOnly[0] = false;

      string parameter = session.GetParameterPrefix();
      int pos = 0;
      builder.Append("UPDATE ").Append(session.QuoteIdentifier2(cache.GetChangeSetName())).Append(" SET ");
      bool isFirstParameter = true;

      // store temporary primary keys, so we can validate they exist, and then use them for sql.
      ExpressionList<int> primaryKeys = new ExpressionList<int>();

      int fieldCount = ResultSetHelper.GetColumnCount(schema);
      for (int i = 0; i < fieldCount; i++) {
        // first skip any blob columns.

        if (ResultSetHelper.IsSkipped(schema, i)) {
          continue;
        }

        // check if we have a primary key, add it to the temporary primary keys storage, or else add the parameter that we want.
        if (ResultSetHelper.IsKeyColumn(cache, schema, i)) {
          primaryKeys.Add(i);
        }
        else {
          if (!isFirstParameter) {
            builder.Append(", ");
          }

          // SET placeholders are numbered first, and the key placeholders continue the same
          // counter, so the list is SET columns then keys. For example, key A at 0, B at 1 and C
          // at 2 give SET B = p0, C = p1 WHERE A = p2 and the list [1, 2, 0].
          builder.Append(session.QuoteIdentifier2(ResultSetHelper.GetColumnName2(schema, i))).Append(" = " + parameter + "p" + pos++);
          p.Add(i);

          isFirstParameter = false;
        }
      }

      // check primary keys to ensure they exist before hitting the data source.
      if (primaryKeys.GetCount() <= 0) {
        throw ErrorFactory3.Create("QueryException", "Primary keys are required to update cached rows.");
      }

      // no columns to set, so only select the row.
      if (isFirstParameter) {
        // pos is still 0 here, so the WHERE placeholders start at p0 just as in the UPDATE form.
        SchemaOnly[0] = true;
        builder.SetLength(0);
        builder.Append("SELECT * FROM ");
        builder.Append(session.QuoteIdentifier2(cache.GetChangeSetName()));
      }

      isFirstParameter = true;

      // form the where clause from the primary keys
      builder.Append(" WHERE ");
      for (int i = 0; i < primaryKeys.GetCount(); i++) {
        if (!isFirstParameter) {
          builder.Append(" AND ");
        }
        int colPos = primaryKeys.GetItem(i);
        builder.Append(session.QuoteIdentifier2(ResultSetHelper.GetColumnName2(schema, colPos))).Append(" = " + parameter + "p" + pos++);
        p.Add(colPos);

        isFirstParameter = false;
      }

      return builder.ToString();
    }

    // Form INSERT statement from the given table schema.
    private string BuildInsertSql(IResultSet schema, ExpressionList<int> p) {
      int fieldCount = ResultSetHelper.GetColumnCount(schema);
      SqlTextBuilder builder = new SqlTextBuilder();

      string parameter = session.GetParameterPrefix();

      builder.Append("INSERT INTO ").Append(session.QuoteIdentifier2(cache.GetChangeSetName())).Append(" (");
      bool isFirstParameter = true;

      for (int i = 0; i < fieldCount; i++) {
        // first skip any blob columns.

        if (ResultSetHelper.IsSkipped(schema, i)) {
          continue;
        }

        if (!isFirstParameter) {
          builder.Append(", ");
        }

        builder.Append(session.QuoteIdentifier2(ResultSetHelper.GetColumnName2(schema, i)));
        isFirstParameter = false;
      }

      builder.Append(") VALUES (");

      for (int i = 0; i < fieldCount; i++) {
        // first skip any blob columns.
        if (ResultSetHelper.IsSkipped(schema, i)) {
          continue;
        }

        // The list count is zero only before the first non-skipped column is added, so no comma
        // precedes the first value.
        if (p.GetCount() > 0) {
          builder.Append(", ");
        }

        // Placeholders use the schema column index, not a running count, so skipped columns leave
        // gaps. With column 1 skipped the names are p0, p2, p3, while currentRow holds the values
        // at positions 0, 1, 2.
        builder.Append(parameter + "p" + i);
        p.Add(i);
      }
      builder.Append(")");

      return builder.ToString();
    }

    // Form DELETE statement from the given table schema.
    private string BuildDeleteSql(IResultSet schema, ExpressionList<int> p) {
      int fieldCount = ResultSetHelper.GetColumnCount(schema);
      SqlTextBuilder builder = new SqlTextBuilder();

      string parameter = session.GetParameterPrefix();

      builder.Append("DELETE FROM ").Append(session.QuoteIdentifier2(cache.GetChangeSetName())).Append(" WHERE ");

      // Placeholders here start at p1, while the other statements start at p0.
      int param = 1;
      bool isFirstParameter = true;

      SqlStatement trgStatement = cache.GetStatement();
      // For a GETDELETED statement every column, key or not, goes into the WHERE clause. Skipped
      // columns are not excluded in this method.
      bool isDeleted = (trgStatement != null && trgStatement is SqlGetDeletedStatement);

      for (int i = 0; i < fieldCount; i++) {
        if (!ResultSetHelper.IsKeyColumn(cache, schema, i) && !isDeleted) {
          continue;
        }
        if (!isFirstParameter) {
          builder.Append(" AND ");
        }
        builder.Append(session.QuoteIdentifier2(ResultSetHelper.GetColumnName2(schema, i))).Append(" = ").Append(parameter + "p" + param++);
        p.Add(i);
        isFirstParameter = false;
      }

      // This is reached only when no column matched, that is without GETDELETED and with no key
      // column, or with an empty schema.
      if (isFirstParameter) {
        throw ErrorFactory3.Create("QueryException", "Primary keys are required to update cached rows.");
      }

      return builder.ToString();
    }
  }
}
