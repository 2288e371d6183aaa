using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using DataProvider;
using Xunit;

// A small HTTP server on 127.0.0.1 (free port); it answers each request with the handler and stops itself after a minute.
sealed class LocalHttpServer : IDisposable
{
    private readonly HttpListener listener = new HttpListener();
    private readonly Timer stopTimer;
    private readonly Func<HttpListenerRequest, string, HttpListenerResponse, string> handler;
    public readonly string Url;
    public readonly List<string> Requests = new List<string>();

    public LocalHttpServer(Func<HttpListenerRequest, string, HttpListenerResponse, string> handler)
    {
        this.handler = handler;
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Url = "http://127.0.0.1:" + port + "/";
        listener.Prefixes.Add(Url);
        listener.Start();
        stopTimer = new Timer(_ => Dispose(), null, 60000, Timeout.Infinite);
        new Thread(Serve) { IsBackground = true }.Start();
    }

    private void Serve()
    {
        while (listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = listener.GetContext(); } catch (Exception) { return; }
            string body = new StreamReader(ctx.Request.InputStream).ReadToEnd();
            lock (Requests) Requests.Add(ctx.Request.HttpMethod + " " + ctx.Request.Url.AbsolutePath);
            byte[] reply = Encoding.UTF8.GetBytes(handler(ctx.Request, body, ctx.Response));
            ctx.Response.ContentLength64 = reply.Length;
            ctx.Response.OutputStream.Write(reply, 0, reply.Length);
            ctx.Response.Close();
        }
    }

    public int Count(string request) { lock (Requests) return Requests.FindAll(r => r == request).Count; }

    public void Dispose()
    {
        stopTimer.Dispose();
        try { listener.Close(); } catch (Exception) { }
    }
}

public class HttpOAuthTests : IDisposable
{
    private readonly string dir = Path.Combine(Path.GetTempPath(), "http_" + Guid.NewGuid().ToString("N"));

    public HttpOAuthTests() { Directory.CreateDirectory(dir); }
    public void Dispose() { try { Directory.Delete(dir, true); } catch (Exception) { } }

    private const string CallScript = "<mirorel:script xmlns:mirorel=\"http://www.evdefen.example/ns/mirorelscript/2\">"
        + "<mirorel:call op=\"DataProvider.HttpRequestCommand\"><mirorel:push/></mirorel:call></mirorel:script>";

    // Runs a script file of the Location folder the way SqlDataAccessBase runs info queries (OAuthConnection does the same).
    private List<IValueBag> RunScript(System.Data.CData.MySQL.MySQLConnection conn, string file, HeaderCollection input)
    {
        var access = new MirorelDataAccess(null);
        access.SetConnection(conn.GetOpenConnection());
        var rows = access.RunInfoQuery(Path.Combine(dir, file), input, 0, AuthTrigger.None);
        var list = new List<IValueBag>();
        for (int i = 0; i < rows.GetCount(); i++) list.Add(rows.GetItem(i));
        return list;
    }

    // A script calls the HTTP op: method, body, a header, a basic-auth user and a cookie reach the server; status, headers and body come back.
    [Theory]
    [InlineData("GET", null)]
    [InlineData("POST", "name=bob")]
    public void ScriptOpSendsRequest(string method, string data)
    {
        File.WriteAllText(Path.Combine(dir, "http_call.mirorel"), CallScript);
        using (var server = new LocalHttpServer((req, body, resp) =>
        {
            resp.AddHeader("X-Reply", "yes");
            return req.HttpMethod + "|" + req.Headers["X-Test"] + "|" + req.Headers["Authorization"] + "|" + req.Headers["Cookie"] + "|" + body;
        }))
        using (var conn = TestDatabase.Open("Location=" + dir))
        {
            var input = new HeaderCollection();
            input.e("url", server.Url + "echo");
            input.e("method", method);
            if (data != null) input.e("data", data);
            input.e("header:name#", "X-Test");
            input.e("header:value#", "t1");
            input.e("user", "alice");
            input.e("password", "pw");
            input.e("cookie:sid", "abc");
            var rows = RunScript(conn, "http_call.mirorel", input);
            Assert.Single(rows);
            Assert.Equal("200", rows[0].ks("http:statuscode"));
            Assert.Equal("yes", rows[0].ks("header:x-reply"));
            Assert.Equal(method + "|t1|Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("alice:pw")) + "|sid=abc|" + data, rows[0].ks("http:content"));
        }
    }

    // An error status is raised as HttpException with the status; a script catches it by that code.
    [Fact]
    public void ErrorStatusReachesScript()
    {
        File.WriteAllText(Path.Combine(dir, "http_error.mirorel"), "<mirorel:script xmlns:mirorel=\"http://www.evdefen.example/ns/mirorelscript/2\">"
            + "<mirorel:try><mirorel:call op=\"DataProvider.HttpRequestCommand\"/>"
            + "<mirorel:catch code=\"HttpException\"><mirorel:push/></mirorel:catch></mirorel:try></mirorel:script>");
        using (var server = new LocalHttpServer((req, body, resp) => { resp.StatusCode = 404; return "no such page"; }))
        using (var conn = TestDatabase.Open("Location=" + dir))
        {
            var input = new HeaderCollection();
            input.e("url", server.Url + "missing");
            var rows = RunScript(conn, "http_error.mirorel", input);
            Assert.Single(rows);
            Assert.Equal("HttpException", rows[0].ks("mirorel:ecode"));
            Assert.Equal("HTTP protocol error. 404 Not Found", rows[0].ks("mirorel:emessage"));
        }
    }
}
