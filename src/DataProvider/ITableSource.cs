/*
 * Adds a row through a schema writer, or processes a list of value bags.
 */
using EvdeFen.Sql;
namespace DataProvider {
	internal interface ITableSource {
		void AddRow(ISchemaWriter writer);
    void ProcessRows(ExpressionList<IValueBag> rows);
	}
}
