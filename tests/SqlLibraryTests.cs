// The SQL library (EvdeFen.Sql) through the provider's own callers: StatementFactory, MySQLCommand and the cache.
using System;
using System.Data.Common;
using System.Data.CData.MySQL;
using DataProvider;
using EvdeFen.Sql;
using Xunit;

public class SqlLibraryTests
{
    // the class StatementFactory picks, called as MySQLCommand calls it (CALL has no branch of its own: it goes to the server as text)
    [Theory]
    [InlineData("SELECT DISTINCT t.*, t.name AS n, UPPER(t.name), t.id + 1 AS nx, @p AS pv, (SELECT MAX(id) FROM sql_b) AS m FROM sql_a t", "AutoCacheQuery")]
    [InlineData("SELECT a.id FROM sql_a a INNER JOIN sql_b b ON a.id = b.id LEFT JOIN sql_b c ON c.id = a.id RIGHT OUTER JOIN sql_b d ON d.id = a.id FULL JOIN sql_b e ON e.id = a.id CROSS JOIN sql_b f, sql_b g", "AutoCacheQuery")]
    [InlineData("SELECT x.id FROM (SELECT id FROM sql_a) x WHERE NOT (x.id = 1 OR x.id <> 2) AND x.id IS NOT NULL AND x.id IS NULL AND x.id LIKE '1%' AND x.id IN (1, 2) AND x.id NOT IN (3) AND EXISTS (SELECT 1 FROM sql_b) AND x.id IN (SELECT id FROM sql_b)", "AutoCacheQuery")]
    [InlineData("SELECT name, COUNT(*) FROM sql_a GROUP BY name HAVING COUNT(*) > 1 ORDER BY name DESC LIMIT 10 OFFSET 5", "AutoCacheQuery")]
    [InlineData("SELECT * FROM LAST sql_a", "FromLastQuery")]
    [InlineData("SELECT id INTO sql_copy FROM sql_a", "SelectIntoQuery")]
    [InlineData("SELECT SCOPE_IDENTITY()", "MetadataSelectQuery")]
    [InlineData("SELECT * FROM sys_tables", "MetadataTableProvider")]
    [InlineData("INSERT INTO sql_a (id, name) VALUES (@id, @name)", "ReadOnlyQueryBasic")]
    [InlineData("UPDATE sql_a SET name = @name WHERE id = @id", "ReadOnlyQuery")]
    [InlineData("DELETE FROM sql_a WHERE id = @id", "ReadOnlyQueryAlt")]
    [InlineData("UPSERT INTO sql_a (id, name) VALUES (@id, @name)", "CachedSelectQuery")]
    [InlineData("EXEC sql_proc @a = 1", "ExecStatement")]
    [InlineData("CALL sql_proc(1)", "CachedSelectQuery")]
    [InlineData("{call sql_proc(1)}", "CachedSelectQuery")]
    [InlineData("CREATE TABLE IF NOT EXISTS sql_n (id INT PRIMARY KEY, name VARCHAR(20))", "PlainQuery")]
    [InlineData("DROP TABLE sql_n", "SystemTablesQuery")]
    [InlineData("CACHE sql_a SELECT * FROM sql_a", "CachedSelectStatement")]
    [InlineData("REPLICATE sql_a", "QueryStatement")]
    [InlineData("GETDELETED FROM sql_a", "PassThroughCacheQuery")]
    [InlineData("RESET SCHEMA CACHE", "ResetStatement")]
    [InlineData("COMMIT", "EmptyResultStatement")]
    [InlineData("SELECT 1; DELETE FROM sql_a", "ChainedStatement")]
    public void StatementFactoryPicksTheStatementClass(string sql, string expected)
    {
        using (var conn = TestDatabase.Open())
        {
            BaseConnection bc = conn.GetOpenConnection();
            StatementBase statement = bc.CreateDriver().CreateCommand(bc, 1, sql);
            Assert.Equal(expected, statement.GetType().Name);
        }
    }

    static MySQLConnection Setup()
    {
        var conn = TestDatabase.Open();
        TestDatabase.Execute(conn, "DROP TABLE IF EXISTS sql_a");
        TestDatabase.Execute(conn, "CREATE TABLE sql_a (id INT PRIMARY KEY, `my name` VARCHAR(20), `order` INT)");
        foreach (var row in new object[][] { new object[] { 1, "one", 10 }, new object[] { 2, "two", 20 }, new object[] { 3, "three", 30 } })
            Assert.Equal(1, Run(conn, "INSERT INTO sql_a (id, `my name`, `order`) VALUES (@id, @n, @o)", row));
        return conn;
    }

