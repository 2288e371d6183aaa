/*
 * A named query builder: it defines typed values and builds a string from keys, with values given
 * as an array, a bag or a single string.
 */
namespace DataProvider {
	internal interface IQueryBuilder {
		void SetName(string name);
		void Define(string name, string type, string value);
    string Build(string name, string[] keys, string[] values);
    string Build(string name, IValueBag values, string[] keys);
    string Build(string name, string value, string[] keys);
    IValueBag GetValues(string name);
    void SetValues(string name, IValueBag values);
  }
}
