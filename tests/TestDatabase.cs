using System;
using System.Data.CData.MySQL;

// GetSchema and the sys_* tables list every table of the test database: test classes run one after another so none drops a table while another lists them.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

static class TestDatabase
{
    // The connection string of the test server comes from the environment (.ci/run sets it to this machine).
    public static string ConnectionString
    {
        get
        {
            string value = Environment.GetEnvironmentVariable("MYSQL_TEST_CONNECTION");
            if (string.IsNullOrEmpty(value)) throw new InvalidOperationException("MYSQL_TEST_CONNECTION is not set");
            return value;
        }
    }

    public static MySQLConnection Open(string extra = "")
    {
        var conn = new MySQLConnection(ConnectionString + ";" + extra);
        conn.Open();
        return conn;
    }

    public static int Execute(MySQLConnection conn, string sql)
    {
        using (var cmd = new MySQLCommand(sql, conn)) return cmd.ExecuteNonQuery();
    }
}
