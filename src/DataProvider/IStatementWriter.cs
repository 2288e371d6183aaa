/*
 * A parameter binder that also initializes, flushes and writes errors for a ScriptContext.
 */
namespace DataProvider {
	internal interface IStatementWriter : IParameterBinder {
		void Flush(ScriptContext context);
		void WriteError(ScriptContext context, ProviderException error);
		void Initialize(ScriptContext context);
	}
}
