// Community.CsharpSqlite's SqliteConnection handed on to Mono.Data.Sqlite (Debian's libsqlite3).
using System;
using System.Data;
using System.Data.Common;

namespace DataProvider
{
    internal sealed class SqliteConnection : DbConnection
    {
        private readonly Mono.Data.Sqlite.SqliteConnection inner = new Mono.Data.Sqlite.SqliteConnection();
        private string connectionString;

        public override string ConnectionString
        {
            get { return connectionString; }
            set { connectionString = value; inner.ConnectionString = Translate(value); }
        }

        private static string Translate(string value)
        {
            DbConnectionStringBuilder b = new DbConnectionStringBuilder();
            b.ConnectionString = value ?? "";
            object source = null;
            if (b.TryGetValue("uri", out source)) b.Remove("uri");
            else b.TryGetValue("data source", out source);
            string path = source as string;
            if (path != null)
            {
                if (path.StartsWith("file://", StringComparison.OrdinalIgnoreCase)) path = path.Substring(7);
                else if (path.StartsWith("file:", StringComparison.OrdinalIgnoreCase)) path = path.Substring(5);
                b["data source"] = path;
            }
            b.Remove("version");
            return b.ConnectionString;
        }

        public override string Database { get { return inner.Database; } }
        public override string DataSource { get { return inner.DataSource; } }
        public override string ServerVersion { get { return inner.ServerVersion; } }
        public override ConnectionState State { get { return inner.State; } }
        public override void ChangeDatabase(string databaseName) { inner.ChangeDatabase(databaseName); }
        public override void Open() { inner.Open(); }
        public override void Close() { inner.Close(); }
        public override DataTable GetSchema() { return inner.GetSchema(); }
        public override DataTable GetSchema(string collectionName) { return inner.GetSchema(collectionName); }
        public override DataTable GetSchema(string collectionName, string[] restrictionValues) { return inner.GetSchema(collectionName, restrictionValues); }
        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel) { return inner.BeginTransaction(isolationLevel); }
        protected override DbCommand CreateDbCommand() { return inner.CreateCommand(); }
        protected override void Dispose(bool disposing) { if (disposing) inner.Dispose(); base.Dispose(disposing); }
    }
}
