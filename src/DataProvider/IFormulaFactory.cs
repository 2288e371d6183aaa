/*
 * Creates a StatementBase from a connection, an integer command type and command text.
 */
namespace DataProvider {
	internal interface IFormulaFactory {
		StatementBase CreateCommand(BaseConnection connection, int commandType, string commandText);
	}
}
