/*
 * Defines named key/value entries and looks them up by name and index.
 */
namespace DataProvider {
	internal interface IIndexedLookup {
		void Define(string name, string key, string value);
		LookupResult Lookup(string name, int index);
	}
}
