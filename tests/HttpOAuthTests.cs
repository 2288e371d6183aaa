using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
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
    // Scripts of a database live in Location/<database> (BaseConnection.GetDataPath).
    private readonly string scripts;

    public HttpOAuthTests()
    {
        scripts = Directory.CreateDirectory(Path.Combine(dir, new System.Data.CData.MySQL.MySQLConnectionStringBuilder(TestDatabase.ConnectionString).Database)).FullName;
    }
    public void Dispose() { try { Directory.Delete(dir, true); } catch (Exception) { } }

    private static string Script(string body) { return "<mirorel:script xmlns:mirorel=\"http://www.evdefen.example/ns/mirorelscript/2\">" + body + "</mirorel:script>"; }
    private const string Call = "<mirorel:call op=\"DataProvider.HttpRequestCommand\"><mirorel:push/></mirorel:call>";

    // A .mirorel procedure with its inputs and outputs.
    private void WriteProcedure(string name, string inputs, string outputs, string body)
    {
        var info = new StringBuilder("<mirorel:info title=\"" + name + "\">");
        foreach (string i in inputs.Split(',')) info.Append("<input name=\"" + i + "\"/>");
        foreach (string o in outputs.Split(',')) info.Append("<output name=\"" + o + "\"/>");
        File.WriteAllText(Path.Combine(scripts, name + ".mirorel"), Script(info + "</mirorel:info>" + body));
    }

    // Runs EXEC on the connection; each row as column=value.
    private static List<Dictionary<string, string>> Exec(System.Data.CData.MySQL.MySQLConnection conn, string sql)
    {
        var rows = new List<Dictionary<string, string>>();
        using (var cmd = new System.Data.CData.MySQL.MySQLCommand(sql, conn))
        using (var r = cmd.ExecuteReader())
            while (r.Read())
            {
                var row = new Dictionary<string, string>();
                for (int i = 0; i < r.FieldCount; i++) row[r.GetName(i)] = Convert.ToString(r.GetValue(i));
                rows.Add(row);
            }
        return rows;
    }

    // A procedure calls the HTTP op: method, body, a header, a basic-auth user and a cookie reach the server; status, headers and body come back.
    [Theory]
    [InlineData("GET", null)]
    [InlineData("POST", "name=bob")]
    [InlineData("PUT", null)]
    public void ScriptOpSendsRequest(string method, string data)
    {
        WriteProcedure("http_call", "url,method,data,user,password,xtest,sid", "http:statuscode,header:x-reply,http:content",
            "<mirorel:set attr=\"header:name#\" value=\"X-Test\"/><mirorel:set attr=\"header:value#\" value=\"[xtest]\"/><mirorel:set attr=\"cookie:sid\" value=\"[sid]\"/>" + Call);
        using (var server = new LocalHttpServer((req, body, resp) =>
        {
            resp.AddHeader("X-Reply", "yes");
            return req.HttpMethod + "|" + req.Headers["X-Test"] + "|" + req.Headers["Authorization"] + "|" + req.Headers["Cookie"] + "|" + body;
        }))
        using (var conn = TestDatabase.Open("Location=" + dir))
        {
            var rows = Exec(conn, "EXEC http_call url = '" + server.Url + "echo', method = '" + method + "'" + (data == null ? "" : ", data = '" + data + "'")
                + ", user = 'alice', password = 'pw', xtest = 't1', sid = 'abc'");
            Assert.Single(rows);
            Assert.Equal("200", rows[0]["http:statuscode"]);
            Assert.Equal("yes", rows[0]["header:x-reply"]);
            Assert.Equal(method + "|t1|Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("alice:pw")) + "|sid=abc|" + data, rows[0]["http:content"]);
        }
    }

    // An error status is raised as HttpException with the status; a script catches it by that code.
    [Fact]
    public void ErrorStatusReachesScript()
    {
        WriteProcedure("http_error", "url", "code,message", "<mirorel:try><mirorel:call op=\"DataProvider.HttpRequestCommand\"/><mirorel:catch code=\"HttpException\">"
            + "<mirorel:set attr=\"code\" value=\"[mirorel:ecode]\"/><mirorel:set attr=\"message\" value=\"[mirorel:emessage]\"/><mirorel:push/></mirorel:catch></mirorel:try>");
        using (var server = new LocalHttpServer((req, body, resp) => { resp.StatusCode = 404; return "no such page"; }))
        using (var conn = TestDatabase.Open("Location=" + dir))
        {
            var rows = Exec(conn, "EXEC http_error url = '" + server.Url + "missing'");
            Assert.Single(rows);
            Assert.Equal("HttpException", rows[0]["code"]);
            Assert.Equal("HTTP protocol error. 404 Not Found", rows[0]["message"]);
        }
    }

    // Requests under one connectionid share a kept-alive connection; closeConnection closes it.
    [Fact]
    public void CloseConnectionClosesIdleConnection()
    {
        WriteProcedure("http_keep", "url,connectionid", "http:content", Call + Call);
        WriteProcedure("http_close", "connectionid", "success", "<mirorel:call op=\"closeConnection\"/>");
        using (var server = new LocalHttpServer((req, body, resp) => "" + req.RemoteEndPoint.Port))
        using (var conn = TestDatabase.Open("Location=" + dir))
        {
            var rows = Exec(conn, "EXEC http_keep url = '" + server.Url + "port', connectionid = 'keep1'");
            Assert.Equal(rows[0]["http:content"], rows[1]["http:content"]);
            ServicePoint point = ServicePointManager.FindServicePoint(new Uri(server.Url));
            Assert.Equal(1, point.CurrentConnections);
            Exec(conn, "EXEC http_close connectionid = 'keep1'");
            Assert.Equal(0, point.CurrentConnections);
        }
    }

    // Token scripts: POST to the server and return the token, refresh token and lifetime it sends back in headers.
    private static string TokenScript(string url, string data)
    {
        return Script("<mirorel:set item=\"req\" attr=\"url\" value=\"" + url + "\"/><mirorel:set item=\"req\" attr=\"method\" value=\"POST\"/>"
            + "<mirorel:set item=\"req\" attr=\"data\" value=\"" + data + "\"/><mirorel:call op=\"DataProvider.HttpRequestCommand\" input=\"req\">"
            + "<mirorel:set attr=\"oauthaccesstoken\" value=\"[header:x-access-token]\"/><mirorel:set attr=\"oauthrefreshtoken\" value=\"[header:x-refresh-token]\"/>"
            + "<mirorel:set attr=\"expiresin\" value=\"[header:x-expires-in]\"/><mirorel:push/></mirorel:call>");
    }

    // A token server (/token gives tok1, /refresh with refresh_token=ref1 gives tok2) and the token scripts, which live in
    // Location/<database> (BaseConnection.GetDataPath); returns the extra connection settings.
    private string StartOAuth(out LocalHttpServer server, string mode, string clientId = "OAuthClientId=app1;")
    {
        server = new LocalHttpServer((req, body, resp) =>
        {
            bool refresh = req.Url.AbsolutePath == "/refresh";
            if (refresh && body != "refresh_token=ref1") { resp.StatusCode = 400; return ""; }
            resp.AddHeader("X-Access-Token", refresh ? "tok2" : "tok1");
            resp.AddHeader("X-Refresh-Token", "ref1");
            resp.AddHeader("X-Expires-In", "3600");
            return "";
        });
        File.WriteAllText(Path.Combine(scripts, "GetOAuthAccessToken.mirorel"), TokenScript(server.Url + "token", "grant_type=[authmode]"));
        File.WriteAllText(Path.Combine(scripts, "RefreshOAuthAccessToken.mirorel"), TokenScript(server.Url + "refresh", "refresh_token=[oauthrefreshtoken]"));
        return "Location=" + dir + ";InitiateOAuth=" + mode + ";OAuthSettingsLocation=" + Settings + ";Other=\"" + clientId + "OAuthClientSecret=s1\"";
    }

    private string Settings { get { return Path.Combine(dir, "OAuthSettings.txt"); } }

    // A query on a new connection; the server behind the OAuth layer still answers.
    private static void Select(string extra)
    {
        using (var conn = TestDatabase.Open(extra))
        {
            Assert.Equal(1L, Convert.ToInt64(new System.Data.CData.MySQL.MySQLCommand("SELECT 1", conn).ExecuteScalar()));
            Assert.NotEmpty(conn.ServerVersion);
        }
    }

    // InitiateOAuth=GETANDREFRESH: the token is fetched once by GetOAuthAccessToken, kept in OAuthSettingsLocation,
    // reused by the next connection, and refreshed by RefreshOAuthAccessToken with the refresh token once it has expired.
    [Fact]
    public void OAuthTokenFetchedStoredReusedAndRefreshed()
    {
        LocalHttpServer server;
        string extra = StartOAuth(out server, "GETANDREFRESH");
        using (server)
        {
            using (var conn = TestDatabase.Open(extra))
            {
                Assert.Equal(1L, Convert.ToInt64(new System.Data.CData.MySQL.MySQLCommand("SELECT 1", conn).ExecuteScalar()));
                Assert.Equal("tok1", conn.GetOpenConnection().GetConnectionProperty("oauthaccesstoken"));
                Assert.Equal(1L, Convert.ToInt64(new System.Data.CData.MySQL.MySQLCommand("SELECT 1", conn).ExecuteScalar()));
            }
            Assert.Equal(1, server.Count("POST /token"));
            Assert.Contains("_persist_oauthaccesstoken=tok1", File.ReadAllText(Settings));
            Select(extra);
            Assert.Equal(1, server.Count("POST /token"));
            Assert.Equal(0, server.Count("POST /refresh"));
            File.WriteAllText(Settings, System.Text.RegularExpressions.Regex.Replace(File.ReadAllText(Settings), "_persist_token_timestamp=\\d+", "_persist_token_timestamp=1000"));
            File.WriteAllText(Settings + ".lock", "");
            File.SetLastWriteTimeUtc(Settings + ".lock", DateTime.UtcNow.AddHours(-1)); // a lock left behind long ago is taken over
            Select(extra);
            Assert.False(File.Exists(Settings + ".lock"));
            Assert.Equal(1, server.Count("POST /refresh"));
            Assert.Equal(1, server.Count("POST /token"));
            Assert.Contains("_persist_oauthaccesstoken=tok2", File.ReadAllText(Settings));
        }
    }

    // OFF asks for nothing; REFRESH never gets a new token, it only refreshes one whose refresh token is stored.
    [Theory]
    [InlineData("OFF", "", 0)]
    [InlineData("REFRESH", "", 0)]
    [InlineData("REFRESH", "_persist_oauthrefreshtoken=ref1", 1)]
    public void OAuthModes(string mode, string stored, int refreshes)
    {
        LocalHttpServer server;
        string extra = StartOAuth(out server, mode);
        using (server)
        {
            File.WriteAllText(Settings, stored);
            Select(extra);
            Assert.Equal(0, server.Count("POST /token"));
            Assert.Equal(refreshes, server.Count("POST /refresh"));
            Assert.Equal(refreshes == 1, File.ReadAllText(Settings).Contains("_persist_oauthaccesstoken=tok2"));
        }
    }

    // Without OAuthClientId the token is not requested and the query fails with the reason.
    [Fact]
    public void OAuthNeedsClientId()
    {
        LocalHttpServer server;
        string extra = StartOAuth(out server, "GETANDREFRESH", "");
        using (server)
        {
            var e = Assert.ThrowsAny<Exception>(() => Select(extra));
            Assert.Contains("'OAuthClientId' and 'OAuthClientSecret' are needed to initiate OAuth.", e.Message);
            Assert.Equal(0, server.Count("POST /token"));
            LocalHttpServer other;
            string given = StartOAuth(out other, "GETANDREFRESH", "OAuthAccessToken=given;");
            using (other) Select(given); // an access token given in the connection string needs no client id
        }
    }

    // Bad request settings are refused before anything is sent.
    [Theory]
    [InlineData("<mirorel:set attr=\"url\" value=\"ftp://127.0.0.1/x\"/>", "The url must begin with http:// or https://")]
    [InlineData("<mirorel:set attr=\"header:name#\" value=\"X-Test\"/>", "Mismatch between header:name and header:value parameters")]
    public void BadRequestSettingsRefused(string setting, string message)
    {
        WriteProcedure("http_bad", "url", "http:content", setting + Call);
        using (var server = new LocalHttpServer((req, body, resp) => ""))
        using (var conn = TestDatabase.Open("Location=" + dir))
        {
            var e = Assert.ThrowsAny<Exception>(() => Exec(conn, "EXEC http_bad url = '" + server.Url + "echo'"));
            Assert.Contains(message, e.Message);
            Assert.Empty(server.Requests);
        }
    }
}
