/*
 * Reads named properties, with or without a default, lists the property names and returns a
 * connection string.
 */
namespace DataProvider {
	internal interface IConnectionInfoProvider {
		string GetProperty(string name);
		string GetProperty(string name, string defaultValue);
		string[] GetPropertyNames();
		string GetConnectionString();
	}
}
