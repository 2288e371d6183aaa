// Rewrites SELECT * into the tables' column lists when the dialect asks for it (DbOptions.ExpandAsteriskColumn).
using EvdeFen.Sql;

namespace DataProvider {
  internal sealed class AsteriskExpander {
    private BaseConnection connection;

    public AsteriskExpander(BaseConnection connection) {
      this.connection = connection;
    }

    public bool Modify(SqlParser parser) {
      SqlSelectStatement select = parser.GetSelect() as SqlSelectStatement;
      if (select == null || !select.IsAsteriskQuery() || !MySqlProviderOptions.OptionBuilder.GetConfigAsBoolean(DbOptions.ExpandAsteriskColumn, false)) {
        return false;
      }
      TypedHashtable<string, ColumnInfoCollection> columnMap = new TypedHashtable<string, ColumnInfoCollection>();
      foreach (SqlTable first in select.GetTables()) {
        for (SqlTable table = first; table != null; table = table.HasJoin() ? table.GetJoin().GetTable() : null) {
          if (table.GetQuery() == null) {
            columnMap.Put(table.GetName().ToLower(), connection.FindColumns(table.GetCatalog(), table.GetSchema(), table.GetName()));
          }
        }
      }
      SqlParser expanded = WildcardExpander.RewriteStatement(parser, columnMap, null);
      if (expanded == parser) {
        return false;
      }
      parser.SetStatement(expanded.GetStatement());
      return true;
    }
  }

  // The plain statement pass of SqlModifier (AutoCacheQuery runs it after the asterisk expansion).
  internal sealed class StatementModifier : SqlModifier {
  }
}
