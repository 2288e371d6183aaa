/*
 * A named evaluator that turns a value bag and arguments into a string.
 */
namespace DataProvider {
	internal interface ITemplateEvaluator {
    string Evaluate(IValueBag values, string[] args);
		string GetName();
	}
}
