// Output formats of a script's pushed items (json, jsonp, rss, atom, console, dsmetadata, phone, sharepoint, swagger).
using System;
using System.Collections.Generic;
using System.Text;
namespace DataProvider {
    internal abstract class ItemFormatter : IStatementWriter {
        protected readonly List<ElementInfo> Items = new List<ElementInfo>();
        protected readonly StringBuilder Out = new StringBuilder();
        public virtual void Initialize(ScriptContext context) { }
        public void ProcessItem(ScriptContext context, ElementInfo item) { Items.Add(ElementInfo.B(item, false)); }
        private bool failed;
        public void Flush(ScriptContext context) { if (failed) return; Out.Length = 0; Write(context); Send(context); }
        public void WriteError(ScriptContext context, ProviderException error) { failed = true; Out.Length = 0; WriteFailure(context, error.GetCode(), ExceptionFormatter.GetMessage(error)); Send(context); }
        protected abstract void Write(ScriptContext context);
        protected abstract void WriteFailure(ScriptContext context, string code, string message);
        private void Send(ScriptContext context) { if (context.Writer != null) { context.Writer.Write(Encoding.UTF8.GetBytes(Out.ToString())); context.Writer.Flush(); } Out.Length = 0; }
        protected static List<string> Names(ElementInfo item) { List<string> r = new List<string>(); NodeList n = item.GetListOrDefault("*", false); for (int i = 0; i < n.Count(); i++) r.Add((string)n.ItemAt(i)); return r; }
        protected static List<string> Values(ElementInfo item, string name) { List<string> r = new List<string>(); NodeList n = item.GetList(name, false); if (n != null) for (int i = 0; i < n.Count(); i++) r.Add((string)n.ItemAt(i)); return r; }
        protected static string Title(ScriptContext context) { return context.PeekMeta().d("rss:title") ?? context.ResponseOptions.Title ?? context.ResponseOptions.ScriptName ?? ""; }
        protected static string Tag(string name) { StringBuilder b = new StringBuilder(); foreach (char c in name) b.Append(char.IsLetterOrDigit(c) || c == '_' || c == '-' || c == '.' ? c : '_'); return b.Length == 0 || !char.IsLetter(b[0]) ? "_" + b : b.ToString(); }
        protected static string X(string s) { return Helpers.i(s); }
    }

    internal class JsonFormatter : ItemFormatter {
        public static string y(string s) {
            if (s == null) return "";
            StringBuilder b = new StringBuilder();
            foreach (char c in s) {
                if (c == '"' || c == '\\') b.Append('\\').Append(c);
                else if (c == '\n') b.Append("\\n"); else if (c == '\r') b.Append("\\r"); else if (c == '\t') b.Append("\\t");
                else if (c < ' ') b.Append("\\u").Append(((int)c).ToString("x4"));
                else b.Append(c);
            }
            return b.ToString();
        }
        public static string F(string s) { return "true".Equals(s, StringComparison.OrdinalIgnoreCase) || "1".Equals(s) ? "true" : "false"; }
        protected void WriteItems() { Write(Out, Items); }
        public static string ToJson(List<ElementInfo> items) { StringBuilder b = new StringBuilder(); Write(b, items); return b.ToString(); }
        private static void Write(StringBuilder Out, List<ElementInfo> Items) {
            Out.Append('[');
            for (int i = 0; i < Items.Count; i++) {
                Out.Append(i > 0 ? ",{" : "{");
                List<string> names = Names(Items[i]);
                for (int n = 0; n < names.Count; n++) {
                    List<string> v = Values(Items[i], names[n]);
                    Out.Append(n > 0 ? "," : "").Append('"').Append(y(names[n])).Append("\":");
                    if (v.Count == 1) Out.Append('"').Append(y(v[0])).Append('"');
                    else { Out.Append('['); for (int k = 0; k < v.Count; k++) Out.Append(k > 0 ? "," : "").Append('"').Append(y(v[k])).Append('"'); Out.Append(']'); }
                }
                Out.Append('}');
            }
            Out.Append(']');
        }
        protected override void Write(ScriptContext context) { WriteItems(); }
        protected override void WriteFailure(ScriptContext context, string code, string message) { Out.Append("{\"error\":{\"code\":\"").Append(y(code)).Append("\",\"message\":\"").Append(y(message)).Append("\"}}"); }
    }
    internal sealed class JsonpFormatter : JsonFormatter {
        private static string Callback(ScriptContext c) { return c.ResponseOptions.Callback ?? "jsonpResponse"; }
        protected override void Write(ScriptContext context) { Out.Append(Callback(context)).Append('('); WriteItems(); Out.Append(");"); }
        protected override void WriteFailure(ScriptContext context, string code, string message) { Out.Append(Callback(context)).Append('('); base.WriteFailure(context, code, message); Out.Append(");"); }
    }

