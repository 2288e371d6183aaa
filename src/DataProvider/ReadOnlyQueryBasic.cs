/*
 * Adds no members and behaves exactly as ReadOnlyQuery.
 */
using EvdeFen.Sql;

namespace DataProvider {
  internal sealed class ReadOnlyQueryBasic : ReadOnlyQuery {
  }
}
