/*
 * Handles a reset statement. A schema-cache reset clears the shared table caches and the context's
 * metadata cache; otherwise a positive maximum sets the connection pool's cap. Either way it
 * returns an empty result.
 */
using EvdeFen.Sql;
namespace DataProvider {
  internal sealed class ResetStatement : StatementBase {
    protected internal override IResultSet Execute() {
      SqlResetStatement rs = Query.GetReset();
      CacheManager con = Context.GetSchemaCache();
      if (rs.GetResetSchemaCache()) {
        CacheManager.TableCaches.Clear();
        con.TableCache = new MetadataCache();
        if (Context.GetBooleanProperty("cachemetadata", false)) {
          // Cache Metadata: the tables CachingDataAccess keeps in the cache database are read anew
          DatabaseSession session = DbHelper.CreateSession(con.GetCacheProvider(), con.GetCacheConnectionString(), con.BuildCacheOptions());
          // Closing in finally releases the session even when a drop throws.
          try {
            foreach (string table in new string[] { "sys_tables", "sys_views", "sys_tablecolumns", "sys_sps", "sys_spparams" }) DbHelper.DropTable(session, table);
          } finally {
            session.Close();
          }
        }
      }
      else if (rs.GetMaxConnections() > 0) {
        // Skipped whenever the schema cache is reset, even if a maximum is also given.
        ConnectionPool.SetMaxConnections(rs.GetMaxConnections());
      }

      return new EmptyResultWrapper(0);
    }
  }
}