    internal sealed class RssFormatter : ItemFormatter {
        private void Fields(ElementInfo item) {
            foreach (string n in Names(item)) foreach (string v in Values(item, n)) { string t = n.StartsWith("rss:") ? Tag(n.Substring(4)) : Tag(n); Out.Append('<').Append(t).Append('>').Append(X(v)).Append("</").Append(t).Append(">\r\n"); }
        }
        protected override void Write(ScriptContext context) {
            Out.Append("<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n<rss version=\"2.0\">\r\n<channel>\r\n<title>").Append(X(Title(context))).Append("</title>\r\n");
            foreach (ElementInfo item in Items) { Out.Append("<item>\r\n"); Fields(item); Out.Append("</item>\r\n"); }
            Out.Append("</channel>\r\n</rss>");
        }
        protected override void WriteFailure(ScriptContext context, string code, string message) {
            Out.Append("<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n<rss version=\"2.0\">\r\n<channel>\r\n<title>Error</title>\r\n<item>\r\n<title>").Append(X(code)).Append("</title>\r\n<description>").Append(X(message)).Append("</description>\r\n</item>\r\n</channel>\r\n</rss>");
        }
    }

    internal sealed class AtomFormatter : ItemFormatter {
        protected override void Write(ScriptContext context) {
            Out.Append("<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n<feed xmlns=\"http://www.w3.org/2005/Atom\">\r\n<title>").Append(X(Title(context))).Append("</title>\r\n<updated>").Append(Helpers.W()).Append("</updated>\r\n");
            foreach (ElementInfo item in Items) {
                Out.Append("<entry>\r\n<title>").Append(X(item.d("rss:title") ?? "")).Append("</title>\r\n<updated>").Append(Helpers.W()).Append("</updated>\r\n<content type=\"xhtml\"><div xmlns=\"http://www.w3.org/1999/xhtml\">\r\n");
                foreach (string n in Names(item)) foreach (string v in Values(item, n)) Out.Append("<p class=\"").Append(X(n)).Append("\">").Append(X(v)).Append("</p>\r\n");
                Out.Append("</div></content>\r\n</entry>\r\n");
            }
            Out.Append("</feed>");
        }
        protected override void WriteFailure(ScriptContext context, string code, string message) {
            Out.Append("<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n<feed xmlns=\"http://www.w3.org/2005/Atom\">\r\n<title>Error</title>\r\n<entry><title>").Append(X(code)).Append("</title><summary>").Append(X(message)).Append("</summary></entry>\r\n</feed>");
        }
    }

    internal sealed class ConsoleFormatter : ItemFormatter {
        protected override void Write(ScriptContext context) {
            foreach (ElementInfo item in Items) { foreach (string n in Names(item)) Out.Append(n).Append(": ").Append(string.Join(", ", Values(item, n).ToArray())).Append("\r\n"); Out.Append("\r\n"); }
        }
        protected override void WriteFailure(ScriptContext context, string code, string message) { Out.Append("ERROR [").Append(code).Append("]: ").Append(message).Append("\r\n"); }
    }

    internal sealed class DsMetadataFormatter : ItemFormatter {
        protected override void Write(ScriptContext context) {
            string name = Tag(Title(context).Length > 0 ? Title(context) : "Item");
            Out.Append("<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n<edmx:Edmx Version=\"1.0\" xmlns:edmx=\"http://schemas.microsoft.com/ado/2007/06/edmx\">\r\n<edmx:DataServices>\r\n<Schema Namespace=\"MelmeTro\" xmlns=\"http://schemas.microsoft.com/ado/2008/09/edm\">\r\n<EntityType Name=\"").Append(name).Append("\">\r\n");
            List<string> seen = new List<string>();
            foreach (ElementInfo item in Items) foreach (string n in Names(item)) if (!seen.Contains(n)) { seen.Add(n); Out.Append("<Property Name=\"").Append(X(Tag(n))).Append("\" Type=\"Edm.String\" />\r\n"); }
            Out.Append("</EntityType>\r\n<EntityContainer Name=\"MelmeTro\" m:IsDefaultEntityContainer=\"true\" xmlns:m=\"http://schemas.microsoft.com/ado/2007/08/dataservices/metadata\">\r\n<EntitySet Name=\"").Append(name).Append("\" EntityType=\"MelmeTro.").Append(name).Append("\" />\r\n</EntityContainer>\r\n</Schema>\r\n</edmx:DataServices>\r\n</edmx:Edmx>");
        }
        protected override void WriteFailure(ScriptContext context, string code, string message) { Out.Append("<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n<error><code>").Append(X(code)).Append("</code><message>").Append(X(message)).Append("</message></error>"); }
    }

