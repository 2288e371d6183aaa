/*
 * Connection settings as named string properties that can be listed, read and set. It also offers
 * metadata queries for tables, views, columns, procedures and procedure parameters, and
 * registration and lookup of IFunction objects by name.
 */
using DataProvider;

namespace EvdeFen.Sql {
    public interface IDataConnection {
        DataProvider.ExpressionList<string> ListConnectionPropertyNames();
        string GetConnectionProperty(string name);
        void SetConnectionProperty(string name, string value);
        TableInfo[] GetTables(string catalog, string schema);
        TableInfo[] GetViews(string catalog, string schema);
        ColumnInfo[] GetColumns(string catalog, string schema, string table);
        SpInfo[] GetProcedures(string catalog, string schema);
        SpParameterInfo[] GetProcedureParameters(string catalog, string schema, string procedure);
        void RegisterFunction(IFunction function);
        IFunction ResolveFunction(string name);
    }
}
