/*
 * Runs as a no-op statement: nothing is executed, no time is stamped, and an empty result with
 * zero rows is returned.
 */
using EvdeFen.Sql;
namespace DataProvider {
  internal sealed class EmptyResultStatement : StatementBase {
    protected internal override void StampExecutionTime() {
    }

    protected internal IResultSet ProcessResultSet(IResultSet rs) {
      return rs;
    }

    protected internal override IResultSet Execute() {
      return new EmptyResultWrapper(0);
    }
  }
}
