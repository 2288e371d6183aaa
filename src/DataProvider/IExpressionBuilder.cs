/*
 * Builds a string from a value bag, with or without arguments, and exposes a prefix and a suffix.
 */
namespace DataProvider {
	internal interface IExpressionBuilder {
    string Build(IValueBag values, string[] args);
    string Build(IValueBag values);
		string GetPrefix();
		string GetSuffix();
	}
}
