/*
 * Returns a batch of strings and reports whether more remain.
 */
namespace DataProvider {
	internal interface IStringListSource {
    string[] GetItems();
		bool HasMore();
	}
}
