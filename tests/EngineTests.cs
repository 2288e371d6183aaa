using System;
using System.Collections.Generic;
using System.Data.CData.MySQL;
using System.IO;
using System.Linq;
using Xunit;

// The client-side engine (Support Enhanced SQL) and the statement kinds of StatementFactory, checked against MariaDB.
public class EngineTests : IDisposable
{
    public EngineTests()
    {
        using (var c = TestDatabase.Open())
        {
            foreach (string sql in new[] {
                "DROP TABLE IF EXISTS eng_emp", "DROP TABLE IF EXISTS eng_dept", "DROP PROCEDURE IF EXISTS eng_getdept",
                "CREATE TABLE eng_dept (id INT PRIMARY KEY, name VARCHAR(50))",
                "CREATE TABLE eng_emp (id INT AUTO_INCREMENT PRIMARY KEY, name VARCHAR(50), dept_id INT, salary DECIMAL(10,2))",
                "INSERT INTO eng_dept VALUES (1,'Sales')", "INSERT INTO eng_dept VALUES (2,'Dev')", "INSERT INTO eng_dept VALUES (3,'Empty')",
                "INSERT INTO eng_emp (name,dept_id,salary) VALUES ('Ann',1,100)", "INSERT INTO eng_emp (name,dept_id,salary) VALUES ('Bob',1,200)",
                "INSERT INTO eng_emp (name,dept_id,salary) VALUES ('Cid',2,300)", "INSERT INTO eng_emp (name,dept_id,salary) VALUES ('Dan',2,400)",
                "INSERT INTO eng_emp (name,dept_id,salary) VALUES ('Eve',NULL,50)",
                "CREATE PROCEDURE eng_getdept(IN p INT) SELECT name FROM eng_dept WHERE id = p" })
                TestDatabase.Execute(c, sql);
        }
    }

    public void Dispose() { }

    static List<string> Rows(MySQLConnection c, string sql, params object[] idParam)
    {
        var rows = new List<string>();
        using (var cmd = new MySQLCommand(sql, c))
        {
            if (idParam.Length > 0) cmd.Parameters.Add(new MySQLParameter("@id", idParam[0]));
            using (var r = cmd.ExecuteReader())
                while (r.Read())
                    rows.Add(string.Join("|", Enumerable.Range(0, r.FieldCount).Select(i => r.IsDBNull(i) ? "NULL" : Convert.ToString(r.GetValue(i), System.Globalization.CultureInfo.InvariantCulture))));
        }
        return rows;
    }

