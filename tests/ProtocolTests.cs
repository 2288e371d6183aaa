using System;
using System.Linq;
using System.Data.CData.MySQL;
using DataProvider;
using EvdeFen.Sql;
using Xunit;

// The wire protocol against MariaDB, joined as the program does: ConnectionInfo -> Open -> GetDataAccess -> MySqlDataContext.
public class ProtocolTests
{
    static readonly string Db = (string)new System.Data.Common.DbConnectionStringBuilder { ConnectionString = TestDatabase.ConnectionString }["Database"];

    // ProviderHelpers.BuildConnectionProperties is how the code makes its ConnectionInfo from a connection string.
    static BaseConnection Open(string extra = "")
    {
        var c = ProviderHelpers.BuildConnectionProperties(TestDatabase.ConnectionString + ";" + extra);
        Assert.IsType<ConnectionInfo>(c);
        c.Open();
        return c;
    }

    static MySqlDataContext Data(BaseConnection c) { return (MySqlDataContext)c.GetDataAccess(); }

    static IResultSet Run(BaseConnection c, string sql, params QueryParameter[] ps)
    {
        return Data(c).ExecuteQuery(new SQLQuery(SqlParser.Parse(sql), 1), List(ps), 0);
    }

    static ExpressionList<QueryParameter> List(QueryParameter[] ps)
    {
        if (ps.Length == 0) return null;
        var list = new ExpressionList<QueryParameter>();
        foreach (var p in ps) list.Add(p);
        return list;
    }

    static object Scalar(BaseConnection c, string sql)
    {
        var rs = Run(c, sql);
        Assert.True(rs.Next());
        return rs.GetValue(0);
    }

    static void Exec(BaseConnection c, params string[] sqls)
    {
        foreach (var sql in sqls) Run(c, sql);
    }

    [Fact]
    public void ConnectsWithCharsetAndDatabaseAndQuitsOnClose()
    {
        var c = Open("CharacterSet=latin1");
        Assert.Equal(Db, Scalar(c, "SELECT DATABASE()"));
        Assert.StartsWith("cdata@", (string)Scalar(c, "SELECT CURRENT_USER()"));
        Assert.Equal("latin1", Scalar(c, "SELECT @@character_set_client"));
        long id = Convert.ToInt64(Scalar(c, "SELECT CONNECTION_ID()"));
        c.Close();
        Assert.False(c.IsConnected());
        var other = Open();
        long left = 1;
        for (int i = 0; i < 50 && left > 0; i++)
        {
            left = Convert.ToInt64(Scalar(other, "SELECT COUNT(*) FROM information_schema.PROCESSLIST WHERE ID = " + id));
            if (left > 0) System.Threading.Thread.Sleep(100);
        }
        other.Close();
        Assert.Equal(0L, left);
    }

    [Fact]
    public void SelectReturnsNamesTypesAndValues()
    {
        var c = Open();
        Exec(c, "DROP TABLE IF EXISTS proto_types",
            "CREATE TABLE proto_types (s VARCHAR(20), i INT, big BIGINT, d DECIMAL(8,3), dt DATE, ts DATETIME, n VARCHAR(5))",
            "INSERT INTO proto_types VALUES ('héllo', -42, 9000000000, 1234.567, '2024-02-29', '2024-03-01 13:14:15', NULL)");
        var rs = Run(c, "SELECT s, i, big, d, dt, ts, n FROM proto_types");
        var meta = rs.GetMetadata();
        Assert.Equal(new[] { "s", "i", "big", "d", "dt", "ts", "n" }, meta.Select(m => m.GetColumnName()));
        Assert.Equal(new[] { 16, 11, 12, 7, 5, 6 }, meta.Take(6).Select(m => m.GetDataType()));
        Assert.True(rs.Next());
        Assert.Equal("héllo", rs.GetValue(0));
        Assert.Equal(-42, Convert.ToInt32(rs.GetValue(1)));
        Assert.Equal(9000000000L, Convert.ToInt64(rs.GetValue(2)));
        Assert.Equal(1234.567m, Convert.ToDecimal(rs.GetValue(3)));
        Assert.Equal(new DateTime(2024, 2, 29), ((DateTimeValue)rs.GetValue(4)).getValue());
        Assert.Equal(new DateTime(2024, 3, 1, 13, 14, 15), ((DateTimeValue)rs.GetValue(5)).getValue());
        Assert.Null(rs.GetValue(6));
        Assert.False(rs.Next());
        c.Close();
    }

