/*
 * A data access node that also creates IQueryState instances from paging, join and table settings.
 */
using EvdeFen.Sql;
namespace DataProvider {
	internal interface IDataAccessNode : IDataAccess, IDataNode {
		IQueryState CreateNode(bool distinct, int offset, int limit, int flags, int depth, SqlTable table, int index, JoinType joinType);
	}
}
