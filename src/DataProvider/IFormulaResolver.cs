/*
 * Looks up a named formula or a named constant SqlValue.
 */
using EvdeFen.Sql;
namespace DataProvider {
	internal interface IFormulaResolver {
		IFormula GetFormula(string name);
		SqlValue GetConstant(string name);
	}
}
