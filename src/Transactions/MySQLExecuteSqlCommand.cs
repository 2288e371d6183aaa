using EvdeFen.Sql;
namespace DataProvider {
  internal sealed class ResetStatement : StatementBase {
    protected internal override IResultSet Execute() {
      SqlResetStatement rs = Query.GetReset();
      CacheManager con = Context.GetSchemaCache();
      if (rs.GetResetSchemaCache()) {
        CacheManager.TableCaches.Clear();
        con.TableCache = new MetadataCache();
      }
      else if (rs.GetMaxConnections() > 0) {
        ConnectionPool.SetMaxConnections(rs.GetMaxConnections());
      }

      return new EmptyResultWrapper(0);
    }
  }
}
