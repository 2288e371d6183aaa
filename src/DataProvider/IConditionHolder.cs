/*
 * Exposes the SqlConditionNode held by the implementing object.
 */
using EvdeFen.Sql;
namespace DataProvider {
	internal interface IConditionHolder {
    SqlConditionNode GetConditionNode();
	}
}