    [Fact]
    public void ChangesReturnAffectedRowsAndLastInsertId()
    {
        var c = Open();
        Exec(c, "DROP TABLE IF EXISTS proto_rows", "CREATE TABLE proto_rows (id INT AUTO_INCREMENT PRIMARY KEY, v INT)",
            "INSERT INTO proto_rows (v) VALUES (1), (2), (3)");
        var ins = Run(c, "INSERT INTO proto_rows (v) VALUES (@v)", new QueryParameter("@v", 11, 10));
        Assert.Equal(1, ins.GetRowsAffected());
        Assert.True(ins.Next());
        Assert.Equal(4L, Convert.ToInt64(ins.GetValue(0)));
        Assert.Equal(3, Run(c, "UPDATE proto_rows SET v = v + 1 WHERE v > 1").GetRowsAffected());
        Assert.Equal(2, Run(c, "DELETE FROM proto_rows WHERE v < 4").GetRowsAffected());
        Assert.Equal(2L, Convert.ToInt64(Scalar(c, "SELECT COUNT(*) FROM proto_rows")));
        c.Close();
    }

    // a client certificate starts TLS: .ci/run gives the server a self-signed certificate, taken only when SSLServerCert is "*"
    [Theory]
    [InlineData("", false)]
    [InlineData(";SSLServerCert=*", true)]
    public void TlsChecksTheServerCertificate(string serverCert, bool connects)
    {
        string extra = "SSLClientCertPassword=pw;SSLClientCert=" + Environment.GetEnvironmentVariable("MYSQL_TEST_CLIENT_CERT") + serverCert;
        if (!connects)
        {
            Assert.Contains("Authentication failed", Assert.ThrowsAny<ProviderException>(() => Open(extra)).Message);
            return;
        }
        var c = Open(extra);
        Assert.NotEqual("", Scalar(c, "SELECT VARIABLE_VALUE FROM information_schema.SESSION_STATUS WHERE VARIABLE_NAME = 'SSL_CIPHER'"));
        c.Close();
    }

    [Theory]
    [InlineData("Password=wrong", null, 1045, "Access denied for user 'cdata'")]
    [InlineData("", "SELEC 1", 1064, "You have an error in your SQL syntax")]
    [InlineData("", "SELECT * FROM proto_missing", 1146, ".proto_missing' doesn't exist")]
    public void ServerErrorsReachTheCaller(string extra, string sql, int number, string message)
    {
        var ex = Assert.ThrowsAny<ProviderException>(() =>
        {
            var c = Open(extra);
            try { Data(c).ExecuteQuery(new SQLQuery(SqlParser.Parse(sql), 1), null, 0); } finally { c.Close(); }
        });
        Assert.Contains(message, ex.Message);
        Assert.Contains("(" + number + ")", ex.Message);
    }

    [Fact]
    public void StoredProcedureWithInAndOutParameters()
    {
        var c = Open();
        Exec(c, "DROP PROCEDURE IF EXISTS proto_double");
        Data(c).ExecuteQuery(new SQLQuery(SqlParser.Parse("CREATE PROCEDURE proto_double(IN a INT, INOUT b INT, OUT c VARCHAR(10)) SELECT a * b, CONCAT('x', a) INTO b, c"), 1), null, 0);
        var rs = Data(c).ExecuteQuery(new SQLQuery(SqlParser.Parse("proto_double"), 4),
            List(new[] { new QueryParameter("a", 11, 0, 21), new QueryParameter("b", 11, 2, 2), new QueryParameter("c", 1, 1, null) }), 0);
        var multi = (MySqlResultSet)rs;
        while (!multi.IsSPOutputResult() && multi.NextResult()) { }
        Assert.True(rs.Next());
        Assert.Equal(42L, Convert.ToInt64(rs.GetValue(0)));
        Assert.Equal("x21", rs.GetValue(1));
        c.Close();
    }

    [Fact]
    public void PreparedStatementInsertsEachRow()
    {
        var c = Open();
        Exec(c, "DROP TABLE IF EXISTS proto_prep", "CREATE TABLE proto_prep (id INT PRIMARY KEY, name VARCHAR(20))");
        var query = new SQLQuery(SqlParser.Parse("INSERT INTO proto_prep (id, name) VALUES (?, ?)"), 1);
        query.SetPrepared(Data(c).PrepareQuery(query), null);
        for (int i = 1; i <= 3; i++)
        {
            var rs = Data(c).ExecuteQuery(query, List(new[] { new QueryParameter("p1", 11, i), new QueryParameter("p2", 1, "n'" + i) }), 0);
            Assert.Equal(1, rs.GetRowsAffected());
        }
        Assert.Equal("n'1,n'2,n'3", Scalar(c, "SELECT GROUP_CONCAT(name ORDER BY id) FROM proto_prep"));
        c.Close();
    }

