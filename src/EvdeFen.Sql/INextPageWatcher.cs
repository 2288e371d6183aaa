/*
 * A single OnNextPage callback; IResultSet and IQueryState both accept watchers of this type.
 */
using DataProvider;

namespace EvdeFen.Sql {
    public interface INextPageWatcher {
        void OnNextPage();
    }
}
