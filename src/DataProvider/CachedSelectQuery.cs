/*
 * Reads a select from the cache when caching is on and usable; a cache failure is logged at level
 * 1 and the query then runs against the data source. ProcessResultSet returns results as they are,
 * skipping the base auto-cache wrapping and listener registration.
 */
using System;
using EvdeFen.Sql;

namespace DataProvider {

  internal sealed class CachedSelectQuery : AutoCacheQuery {
    protected internal override IResultSet Execute() {
      if (CacheEnabled && CanUseCache()) {
        try {
          return ReadFromCache();
        }
        catch (System.Exception ex) {
          Context.WriteLog(MessageCatalog.Format("Cache failed: {0}", ValueHelper.GetErrorMessage(ex)), 1);
        }
      }
      IResultSet result = ExecuteDataQuery();
      return result;
    }

    protected internal override IResultSet ProcessResultSet(IResultSet results) {
      IResultSet result = results;
      return result;
    }
  }
}
