/*
 * A string map that lists its keys, gets a value and sets a value.
 */
namespace DataProvider {
	internal interface IKeyValueSource {
		string[] GetKeys();
		string Get(string key);
		void Set(string key, string value);
	}
}
