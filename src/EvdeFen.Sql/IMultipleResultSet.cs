/*
 * Moves to the next result and reports a per-result flag through IsSPOutputResult.
 */
using DataProvider;

namespace EvdeFen.Sql {
    public interface IMultipleResultSet {
        bool NextResult();
        bool IsSPOutputResult();
    }
}
