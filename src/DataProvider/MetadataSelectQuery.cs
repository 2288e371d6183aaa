/*
 * Resolves column metadata for a select by registering its formulas and visiting it with a
 * metadata resolver, then returns the rows held by the context's result listener instead of
 * querying a data source.
 */
using EvdeFen.Sql;

namespace DataProvider {
  internal sealed class MetadataSelectQuery : StatementBase {
    private FormulaRegistry formulaRegistry;

    protected internal override void Prepare() {
      base.Prepare();

      formulaRegistry = new FormulaRegistry(Context);
      formulaRegistry.Register(Query, null);
      EvdeFen.Sql.SqlQueryStatement select = Query.GetSelect();
      SqlColumnMetadataResolver visitor = new SqlColumnMetadataResolver(Context, formulaRegistry, null, null, null, null);
      // Query.GetSelect is dereferenced, so this query is expected to be a select.
      select.Accept(visitor);
    }

    protected internal override IResultSet Execute() {
      QueryResultContext preview = Context.GetListener();
      // With no listener there are no stored rows, so an empty cursor is returned.
      if (preview == null) {
        return new NullCursor();
      }

      var rowRecord = preview.GetResults();
      return new QueryResultSet(rowRecord, Query.GetStatement(), Context, this);
    }
  }
}
