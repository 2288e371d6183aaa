// String-keyed map of values (headers, properties, extra info).
namespace DataProvider
{
    public class HeaderCollection : TypedHashtable<string, object>
    {
        public object Set(string key, object value) { return Put(key, value); }
        public object p(string key) { return Remove(key); }
        public NodeEnumerator S() { return GetKeys(); }
    }
}
