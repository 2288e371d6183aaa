using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DataProvider;
using Xunit;

// JSON and XML documents read into rows by a script (the ops JsonReadCommand / XmlReadCommand over
// JsonFlattener / XmlEventWriter), OData feeds, documents built from path/value pairs, extra-info XML.
public class JsonXmlTests
{
    const string Json = "{\"meta\":{\"page\":3},\"items\":[{\"id\":1,\"name\":\"a\",\"tags\":[\"x\",\"y\"],\"addr\":{\"city\":\"Rome\"}},"
        + "{\"id\":2,\"name\":\"b\",\"tags\":[\"z\"]}]}";
    const string Xml = "<root><meta>m</meta><item id=\"1\"><name>a</name><note><![CDATA[<b>x & y</b>]]></note><tag>t1</tag><tag>t2</tag></item>"
        + "<item id=\"2\"><name>b</name></item></root>";

    class Sink : IValueConsumer { public List<IValueBag> Items = new List<IValueBag>(); public void AddItem(IValueBag item) { Items.Add(item); } }

    // Runs a script calling the op with the given inputs, as a table script does; each pushed row as "name=v1|v2;...".
    static string RunScript(string op, params string[] inputs)
    {
        string path = Path.Combine(Path.GetTempPath(), "jsonxml_" + op + ".rsd");
        File.WriteAllText(path, "<mirorel:script xmlns:mirorel=\"http://www.vendor.example/mirorel/\"><mirorel:call op=\"DataProvider." + op
            + "\"><mirorel:push/></mirorel:call></mirorel:script>");
        SessionContext session = new SessionContext(null, null, TypeResolver.GetInstance());
        Sink sink = new Sink();
        session.p(sink);
        HeaderCollection input = new HeaderCollection();
        for (int i = 0; i < inputs.Length; i += 2) input.Put(inputs[i], inputs[i + 1]);
        session.U(input);
        session.h().Invoke(path);
        return string.Join(" / ", sink.Items.Select(r => string.Join(";", r.GetNames().Where(n => !n.StartsWith("xml:"))
            .Select(n => n + "=" + string.Join("|", r.GetValues(n))))));
    }

    [Theory]
    [InlineData("pusheachentry", "id=1;name=a;tags=x|y;addr.city=Rome / id=2;name=b;tags=z")]
    [InlineData("pushasdelimited", "id=1;name=a;tags=x,y;addr.city=Rome / id=2;name=b;tags=z")]
    [InlineData("pushwithindex", "id=1;name=a;tags.0=x;tags.1=y;addr.city=Rome / id=2;name=b;tags.0=z")]
    public void JsonRowsByRepeatPathInEachPushMode(string mode, string rows)
    {
        Assert.Equal(rows, RunScript("JsonReadCommand", "text", Json, "repeatelement", "/json/items", "pushmode", mode));
    }

    [Fact]
    public void JsonMappedAndRawColumnsAndWildcardRepeat()
    {
        Assert.Equal("id=1;tags=x|y;addrjson={\"city\":\"Rome\"};label=a / id=2;tags=z;label=b",
            RunScript("JsonReadCommand", "text", Json, "repeatelement", "/json/items", "map:label", "/json/items/name", "rawmap:addrjson", "/json/items/addr"));
        Assert.Equal("v=1 / v=2", RunScript("JsonReadCommand", "text", "{\"a\":{\"v\":1},\"b\":{\"v\":2}}", "repeatelement", "/json/*"));
    }

    [Fact]
    public void XmlRowsWithAttributesAndCData()
    {
        Assert.Equal("@id=1;name=a;note=<b>x & y</b>;tag=t1|t2 / @id=2;name=b", RunScript("XmlReadCommand", "text", Xml, "repeatelement", "/root/item"));
        Assert.Equal("name=a;note=<b>x & y</b>;tag=t1|t2;ident=1 / name=b;ident=2",
            RunScript("XmlReadCommand", "text", Xml, "repeatelement", "/root/item", "map:ident", "/root/item@id"));
        Assert.Equal("v=1 / v=2", RunScript("XmlReadCommand", "text", "<root><a><v>1</v></a><b><v>2</v></b></root>", "repeatelement", "/root/*"));
    }

