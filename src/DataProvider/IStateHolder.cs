/*
 * Provides a ResultItem template and renders against a ScriptContext.
 */
namespace DataProvider {
	internal interface IStateHolder {
		ResultItem GetRichTemplate();
    void Render(ScriptContext context);
	}
}
