/*
 * Collects column nodes under an ordinal; IQueryPlanner keys these bindings by string.
 */
namespace DataProvider {
	internal interface ITableBinding {
		int GetOrdinal();
		void SetOrdinal(int ordinal);
		void AddItem(IColumnNode item);
		ExpressionList<IColumnNode> GetItems();
	}
}
