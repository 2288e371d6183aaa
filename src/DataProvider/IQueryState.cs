/*
 * One stage of query execution: it is opened with a planner and a mode, chained with SetNextStage,
 * and fetches rows into or out of expression lists. It pages forward, reports column metadata and
 * row count, registers next-page watchers, and is released.
 */
using System;
using EvdeFen.Sql;
namespace DataProvider {
	internal interface IQueryState {
    IOrderingSource AsCursor();
    int GetRowCount();
    void Open(IQueryPlanner planner, int mode);
		void Release();
    void SetNextStage(IQueryState next);
    Boolean HasRowsAfter(Boolean fetch);
    ExpressionList<IExprList> FetchAll(ExpressionList<IExprList> rows);
    ExpressionList<IExprList> CollectAllRows();
    int GetColumnCount();
    ColumnInfo[] GetColumnInfos();
		Boolean MoveNextPage(Boolean reset);
    Boolean CanPage();
    void RegisterWatcher(INextPageWatcher watcher);
	}
}
