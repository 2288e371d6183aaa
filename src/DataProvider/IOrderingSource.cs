/*
 * Returned by IQueryState.AsCursor; it yields rows as IExprList entries.
 */
namespace DataProvider {
	internal interface IOrderingSource {
    ExpressionList<IExprList> GetRows();
	}
}
