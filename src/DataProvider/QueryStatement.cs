/*
 * Executes by handing the context, this statement and its query to a CacheReplicator and returning
 * what Replicate produces.
 */
using EvdeFen.Sql;
namespace DataProvider {
  internal sealed class QueryStatement : StatementBase {
    protected internal override void StampExecutionTime() {
    }

    protected internal IResultSet ProcessResultSet(IResultSet rs) {
      return rs;
    }

    protected internal override IResultSet Execute() {
      CacheReplicator s = new CacheReplicator(Context, this, Query);
      return s.Replicate();
    }
  }
}
