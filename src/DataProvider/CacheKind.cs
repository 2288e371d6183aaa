// Kinds of cached schema objects (tables are kept in the LOCAL slot, views in the GLOBAL one) and cache database types.
namespace DataProvider
{
    public enum CacheKind { Table, View, Procedure, LOCAL = Table, GLOBAL = View }

    public enum CacheDbType { Generic, MySQL, SQLServer, Oracle, PostgreSQL, SQLite, DataIntegrity, Default = Generic, ORACLE = Oracle, MS_SQL = SQLServer }
}
