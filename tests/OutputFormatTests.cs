using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;
using System.Xml;
using DataProvider;
using Xunit;

// A script's pushed items written in each output format (FormatDispatcher and its writers).
public class OutputFormatTests : IDisposable
{
    const string Ann = "Ann & \"Co\", Ltd", Select = "SELECT id, name FROM fmt_people ORDER BY id";
    readonly string dir = Path.Combine(Path.GetTempPath(), "fmt_" + Guid.NewGuid().ToString("N"));

    public OutputFormatTests()
    {
        Directory.CreateDirectory(dir);
        const string ns = "<mirorel:script xmlns:mirorel=\"http://www.evdefen.example/ns/mirorelscript/2\" xmlns:xs=\"http://www.w3.org/2001/XMLSchema\">";
        File.WriteAllText(Path.Combine(dir, "fmt_people.rsd"), ns + "<mirorel:info title=\"People\" desc=\"The people.\"><input name=\"query\" xs:type=\"string\"/>"
            + "<attr name=\"id\" xs:type=\"int\" key=\"true\"/><attr name=\"name\" xs:type=\"string\"/></mirorel:info>"
            + "<mirorel:set item=\"_meta\" attr=\"odata:title\" value=\"People\"/><mirorel:set item=\"_meta\" attr=\"odata:serverpagingsize\" value=\"2\"/>"
            + "<mirorel:set item=\"_meta\" attr=\"odata:return_count\" value=\"2\"/><mirorel:call op=\"selectQuery\"><mirorel:push/></mirorel:call></mirorel:script>");
        File.WriteAllText(Path.Combine(dir, "fmt_sets.rsd"), ns + "<mirorel:set item=\"s\" attr=\"odata:kind\" value=\"entityset\"/>"
            + "<mirorel:set item=\"s\" attr=\"odata:name\" value=\"fmt_people\"/><mirorel:push item=\"s\"/><mirorel:set item=\"s\" attr=\"odata:name\" value=\"fmt_towns\"/><mirorel:push item=\"s\"/></mirorel:script>");
        File.WriteAllText(Path.Combine(dir, "fmt_custom.rsd"), "<mirorel:select value=\"[_input.mirorel:event]\"><mirorel:case value=\"prefix\">BEGIN;</mirorel:case>"
            + "<mirorel:case value=\"item\">[_input.id]=[_input.name];</mirorel:case><mirorel:case value=\"suffix\">END</mirorel:case></mirorel:select>");
        using (var conn = TestDatabase.Open())
        {
            TestDatabase.Execute(conn, "DROP TABLE IF EXISTS fmt_people");
            TestDatabase.Execute(conn, "CREATE TABLE fmt_people (id INT PRIMARY KEY, name VARCHAR(40))");
            TestDatabase.Execute(conn, "INSERT INTO fmt_people VALUES (1, 'Ann & \"Co\", Ltd')");
            TestDatabase.Execute(conn, "INSERT INTO fmt_people VALUES (2, 'Bob')");
        }
    }

    public void Dispose() { Directory.Delete(dir, true); }

    // Runs a script the way a host does: @-directives go through ApplyParameters (ApplyFormatAttributes);
    // a plain name is set as the format directly (the OData host's odata_action, dsdefault_json, ...).
    string Run(string format, string script = "fmt_people.rsd", string query = Select)
    {
        var engine = new ScriptEngine(dir, "fmt");
        var output = new MemoryStream();
        var dispatcher = new FormatDispatcher(null);
        ISchemaWriter call = engine.CreateExecution(dispatcher, new ResponseStream(output), new ResponseStream(new MemoryStream()));
        ScriptContext ctx = ((ScriptCall)call).GetContext();
        var p = query == null ? new Hashtable() : new Hashtable { ["connection"] = TestDatabase.ConnectionString, ["query"] = query };
        foreach (string d in format.Split('&'))
        {
            int eq = d.IndexOf('=');
            if (d.StartsWith("@")) p[eq < 0 ? d : d.Substring(0, eq)] = eq < 0 ? "" : d.Substring(eq + 1);
        }
        engine.ApplyParameters(call, p);
        if (!format.StartsWith("@")) ctx.ResponseOptions.Format = format;
        try { ctx.RunScript(script, null, null, null, null); dispatcher.Finish(ctx); }
        catch (ProviderException e) { dispatcher.Fail(ctx, e); dispatcher.Finish(ctx); }
        return Encoding.UTF8.GetString(output.ToArray());
    }

