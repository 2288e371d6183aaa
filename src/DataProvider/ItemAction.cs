/*
 * A delegate that takes a ScriptContext and returns nothing.
 */
namespace DataProvider {
	internal delegate void ItemAction(ScriptContext context);
}
