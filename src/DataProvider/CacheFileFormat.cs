// The cache file of a script (meta, data and namespace tables) kept in a SQLite file.
using System;
using System.Collections.Generic;
using System.Data.Common;

namespace DataProvider
{
    internal static class CacheFileFormat
    {
        public static CacheStream x(string fileName)
        {
            SqliteConnection conn = new SqliteConnection();
            conn.ConnectionString = "data source=" + fileName;
            conn.Open();
            return new CacheStream(conn);
        }

        public static void W(CacheStream stream) { stream.Begin(); }
        public static void A(CacheStream stream) { if (stream != null) stream.Close(); }
        public static bool J(CacheStream stream, string table) { return stream.TableExists(table); }
        public static void M(CacheStream stream, string table) { stream.Run("DROP TABLE IF EXISTS " + Quote(table)); }

        public static void h(CacheStream stream, NodeList fieldNames, string table)
        {
            string sql = "CREATE TABLE IF NOT EXISTS " + Quote(table) + " (";
            for (int i = 0; i < fieldNames.GetCount(); i++) sql += (i > 0 ? ", " : "") + Quote((string)fieldNames.GetItem(i)) + " TEXT";
            stream.Run(sql + ")");
        }

        public static string L(string table, NodeList fieldNames)
        {
            string names = "", values = "";
            for (int i = 0; i < fieldNames.GetCount(); i++)
            {
                names += (i > 0 ? ", " : "") + Quote((string)fieldNames.GetItem(i));
                values += (i > 0 ? ", " : "") + "@p" + i;
            }
            return "INSERT INTO " + Quote(table) + " (" + names + ") VALUES (" + values + ")";
        }

        public static string S(string table, string where)
        {
            return "SELECT * FROM " + Quote(table) + (string.IsNullOrEmpty(where) ? "" : " WHERE " + where);
        }

        private static string Quote(string name) { return "\"" + name.Replace("\"", "\"\"") + "\""; }
    }

    internal sealed class CacheStream
    {
        private sealed class Cursor { public DbCommand Command; public DbDataReader Reader; public bool Fresh, HasRow; }

        private readonly DbConnection connection;
        private DbTransaction transaction;
        private readonly Stack<Cursor> cursors = new Stack<Cursor>();

        public CacheStream(DbConnection conn) { connection = conn; }

        internal void Begin() { if (transaction == null) transaction = connection.BeginTransaction(); }

        internal void Close()
        {
            while (cursors.Count > 0) Drop(cursors.Pop());
            if (transaction != null) { transaction.Commit(); transaction = null; }
            connection.Dispose();
        }

        internal void Run(string sql)
        {
            using (DbCommand cmd = Create(sql)) cmd.ExecuteNonQuery();
        }

        internal bool TableExists(string table)
        {
            using (DbCommand cmd = Create("SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name = @p0"))
            {
                AddParameter(cmd, table);
                return Convert.ToInt64(cmd.ExecuteScalar()) > 0;
            }
        }

        public void F(string sql)
        {
            if (cursors.Count > 0 && cursors.Peek().Reader == null) Drop(cursors.Pop());
            cursors.Push(new Cursor { Command = Create(sql) });
        }

        public void y(string value) { AddParameter(cursors.Peek().Command, value); }

        public void o()
        {
            DbCommand cmd = cursors.Peek().Command;
            cmd.ExecuteNonQuery();
            cmd.Parameters.Clear();
        }

        public void C()
        {
            Cursor c = cursors.Peek();
            c.Reader = c.Command.ExecuteReader();
            c.HasRow = c.Reader.Read();
            c.Fresh = true;
        }

        public bool r()
        {
            Cursor c = cursors.Peek();
            if (c.Fresh) c.Fresh = false;
            else c.HasRow = c.Reader.Read();
            if (!c.HasRow && cursors.Count > 1) Drop(cursors.Pop());
            return c.HasRow;
        }

        public int Q() { return cursors.Peek().Reader.FieldCount; }
        public string U(int i) { return cursors.Peek().Reader.GetName(i); }

        public string L(int i)
        {
            Cursor c = cursors.Peek();
            return !c.HasRow || c.Reader.IsDBNull(i) ? null : Convert.ToString(c.Reader.GetValue(i), System.Globalization.CultureInfo.InvariantCulture);
        }

        private DbCommand Create(string sql)
        {
            DbCommand cmd = connection.CreateCommand();
            cmd.CommandText = sql;
            cmd.Transaction = transaction;
            return cmd;
        }

        private static void AddParameter(DbCommand cmd, string value)
        {
            DbParameter p = cmd.CreateParameter();
            p.ParameterName = "@p" + cmd.Parameters.Count;
            p.Value = (object)value ?? DBNull.Value;
            cmd.Parameters.Add(p);
        }

        private static void Drop(Cursor c)
        {
            if (c.Reader != null) c.Reader.Dispose();
            c.Command.Dispose();
        }
    }
}
