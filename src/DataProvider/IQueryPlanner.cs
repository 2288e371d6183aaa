/*
 * Planning state for a query. It holds tables per level, ordered and pending expression nodes, and
 * a per-table column map with active flags, join SQL and parameters. It also keeps
 * alias-to-binding tables, a flag, a match count, and SQL builder setup with an offset and a
 * limit.
 */
using System;
using EvdeFen.Sql;
namespace DataProvider {
	internal interface IQueryPlanner {
		Boolean IsFlagged();
    ExpressionList<SqlTable> GetTables(int level);
    ExpressionList<IExprNode> GetOrderedNodes();
    ExpressionList<IExprNode> GetPendingNodes();
		int GetMatchCount();
		IQueryContext GetWriter();
		void InitSqlBuilder(int offset, int limit);
		KeyedSortedList<IColumnNode,ActiveFlagList> GetColumnMap(SqlTable table, int level);
		string GetJoinSql(SqlTable table);
    ExpressionList<QueryParameter> GetParameters(SqlTable table);
    void SetTables(int level, ExpressionList<SqlTable> tables);
		void SetFlagged(Boolean flagged);
    void AddParameters(ExpressionList<QueryParameter> parameters);
    void SetAliasTables(KeyedSortedList<string,ITableBinding> tables);
    void ApplyColumnMappings(SqlTable table, ColumnInfo[] columns, int offset);
	}
}
