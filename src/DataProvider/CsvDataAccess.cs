/*
 * Writes delimited text rows to a file and forwards transaction and catalog calls to an optional
 * inner data access. SetConnection must come first. Connect then opens the file and fixes the
 * delimiter, ExecuteQuery writes a header row for CREATE TABLE or a value row for INSERT, and
 * Disconnect closes the writer. File work in all instances serializes on one static lock.
 */
using System.IO;

using EvdeFen.Sql;

namespace DataProvider {
internal class CsvDataAccess : IDataAccess, IDataNode {
  /// <summary>
  /// The inner access may be null; each forwarding method then returns a default instead of
  /// throwing.
  /// </summary>
  public CsvDataAccess(IDataAccess iDataAccess) {
    this.__iDataAccess = iDataAccess;
  }

  /// <summary>
  /// Throws if SetConnection has not run, since the connection field is still null.
  /// </summary>
  public DbOption GetDbOption() {
    DbOption o = __iConnection.CreateDbOption();
    return o;
  }

  public void SetParent(IDataNode parent) {
    this.__parent = parent;
  }

  public IDataNode GetParent() {
    IDataNode parent = this.__parent;
    return parent;
  }

  /// <summary>
  /// The cast throws InvalidCastException for connections that are not a BaseConnection.
  /// </summary>
  public void SetConnection(IDataConnection connection) {
    this.__iConnection = (BaseConnection)connection;
  }

  /// <summary>
  /// Without an inner access, auto-commit reads true and isolation level reads 0, while the setters
  /// and transaction calls do nothing.
  /// </summary>
  public bool GetAutoCommit() {
    bool res;
    if(this.__iDataAccess != null) {
      res = this.__iDataAccess.GetAutoCommit();
    }
    else {
      res = true;
    }
    return res;
  }

  public void SetAutoCommit(bool autoCommit) {
    if(this.__iDataAccess != null) {
      this.__iDataAccess.SetAutoCommit(autoCommit);
    }
  }

  public void BeginTransaction() {
    if(this.__iDataAccess != null) {
      this.__iDataAccess.BeginTransaction();
    }
  }

  public void CommitTransaction() {
    if(this.__iDataAccess != null) {
      this.__iDataAccess.CommitTransaction();
    }
  }

  public void RollbackTransaction() {
    if(this.__iDataAccess != null) {
      this.__iDataAccess.RollbackTransaction();
    }
  }

  public int GetIsolationLevel() {
    int isolationLevel;
    if(this.__iDataAccess != null) {
      isolationLevel = this.__iDataAccess.GetIsolationLevel();
    }
    else {
      isolationLevel = 0;
    }
    return isolationLevel;
  }

  public void SetIsolationLevel(int level) {
    if(this.__iDataAccess != null) {
      this.__iDataAccess.SetIsolationLevel(level);
    }
  }

  /// <summary>
  /// Catalog methods return a new empty array, not null, when there is no inner access.
  /// </summary>
  public string[] GetCatalogs() {
    string[] catalogs;
    if(this.__iDataAccess != null) {
      catalogs = this.__iDataAccess.GetCatalogs();
    }
    else {
      catalogs = new string[0];
    }
    return catalogs;
  }

  public SchemaInfo[] GetSchemas(string catalog) {
    SchemaInfo[] schemas;
    if(this.__iDataAccess != null) {
      schemas = this.__iDataAccess.GetSchemas(catalog);
    }
    else {
      schemas = new SchemaInfo[0];
    }
    return schemas;
  }

  public TableInfo[] GetTables(string schema, string catalog) {
    TableInfo[] tableInfo;
    if(this.__iDataAccess != null) {
      tableInfo = this.__iDataAccess.GetTables(schema, catalog);
    }
    else {
      tableInfo = new TableInfo[0];
    }
    return tableInfo;
  }

  public TableInfo[] GetViews(string schema, string catalog) {
    TableInfo[] tableInfo;
    if(this.__iDataAccess != null) {
      tableInfo = this.__iDataAccess.GetViews(schema, catalog);
    }
    else {
      tableInfo = new TableInfo[0];
    }
    return tableInfo;
  }

  /// <summary>
  /// Returns an empty array even when an inner access exists; columns are not forwarded.
  /// </summary>
  public ColumnInfo[] GetColumns(string schema, string table, string catalog) {
    ColumnInfo[] cols = new ColumnInfo[0];
    return cols;
  }

  public SpInfo[] GetProcedures(string schema, string catalog) {
    SpInfo[] spInfo;
    if(this.__iDataAccess != null) {
      spInfo = this.__iDataAccess.GetProcedures(schema, catalog);
    }
    else {
      spInfo = new SpInfo[0];
    }
    return spInfo;
  }

  public SpParameterInfo[] GetProcedureParameters(string schema, string sp, string catalog) {
    SpParameterInfo[] spParameterInfo;
    if(this.__iDataAccess != null) {
      spParameterInfo = this.__iDataAccess.GetProcedureParameters(schema, sp, catalog);
    }
    else {
      spParameterInfo = new SpParameterInfo[0];
    }
    return spParameterInfo;
  }

  /// <summary>
  /// Without an inner access the query is remembered for ExecuteQuery and null is returned instead
  /// of a result set.
  /// </summary>
  public IResultSet PrepareQuery(SQLQuery query) {
    IResultSet res;
    if(this.__iDataAccess != null) {
      res = this.__iDataAccess.PrepareQuery(query);
    }
    else {
      this.__dataQuery = query;
      res = null;
    }
    return res;
  }