    [Theory]
    [InlineData("SELECT id, name FROM eng_dept", false)]
    [InlineData("SELECT * FROM eng_dept", false)]
    [InlineData("SELECT e.name, d.name FROM eng_emp e INNER JOIN eng_dept d ON e.dept_id = d.id ORDER BY e.name", true)]
    [InlineData("SELECT e.name, d.name FROM eng_emp e LEFT JOIN eng_dept d ON e.dept_id = d.id", false)]
    [InlineData("SELECT e.name, d.name FROM eng_emp e RIGHT JOIN eng_dept d ON e.dept_id = d.id", false)]
    [InlineData("SELECT e.name, d.name FROM eng_emp e, eng_dept d WHERE e.dept_id = d.id AND d.name = 'Dev'", false)]
    [InlineData("SELECT dept_id, COUNT(*), SUM(salary), AVG(salary), MIN(salary), MAX(salary) FROM eng_emp GROUP BY dept_id", false)]
    [InlineData("SELECT dept_id, COUNT(*) AS c FROM eng_emp GROUP BY dept_id HAVING COUNT(*) > 1", false)]
    [InlineData("SELECT d.name, COUNT(e.id) FROM eng_dept d LEFT JOIN eng_emp e ON e.dept_id = d.id GROUP BY d.name ORDER BY d.name", true)]
    [InlineData("SELECT COUNT(*) FROM eng_emp WHERE salary > 1000", false)]
    [InlineData("SELECT name FROM eng_emp WHERE salary > 150 ORDER BY salary DESC", true)]
    [InlineData("SELECT name FROM eng_emp ORDER BY name LIMIT 2 OFFSET 1", true)]
    [InlineData("SELECT e.name FROM eng_emp e INNER JOIN eng_dept d ON e.dept_id = d.id ORDER BY e.name LIMIT 2 OFFSET 1", true)]
    [InlineData("SELECT name FROM eng_emp WHERE name LIKE 'A%' OR name = 'Eve'", false)]
    [InlineData("SELECT name FROM eng_emp WHERE dept_id IN (1, 2) AND NOT (salary = 100)", false)]
    [InlineData("SELECT name FROM eng_emp WHERE dept_id IS NULL", false)]
    [InlineData("SELECT DISTINCT dept_id FROM eng_emp", false)]
    [InlineData("SELECT UPPER(name), CAST(id AS CHAR) FROM eng_dept", false)]
    [InlineData("SELECT name, CASE WHEN salary > 150 THEN 1 ELSE 0 END FROM eng_emp", false)]
    [InlineData("SELECT name, salary * 2 FROM eng_emp WHERE salary * 2 > 500", false)]
    [InlineData("SELECT name FROM eng_emp WHERE salary = (SELECT MAX(salary) FROM eng_emp)", false)]
    [InlineData("SELECT name FROM eng_dept WHERE id IN (SELECT dept_id FROM eng_emp)", false)]
    [InlineData("SELECT x.name FROM (SELECT name, salary FROM eng_emp WHERE salary > 150) x ORDER BY x.name", true)]
    [InlineData("SELECT e.name, d.name FROM eng_emp e INNER JOIN eng_dept d ON e.dept_id = d.id WHERE e.id = @id", false)]
    [InlineData("SELECT name AS x FROM eng_emp ORDER BY x", true)]
    [InlineData("SELECT dept_id, COUNT(*) AS c FROM eng_emp GROUP BY dept_id ORDER BY c DESC, dept_id", true)]
    [InlineData("SELECT LENGTH(name) AS y, COUNT(*) FROM eng_dept GROUP BY LENGTH(name) ORDER BY y", true)]
    public void EnhancedSqlGivesWhatMariaDbGives(string sql, bool ordered)
    {
        List<string> expected, actual;
        using (var c = TestDatabase.Open()) expected = Rows(c, sql, 2);
        using (var c = TestDatabase.Open("Support Enhanced SQL=true")) actual = Rows(c, sql, 2);
        if (!ordered) { expected.Sort(StringComparer.Ordinal); actual.Sort(StringComparer.Ordinal); }
        Assert.Equal(expected, actual);
        Assert.NotEmpty(actual);
    }

    // UNION is parsed into the syntax tree and run; MariaDB's own answer comes through Query Passthrough
    [Theory]
    [InlineData("SELECT id FROM eng_dept UNION SELECT dept_id FROM eng_emp", "")]
    [InlineData("SELECT id FROM eng_dept UNION ALL SELECT dept_id FROM eng_emp WHERE salary > 150", "")]
    [InlineData("SELECT id FROM eng_dept UNION SELECT dept_id FROM eng_emp", "Support Enhanced SQL=true")]
    [InlineData("SELECT id FROM eng_dept UNION ALL SELECT dept_id FROM eng_emp WHERE salary > 150", "Support Enhanced SQL=true")]
    public void UnionGivesWhatMariaDbGives(string sql, string options)
    {
        List<string> expected, actual;
        using (var c = TestDatabase.Open("QueryPassthrough=true")) expected = Rows(c, sql);
        using (var c = TestDatabase.Open(options)) actual = Rows(c, sql);
        expected.Sort(StringComparer.Ordinal); actual.Sort(StringComparer.Ordinal);
        Assert.Equal(expected, actual);
    }

