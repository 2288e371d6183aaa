/*
 * A batch executor: commands are added with or without parameters, and after ExecuteBatch the row
 * counts, errors and parameters are read per command index.
 */
using EvdeFen.Sql;
namespace DataProvider {
	internal interface IQueryExecutor {
		void AddCommand(SqlParser query);
    void AddParameterizedCommand(SqlParser query, ExpressionList<QueryParameter> parameters);
		void Reset();
		int[] ExecuteBatch();
		int GetRowsAffected(int index);
		System.Exception GetError(int index);
    ExpressionList<QueryParameter> GetParameters(int index);
		int Count();
	}
}
