using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using DataProvider;
using Xunit;

// The MELMETRO.FORMATTERS.* functions, looked up by name as the script engine does (TypeResolver ->
// FunctionFormatterRegistry) and called with the piped value first. Arguments are '|'-separated, "~" is null.
public class FunctionTests
{
    static string Call(string name, string args)
    {
        Type type = TypeResolver.GetInstance().GetTypeByName("MELMETRO.FORMATTERS." + name);
        IJoinBuilder function = (IJoinBuilder)Activator.CreateInstance(type);
        string[] a = args == null ? new string[0] : args.Split('|').Select(x => x == "~" ? null : x).ToArray();
        return function.Invoke(a.Take(1).ToArray(), a.Skip(1).ToArray());
    }

    static void Check(string name, string args, string expected)
    {
        string actual = Call(name, args);
        double e, v;
        if (expected != null && actual != null && double.TryParse(expected, NumberStyles.Float, CultureInfo.InvariantCulture, out e)
            && double.TryParse(actual, NumberStyles.Float, CultureInfo.InvariantCulture, out v)) Assert.Equal(e, v, 9);
        else Assert.Equal(expected, actual);
    }

    [Theory]
    [InlineData("ABS2", "-2.5", "2.5")] [InlineData("ABS2", "3", "3")]
    [InlineData("ACOS", "1", "0")] [InlineData("ACOS", "2", null)]
    [InlineData("ASIN", "0.5", "0.5235987755982989")] [InlineData("ASIN", "1", "1.5707963267948966")]
    [InlineData("ATAN", "1", "0.7853981633974483")] [InlineData("ATAN", "0", "0")]
    [InlineData("ATN2", "1|1", "0.7853981633974483")] [InlineData("ATN2", "1|0", "1.5707963267948966")]
    [InlineData("CEILING2", "1.2", "2")] [InlineData("CEILING2", "-1.2", "-1")]
    [InlineData("COS", "0", "1")] [InlineData("COS", "3.141592653589793", "-1")]
    [InlineData("COT", "1", "0.6420926159343306")] [InlineData("COT", "0.5", "1.830487721712452")]
    [InlineData("DEGREES", "3.141592653589793", "180")] [InlineData("DEGREES", "1", "57.29577951308232")]
    [InlineData("EXP", "0", "1")] [InlineData("EXP", "1", "2.718281828459045")]
    [InlineData("EXPR2", "2*(3+4)", "14")] [InlineData("EXPR2", "5 > 3", "True")]
    [InlineData("FLOOR2", "1.7", "1")] [InlineData("FLOOR2", "-1.2", "-2")]
    [InlineData("LOG", "2.718281828459045", "1")] [InlineData("LOG", "8|2", "3")]
    [InlineData("LOG10", "1000", "3")] [InlineData("LOG10", "0.1", "-1")]
    [InlineData("PI", null, "3.141592653589793")]
    [InlineData("POWER", "2|10", "1024")] [InlineData("POWER", "4|0.5", "2")]
    [InlineData("RADIANS", "180", "3.141592653589793")] [InlineData("RADIANS", "90", "1.5707963267948966")]
    [InlineData("ROUND2", "123.456|2", "123.46")] [InlineData("ROUND2", "123.456|-1", "120")] [InlineData("ROUND2", "123.456|1|1", "123.4")]
    [InlineData("SIGN", "-5", "-1")] [InlineData("SIGN", "0", "0")]
    [InlineData("SIN", "0", "0")] [InlineData("SIN", "1.5707963267948966", "1")]
    [InlineData("SQRT2", "16", "4")] [InlineData("SQRT2", "2", "1.4142135623730951")]
    [InlineData("SQUARE", "3", "9")] [InlineData("SQUARE", "-1.5", "2.25")]
    [InlineData("TAN", "0", "0")] [InlineData("TAN", "0.7853981633974483", "1")]
    public void MathFunctions(string name, string args, string expected) { Check(name, args, expected); }

    class Sink : IValueConsumer { public List<IValueBag> Items = new List<IValueBag>(); public void AddItem(IValueBag item) { Items.Add(item); } }

