/*
 * A hierarchical lookup: it finds a child by name and a value by name and index.
 */
namespace DataProvider {
	internal interface IChainedLookup {
		IChainedLookup GetChild(string name);
		LookupResult Lookup(string name, int index);
	}
}