    static XmlDocument Xml(string text) { var d = new XmlDocument(); d.LoadXml(text); return d; }
    static XmlNamespaceManager Ns(XmlDocument d, string prefix, string uri) { var m = new XmlNamespaceManager(d.NameTable); m.AddNamespace(prefix, uri); return m; }
    static void Strings(object o, List<string> into)
    {
        if (o is string) into.Add((string)o);
        else if (o is IDictionary) foreach (object v in ((IDictionary)o).Values) Strings(v, into);
        else if (o is IEnumerable) foreach (object v in (IEnumerable)o) Strings(v, into);
    }

    [Theory]
    [InlineData("@html")] [InlineData("@rss")] [InlineData("@atom")] [InlineData("@soap")] [InlineData("@odata")] [InlineData("odata_action")]
    [InlineData("@phone")] [InlineData("sharepoint")]
    public void XmlFormatsHoldBothItems(string format)
    {
        XmlDocument doc = Xml(Run(format));
        foreach (string v in new[] { Ann, "Bob" })
            Assert.NotNull(doc.SelectSingleNode("//text()[.='" + v + "']|//@*[.='" + v + "']"));
    }

    [Theory]
    [InlineData("@json")] [InlineData("@callback=cb")] [InlineData("@odataj")] [InlineData("odata_action_json")]
    public void JsonFormatsHoldBothItems(string format)
    {
        string text = Run(format);
        if (format == "@callback=cb") { Assert.StartsWith("cb(", text); Assert.EndsWith(");", text); text = text.Substring(3, text.Length - 5); }
        var values = new List<string>();
        Strings(new JavaScriptSerializer().DeserializeObject(text), values);
        Assert.Contains(Ann, values);
        Assert.Contains("Bob", values);
    }

    [Theory]
    [InlineData("@csv", "id,name\n1,\"Ann & \"\"Co\"\", Ltd\"\n2,Bob")]
    [InlineData("@format=tsv", "id\tname\n1\t\"Ann & \"\"Co\"\", Ltd\"\n2\tBob")]
    [InlineData("@console", "id: 1\nname: Ann & \"Co\", Ltd\n\nid: 2\nname: Bob")]
    [InlineData("@format=fmt_custom", "BEGIN;1=Ann & \"Co\", Ltd;2=Bob;END")]
    [InlineData("@format=tsv&@a=x", "id\tname\n1\t\"Ann & \"\"Co\"\", Ltd\"\n2\tBob")]
    public void TextFormatsWriteExactRows(string format, string expected)
    {
        Assert.Equal(expected, Run(format).Trim(), ignoreLineEndingDifferences: true);
    }

    [Fact]
    public void ODataFeedHasEntriesNextLinkAndCount()
    {
        XmlDocument doc = Xml(Run("@odata"));
        XmlNamespaceManager ns = Ns(doc, "a", "http://www.w3.org/2005/Atom");
        ns.AddNamespace("m", "http://docs.oasis-open.org/odata/ns/metadata");
        ns.AddNamespace("d", "http://docs.oasis-open.org/odata/ns/data");
        Assert.Equal(new[] { "People(1)", "People(2)" }, doc.SelectNodes("/a:feed/a:entry/a:id", ns).Cast<XmlNode>().Select(n => n.InnerText));
        Assert.Equal(Ann, doc.SelectSingleNode("//a:entry[1]//d:name", ns).InnerText);
        Assert.Equal("2", doc.SelectSingleNode("/a:feed/m:count", ns).InnerText);
        Assert.Equal("People?$skip=2", doc.SelectSingleNode("/a:feed/a:link[@rel='next']/@href", ns).Value);
        File.WriteAllText(Path.Combine(dir, "fmt_pair.rsd"), File.ReadAllText(Path.Combine(dir, "fmt_people.rsd")).Replace("\"string\"/></mirorel:info>", "\"string\" key=\"true\"/></mirorel:info>"));
        Assert.Equal("People(id=2,name='Bob')", Xml(Run("@odata", "fmt_pair.rsd")).SelectSingleNode("/a:feed/a:entry[2]/a:id", ns).InnerText);
        System.Web.HttpContext.Current = new System.Web.HttpContext(new System.Web.Hosting.SimpleWorkerRequest("/", dir, "fmt.rsc/@a\"b/People", "", TextWriter.Null));
        string named;
        try { Assert.Equal("@a\"b/", Xml(Run("@odata")).DocumentElement.GetAttribute("xml:base")); named = Run("@odataj"); }
        finally { System.Web.HttpContext.Current = null; }
        Assert.Equal("@a\"b/$metadata#People", ((IDictionary)new JavaScriptSerializer().DeserializeObject(named))["@odata.context"]);
        var json = (IDictionary)new JavaScriptSerializer().DeserializeObject(Run("@odataj"));
        Assert.Equal(2, ((object[])json["value"]).Length);
        Assert.Equal(2, json["@odata.count"]);
        Assert.Equal("People?$skip=2", json["@odata.nextLink"]);
    }

