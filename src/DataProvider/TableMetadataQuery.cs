/*
 * Answers queries from the schema cache's metadata connection instead of the main data source.
 * Prepare takes the statement's table name, strips a suffix from it, rebuilds the statement in the
 * Sqlite dialect against that table, expands wildcards for selects and applies date formats;
 * without a table name the query is left as is. GetColumnMaps supplies column info for that one
 * table, keyed by lowercased name.
 */
using System;
using EvdeFen.Sql;

namespace DataProvider {

  internal sealed class TableMetadataQuery : StatementBase {
    protected internal override TypedHashtable<string, ColumnInfoCollection> GetColumnMaps() {
      TypedHashtable<string, ColumnInfoCollection> info = new TypedHashtable<string, ColumnInfoCollection>();
      if (this.Table != null) {
        MetadataConnection meta = Context.GetSchemaCache().GetSchemaCache();
        string name = this.Table.GetName();
        info.Put(name.ToLower(), new ColumnInfoCollection(meta.GetColumns(null, null, this.Table.GetName())));
      }
      return info;
    }

    /// <summary>
    /// Does not call base.Prepare, so only the steps written here run.
    /// </summary>
    protected internal override void Prepare() {
      string name = Query.GetStatement().GetTableName();
      if (name != null) {
        name = ColumnMetadataFactory.StripTableSuffix(name);
        this.Table = new EvdeFen.Sql.SqlTable(name);

        // enforce sqlite dialect and rebuild sql
        var builder = SqlBuilder.CreateBuilder("Sqlite");
        builder.SetStatement(Query.GetStatement());
        builder.SetTable(this.Table);
        Query = SqlParser.Parse(builder.Build());

        // perform other dynamic conversion
        if (Query.GetSelect() != null && this.Table != null && !ValueHelper.IsEmpty(this.Table.GetName())) {
          SqlParser parser = WildcardExpander.ExpandParser(Query, this);
          // The expanded query replaces the current one only when expansion produced a different
          // parser.
          if (!parser.Equals(Query)) {
            Query = parser;
          }
        }

        ApplyDateFormats();
      }
    }

    protected internal override IResultSet Execute() {
      CacheManager cacheManager = Context.GetSchemaCache();
      MetadataConnection connection = cacheManager.GetSchemaCache();
      IResultSet result = connection.ExecuteQuery(new SQLQuery(Query, CommandType), Parameters, Behavior);
      return result;
    }
  }
}