    [Fact]
    public void MetadataOfCatalogsTablesViewsColumnsAndProcedures()
    {
        var c = Open();
        Exec(c, "DROP VIEW IF EXISTS proto_view", "DROP TABLE IF EXISTS proto_child", "DROP TABLE IF EXISTS proto_parent",
            "DROP PROCEDURE IF EXISTS proto_meta",
            "CREATE TABLE proto_parent (id INT PRIMARY KEY)",
            "CREATE TABLE proto_child (id INT PRIMARY KEY, parent_id INT NOT NULL, note TEXT, FOREIGN KEY (parent_id) REFERENCES proto_parent(id))",
            "CREATE VIEW proto_view AS SELECT id FROM proto_child",
            "CREATE PROCEDURE proto_meta(IN a INT, OUT b DECIMAL(9,2)) SET b = a");
        var d = Data(c);
        Assert.Contains(Db, d.GetSchemas(null).Select(s => s.GetSchemaName()).Concat(d.GetCatalogs()));
        Assert.Contains("proto_child", d.GetTables(null, null).Select(t => t.GetTableName()));
        Assert.DoesNotContain("proto_view", d.GetTables(null, null).Select(t => t.GetTableName()));
        Assert.Contains("proto_view", d.GetViews(null, null).Select(t => t.GetTableName()));
        var cols = d.GetColumns(null, null, "proto_child");
        Assert.Equal(new[] { "id", "parent_id", "note" }, cols.Select(x => x.GetColumnName()));
        Assert.True(cols[0].GetIsKey());
        Assert.False(cols[1].GetIsKey() || cols[1].GetIsNullable());
        Assert.Equal("`" + Db + "`.`proto_parent`.`id`", cols[1].GetReference());
        Assert.True(cols[2].GetIsNullable());
        Assert.Contains("proto_meta", d.GetProcedures(null, null).Select(p => p.GetProcedureName()));
        var ps = d.GetProcedureParameters(null, null, "proto_meta");
        Assert.Equal(new[] { "a", "b" }, ps.Select(p => p.GetParameterName()));
        Assert.Equal(new[] { 1, 4 }, ps.Select(p => p.GetParamType()));
        Assert.Equal(9, ps[1].GetPrecision());
        c.Close();
    }

    [Fact]
    public void AutocommitTransactionsAndIsolationLevel()
    {
        var c = Open();
        var d = Data(c);
        Exec(c, "DROP TABLE IF EXISTS proto_tx", "CREATE TABLE proto_tx (id INT) ENGINE=InnoDB");
        Assert.True(d.GetAutoCommit());
        d.SetAutoCommit(false);
        Assert.False(d.GetAutoCommit());
        d.SetAutoCommit(true);
        d.BeginTransaction();
        Exec(c, "INSERT INTO proto_tx VALUES (1)");
        d.RollbackTransaction();
        d.BeginTransaction();
        Exec(c, "INSERT INTO proto_tx VALUES (2)");
        d.CommitTransaction();
        var other = Open();
        Assert.Equal("2", Convert.ToString(Scalar(other, "SELECT GROUP_CONCAT(id) FROM proto_tx")));
        other.Close();
        d.SetIsolationLevel(4096);
        Assert.Equal("READ-COMMITTED", Scalar(c, "SELECT @@session.tx_isolation"));
        d.SetIsolationLevel(1048576);
        Assert.Equal("SERIALIZABLE", Scalar(c, "SELECT @@session.tx_isolation"));
        c.Close();
    }

    // zero dates (sql_mode=''): DateTime.MinValue, or NULL when ReplaceInvalidDatesWithNull is on
    [Theory]
    [InlineData("", false)]
    [InlineData("ReplaceInvalidDatesWithNull=true", true)]
    public void ZeroDatesReadAsMinValueOrNull(string extra, bool toNull)
    {
        using (var conn = TestDatabase.Open(extra))
        {
            foreach (var sql in new[] { "SET SESSION sql_mode=''", "DROP TABLE IF EXISTS fix_zero", "CREATE TABLE fix_zero (d DATE, t DATETIME)",
                "INSERT INTO fix_zero VALUES ('0000-00-00', '0000-00-00 00:00:00')" })
                TestDatabase.Execute(conn, sql);
            using (var r = new MySQLCommand("SELECT d, t FROM fix_zero", conn).ExecuteReader())
            {
                Assert.True(r.Read());
                object expected = toNull ? (object)DBNull.Value : DateTime.MinValue;
                Assert.Equal(expected, r.GetValue(0));
                Assert.Equal(expected, r.GetValue(1));
            }
        }
    }

    // procedure calls written in the command text (CommandType.Text); named EXEC arguments in another order
    [Theory]
    [InlineData("{call fix_mul(21, 2)}")]
    [InlineData("EXEC fix_mul @b = 2, @a = 21")]
    public void ProcedureCallsInCommandText(string sql)
    {
        using (var conn = TestDatabase.Open())
        {
            TestDatabase.Execute(conn, "DROP PROCEDURE IF EXISTS fix_mul");
            TestDatabase.Execute(conn, "CREATE PROCEDURE fix_mul(IN a INT, IN b INT) SELECT a * 10 + b AS r");
            Assert.Equal(212L, Convert.ToInt64(new MySQLCommand(sql, conn).ExecuteScalar()));
        }
    }
}