    [Fact]
    public void ErrorGivesSoapFault()
    {
        XmlDocument doc = Xml(Run("@soap", query: "SELECT id FROM fmt_missing"));
        XmlNamespaceManager ns = Ns(doc, "soap", "http://schemas.xmlsoap.org/soap/envelope/");
        Assert.Equal("soap:Server", doc.SelectSingleNode("/soap:Envelope/soap:Body/soap:Fault/faultcode", ns).InnerText);
        Assert.Contains("fmt_missing' doesn't exist", doc.SelectSingleNode("//faultstring").InnerText);
        Assert.Equal(2, Xml(Run("@soap", "fmt_sets.rsd")).SelectNodes("//*[local-name()='Item']").Count);
    }

    [Theory]
    [InlineData("@wsdl", "//*[local-name()='complexType'][@name='MIRORELCallResponseItem']//*[@name='id'][@type='int']")]
    [InlineData("@wsdl", "//*[local-name()='element'][@name='MIRORELCall']//*[@name='query'][@type='string']")]
    [InlineData("@infoxml", "/*[local-name()='info'][@title='People']/attr[@name='name']")]
    [InlineData("@phoneinfo", "/*[local-name()='info'][@description='The people.']/attr[@name='id'][@key='true']")]
    [InlineData("@igoogle=info", "/Module/ModulePrefs[@title='People'][@description='The people.']")]
    [InlineData("dsmetadata", "//*[local-name()='EntityType'][@Name='People']/*[@Name='name']")]
    public void InfoDocumentsDescribeTheOp(string format, string xpath)
    {
        Assert.NotNull(Xml(Run(format, query: format == "dsmetadata" ? Select : null)).SelectSingleNode(xpath));
    }

    [Fact]
    public void InfoJsonSwaggerAndIqyDescribeTheOp()
    {
        var info = (object[])new JavaScriptSerializer().DeserializeObject(Run("@info-j", query: null));
        Assert.Equal("People", ((IDictionary)info[0])["info:title"]);
        Assert.Contains(info, o => "name".Equals(((IDictionary)o)["info:name"]) && "string".Equals(((IDictionary)o)["info:datatype"]));
        Assert.StartsWith("WEB\r\n1\r\n", Run("@xls", query: null));
        var path = (IDictionary)((IDictionary)new JavaScriptSerializer().DeserializeObject(Run("swagger")))["paths"];
        Assert.Equal("The people.", ((IDictionary)((IDictionary)path["/fmt_people.rsd"])["get"])["description"]);
    }

    [Fact]
    public void ServiceDocumentsListTheEntitySets()
    {
        XmlDocument doc = Xml(Run("dsdefault", "fmt_sets.rsd"));
        XmlNamespaceManager ns = Ns(doc, "app", "http://www.w3.org/2007/app");
        Assert.Equal(2, doc.SelectNodes("/app:service/app:workspace/app:collection[@href='fmt_people' or @href='fmt_towns']", ns).Count);
        var values = new List<string>();
        Strings(new JavaScriptSerializer().DeserializeObject(Run("dsdefault_json", "fmt_sets.rsd")), values);
        Assert.Contains("fmt_people", values);
        Assert.Contains("fmt_towns", values);
    }

    [Fact]
    public void UnknownFormatReportsInRss()
    {
        XmlDocument doc = Xml(Run("@format=fmt_nosuch"));
        Assert.Equal("Error", doc.SelectSingleNode("/rss/channel/title").InnerText);
        Assert.Equal("Feed formatter fmt_nosuch could not be found. Using rss to report error.", doc.SelectSingleNode("/rss/channel/item/description").InnerText);
    }
}