    internal sealed class PhoneFormatter : ItemFormatter {
        protected override void Write(ScriptContext context) {
            Out.Append("<!DOCTYPE html>\r\n<html><head><meta name=\"viewport\" content=\"width=device-width\" /><title>").Append(X(Title(context))).Append("</title></head><body>\r\n<ul>\r\n");
            foreach (ElementInfo item in Items) { Out.Append("<li><dl>"); foreach (string n in Names(item)) Out.Append("<dt>").Append(X(n)).Append("</dt><dd>").Append(X(string.Join(", ", Values(item, n).ToArray()))).Append("</dd>"); Out.Append("</dl></li>\r\n"); }
            Out.Append("</ul>\r\n</body></html>");
        }
        protected override void WriteFailure(ScriptContext context, string code, string message) { Out.Append("<!DOCTYPE html>\r\n<html><body><p class=\"error\">").Append(X(code)).Append(": ").Append(X(message)).Append("</p></body></html>"); }
    }

    internal sealed class SharePointFormatter : ItemFormatter {
        protected override void Write(ScriptContext context) {
            Out.Append("<xml xmlns:s=\"uuid:BDC6E3F0-6DA3-11d1-A2A3-00AA00C14882\" xmlns:dt=\"uuid:C2F41010-65B3-11d1-A29F-00AA00C14882\" xmlns:rs=\"urn:schemas-microsoft-com:rowset\" xmlns:z=\"#RowsetSchema\">\r\n<rs:data ItemCount=\"").Append(Items.Count).Append("\">\r\n");
            foreach (ElementInfo item in Items) { Out.Append("<z:row"); foreach (string n in Names(item)) Out.Append(" ows_").Append(Tag(n)).Append("=\"").Append(X(string.Join(";#", Values(item, n).ToArray()))).Append('"'); Out.Append(" />\r\n"); }
            Out.Append("</rs:data>\r\n</xml>");
        }
        protected override void WriteFailure(ScriptContext context, string code, string message) { Out.Append("<xml><error code=\"").Append(X(code)).Append("\">").Append(X(message)).Append("</error></xml>"); }
    }

    internal sealed class SwaggerFormatter : ItemFormatter {
        protected override void Write(ScriptContext context) {
            string op = context.ResponseOptions.ScriptName ?? "op";
            InfoResult info = (InfoResult)context.ResponseOptions.U.Get(op);
            Out.Append("{\"swagger\":\"2.0\",\"info\":{\"title\":\"").Append(JsonFormatter.y(Title(context))).Append("\",\"version\":\"1.0\"},\"paths\":{\"/").Append(JsonFormatter.y(op)).Append("\":{\"get\":{\"description\":\"").Append(JsonFormatter.y(info == null ? "" : info.aro)).Append("\",\"parameters\":[");
            if (info != null) for (int i = 0; i < info.Inputs.Count; i++) Out.Append(i > 0 ? "," : "").Append("{\"name\":\"").Append(JsonFormatter.y(info.Inputs[i].Name)).Append("\",\"in\":\"query\",\"type\":\"string\",\"required\":").Append(JsonFormatter.F(info.Inputs[i].d("info:required"))).Append('}');
            Out.Append("],\"responses\":{\"200\":{\"description\":\"The items.\",\"schema\":{\"type\":\"array\",\"items\":{\"type\":\"object\",\"properties\":{");
            List<string> seen = new List<string>();
            if (info != null) foreach (ElementInfo c in info.Columns) seen.Add(c.Name);
            foreach (ElementInfo item in Items) foreach (string n in Names(item)) if (!seen.Contains(n)) seen.Add(n);
            for (int i = 0; i < seen.Count; i++) Out.Append(i > 0 ? "," : "").Append('"').Append(JsonFormatter.y(seen[i])).Append("\":{\"type\":\"string\"}");
            Out.Append("}}}}}}}}}");
        }
        protected override void WriteFailure(ScriptContext context, string code, string message) { Out.Append("{\"error\":{\"code\":\"").Append(JsonFormatter.y(code)).Append("\",\"message\":\"").Append(JsonFormatter.y(message)).Append("\"}}"); }
    }

