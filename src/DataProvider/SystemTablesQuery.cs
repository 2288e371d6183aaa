/*
 * Runs the statement unchanged through the context's data access with its command type, parameters
 * and behavior.
 */
using EvdeFen.Sql;

namespace DataProvider {
  internal sealed class SystemTablesQuery : StatementBase {
    protected internal override IResultSet Execute() {
      SQLQuery query = new SQLQuery(Query, CommandType);
      IResultSet result = Context.GetDataAccess().ExecuteQuery(query, Parameters, Behavior);
      return result;
    }
  }
}
