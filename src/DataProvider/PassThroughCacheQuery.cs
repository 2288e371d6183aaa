/*
 * A cacheable query whose overrides mostly hand on to the base class. ProcessResultSet wraps
 * results for the active database's auto-cache when the "autocache" context property is true,
 * which defaults to false. ExecuteDataQuery returns null rather than querying a data source.
 */
using EvdeFen.Sql;

namespace DataProvider {
  internal sealed class PassThroughCacheQuery : CacheableQuery {
    protected internal override IResultSet Execute() {
      IResultSet results = base.Execute();
      return results;
    }

    protected internal override void Prepare() {
      base.Prepare();
    }

    protected internal override void InitializeExecution() {
      base.InitializeExecution();
    }

    protected internal override void StampExecutionTime() {
      base.StampExecutionTime();
    }

    protected internal override IResultSet ProcessResultSet(IResultSet results) {
      results = base.ProcessResultSet(results);
      // auto cache specific logic
      CacheManager cacheManager = Context.GetSchemaCache();
      if (Context.GetBooleanProperty("autocache", false)) {
        results = WrapForAutoCache(cacheManager.ActiveDatabase, results);
      }
      return results;
    }

    protected internal override IResultSet ExecuteDataQuery() {
      IResultSet result = null;
      return result;
    }
  }
}
