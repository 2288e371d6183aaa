// String-keyed map of values (headers, properties, extra info).
namespace DataProvider
{
    public class HeaderCollection : TypedHashtable<string, object>
    {
        public object e(string key, object value) { return Put(key, value); }
        public object Set(string key, object value) { return Put(key, value); }
        public object U(string key) { return Get(key); }
        public object p(string key) { return Remove(key); }
        public int J() { return GetCount(); }
        public NodeEnumerator S() { return GetKeys(); }
    }
}