    internal static class HttpContextAccessor {
        public static IDocumentSource GetCurrent() { System.Web.HttpContext h = System.Web.HttpContext.Current; return h == null ? null : new CData.HttpDocumentSource(h); }
    }
}
namespace CData {
    using System.Web;
    using DataProvider;
    internal sealed class HttpDocumentSource : IDocumentSource, IValueReader, IDocumentWriter, IKeyValueSource {
        private readonly HttpContext ctx;
        public HttpDocumentSource(HttpContext h) { ctx = h; }
        private HttpRequest Rq { get { return ctx.Request; } }
        private HttpResponse Rs { get { return ctx.Response; } }
        public void Initialize() { }
        public string GetPath() { return Rq.Path; }
        public IValueReader GetReader() { return this; }
        public IDocumentWriter GetWriter() { return this; }
        public IKeyValueSource GetKeyValues() { return this; }
        public string GetMethod() { return Rq.HttpMethod; }
        public bool IsSecure() { return Rq.IsSecureConnection; }
        public bool IsInRole(string role) { return ctx.User != null && ctx.User.IsInRole(role); }
        public string MapPath(string path) { return ctx.Server.MapPath(path); }
        public IValueReader Q() { return this; }
        public IDocumentWriter Y() { return this; }
        public bool Y(string role) { return IsInRole(role); }
        public string X() { return Rq.UserHostAddress; }
        string IDocumentSource.X() { return GetUserName(); }
        public bool IsPost() { return Rq.HttpMethod == "POST"; }
        public bool HasParameter(string name) { return Rq.Params[name] != null; }
        public string[] GetHeaderNames() { return Rq.Headers.AllKeys; }
        public string GetHeader(string name) { return Rq.Headers[name]; }
        public string[] GetQueryNames() { return Rq.QueryString.AllKeys; }
        public string GetQueryValue(string name) { return Rq.QueryString[name]; }
        public string GetQueryString() { return Rq.Url.Query.TrimStart('?'); }
        public string GetContentType() { return Rq.ContentType; }
        public string GetRemoteAddress() { return Rq.UserHostAddress; }
        public string GetFormValue(string name) { return Rq.Form[name]; }
        public string[] GetFormNames() { return Rq.Form.AllKeys; }
        public int GetContentLength() { return Rq.ContentLength; }
        public string GetUserAgent() { return Rq.UserAgent; }
        public string GetHost() { return Rq.Url.Host; }
        public string GetUrl() { return Rq.Url.ToString(); }
        public string GetRawUrl() { return Rq.RawUrl; }
        public ResponseStream GetInputStream() { return new ResponseStream(Rq.InputStream); }
        public string GetCookie(string name) { HttpCookie c = Rq.Cookies[name]; return c == null ? null : c.Value; }
        public string[] GetCookieNames() { return Rq.Cookies.AllKeys; }
        public string[] GetHeaderValues(string name) { return Rq.Headers.GetValues(name); }
        public string GetServerVariable(string name) { return Rq.ServerVariables[name]; }
        public string GetFileName(string name) { HttpPostedFile f = Rq.Files[name]; return f == null ? null : f.FileName; }
        public string[] GetFileNames() { return Rq.Files.AllKeys; }
        public string[] GetServerVariableNames() { return Rq.ServerVariables.AllKeys; }
        public string GetUserName() { return ctx.User == null ? null : ctx.User.Identity.Name; }
        public string GetBody() { using (System.IO.StreamReader r = new System.IO.StreamReader(Rq.InputStream)) return r.ReadToEnd(); }
        public void SetPath(string path) { ctx.RewritePath(path); }
        public string A(string name) { return GetHeader(name); }
        public string k(string name) { return GetQueryValue(name); }
        public string w() { return GetRawUrl(); }
        public string d() { return GetMethod(); }
        public string g() { return Rq.Path; }
        public string v() { return Rq.ApplicationPath; }
        public void AddHeader(string name, string value) { Rs.AppendHeader(name, value); }
        public void SetHeader(string name, string value) { Rs.Headers[name] = value; }
        public void Reset() { Rs.Clear(); }
        public void SetStatus(int code, string description) { Rs.StatusCode = code; Rs.StatusDescription = description; }
        public bool IsCommitted() { return Rs.HeadersWritten || !Rs.IsClientConnected; }
        public void SetStatusCode(int code) { Rs.StatusCode = code; }
        public int GetStatusCode() { return Rs.StatusCode; }
        public void SetContentType(string contentType) { Rs.ContentType = contentType; }
        public void Write(string text) { Rs.Write(text); }
        public void Redirect(string url) { Rs.Redirect(url); }
        public void SetBuffered(bool buffered) { Rs.BufferOutput = buffered; }
        string IDocumentWriter.GetContentType() { return Rs.ContentType; }
        public int i() { return GetStatusCode(); }
        public void h(int code) { SetStatusCode(code); }
        public void H(int code, string description) { SetStatus(code, description); }
        public string[] GetKeys() { return ctx.Items.Keys is System.Collections.ICollection ? new System.Collections.Generic.List<object>(System.Linq.Enumerable.Cast<object>(ctx.Items.Keys)).ConvertAll(x => x.ToString()).ToArray() : new string[0]; }
        public string Get(string key) { object v = ctx.Items[key]; return v == null ? null : v.ToString(); }
        public void Set(string key, string value) { ctx.Items[key] = value; }
    }
}