  /// <summary>
  /// Never forwards to the inner access; once remembered, the prepared query wins over the argument
  /// on every later call, since nothing clears it.
  /// </summary>
  public IResultSet ExecuteQuery(SQLQuery query, ExpressionList<QueryParameter> parameters, int maxRows) {
    SqlParser sqlParser = (this.__dataQuery == null) ? query.GetQuery() : this.__dataQuery.GetQuery();

    SqlCreateTableStatement createTable = sqlParser.GetCreateTable();
    if(createTable != null) {
	    ExecuteCreateTableStatement(createTable);
    }
    else {
      SqlInsertStatement insert = sqlParser.GetInsert();
      if(insert != null) {
        // Insert rows come from the bound parameters, so an unprepared INSERT writes nothing.
        if(this.__dataQuery != null) {
          ExecuteInsertStatement(parameters);
        }
      }
    }

    // The same empty wrapper is returned for every statement, even ones that write nothing.
    IResultSet resultSet = new EmptyResultWrapper(1);
    return resultSet;
  }

  public void TestConnection() {
  }

  public void Connect() {
    // Falls back to the _connection property when filename is null or empty.
    string file = this.__iConnection.GetConnectionProperty("filename");
	  if(ValueHelper.IsNullOrEmpty(file)) {
      file = this.__iConnection.GetConnectionProperty("_connection");
	  }

    // Shares the writer's static lock so this cannot interleave with another instance's writes.
    lock(LOCK) {
      ScriptFile d = new ScriptFile(file);
      if(d.B()) {
        d.W();
      }
    }

    // Append mode keeps existing content; if a writer is already open it is kept and this path is
    // ignored.
    OpenWriter(file);

	  // Empty means comma; tab, semicolon and comma match in any case, and any other value is used
	  // literally, so TAB becomes a tab and a pipe stays a pipe.
	  string delimiter = this.__iConnection.GetConnectionProperty("delimiter");
	  if(ValueHelper.IsNullOrEmpty(delimiter)) {
		  delimiter = ",";
	  }
    if(StringHelper.EqualsIgnoreCase(delimiter, "tab")) {
		  delimiter = "\t";
	  }
    if(StringHelper.EqualsIgnoreCase(delimiter, "semicolon")) {
		  delimiter = ";";
	  }
    if(StringHelper.EqualsIgnoreCase(delimiter, "comma")) {
		  delimiter = ",";
	  }
	  this.__delimiter = delimiter;
  }

  /// <summary>
  /// Closing flushes buffered rows; no Write asks for a flush, so rows may not reach the file
  /// before this runs.
  /// </summary>
  public void Disconnect() {
    this.CloseWriter();
  }

  private static object LOCK = new object();

  /// <summary>
  /// Column names, in declaration order, form one row inside an outer list of rows passed to
  /// ValueHelper.W with the current delimiter.
  /// </summary>
  private void ExecuteCreateTableStatement(SqlCreateTableStatement createTable) {
    SqlCollection<SqlColumnDefinition> columnDefinitions = createTable.GetColumnDefinitions();

    NodeList fields = new NodeList();
	  for(int i = 0; i < columnDefinitions.Size(); i++) {
      SqlColumnDefinition columnDefinition = columnDefinitions.Get(i);
      fields.Add(columnDefinition.ColumnName);
	  }

	  NodeList arrFields = new NodeList();
    arrFields.Add(fields);

	  string str = ValueHelper.W(arrFields, this.__delimiter, false);
    this.Write(str, false);
  }

  /// <summary>
  /// Uses bound parameter values in index order, not the statement's VALUES text; the fixed count
  /// of 1 is ignored by ExecuteQuery.
  /// </summary>
  private int ExecuteInsertStatement(ExpressionList<QueryParameter> parameters) {
    NodeList fields = new NodeList();
	  for(int i = 0; i < parameters.GetCount(); i++) {
      fields.Add(parameters.GetItem(i).GetOriginalValue());
	  }

	  NodeList arrFields = new NodeList();
    arrFields.Add(fields);

	  string str = ValueHelper.W(arrFields, this.__delimiter, false);
    this.Write(str, false);

    int rowsInserted = 1;
    return rowsInserted;
  }

  private void OpenWriter(string file) {
    lock(LOCK) {
      if (this.__fileWriter == null) {
        this.__fileWriter = new StreamWriter(file, true, System.Text.Encoding.UTF8);
      }
    }
  }

  /// <summary>
  /// Skips the write when no writer is open, as before Connect or after Disconnect, or when the
  /// text is null.
  /// </summary>
  private void Write(string str, bool isFlush) {
    lock(LOCK) {
      if (this.__fileWriter != null && str != null) {
        this.__fileWriter.Write(str);
        if (isFlush) {
          this.__fileWriter.Flush();
        }
      }
    }
  }

  private void CloseWriter() {
    lock(LOCK) {
      if (this.__fileWriter != null) {
        this.__fileWriter.Close();
      }
      // Clearing the field lets Connect reopen the file and makes repeated Disconnect calls
      // harmless.
      this.__fileWriter = null;
    }
  }

  private IDataAccess __iDataAccess;
  private IDataNode __parent;
  private BaseConnection __iConnection;

  private StreamWriter __fileWriter = null;

  private string __delimiter;
  private SQLQuery __dataQuery; // For prepared statements

  private TypedHashtable<string, CachedItem> __map = new TypedHashtable<string, CachedItem>();
}

}
