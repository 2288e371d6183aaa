/*
 * A data access node that gets a DbOption, attaches an IDataConnection, and controls auto-commit,
 * transactions and isolation level. It browses catalogs, schemas, tables, views, columns,
 * procedures and procedure parameters. It prepares or executes SQL queries into an IResultSet, and
 * connects, disconnects or tests the connection.
 */
using DataProvider;

namespace EvdeFen.Sql {
    public interface IDataAccess : IDataNode {
        DbOption GetDbOption();
        void SetConnection(IDataConnection connection);
        bool GetAutoCommit();
        void SetAutoCommit(bool commitOption);
        void BeginTransaction();
        void CommitTransaction();
        void RollbackTransaction();
        int GetIsolationLevel();
        void SetIsolationLevel(int level);
        string[] GetCatalogs();
        SchemaInfo[] GetSchemas(string catalog);
        TableInfo[] GetTables(string catalog, string schema);
        TableInfo[] GetViews(string catalog, string schema);
        ColumnInfo[] GetColumns(string catalog, string schema, string table);
        SpInfo[] GetProcedures(string catalog, string schema);
        SpParameterInfo[] GetProcedureParameters(string catalog, string schema, string procedure);
        /// <summary>
        /// PrepareQuery takes only the query, while ExecuteQuery also takes parameters and an
        /// integer behavior code.
        /// </summary>
        IResultSet PrepareQuery(SQLQuery sqlQuery);
        IResultSet ExecuteQuery(SQLQuery sqlQuery, ExpressionList<QueryParameter> commandParameters, int behavior);
        void TestConnection();
        void Connect();
        void Disconnect();
    }
}
