using System;
using System.Collections.Generic;
using System.Data;
using System.Data.CData.MySQL;
using System.Data.Common;
using System.IO;
using System.Linq;
using Xunit;

// Caching server tables into a local cache database (SQLite files in a temporary folder, or MariaDB).
public class CacheTests
{
    static string NewDir()
    {
        string d = Path.Combine(Path.GetTempPath(), "cache_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(d);
        return d;
    }

    static void Reset(MySQLConnection conn)
    {
        TestDatabase.Execute(conn, "DROP TABLE IF EXISTS cache_people");
        TestDatabase.Execute(conn, "CREATE TABLE cache_people (id INT PRIMARY KEY, name VARCHAR(40), updated DATETIME)");
        foreach (string v in new[] { "1,'ann'", "2,'bob'", "3,'cy'" })
            TestDatabase.Execute(conn, "INSERT INTO cache_people VALUES (" + v + ",'2020-01-01 10:00:00')");
    }

    static List<string> Rows(MySQLConnection conn, string sql)
    {
        var rows = new List<string>();
        using (var cmd = new MySQLCommand(sql, conn))
        using (var r = cmd.ExecuteReader())
            while (r.Read())
            {
                var v = new string[r.FieldCount];
                for (int i = 0; i < v.Length; i++) v[i] = Convert.ToString(r.GetValue(i));
                rows.Add(string.Join("|", v));
            }
        return rows;
    }

    static List<string> ServerRows(string cols = "id, name")
    {
        using (var conn = TestDatabase.Open()) return Rows(conn, "SELECT " + cols + " FROM cache_people ORDER BY id");
    }

    [Fact]
    public void CacheFillsTableAndHashCacheReadsIt()
    {
        using (var conn = TestDatabase.Open("Cache Location=" + NewDir()))
        {
            Reset(conn);
            TestDatabase.Execute(conn, "CACHE cache_people SELECT * FROM cache_people");
            Assert.Equal(ServerRows(), Rows(conn, "SELECT id, name FROM cache_people#Cache ORDER BY id"));
        }
    }

    [Theory]
    [InlineData("CACHE cache_people SELECT * FROM cache_people", "1|ann,2|bob,3|cy")]
    [InlineData("CACHE cache_people WITH TRUNCATE SELECT * FROM cache_people", "2|bob,3|cy")]
    public void TruncateDropsRowsGoneFromTheServer(string sql, string expected)
    {
        using (var conn = TestDatabase.Open("Cache Location=" + NewDir()))
        {
            Reset(conn);
            TestDatabase.Execute(conn, "CACHE cache_people SELECT * FROM cache_people");
            TestDatabase.Execute(conn, "DELETE FROM cache_people WHERE id = 1");
            TestDatabase.Execute(conn, sql);
            Assert.Equal(expected, string.Join(",", Rows(conn, "SELECT id, name FROM cache_people#Cache ORDER BY id")));
        }
    }

    // the bare form without a table name is the one CacheInsertStatement sends
    [Theory]
    [InlineData("CACHE cache_people SCHEMA ONLY SELECT * FROM cache_people")]
    [InlineData("CACHE cache_people WITH SCHEMAONLY SELECT * FROM cache_people")]
    [InlineData("CACHE SCHEMA ONLY SELECT * FROM [cache_people]")]
    public void SchemaOnlyCreatesAnEmptyTable(string sql)
    {
        using (var conn = TestDatabase.Open("Cache Location=" + NewDir()))
        {
            Reset(conn);
            TestDatabase.Execute(conn, sql);
            Assert.Empty(Rows(conn, "SELECT id, name, updated FROM cache_people#Cache"));
        }
    }

    // REPLICATE ... ALTER SCHEMA goes through CacheReplicator.RunAlterSchema (CACHE [t] ALTER SCHEMA SCHEMA ONLY SELECT ...)
    [Fact]
    public void ReplicateAlterSchemaAddsNewServerColumns()
    {
        using (var conn = TestDatabase.Open("Cache Location=" + NewDir()))
        {
            Reset(conn);
            TestDatabase.Execute(conn, "REPLICATE cache_people");
            TestDatabase.Execute(conn, "ALTER TABLE cache_people ADD COLUMN city VARCHAR(20) DEFAULT 'rome'");
            TestDatabase.Execute(conn, "UPDATE cache_people SET updated = '2021-01-01 10:00:00' WHERE id = 2");
            TestDatabase.Execute(conn, "REPLICATE cache_people ALTER SCHEMA");
            Assert.Equal("2|rome", string.Join(",", Rows(conn, "SELECT id, city FROM cache_people#Cache WHERE city IS NOT NULL")));
        }
    }

    [Theory]
    [InlineData("CACHE cache_people ALTER SCHEMA SELECT * FROM cache_people", true)]
    [InlineData("CACHE cache_people SELECT * FROM cache_people", false)]
    public void AlterSchemaAddsAColumnTheServerTableGained(string sql, bool altered)
    {
        using (var conn = TestDatabase.Open("Cache Location=" + NewDir()))
        {
            Reset(conn);
            TestDatabase.Execute(conn, "CACHE cache_people SELECT * FROM cache_people");
            TestDatabase.Execute(conn, "ALTER TABLE cache_people ADD COLUMN city VARCHAR(20) DEFAULT 'rome'");
            if (!altered)
            {
                Assert.Contains("schema has been modified", Assert.ThrowsAny<Exception>(() => TestDatabase.Execute(conn, sql)).Message);
                return;
            }
            TestDatabase.Execute(conn, sql);
            Assert.Equal(ServerRows("id, name, city"), Rows(conn, "SELECT id, name, city FROM cache_people#Cache ORDER BY id"));
        }
    }

    [Theory]
    [InlineData("COMMIT", 3)]
    [InlineData("ROLLBACK", 0)]
    public void CacheTransactionCommitsOrRollsBack(string end, int expected)
    {
        using (var conn = TestDatabase.Open("Cache Location=" + NewDir()))
        {
            Reset(conn);
            TestDatabase.Execute(conn, "CACHE cache_people SCHEMA ONLY SELECT * FROM cache_people");
            TestDatabase.Execute(conn, "CACHE OPEN TRANSACTION 'cache_tx'");
            TestDatabase.Execute(conn, "CACHE cache_people WITH TRANSACTIONID = 'cache_tx' SELECT * FROM cache_people");
            TestDatabase.Execute(conn, "CACHE " + end + " TRANSACTION 'cache_tx'");
            Assert.Equal(expected, Rows(conn, "SELECT * FROM cache_people#Cache").Count);
        }
    }

    [Theory]
    [InlineData("CACHE COMMIT TRANSACTION 'cache_none'", "does not exist")]
    [InlineData("CACHE ROLLBACK TRANSACTION", "Transaction Id was missing")]
    [InlineData("CACHE OPEN TRANSACTION 'cache_dup'; CACHE OPEN TRANSACTION 'cache_dup'", "already open")]
    public void CacheTransactionErrors(string sql, string message)
    {
        using (var conn = TestDatabase.Open("Cache Location=" + NewDir()))
            Assert.Contains(message, Assert.ThrowsAny<Exception>(() => TestDatabase.Execute(conn, sql)).Message);
    }

    [Fact]
    public void OfflineAnswersFromTheCacheAlone()
    {
        string dir = NewDir();
        using (var conn = TestDatabase.Open("Cache Location=" + dir))
        {
            Reset(conn);
            TestDatabase.Execute(conn, "CACHE cache_people SELECT * FROM cache_people");
        }
        using (var offline = TestDatabase.Open("Server=127.0.0.1;Port=1;Offline=true;Cache Location=" + dir))
            Assert.Equal(ServerRows(), Rows(offline, "SELECT id, name FROM cache_people ORDER BY id"));
    }

    // a projection is auto-cached only with CachePartial
    [Theory]
    [InlineData("", "*", true)]
    [InlineData("CachePartial=true;", "id, name", true)]
    [InlineData("", "id, name", false)]
    public void AutoCacheFillsTheCacheWhileReading(string extra, string columns, bool allowed)
    {
        using (var conn = TestDatabase.Open("Auto Cache=true;" + extra + "Cache Location=" + NewDir()))
        {
            Reset(conn);
            string sql = "SELECT " + columns + " FROM cache_people";
            if (!allowed)
            {
                Assert.Contains("CachePartial", Assert.ThrowsAny<Exception>(() => Rows(conn, sql)).Message);
                return;
            }
            Assert.Equal(3, Rows(conn, sql).Count);
            Assert.Equal(ServerRows(), Rows(conn, "SELECT id, name FROM cache_people#Cache ORDER BY id"));
        }
    }

    [Theory]
    [InlineData(60, 0, "1|ann,2|bob,3|cy")]
    [InlineData(1, 1500, "1|ann,2|zed,3|cy")]
    public void QueryCacheAnswersARepeatedQueryUntilItExpires(int seconds, int wait, string expected)
    {
        using (var conn = TestDatabase.Open("Query Cache=" + seconds + ";QueryCacheLocation=" + Path.Combine(NewDir(), "q.db")))
        {
            Reset(conn);
            Assert.Equal(ServerRows(), Rows(conn, "SELECT id, name FROM cache_people ORDER BY id"));
            using (var other = TestDatabase.Open()) TestDatabase.Execute(other, "UPDATE cache_people SET name = 'zed' WHERE id = 2");
            System.Threading.Thread.Sleep(wait);
            Assert.Equal(expected, string.Join(",", Rows(conn, "SELECT id, name FROM cache_people ORDER BY id")));
            TestDatabase.Execute(conn, "CREATE OR REPLACE PROCEDURE cache_proc(IN pid INT) SELECT pid");
            Assert.Equal(new[] { "7" }, Rows(conn, "CALL cache_proc(7)"));
        }
    }

    [Fact]
    public void ReplicateCopiesThenOnlyChangedRows()
    {
        using (var conn = TestDatabase.Open("Cache Location=" + NewDir()))
        {
            Reset(conn);
            TestDatabase.Execute(conn, "REPLICATE cache_people");
            Assert.Equal(ServerRows(), Rows(conn, "SELECT id, name FROM cache_people#Cache ORDER BY id"));
            // row 1 changes without a newer 'updated' value, so the next run must leave it alone; row 2 and row 4 are picked up
            TestDatabase.Execute(conn, "UPDATE cache_people SET name = 'old' WHERE id = 1");
            TestDatabase.Execute(conn, "UPDATE cache_people SET name = 'new', updated = '2021-01-01 10:00:00' WHERE id = 2");
            TestDatabase.Execute(conn, "INSERT INTO cache_people VALUES (4, 'dee', '2021-01-01 10:00:00')");
            TestDatabase.Execute(conn, "REPLICATE cache_people");
            Assert.Equal("1|ann,2|new,3|cy,4|dee", string.Join(",", Rows(conn, "SELECT id, name FROM cache_people#Cache ORDER BY id")));
        }
    }

    // a column list names the columns copied: the time column and the key must be among them
    [Fact]
    public void ReplicateCopiesTheSelectedColumns()
    {
        using (var conn = TestDatabase.Open("Cache Location=" + NewDir()))
        {
            Reset(conn);
            TestDatabase.Execute(conn, "REPLICATE cache_copy SELECT id, updated FROM cache_people");
            Assert.Equal(ServerRows("id, updated"), Rows(conn, "SELECT * FROM cache_copy#Cache ORDER BY id"));
            Assert.Contains("You must SELECT the 'Updated' column", Assert.ThrowsAny<Exception>(() => TestDatabase.Execute(conn, "REPLICATE cache_copy2 SELECT id, name FROM cache_people")).Message);
        }
    }

    [Fact]
    public void CacheMetadataAnswersFromTheCacheDatabase()
    {
        string dir = NewDir(), sql = "SELECT TABLE_NAME FROM sys_tables WHERE TABLE_NAME = 'cache_people'";
        Func<MySQLConnection, string, string, string> schema = (c, collection, column) => string.Join(",", c.GetSchema(collection, new[] { null, null, collection == "Columns" ? "cache_people" : "cache_proc" })
            .Rows.Cast<DataRow>().Select(r => (string)r[column]));
        using (var conn = TestDatabase.Open("Cache Metadata=true;Cache Location=" + dir))
        {
            Reset(conn);
            TestDatabase.Execute(conn, "CREATE OR REPLACE PROCEDURE cache_proc(IN pid INT) SELECT pid");
            Assert.Equal("id,name,updated", schema(conn, "Columns", "COLUMN_NAME"));
            using (var server = TestDatabase.Open()) TestDatabase.Execute(server, "ALTER TABLE cache_people ADD extra INT");
            Assert.Equal("id,name,updated", schema(conn, "Columns", "COLUMN_NAME"));
            TestDatabase.Execute(conn, "RESET SCHEMA CACHE");
            Assert.Equal("id,name,updated,extra", schema(conn, "Columns", "COLUMN_NAME"));
            Assert.Single(Rows(conn, sql));
            Assert.Single(conn.GetSchema("Tables", new[] { null, "mysql", "db" }).Rows);
            Assert.Equal("cache_proc", schema(conn, "Procedures", "ROUTINE_NAME"));
        }
        using (var offline = TestDatabase.Open("Server=127.0.0.1;Port=1;Offline=true;Cache Metadata=true;Cache Location=" + dir))
        {
            Assert.Single(Rows(offline, sql));
            Assert.Single(offline.GetSchema("Tables", new[] { null, null, "cache_people" }).Rows);
            Assert.Equal("id,name,updated,extra", schema(offline, "Columns", "COLUMN_NAME"));
            Assert.Equal("cache_proc", schema(offline, "Procedures", "ROUTINE_NAME"));
        }
    }

    [Fact]
    public void CachesIntoMariaDb()
    {
        var b = new DbConnectionStringBuilder { ConnectionString = TestDatabase.ConnectionString };
        b["Database"] = "cache_cachedb";
        using (var conn = TestDatabase.Open())
        {
            TestDatabase.Execute(conn, "CREATE DATABASE IF NOT EXISTS cache_cachedb");
            TestDatabase.Execute(conn, "DROP TABLE IF EXISTS cache_cachedb.cache_people");
        }
        using (var conn = TestDatabase.Open("Cache Provider=System.Data.CData.MySQL;Cache Connection='" + b.ConnectionString + "'"))
        {
            Reset(conn);
            TestDatabase.Execute(conn, "CACHE cache_people SELECT * FROM cache_people");
        }
        using (var conn = TestDatabase.Open())
            Assert.Equal(ServerRows(), Rows(conn, "SELECT id, name FROM cache_cachedb.cache_people ORDER BY id"));
    }
}