    // The same functions reached from a script's [value | name(args)] expressions, chained.
    [Fact]
    public void FormattersResolvedInScript()
    {
        string path = Path.Combine(Path.GetTempPath(), "functiontests.rsd");
        File.WriteAllText(path, "<mirorel:script xmlns:mirorel=\"http://www.vendor.example/mirorel/\">"
            + "<mirorel:set item=\"out\" attr=\"a\" value=\"[_input.v | asin | degrees]\"/><mirorel:set item=\"out\" attr=\"b\" value=\"[_input.s | left(2) | quotename]\"/>"
            + "<mirorel:set item=\"out\" attr=\"c\" value=\"[_input.d | eomonth(1)]\"/><mirorel:set item=\"out\" attr=\"e\" value=\"[_input.s | stuff(2, 1, 'XY')]\"/>"
            + "<mirorel:set item=\"out\" attr=\"p\" value=\"['' | pi | round2(4)]\"/><mirorel:push item=\"out\"/></mirorel:script>");
        SessionContext session = new SessionContext(null, null, TypeResolver.GetInstance());
        Sink sink = new Sink();
        session.p(sink);
        HeaderCollection input = new HeaderCollection();
        input.Put("v", "0.5"); input.Put("s", "abc"); input.Put("d", "2020-01-31");
        session.U(input);
        session.h().Invoke(path);
        IValueBag row = sink.Items.Single();
        Assert.Equal(30, double.Parse(row.GetValue("a"), CultureInfo.InvariantCulture), 9);
        Assert.Equal("[ab]|2020-02-29|aXYc|3.1416", row.GetValue("b") + "|" + row.GetValue("c") + "|" + row.GetValue("e") + "|" + row.GetValue("p"));
    }

    [Fact]
    public void RandIsRepeatableWithSeed()
    {
        double first = double.Parse(Call("RAND2", "7"), CultureInfo.InvariantCulture);
        Assert.Equal(first, double.Parse(Call("RAND2", "7"), CultureInfo.InvariantCulture));
        Assert.InRange(first, 0, 1 - 1e-12);
    }

