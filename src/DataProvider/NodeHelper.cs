// Helpers for the row writers of the XML/JSON flatteners: map copies and new row items.
namespace DataProvider
{
    internal static class NodeHelper
    {
        public static TypedHashtable<string, SqlTextBuilder> A(TypedHashtable<string, SqlTextBuilder> map)
        {
            TypedHashtable<string, SqlTextBuilder> copy = new TypedHashtable<string, SqlTextBuilder>();
            foreach (string key in map.GetKeyList()) copy.Put(key, new SqlTextBuilder(map.Get(key).ToString()));
            return copy;
        }

        public static TypedHashtable<string, IndexList<string>> R(TypedHashtable<string, IndexList<string>> map)
        {
            TypedHashtable<string, IndexList<string>> copy = new TypedHashtable<string, IndexList<string>>();
            foreach (string key in map.GetKeyList()) { IndexList<string> list = new IndexList<string>(); list.AddRange(map.Get(key)); copy.Put(key, list); }
            return copy;
        }

        public static IValueBag X(ISchemaWriter factory, IValueBag template, bool topLevel) { return factory.CreateItem(); }

        public static bool F(IValueBag item, bool topLevel) { return item != null && item.GetNames().Length > 0; }
    }
}
