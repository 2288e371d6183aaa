using System;
using System.Collections.Generic;
using System.Data;
using System.Data.CData.MySQL;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using DataProvider;
using Xunit;

// Tables, views and procedures defined by .rsd/.mirorel scripts (tests/scripts), the script keywords and the data-access ops (testConnection, selectQuery, executeStatement, getTables, ...).
public class ScriptEngineTests
{
    static readonly string Scripts = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "scripts");

    // A Location folder holding the scripts of scripts/ and scripts/<sub>; with Database= set they sit in Location/<database>/.
    static string Location(string sub = "")
    {
        string loc = Path.Combine(Path.GetTempPath(), "scr_" + Guid.NewGuid().ToString("N"));
        string dir = Path.Combine(loc, new MySQLConnectionStringBuilder(TestDatabase.ConnectionString).Database ?? "");
        Directory.CreateDirectory(dir);
        foreach (string f in Directory.GetFiles(Scripts).Union(Directory.GetFiles(Path.Combine(Scripts, sub))))
            File.WriteAllText(Path.Combine(dir, Path.GetFileName(f)), File.ReadAllText(f).Replace("{conn}", TestDatabase.ConnectionString));
        return loc;
    }

    static MySQLConnection Open(string sub = "", string extra = "")
    {
        using (var server = TestDatabase.Open())
            foreach (string sql in new[] { "DROP TABLE IF EXISTS scr_src", "CREATE TABLE scr_src (id INT PRIMARY KEY, name VARCHAR(40))",
                "INSERT INTO scr_src VALUES (1, 'ann')", "INSERT INTO scr_src VALUES (2, 'bob')",
                "CREATE OR REPLACE PROCEDURE scr_proc(IN pid INT) SELECT id, name FROM scr_src WHERE id = pid" })
                TestDatabase.Execute(server, sql);
        return TestDatabase.Open(extra + "Location=" + Location(sub));
    }

    static List<string> Rows(MySQLConnection conn, string sql)
    {
        var rows = new List<string>();
        using (var cmd = new MySQLCommand(sql, conn))
        using (var r = cmd.ExecuteReader())
            while (r.Read()) rows.Add(string.Join("|", Enumerable.Range(0, r.FieldCount).Select(i => Convert.ToString(r.GetValue(i)))));
        return rows;
    }

    // Runs a script with the engine the way SessionContext does; returns "printed text => pushed items".
    static string RunScript(string text)
    {
        string dir = Path.Combine(Location(), new MySQLConnectionStringBuilder(TestDatabase.ConnectionString).Database ?? "");
        File.WriteAllText(Path.Combine(dir, "kw.rsd"), text.Replace("{conn}", TestDatabase.ConnectionString));
        var output = new MemoryStream();
        var printed = new MemoryStream();
        var dispatcher = new FormatDispatcher(null);
        var call = new ScriptEngine("", null).CreateExecution(dispatcher, new ResponseStream(output), new ResponseStream(printed));
        ScriptContext ctx = ((ScriptCall)call).GetContext();
        ctx.ResponseOptions.Format = "json";
        ctx.ResponseOptions.ConnectionPath = dir;
        ctx.RunScript("kw.rsd", null, null, null, null);
        dispatcher.Finish(ctx);
        return Regex.Replace(Encoding.UTF8.GetString(printed.ToArray()) + " => " + Encoding.UTF8.GetString(output.ToArray()), @"\s+", " ").Trim();
    }

    [Theory]
    [InlineData("<mirorel:set attr=\"a\" value=\"x\"/><mirorel:set item=\"r\" attr=\"b\" value=\"[a]y\"/>[a][r.b]", "xxy => []")]
    [InlineData("<mirorel:setc attr=\"a\">content</mirorel:setc>[a]", "content => []")]
    [InlineData("<mirorel:setm item=\"r\">\na=1\nb=2\n</mirorel:setm><mirorel:push item=\"r\"/>", "=> [{\"a\":\"1\",\"b\":\"2\"}]")]
    [InlineData("<mirorel:select value=\"red\"><mirorel:case value=\"blue\">B</mirorel:case><mirorel:case value=\"red\">R</mirorel:case><mirorel:default>D</mirorel:default></mirorel:select>"
        + "<mirorel:select value=\"green\"><mirorel:case value=\"blue\">B</mirorel:case><mirorel:default>D</mirorel:default></mirorel:select>", "RD => []")]
    [InlineData("<mirorel:set attr=\"c\" value=\"red\"/><mirorel:equals attr=\"c\" value=\"red\">E1 </mirorel:equals><mirorel:equals attr=\"c\" value=\"RED\" case=\"ignore\">E2 </mirorel:equals>"
        + "<mirorel:equals attr=\"c\" value=\"blue\">bad </mirorel:equals><mirorel:notequals attr=\"c\" value=\"blue\">NE </mirorel:notequals><mirorel:notequals attr=\"c\" value=\"red\">bad </mirorel:notequals>"
        + "<mirorel:null attr=\"missing\">N </mirorel:null><mirorel:null attr=\"c\">bad </mirorel:null><mirorel:notnull attr=\"c\">NN</mirorel:notnull><mirorel:notnull attr=\"missing\">bad</mirorel:notnull>", "E1 E2 NE N NN => []")]
    [InlineData("<mirorel:call op=\"sub.rsd\"><mirorel:first>F[n] </mirorel:first><mirorel:equals attr=\"n\" value=\"2\"><mirorel:continue/></mirorel:equals>R[n] </mirorel:call>", "F1 R1 R3 => []")]
    [InlineData("<mirorel:try><mirorel:call op=\"nosuchop\"/>bad<mirorel:catch code=\"*\">CAUGHT </mirorel:catch><mirorel:finally>FINALLY</mirorel:finally></mirorel:try>", "CAUGHT FINALLY => []")]
    [InlineData("<mirorel:include file=\"inc.rsd\"/>[fromInclude] <mirorel:includec file=\"raw.txt\"/>", "yes raw included text => []")]
    [InlineData("<mirorel:render template=\"tpl.rst?who=me\"/> <mirorel:print literal=\"true\">literal [x]</mirorel:print>", "Template says me literal [x] => []")]
    [InlineData("<mirorel:set item=\"r\" attr=\"a\" value=\"1\"/><mirorel:push item=\"r\"/><mirorel:set item=\"r\" attr=\"a\" value=\"2\"/><mirorel:push item=\"r\"/>", "=> [{\"a\":\"1\"},{\"a\":\"2\"}]")]
    [InlineData("<mirorel:info title=\"t\" desc=\"d\"><attr name=\"id\" xs:type=\"int\"/></mirorel:info>I", "I => []")]
    [InlineData("<mirorel:info title=\"&lt;t&gt;\" desc=\"Tom &amp; &quot;Jerry&quot;\"><attr name=\"id\" xs:type=\"int\"/></mirorel:info>I", "I => []")]
    [InlineData("<mirorel:restrict user=\"admin\">SECRET</mirorel:restrict>AFTER", "AFTER => []")]
    public void KeywordsRunAsImplemented(string script, string expected)
    {
        Assert.Equal(expected, RunScript(script));
    }

    [Theory]
    [InlineData("<mirorel:call op=\"testConnection\">[result]</mirorel:call>", "true")]
    [InlineData("<mirorel:call op=\"getTables\"><mirorel:equals attr=\"tablename\" value=\"scr_src\">[tablename] [type]</mirorel:equals></mirorel:call>", "scr_src TABLE")]
    [InlineData("<mirorel:set attr=\"table\" value=\"scr_src\"/><mirorel:call op=\"getTableColumns\">[columnname]:[datatype] </mirorel:call>", "id:int name:string")]
    [InlineData("<mirorel:set attr=\"query\" value=\"SELECT id, name FROM scr_src ORDER BY id\"/><mirorel:call op=\"selectQuery\">[id]=[name] </mirorel:call>", "1=ann 2=bob")]
    [InlineData("<mirorel:set attr=\"query\" value=\"UPDATE scr_src SET name = 'amy' WHERE id = 1\"/><mirorel:call op=\"executeStatement\">[rows]</mirorel:call>", "1")]
    [InlineData("<mirorel:set attr=\"procedure\" value=\"scr_proc\"/><mirorel:set attr=\"paramname#\" value=\"pid\"/><mirorel:set attr=\"paramvalue#\" value=\"2\"/>"
        + "<mirorel:call op=\"executeProcedure\">[id]=[name]</mirorel:call>", "2=bob")]
    public void DataAccessOpsRunAgainstTheServer(string script, string expected)
    {
        Open().Dispose();
        Assert.Equal(expected + " => []", RunScript("<mirorel:set attr=\"connection\" value=\"{conn}\"/>" + script));
    }

    [Fact]
    public void RsdTableReturnsPushedRowsWithInfoColumnsAndIsListed()
    {
        using (var conn = Open())
        {
            using (var cmd = new MySQLCommand("SELECT * FROM scr_view", conn))
            using (var r = cmd.ExecuteReader())
            {
                Assert.Equal("x,n", r.GetName(0) + "," + r.GetName(1));
                Assert.Equal(typeof(int), r.GetFieldType(1));
            }
            Assert.Equal(new[] { "one|1", "two|2" }, Rows(conn, "SELECT * FROM scr_view"));
            Assert.Equal(new[] { "1|ann", "2|bob" }, Rows(conn, "SELECT * FROM scr_people"));
            var tables = conn.GetSchema("Tables").Rows.Cast<DataRow>().Select(row => (string)row["TABLE_NAME"]).ToList();
            Assert.Contains("scr_people", tables);
            Assert.Contains("scr_src", tables);
        }
    }

    [Fact]
    public void GetSchemaListsScriptTablesViewsAndProceduresWithTheirInfo()
    {
        using (var conn = Open())
        {
            Func<string, string, string, string> schema = (collection, name, columns) => string.Join(" ", conn.GetSchema(collection, new[] { null, null, name }).Rows.Cast<DataRow>()
                .Select(row => string.Join(":", columns.Split(',').Select(c => Convert.ToString(row[c])))).OrderBy(r => r));
            Assert.Equal("id:1:int:NO:True name:2:varchar:YES:False", schema("Columns", "scr_people", "COLUMN_NAME,ORDINAL_POSITION,DATA_TYPE,IS_NULLABLE,IsKey"));
            Assert.Equal("scr_view", schema("Views", "scr_view", "TABLE_NAME"));
            Assert.Equal("n:2:int x:1:varchar", schema("ViewColumns", "scr_view", "COLUMN_NAME,ORDINAL_POSITION,DATA_TYPE"));
            Assert.Equal("scr_greet:PROCEDURE", schema("Procedures", "scr_greet", "ROUTINE_NAME,ROUTINE_TYPE"));
            Assert.Equal("message:OUT:varchar who:IN:varchar", schema("ProcedureParameters", "scr_greet", "PARAMETER_NAME,PARAMETER_MODE,DATA_TYPE"));
        }
    }

    [Theory]
    [InlineData("SELECT * FROM scr_view WHERE n = 2", "two|2")]
    [InlineData("SELECT x FROM scr_view WHERE x = 'one'", "one")]
    [InlineData("SELECT * FROM scr_people WHERE id = 2", "2|bob")]
    public void EnhancedSqlFiltersScriptRows(string sql, string expected)
    {
        using (var conn = Open("", "SupportEnhancedSQL=true;")) Assert.Equal(new[] { expected }, Rows(conn, sql));
    }

    [Fact]
    public void InsertUpdateDeleteRunTheScriptParts()
    {
        using (var conn = Open())
        using (var server = TestDatabase.Open())
        {
            TestDatabase.Execute(conn, "INSERT INTO scr_people (id, name) VALUES (3, 'cy')");
            Assert.Equal(new[] { "1|ann", "2|bob", "3|cy" }, Rows(server, "SELECT id, name FROM scr_src ORDER BY id"));
            TestDatabase.Execute(conn, "UPDATE scr_people SET name = 'cyd' WHERE id = 3");
            Assert.Equal(new[] { "3|cyd" }, Rows(server, "SELECT id, name FROM scr_src WHERE id = 3"));
            TestDatabase.Execute(conn, "DELETE FROM scr_people WHERE id = 3");
            Assert.Equal(new[] { "1|ann", "2|bob" }, Rows(server, "SELECT id, name FROM scr_src ORDER BY id"));
        }
    }

    [Fact]
    public void MultiRowInsertRunsThePostPartOncePerRow()
    {
        using (var conn = Open())
        using (var server = TestDatabase.Open())
        {
            Assert.Equal(2, TestDatabase.Execute(conn, "INSERT INTO scr_people (id, name) VALUES (3, 'cy'), (4, 'dee')"));
            Assert.Equal(new[] { "3|cy", "4|dee" }, Rows(server, "SELECT id, name FROM scr_src WHERE id > 2 ORDER BY id"));
        }
    }

    [Fact]
    public void ListValueReachesTheScriptAsAList()
    {
        using (var conn = Open())
        using (var server = TestDatabase.Open())
        {
            TestDatabase.Execute(conn, "INSERT INTO scr_tags (id, tag, tag) VALUES (5, 'red', 'blue')");
            Assert.Equal(new[] { "red blue" }, Rows(server, "SELECT name FROM scr_src WHERE id = 5"));
        }
    }

    [Fact]
    public void TopLevelRestrictRefusesAnotherUser()
    {
        using (var conn = Open())
        {
            Assert.DoesNotContain("admin@", Rows(conn, "SELECT CURRENT_USER()")[0]);
            Assert.Contains("Unauthorized", Assert.ThrowsAny<Exception>(() => Rows(conn, "SELECT * FROM scr_secret")).Message);
        }
    }

    [Theory]
    [InlineData("INSERT INTO scr_view (x) VALUES ('a')")]
    [InlineData("UPDATE scr_view SET x = 'b' WHERE n = 1")]
    [InlineData("DELETE FROM scr_view WHERE n = 1")]
    public void GetOnlyViewRefusesChanges(string sql)
    {
        using (var conn = Open())
            Assert.Contains("Views cannot be updated", Assert.ThrowsAny<Exception>(() => TestDatabase.Execute(conn, sql)).Message);
    }

    [Fact]
    public void MirorelProcedureRunsByExec()
    {
        using (var conn = Open())
        using (var cmd = new MySQLCommand("scr_greet", conn) { CommandType = CommandType.StoredProcedure })
        {
            cmd.Parameters.Add(new MySQLParameter("who", "Ann"));
            using (var r = cmd.ExecuteReader())
            {
                Assert.True(r.Read());
                Assert.Equal("Hello Ann", r["message"]);
                Assert.False(r.Read());
            }
        }
    }

    [Fact]
    public void SysScriptsAnswerCatalogsSchemasAndTransactions()
    {
        using (var server = TestDatabase.Open())
        {
            TestDatabase.Execute(server, "DROP TABLE IF EXISTS scr_log");
            TestDatabase.Execute(server, "CREATE TABLE scr_log (verb VARCHAR(20))");
        }
        using (var conn = Open("sys", "IncludeDualTable=true;"))
        {
            Assert.Equal(new[] { "1" }, Rows(conn, "SELECT 1 FROM DUAL")); // tests the connection; no sys_connect.rsd, the inner test stands
            Assert.Contains("scr_cat", Rows(conn, "SELECT TABLE_CAT FROM sys_catalogs"));
            Assert.Contains("scr_cat|scr_schema", Rows(conn, "SELECT TABLE_CAT, TABLE_SCHEM FROM sys_schemas"));
            Assert.Equal(new[] { "1|ann", "2|bob" }, Rows(conn, "SELECT id, name FROM scr_src ORDER BY id"));
            Assert.Equal(new[] { "one|1", "two|2" }, Rows(conn, "SELECT * FROM scr_view"));
            using (var tx = conn.BeginTransaction()) tx.Commit();
            using (var tx = conn.BeginTransaction()) tx.Rollback();
            using (var server = TestDatabase.Open())
                Assert.Equal(new[] { "BEGIN", "COMMIT", "BEGIN", "ROLLBACK" }, Rows(server, "SELECT verb FROM scr_log"));
        }
    }
}
