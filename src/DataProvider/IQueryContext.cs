/*
 * Provides the query parameters and the column nodes for a given alias.
 */
using EvdeFen.Sql;
namespace DataProvider {
	internal interface IQueryContext {
    ExpressionList<QueryParameter> GetParameters();
    ExpressionList<IColumnNode> GetColumnsForAlias(string alias);
	}
}