    [Theory]
    [InlineData("JsonReadCommand", "{\"items\":[{\"id\":1,}", "/json/items", "Invalid JSON markup")]
    [InlineData("JsonReadCommand", "{\"items\":[{\"id\":1}", "/json/items", "Invalid JSON markup")]
    [InlineData("XmlReadCommand", "<root><item><name>a</item></root>", "/root/item", "does not match the end tag")]
    public void MalformedDocumentIsReported(string op, string text, string repeat, string error)
    {
        Assert.Contains(error, Assert.ThrowsAny<Exception>(() => RunScript(op, "text", text, "repeatelement", repeat)).Message);
    }

    [Fact]
    public void ODataVerboseEntryReadIntoItem()
    {
        ElementInfo item = new ElementInfo("entry");
        new FeedParser().ParseFeed(item, "{\"__metadata\":{\"uri\":\"http://h/People(1)\"},\"Name\":\"Ann\",\"Born\":\"\\/Date(946684800000)\\/\","
            + "\"Age\":30,\"@odata.type\":\"#People\"}", false);
        Assert.Equal("name=Ann;born=2000-01-01 00:00:00;age=30;odata:type=#People",
            string.Join(";", item.GetNames("*", false).Cast<object>().Select(n => n + "=" + item.d(n.ToString()))));
        Assert.Contains("could not parse", Assert.ThrowsAny<Exception>(() => new FeedParser().ParseFeed(new ElementInfo("e"), "{\"Name\":", false)).Message);
    }

    [Fact]
    public void DocumentsBuiltFromPathValuePairs()
    {
        XPathDocumentBuilder xml = new XPathDocumentBuilder();
        xml.SetWriteDeclaration(false);
        JsonWriter json = new JsonWriter();
        json.SetIndented(false);
        string[] pairs = { "/root/a", "1", "/root/b/c", "x<\"y", "/root/b@id", "7", "/root/d[0]", "p", "/root/d[1]", "q" };
        for (int i = 0; i < pairs.Length; i += 2)
        {
            xml.AddXPath(pairs[i], pairs[i + 1]);
            if (!pairs[i].Contains("@")) json.AddXPath(pairs[i], pairs[i + 1], pairs[i + 1] == "1" ? JsonNode.ValueNumber : JsonNode.ValueString);
        }
        Assert.Equal("<root><a>1</a><b id=\"7\"><c>x&lt;&quot;y</c></b><d>p</d><d>q</d></root>", string.Concat(xml.ToString().Split('\n').Select(l => l.Trim())));
        Assert.Equal("{\"a\":1,\"b\":{\"c\":\"x<\\\"y\"},\"d\":[\"p\",\"q\"]}", json.ToString().Replace(" ", "")); // the first step is the document itself
    }

    // The metadata cache stores extra info as <Root><Info name=..>; InfoXmlWriter reads it back.
    [Fact]
    public void ExtraInfoXmlRoundTrips()
    {
        TableInfoMapper mapper = new TableInfoMapper();
        HeaderCollection info = new HeaderCollection();
        info.Put("remarks", "a < b & \"c\"");
        info.Put("kind", "view");
        HeaderCollection read = mapper.ParseExtraInfo(mapper.SerializeExtraInfo(info));
        Assert.Equal("a < b & \"c\"", read.Get("remarks"));
        Assert.Equal("view", read.Get("kind"));
        Assert.Equal("x", mapper.ParseExtraInfo("<Root><Info name=\"k\"><![CDATA[x]]></Info></Root>").Get("k"));
    }
}
