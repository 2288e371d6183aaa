using System;
using System.Data.CData.MySQL;
using Xunit;

public class ConnectionStringBuilderTests
{
    [Fact]
    public void BuildsAndReadsBackTypedProperties()
    {
        var builder = new MySQLConnectionStringBuilder();
        builder.Server = "127.0.0.1";
        builder.Port = "3306";
        builder.Database = "cdatatest";
        builder.User = "cdata";
        builder.Password = "secret";
        builder.Offline = true;
        builder.QueryPassthrough = true;
        builder.SupportEnhancedSQL = false;

        var copy = new MySQLConnectionStringBuilder(builder.ConnectionString);
        Assert.Equal("127.0.0.1", copy.Server);
        Assert.Equal("3306", copy.Port);
        Assert.Equal("cdatatest", copy.Database);
        Assert.Equal("cdata", copy.User);
        Assert.Equal("secret", copy.Password);
        Assert.True(copy.Offline);
        Assert.True(copy.QueryPassthrough);
        Assert.False(copy.SupportEnhancedSQL);
        Assert.Equal("cdatatest", copy["Database"]);
    }

    [Fact]
    public void RefusesUnknownKeyword()
    {
        var builder = new MySQLConnectionStringBuilder();
        Assert.Throws<ArgumentException>(() => builder["NoSuchProperty"] = "x");
        Assert.Throws<ArgumentException>(() => { var unused = builder["NoSuchProperty"]; });
    }

    [Theory]
    [InlineData("it's")]
    [InlineData("say \"hi\"")]
    [InlineData("a;b")]
    [InlineData("it's \"both\";")]
    public void QuotedValueRoundTripsAndLogsIn(string password)
    {
        var given = new MySQLConnectionStringBuilder(TestDatabase.ConnectionString);
        string user = "csb_" + given.Database;
        using (var c = TestDatabase.Open())
            TestDatabase.Execute(c, "CREATE OR REPLACE USER '" + user + "'@'%' IDENTIFIED BY '" + password.Replace("'", "''") + "'");
        try
        {
            var built = new MySQLConnectionStringBuilder { Server = given.Server, Port = given.Port, User = user, Password = password };
            var copy = new MySQLConnectionStringBuilder(built.ConnectionString);
            Assert.Equal(password, copy.Password);
            using (var conn = new MySQLConnection(copy.ConnectionString))
            {
                conn.Open();
                Assert.StartsWith(user + "@", (string)new MySQLCommand("SELECT CURRENT_USER()", conn).ExecuteScalar());
            }
        }
        finally
        {
            using (var c = TestDatabase.Open()) TestDatabase.Execute(c, "DROP USER '" + user + "'@'%'");
        }
    }
}
