/*
 * A single Visit method that takes a ScriptContext, with no per-node overloads.
 */
namespace DataProvider {
	internal interface IExpressionVisitor {
		void Visit(ScriptContext context);
	}
}