    [Theory]
    [InlineData("ASCII", "A", "65")] [InlineData("ASCII", "", "0")]
    [InlineData("CHAR2", "65", "A")] [InlineData("CHAR2", "300", null)]
    [InlineData("CHARINDEX", "b|abcb", "2")] [InlineData("CHARINDEX", "b|abcb|3", "4")] [InlineData("CHARINDEX", "z|abc", "0")]
    [InlineData("CONCAT", "a|b|c", "abc")] [InlineData("CONCAT", "x|1", "x1")]
    [InlineData("CONTAINS2", "hello|ell", "1")] [InlineData("CONTAINS2", "hello|xyz", "0")]
    [InlineData("ENDSWITH2", "hello|lo", "1")] [InlineData("ENDSWITH2", "hello|he", "0")]
    [InlineData("FORMAT", "1234.5|N2", "1,234.50")] [InlineData("FORMAT", "1234.5|N2|de-DE", "1.234,50")] [InlineData("FORMAT", "2020-01-02|yyyy/MM/dd", "2020/01/02")]
    [InlineData("INDEXOF", "hello|l", "2")] [InlineData("INDEXOF", "hello|z", "-1")]
    [InlineData("ISNULL", "a|b", "a")] [InlineData("ISNULL", "~|b", "b")]
    [InlineData("JSON_EXTRACT", "{\"a\":{\"b\":[1,2]}}|$.a.b[1]", "2")] [InlineData("JSON_EXTRACT", "{\"a\":\"x y\"}|$.a", "x y")]
    [InlineData("LEFT", "abcdef|3", "abc")] [InlineData("LEFT", "ab|5", "ab")]
    [InlineData("LEN", "abc  ", "3")] [InlineData("LEN", "", "0")]
    [InlineData("LOWER", "AbC", "abc")] [InlineData("LTRIM", "  a ", "a ")]
    [InlineData("NCHAR", "65", "A")] [InlineData("NCHAR", "8364", "€")]
    [InlineData("PATINDEX", "%ter%|interesting", "3")] [InlineData("PATINDEX", "%x%|abc", "0")]
    [InlineData("QUOTENAME", "ab]c", "[ab]]c]")] [InlineData("QUOTENAME", "abc|'", "'abc'")] [InlineData("QUOTENAME", "abc|x", null)]
    [InlineData("REPLACE2", "abcabc|b|X", "aXcaXc")] [InlineData("REPLACE2", "ABC|b|x", "AxC")]
    [InlineData("REPLICATE", "ab|3", "ababab")] [InlineData("REPLICATE", "ab|-1", null)]
    [InlineData("REVERSE", "abc", "cba")] [InlineData("RIGHT", "abcdef|2", "ef")] [InlineData("RTRIM", " a  ", " a")]
    [InlineData("SOUNDEX", "Robert", "R163")] [InlineData("SOUNDEX", "Ashcraft", "A261")]
    [InlineData("SPACE", "3", "   ")]
    [InlineData("STARTSWITH2", "hello|he", "1")] [InlineData("STARTSWITH2", "hello|lo", "0")]
    [InlineData("STR", "123.456|8|2", "  123.46")] [InlineData("STR", "123.456", "       123")] [InlineData("STR", "1234567|3", "***")]
    [InlineData("STUFF", "abcdef|2|3|XYZ", "aXYZef")] [InlineData("STUFF", "abc|5|1|x", null)]
    [InlineData("SUBSTRING2", "abcdef|2|3", "bcd")] [InlineData("SUBSTRING2", "abc|0|2", "a")]
    [InlineData("TRIM2", "  a  ", "a")] [InlineData("TRIM2", "xxaxx|x", "a")]
    [InlineData("TOSTRING", "12", "12")]
    [InlineData("UNICODE", "€uro", "8364")] [InlineData("UNICODE", "A", "65")]
    [InlineData("UPPER", "abc", "ABC")]
    [InlineData("XML_EXTRACT", "<a><b>1</b><b>2</b></a>|/a/b[2]", "2")] [InlineData("XML_EXTRACT", "<a x='7'/>|/a/@x", "7")]
    public void StringFunctions(string name, string args, string expected) { Check(name, args, expected); }

    [Theory]
    [InlineData("DATEADD2", "day|1|2020-01-31", "2020-02-01 00:00:00")] [InlineData("DATEADD2", "month|1|2020-01-31", "2020-02-29 00:00:00")]
    [InlineData("DATEDIFF2", "day|2020-01-01|2020-03-01", "60")] [InlineData("DATEDIFF2", "year|2019-12-31|2020-01-01", "1")]
    [InlineData("DATEFROMPARTS", "2020|2|29", "2020-02-29")] [InlineData("DATEFROMPARTS", "1999|12|31", "1999-12-31")]
    [InlineData("DATENAME", "month|2020-02-03", "February")] [InlineData("DATENAME", "weekday|2020-02-03", "Monday")]
    [InlineData("DATEPART", "quarter|2020-05-03", "2")] [InlineData("DATEPART", "weekday|2020-02-03", "2")] [InlineData("DATEPART", "week|2020-01-05", "2")]
    [InlineData("DATETIME2FROMPARTS", "2020|1|2|3|4|5|5|1", "2020-01-02 03:04:05.5")] [InlineData("DATETIME2FROMPARTS", "2020|1|2|3|4|5|50|3", "2020-01-02 03:04:05.050")]
    [InlineData("DATETIMEFROMPARTS", "2020|1|2|3|4|5|7", "2020-01-02 03:04:05.007")]
    [InlineData("DAY2", "2020-02-29", "29")] [InlineData("MONTH2", "2020-02-29", "2")] [InlineData("YEAR2", "2020-02-29", "2020")]
    [InlineData("EOMONTH", "2020-02-10", "2020-02-29")] [InlineData("EOMONTH", "2020-01-31|1", "2020-02-29")]
    [InlineData("ISDATE", "2020-02-30", "0")] [InlineData("ISDATE", "2020-02-29", "1")]
    [InlineData("SMALLDATETIMEFROMPARTS", "2020|1|2|3|4", "2020-01-02 03:04:00")]
    [InlineData("TIMEFROMPARTS", "3|4|5|5|1", "03:04:05.5")] [InlineData("TIMEFROMPARTS", "23|59|59|0|0", "23:59:59")]
    public void DateFunctions(string name, string args, string expected) { Check(name, args, expected); }