    static int Run(MySQLConnection conn, string sql, params object[] values)
    {
        using (var cmd = new MySQLCommand(sql, conn))
        {
            string[] names = { "@id", "@n", "@o" };
            for (int i = 0; i < values.Length; i++) cmd.Parameters.Add(new MySQLParameter(names[i], values[i]));
            return cmd.ExecuteNonQuery();
        }
    }

    // "name,name|value,value|value,value" of everything the reader returns
    static string Rows(MySQLConnection conn, string sql)
    {
        using (var cmd = new MySQLCommand(sql, conn))
        using (var r = cmd.ExecuteReader())
        {
            var sb = new System.Text.StringBuilder();
            for (int i = 0; i < r.FieldCount; i++) sb.Append(i > 0 ? "," : "").Append(r.GetName(i));
            while (r.Read()) for (int i = 0; i < r.FieldCount; i++) sb.Append(i > 0 ? "," : "|").Append(r.GetValue(i));
            return sb.ToString();
        }
    }

    const string Select = "SELECT a.id, UPPER(a.`my name`) AS u, a.`order` * 2 AS o2, 'it\\'s a\\\\b' AS q, (SELECT COUNT(*) FROM sql_a b WHERE b.id <= a.id) AS c FROM sql_a a ";

    [Fact]
    public void ServerRunsStatementsRebuiltInMySqlDialect()
    {
        using (var conn = Setup())
        {
            Assert.Equal(1, Run(conn, "UPDATE sql_a SET `order` = @o WHERE `my name` = @n", null, "three", 5));
            Assert.Equal(1, Run(conn, "DELETE FROM sql_a WHERE id = @id", 1));
            // WHERE 1=1: AutoCacheQuery drops it and sends the query rebuilt by SqlBuilder; WHERE 1=0: the schema only, rebuilt with 0 = 1
            Assert.Equal("id,u,o2,q,c|3,THREE,10,it's a\\b,2", Rows(conn, Select + "WHERE 1=1 ORDER BY a.`order` LIMIT 1 OFFSET 0"));
            Assert.Equal("id,my name,order", Rows(conn, "SELECT * FROM sql_a WHERE 1=0"));
        }
    }

