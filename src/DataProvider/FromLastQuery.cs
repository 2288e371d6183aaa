/*
 * Answers a "from last" select from rows a previous statement left in the context's
 * QueryResultContext. Prepare finds column metadata for the table; if the first stored row has no
 * value for a selected column, it turns the select into an ordinary query keyed on that row and
 * sets requiresRequery. Execute then runs that query through the base path, or else builds a
 * result set over the stored rows.
 */
using System;
using EvdeFen.Sql;

namespace DataProvider {
  internal sealed class FromLastQuery : AutoCacheQuery {
    /// <summary>
    /// Builds SELECT * FROM [table] WHERE [k1] = v1 AND ... over every key column; for example int
    /// key Id = 7 and string key Code = O'Neil give "[Id] = 7 AND [Code] = 'O''Neil'". Only its
    /// criteria is used by Prepare.
    /// </summary>
    private static EvdeFen.Sql.SqlParser BuildKeyQuery(string tableName, ColumnInfoCollection columns, IValueBag row) {
      SqlTextBuilder sql = new SqlTextBuilder();
      sql.Append("SELECT * FROM [").Append(tableName).Append("] WHERE ");
      bool first = true;
      for (int i = 0; i < columns.GetCount(); i++) {
        if (columns.IsKey(i)) {
          if (!first) {
            sql.Append(" AND ");
          }

          string name = columns.GetColumnName3(i);
          sql.Append("[").Append(name).Append("] = ");
          Type type = SqlUtilities.GetTypeByName(columns.GetDataTypeName2(i));
          // Only int and long key types are written unquoted; any other or unknown type is written
          // as a quoted literal.
          bool numeric = (type != null) && (type == typeof(int) || type == typeof(long));
          if (numeric) {
            sql.Append(row.GetValue(name));
          }
          else {
            sql.Append("'").Append(EscapeLiteral(row.GetValue(name))).Append("'");
          }

          first = false;
        }
      }

      return SqlParser.Parse(sql.ToString());
    }

    private static string EscapeLiteral(object value) {
      return value == null ? null : value.ToString().Replace("'", "''");
    }

    /// <summary>
    /// Set by Prepare and read by Execute, so Prepare must run first.
    /// </summary>
    private bool requiresRequery = false;

    protected internal override void Prepare() {
      base.Prepare();
      GetColumnMaps();
      ColumnInfoCollection columns = null;
      string table = base.Table == null ? null : base.Table.GetName();
      // ColumnMaps is keyed by lowercased table name.
      if (ColumnMaps != null && table != null) {
        string lower = table.ToLower();
        if (ColumnMaps.ContainsKey(lower)) {
          columns = ColumnMaps.Get(lower);
        }
      }

      SqlQueryStatement select = Query.GetSelect();
      if (select != null && select.GetFromLast()) {
        ExpressionList<IValueBag> records = GetPreviousRows();
        // Only the first stored row is checked and used for key values.
        if (records != null && records.GetCount() > 0) {
          IValueBag row = records.GetItem(0);
          if (columns != null && Query.GetSelect().GetColumns().Size() > 0) {
            foreach (SqlColumn column in Query.GetSelect().GetColumns()) {
              // A null value for any selected column means the stored rows lack that column, so
              // the data must be read again.
              if (null == row.GetValue(column.GetColumnName())) {
                requiresRequery = true;
                break;
              }
            }

            if (requiresRequery) {
              SqlParser keyQuery = BuildKeyQuery(table, columns, row);
              SqlBuilder builder = SqlBuilder.CreateBuilder();
              // FromLast is cleared so the rebuilt statement is a plain select filtered by the key
              // criteria.
              select.SetFromLast(false);
              builder.SetStatement(select);
              builder.SetCriteria(keyQuery.GetSelect().GetCriteria());

              SetQuery(SqlParser.Parse(builder.Build()));
            }
          } else {
            throw new ProviderException("", ErrorFactory3.FormatMessage("The table '{0}' was not found in the metadata database.", table));
          }
        }
      }
    }

    protected internal override IResultSet Execute() {
      if (requiresRequery) {
        return base.Execute();
      }
      ExpressionList<IValueBag> records;
      QueryResultContext preview = Context.GetListener();
      // Without a listener an empty list is used, so the result set has no rows.
      if (preview != null) {
        records = GetPreviousRows();
      } else {
        records = new ExpressionList<IValueBag>();
      }

      SqlParser parser = PrepareStatement2();
      return new QueryResultSet(records, parser.GetStatement(), Context, this);
    }

    /// <summary>
    /// Returns the stored rows for the named table when one is known, otherwise all of the
    /// listener's results, and null when no listener is registered.
    /// </summary>
    private ExpressionList<IValueBag> GetPreviousRows() {
      string table = base.Table == null ? null : base.Table.GetName();
      QueryResultContext resultContext = Context.GetListener();
      if (resultContext != null) {
        if (base.Table != null && ValueHelper.IsEmpty(table) == false) {
          return resultContext.GetLastResults(table);
        } else {
          return resultContext.GetResults();
        }
      } else {
        return null;
      }
    }
  }
}
