using System;
using EvdeFen.Sql;

namespace DataProvider {
  internal sealed class SelectIntoQuery : AutoCacheQuery {
    private EvdeFen.Sql.SqlTable targetTable;

    private string targetDatabase;

    private string targetScheme;

    private string targetConnection;

    protected internal override void Prepare() {
      SqlSelectIntoStatement into = Query.GetSelectInto();
      targetTable = into.GetSelectIntoTable();
      targetDatabase = into.GetSelectIntoDatabase();

      // parse into table
      string url = targetDatabase;
      if (ValueHelper.IsEmpty(url)) {
        url = targetTable.GetCatalog();
      }
      if (ValueHelper.IsEmpty(url)) {
        url = targetTable.GetSchema();
      }
      if (ValueHelper.IsEmpty(url)) {
        url = targetTable.GetName();
      }

      string[] ss = SplitUrl(url);
      // Text without "://" leaves targetScheme null, which selects the native SELECT INTO path.
      if (ss != null && ss.Length == 2) {
        targetScheme = ss[0];
        targetConnection = ss[1];
      }

      if (ValueHelper.IsEmpty(targetScheme)) {
        if (!MySqlProviderOptions.OptionBuilder.GetConfigAsBoolean(DbOptions.SupportSQLSelectInto)) {
          throw new ProviderException("", ErrorFactory3.FormatMessage("Invalid database URL: '{0}'", url));
        }
      }
      else {
        SqlBuilder builder = SqlBuilder.CreateBuilder(MySqlProviderOptions.OptionBuilder.GetConfigAsString(DbOptions.Dialect));
        // Replacing the query before base.Prepare makes the base steps work on the inner select
        // alone.
        Query = SqlParser.Parse(builder.Build(into.GetSelectStatement()));
      }

      // Runs last so the base preparation and rewriting see the query chosen above.
      base.Prepare();
    }

    protected internal override IResultSet Execute() {
      IResultSet result = base.Execute();

      if (ValueHelper.IsEmpty(targetScheme)) {
        return result;
      }

      IDataAccess access = CreateDataAccess(targetScheme, targetConnection);
      access.Connect();
      // The result metadata drives the CREATE, the INSERT and the parameters, with columns named
      // by alias in the same order.
      ColumnInfo[] meta = result.GetMetadata();

      {
        SqlParser create = SqlParser.Parse(BuildCreateTableSql(targetTable, meta));
        access.ExecuteQuery(new SQLQuery(create, 1), null, 0);
      }

      SqlParser statement = SqlParser.Parse(BuildInsertSql(targetTable, meta));
      SQLQuery query = new SQLQuery(statement, 1);
      // The INSERT is prepared once and reused for every row.
      access.PrepareQuery(query);

      var parameters = CreateParameters(meta);
      int rows = 0;
      while (result.Next()) {
        // Parameter i takes result column i, which relies on both being built from the same
        // metadata order.
        for (int i = 0; i < parameters.GetCount(); i++) {
          parameters.GetItem(i).SetValue(result.GetValue(i));
        }

        IResultSet subresult = access.ExecuteQuery(query, parameters, 0);
        // Affected rows from each insert are summed and returned through EmptyResultWrapper.
        rows += subresult.GetRowsAffected();
      }

      access.Disconnect();

      return new EmptyResultWrapper(rows);
    }

    /// <summary>
    /// Size and scale are turned into text by string concatenation, and a null data type name
    /// becomes an empty string.
    /// </summary>
    private static string BuildCreateTableSql(EvdeFen.Sql.SqlTable table, EvdeFen.Sql.ColumnInfo[] meta) {
      SqlBuilder builder = SqlBuilder.CreateBuilder();
      builder.SetCreateStatement(new SqlCreateTableStatement(null));
      builder.SetTable(table);

      SqlCollection<SqlColumnDefinition> columns = new SqlCollection<SqlColumnDefinition>();
      for (int i = 0; i < meta.Length; i++) {
        ColumnInfo column = meta[i];
        SqlColumnDefinition colDef = new SqlColumnDefinition();
        colDef.ColumnName = (column.GetColumnAlias());
        colDef.ColumnSize = ("" + column.GetColumnSize());
        colDef.Scale = ("" + column.GetScale());
        colDef.DataType = column.GetDataTypeName() ?? "";
        colDef.IsKey = column.GetIsKey();
        columns.Add(colDef);
      }

      builder.SetCreateColumns(columns);
      string st = builder.Build();
      return st;
    }

    private static string BuildInsertSql(EvdeFen.Sql.SqlTable table, EvdeFen.Sql.ColumnInfo[] meta) {
      // create insert statement
      SqlBuilder builder = SqlBuilder.CreateBuilder();
      builder.SetStatement(new SqlInsertStatement(null));
      builder.SetTable(table);

      SqlCollection<SqlColumn> columns = new SqlCollection<SqlColumn>();
      for (int i = 0; i < meta.Length; i++) {
        ColumnInfo column = meta[i];
        columns.Add(new SqlGeneralColumn(column.GetColumnAlias(), new SqlValueExpression("?")));
      }

      builder.SetColumns(columns);
      // The same column list serves as column names and values, so each alias pairs with its own
      // "?" placeholder.
      builder.SetValues(columns);
      string st = builder.Build();

      return st;
    }

    /// <summary>
    /// Builds one parameter per column, named by alias and typed by the column's data type, with a
    /// null starting value.
    /// </summary>
    private static ExpressionList<QueryParameter> CreateParameters(ColumnInfo[] meta) {
      var parameters = new ExpressionList<QueryParameter>();
      for (int i = 0; i < meta.Length; i++) {
        var column = meta[i];
        parameters.Add(new QueryParameter(column.GetColumnAlias(), column.GetDataType(), null));
      }
      return parameters;
    }

    /// <summary>
    /// Accepts only the "csv" scheme, ignoring case, and throws for any other. The full connection
    /// string is stored under "_connection", then each parsed key and value is added; parsing stops
    /// at the end or at the first exception, keeping the pairs read so far.
    /// </summary>
    private static IDataAccess CreateDataAccess(string url, string connectionString) {
      IDataAccess access;
      if (StringHelper.EqualsIgnoreCase(url, "csv")) {
        access = new CsvDataAccess(null);
      }
      else {
        throw new ProviderException("", ErrorFactory3.FormatMessage("Invalid database URL: '{0}'", url));
      }

      BaseConnection manager = new ConnectionInfo("Data Export Provider");
      manager.SetConnectionProperty("_connection", connectionString);

      var provider = new ConnectionStringParser(connectionString);
      while (provider != null) {
        try {
          var pair = provider.NextPair();
          if (pair == null) {
            break;
          }
          manager.SetConnectionProperty(pair.RawKey, pair.Value);
        }
        catch (System.Exception) {
          break;
        }
      }

      access.SetConnection(manager);
      return access;
    }

    private static string[] SplitUrl(string text) {
      if (text != null) {
        string lower = text.ToLower();
        int separator = lower.IndexOf("://");
        if (separator > -1) {
          return new string[] { StringHelper.Substring(text, 0, separator), StringHelper.Substring(text, separator + 3, text.Length) };
        }
      }

      return null;
    }
  }
}