    [Fact]
    public void CacheRunsStatementsRebuiltInSqliteDialect()
    {
        string db = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "sql_cache_test.db");
        System.IO.File.Delete(db);
        using (Setup()) { }
        using (var conn = TestDatabase.Open("CacheLocation=" + db))
            Assert.Equal(2, TestDatabase.Execute(conn, "CACHE sql_a SELECT * FROM sql_a WHERE `my name` <> 'it\\'s' ORDER BY id LIMIT 2"));
        // offline, the query is rebuilt for the Sqlite cache (SqliteDialect.BuildSelectSql)
        using (var conn = TestDatabase.Open("CacheLocation=" + db + ";Offline=true;NormalizeQuery=true"))
            Assert.Equal("id,u,o2,q,c|1,ONE,20,it's a\\b,1", Rows(conn, Select + "WHERE a.`my name` <> 'x\\'y' ORDER BY a.`order` DESC LIMIT 1 OFFSET 1"));
    }

    [Theory]
    [InlineData("SELECT DISTINCT k.*, COUNT(DISTINCT k.x) AS n FROM s.t k LEFT OUTER JOIN u ON u.id = k.id WHERE k.x IN (1, @p) AND NOT (k.y LIKE 'a%' OR k.z IS NOT NULL) AND EXISTS (SELECT 1 FROM v) GROUP BY k.x HAVING COUNT(*) > 1 ORDER BY n DESC LIMIT 5 OFFSET 10",
        "SELECT DISTINCT `k`.*, COUNT(DISTINCT `k`.`x`) AS `n` FROM `s`.`t` AS `k` LEFT OUTER JOIN `u` ON `u`.`id` = `k`.`id` WHERE `k`.`x` IN (1, @p) AND NOT (`k`.`y` LIKE 'a%' OR `k`.`z` IS NOT NULL) AND EXISTS (SELECT 1 FROM `v`) GROUP BY `k`.`x` HAVING COUNT(*) > 1 ORDER BY `n` DESC LIMIT 5 OFFSET 10",
        "SELECT DISTINCT [k].*, COUNT(DISTINCT [k].[x]) AS [n] FROM [s].[t] AS [k] LEFT OUTER JOIN [u] ON [u].[id] = [k].[id] WHERE [k].[x] IN (1, @p) AND NOT ([k].[y] LIKE 'a%' OR [k].[z] IS NOT NULL) AND EXISTS (SELECT 1 FROM [v]) GROUP BY [k].[x] HAVING COUNT(*) > 1 ORDER BY [n] DESC LIMIT 5 OFFSET 10")]
    [InlineData("INSERT INTO t (a, `b]c`) VALUES (@a, 'x\\\\y''z')", "INSERT INTO `t` (`a`, `b]c`) VALUES (@a, 'x\\\\y''z')", "INSERT INTO [t] ([a], [b]]c]) VALUES (@a, 'x\\y''z')")]
    [InlineData("INSERT INTO t (a, d) VALUES (1, DATE_ADD(@d, INTERVAL -1 DAY)), (2, d + INTERVAL (1 + 1) HOUR)", "INSERT INTO `t` (`a`, `d`) VALUES (1, DATE_ADD(@d, INTERVAL -1 DAY)), (2, `d` + INTERVAL (1 + 1) HOUR)", "INSERT INTO [t] ([a], [d]) VALUES (1, DATE_ADD(@d, INTERVAL -1 DAY)), (2, [d] + INTERVAL (1 + 1) HOUR)")]
    [InlineData("SELECT a FROM t UNION SELECT b FROM u UNION ALL SELECT c FROM v ORDER BY 1", "SELECT `a` FROM `t` UNION SELECT `b` FROM `u` UNION ALL SELECT `c` FROM `v` ORDER BY 1 ASC", "SELECT [a] FROM [t] UNION SELECT [b] FROM [u] UNION ALL SELECT [c] FROM [v] ORDER BY 1 ASC")]
    [InlineData("UPDATE t SET a = @a WHERE id = @id", "UPDATE `t` SET `a` = @a WHERE `id` = @id", "UPDATE [t] SET [a] = @a WHERE [id] = @id")]
    [InlineData("CREATE TABLE IF NOT EXISTS t (id INT NOT NULL PRIMARY KEY, name VARCHAR(20))", "CREATE TABLE IF NOT EXISTS `t` (`id` INT NOT NULL, `name` VARCHAR(20), PRIMARY KEY (`id`))", "CREATE TABLE IF NOT EXISTS [t] ([id] INT NOT NULL, [name] VARCHAR(20), PRIMARY KEY ([id]))")]
    public void BuilderWritesServerAndCacheDialects(string sql, string mysql, string sqlite)
    {
        SqlStatement statement = SqlParser.Parse(sql).GetStatement();
        Assert.Equal(mysql, SqlBuilder.CreateBuilder("MySQL").Build(statement));
        Assert.Equal(sqlite, SqlBuilder.CreateBuilder().Build(statement));
        Assert.Equal(sqlite, SqlBuilder.CreateBuilder("Sqlite").Build(statement));
    }

    [Theory]
    [InlineData("SELECT * FROM sql_a WHERE", "Malformed SQL Statement: Expected an expression but reached the end of the statement.")]
    [InlineData("SELECT id FROM sql_a WHERE id = 1 ORDER id", "Malformed SQL Statement: Expected 'BY' near 'id' at position 40.")]
    [InlineData("SELECT a.id FROM sql_a a JOIN sql_a b", "Malformed SQL Statement: Expected 'ON' but reached the end of the statement.")]
    [InlineData("SELECT 'abc FROM sql_a", "Unterminated string literal starting at position 7.")]
    [InlineData("INSERT INTO sql_a (id, `order`) VALUES (4)", "Malformed SQL Statement: The number of columns (2) does not match the number of values (1).")]
    [InlineData("DELETE FROM sql_a WHERE id = 1 id", "Malformed SQL Statement: Unexpected token near 'id' at position 31.")]
    [InlineData("UPDATE sql_a SET `order` = 1 WHERE id NOT 3", "Malformed SQL Statement: Expected LIKE, IN or BETWEEN near '3' at position 42.")]
    public void BadSqlGivesTheParseErrorAndNeverReachesTheServer(string sql, string message)
    {
        using (var conn = Setup())
        {
            Assert.Equal(message, Assert.ThrowsAny<DbException>(() => Run(conn, sql)).Message);
            Assert.Equal("id,order|1,10|2,20|3,30", Rows(conn, "SELECT id, `order` FROM sql_a ORDER BY id"));
        }
    }

    // everyday MySQL the parser must accept: several VALUES rows, DATE_ADD with INTERVAL
    [Fact]
    public void MultiRowInsertAndIntervalRunOnTheServer()
    {
        using (var conn = TestDatabase.Open())
        {
            TestDatabase.Execute(conn, "DROP TABLE IF EXISTS fix_rows");
            TestDatabase.Execute(conn, "CREATE TABLE fix_rows (a INT, d DATE)");
            Assert.Equal(2, TestDatabase.Execute(conn, "INSERT INTO fix_rows (a, d) VALUES (1, '2024-02-28'), (2, '2024-12-31')"));
            Assert.Equal("a,n|1,2024-02-29|2,2025-01-01", Rows(conn, "SELECT a, DATE_FORMAT(DATE_ADD(d, INTERVAL 1 DAY), '%Y-%m-%d') AS n FROM fix_rows ORDER BY a"));
        }
    }
}