    [Fact]
    public void ScopeIdentityAndFromLastFollowAnInsert()
    {
        using (var c = TestDatabase.Open())
        {
            TestDatabase.Execute(c, "INSERT INTO eng_emp (name, dept_id, salary) VALUES ('Fay', 3, 10)");
            string id = Rows(c, "SELECT MAX(id) FROM eng_emp")[0];
            Assert.Equal(new[] { id }, Rows(c, "SELECT SCOPE_IDENTITY()"));
            Assert.Equal(new[] { id + "|Fay|3|10.00" }, Rows(c, "SELECT * FROM LAST eng_emp"));
        }
    }

    [Fact]
    public void DualMultipleStatementsAndExec()
    {
        using (var c = TestDatabase.Open("IncludeDualTable=true"))
        {
            Assert.Equal(new[] { "X" }, Rows(c, "SELECT * FROM dual"));
            Assert.Equal(new[] { "Dev" }, Rows(c, "EXEC eng_getdept p = 2"));
            using (var cmd = new MySQLCommand("SELECT name FROM eng_dept WHERE id = 1; SELECT COUNT(*) FROM eng_emp", c))
            using (var r = cmd.ExecuteReader())
            {
                Assert.True(r.Read()); Assert.Equal("Sales", r.GetValue(0));
                Assert.True(r.NextResult()); Assert.True(r.Read()); Assert.Equal("5", Convert.ToString(r.GetValue(0)));
            }
        }
    }

    // A DUAL select under IncludeDualTable answers constants, server functions and operations as MariaDB does.
    [Theory]
    [InlineData("SELECT 1 FROM DUAL")]
    [InlineData("SELECT UPPER('abc') AS u FROM DUAL")]
    [InlineData("SELECT 1+2 AS three FROM DUAL")]
    public void DualSelectGivesWhatMariaDbGives(string sql)
    {
        List<string> expected;
        using (var c = TestDatabase.Open()) expected = Rows(c, sql);
        using (var c = TestDatabase.Open("IncludeDualTable=true")) Assert.Equal(expected, Rows(c, sql));
    }

    [Fact]
    public void SelectIntoCsvWritesTheRows()
    {
        string file = Path.Combine(Path.GetTempPath(), "eng_dept_" + Guid.NewGuid().ToString("N") + ".csv");
        using (var c = TestDatabase.Open()) TestDatabase.Execute(c, "SELECT id, name INTO [csv://filename=" + file + "] FROM eng_dept WHERE id > 1");
        Assert.Equal(new[] { "id,name", "2,Dev", "3,Empty" }, File.ReadAllLines(file).Select(l => l.Trim('\uFEFF')).ToArray());
        File.Delete(file);
    }

    [Fact]
    public void UpdategramsInsertUpdateAndDelete()
    {
        using (var c = TestDatabase.Open("allowupdategrams=true"))
        {
            TestDatabase.Execute(c, "<sync><before></before><after><eng_dept id=\"9\" name=\"Ops\"/></after></sync>");
            Assert.Equal(new[] { "9|Ops" }, Rows(c, "SELECT id, name FROM eng_dept WHERE id = 9"));
            TestDatabase.Execute(c, "<sync><before><eng_dept id=\"9\"/></before><after><eng_dept name=\"Ops2\"/></after></sync>");
            Assert.Equal(new[] { "9|Ops2" }, Rows(c, "SELECT id, name FROM eng_dept WHERE id = 9"));
            TestDatabase.Execute(c, "<sync><before><eng_dept id=\"9\"/></before><after></after></sync>");
            Assert.Empty(Rows(c, "SELECT id FROM eng_dept WHERE id = 9"));
        }
    }

    [Fact]
    public void SystemTablesListTheDatabase()
    {
        using (var c = TestDatabase.Open())
        {
            Assert.Contains(Rows(c, "SELECT TABLE_NAME FROM sys_tables"), r => r == "eng_emp");
            Assert.Equal(new[] { "id", "name" }, Rows(c, "SELECT COLUMN_NAME FROM sys_tablecolumns WHERE TableName = 'eng_dept'"));
            Assert.Contains(Rows(c, "SELECT PROCEDURE_NAME FROM sys_procedures"), r => r == "eng_getdept");
        }
    }
}
