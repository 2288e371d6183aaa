/*
 * Fetches named rows, either pushed into a receiver or returned as an array.
 */
namespace DataProvider {
	internal interface IRowListSource {
		void FetchRows(string name, IValueBag input, IRowListReceiver receiver);
    IValueBag[] GetRows(string name, IValueBag input);
	}
}
