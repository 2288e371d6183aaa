/*
 * Processes one ElementInfo within a ScriptContext; IStatementWriter extends this interface.
 */
namespace DataProvider {
	internal interface IParameterBinder {
		void ProcessItem(ScriptContext context, ElementInfo item);
	}
}