    [Theory]
    [InlineData("CURRENT_DATE", false)] [InlineData("CURRENT_TIMESTAMP", false)] [InlineData("GETDATE", false)]
    [InlineData("SYSDATETIME", false)] [InlineData("GETUTCDATE", true)] [InlineData("SYSUTCDATETIME", true)]
    public void ClockFunctions(string name, bool utc)
    {
        DateTime value = DateTime.Parse(Call(name, null), CultureInfo.InvariantCulture);
        DateTime now = utc ? DateTime.UtcNow : DateTime.Now;
        Assert.InRange(value, now.Date, now.AddSeconds(1));
    }

    [Theory]
    [InlineData("ABS2", "1|2", "You must set one parameter.")]
    [InlineData("ASCII", "a|b", "You must set one parameter.")]
    [InlineData("ATN2", "1", "You must set two parameters.")]
    [InlineData("PI", "1", "You must set no parameters.")]
    [InlineData("LOG", "1|2|3", "You must set from 1 to 2 parameters.")]
    [InlineData("DATEADD2", "day|1", "You must set three parameters.")]
    [InlineData("CONTAINS2", "hello", "You must set two parameters.")]
    [InlineData("CEILING2", "1.2|2", "You must set one parameter.")]
    public void WrongArgumentCountIsReported(string name, string args, string message)
    {
        Assert.Contains(message, Assert.ThrowsAny<Exception>(() => Call(name, args)).Message);
    }

    // A client-side function the server lacks (CHARINDEX) is evaluated client-side from SQL under Support Enhanced SQL, in the
    // select list and WHERE, beside a MySQL function (ABS) that stays the server's; checked against MariaDB's LOCATE.
    // Its column reports the type of the values it returns, in GetFieldType and GetSchemaTable.
    [Fact]
    public void ClientSideFunctionEvaluatedByTheEngine()
    {
        Func<string, string, List<string>> rows = (extra, sql) => {
            var list = new List<string>();
            using (var c = TestDatabase.Open(extra))
            using (var r = new System.Data.CData.MySQL.MySQLCommand(sql, c).ExecuteReader())
            {
                Type schemaType = (Type)r.GetSchemaTable().Rows[1]["DataType"];
                while (r.Read()) list.Add(r.GetName(1) + "=" + string.Join("|", Enumerable.Range(0, r.FieldCount).Select(i => Convert.ToString(r.GetValue(i), CultureInfo.InvariantCulture)))
                    + "|" + (r.GetValue(1).GetType() == r.GetFieldType(1) && schemaType == r.GetFieldType(1)));
            }
            return list;
        };
        using (var c = TestDatabase.Open())
            foreach (string sql in new[] { "DROP TABLE IF EXISTS efn_t", "CREATE TABLE efn_t (id INT PRIMARY KEY, name VARCHAR(20), v INT)", "INSERT INTO efn_t VALUES (1,'abc',-3),(2,'xyzb',4),(3,'qq',-1)" })
                TestDatabase.Execute(c, sql);
        List<string> expected = rows("", "SELECT id, LOCATE('b', name) AS p, ABS(v) FROM efn_t WHERE LOCATE('b', name) > 1 ORDER BY id");
        Assert.Equal(expected, rows("Support Enhanced SQL=true", "SELECT id, CHARINDEX('b', name) AS p, ABS(v) FROM efn_t WHERE CHARINDEX('b', name) > 1 ORDER BY id"));
        Assert.Equal(2, expected.Count);
    }
}
