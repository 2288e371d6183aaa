// Stand-in for an outside HTTP component (NativeConnection, its enums and Certificate) that is not served: it hands each request to the framework's HttpWebRequest.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography.X509Certificates;

namespace DataProvider
{
	internal enum HttpAuthSchemes { Basic, Digest, None, Ntlm, Negotiate }
	internal enum ProxyAuthSchemes { Basic, Digest, Proprietary, None, Ntlm, Negotiate }
	internal enum ProxySslTypes { Automatic, Always, Never, Tunnel }
	internal enum FirewallTypes { None, Tunnel, Socks4, Socks5 }

	internal sealed class NativeConnection
	{
		private IWriteSink sink;
		private readonly Dictionary<string, string> config = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		private readonly List<KeyValuePair<string, string>> cookies = new List<KeyValuePair<string, string>>();
		private readonly string group = Guid.NewGuid().ToString("N");
		private HttpAuthSchemes authScheme = HttpAuthSchemes.Basic;
		private ProxyAuthSchemes proxyAuthScheme = ProxyAuthSchemes.Basic;
		private string user, password, proxyServer, proxyUser, proxyPassword, firewallHost, firewallUser, firewallPassword, localHost;
		private int proxyPort, firewallPort, followRedirects = 1, timeout = 60;
		private bool proxyAuto, compression, connected;
		private FirewallTypes firewallType = FirewallTypes.None;
		private X509Certificate2 clientCert;
		private HttpWebRequest current;
		private Uri lastUri;

		public NativeConnection(IWriteSink sink) { this.sink = sink; }
		public void d(IWriteSink value) { sink = value; }
		public string dv(string setting)
		{
			int eq = setting.IndexOf('=');
			if (eq < 0) { string v; return config.TryGetValue(setting.Trim(), out v) ? v : ""; }
			string value = setting.Substring(eq + 1).Trim();
			if (value.Length > 1 && value[0] == '"' && value[value.Length - 1] == '"') value = value.Substring(1, value.Length - 2);
			config[setting.Substring(0, eq).Trim()] = value;
			return "";
		}
		public int e() { return connected ? 1 : 0; }
		public void e(string name, string value) { cookies.Add(new KeyValuePair<string, string>(name, value)); }
		public void p(HttpAuthSchemes value) { authScheme = value; }
		public void dU(string value) { user = value; }
		public void S(string value) { password = value; }
		public void a(string server, int port) { proxyServer = server; proxyPort = port; }
		public void Z(ProxyAuthSchemes value) { proxyAuthScheme = value; }
		public void dG(string value) { proxyUser = value; }
		public void dd(string value) { proxyPassword = value; }
		public void di(ProxySslTypes value) { }
		public void dO(bool value) { proxyAuto = value; }
		public void W() { firewallHost = firewallUser = firewallPassword = null; firewallPort = 0; firewallType = FirewallTypes.None; }
		public void L(string host) { firewallHost = host; }
		public void a(int port) { firewallPort = port; }
		public void K(string value) { firewallUser = value; }
		public void J(string value) { firewallPassword = value; }
		public void q(FirewallTypes value) { firewallType = value; }
		public void F(string value) { localHost = value; }
		public void i(bool value) { compression = value; }
		public void y(int value) { followRedirects = value; }
		public void dp(int seconds) { timeout = seconds; }
		public void A(int certType, string cert, string certPassword, string subject)
		{
			clientCert = File.Exists(cert) ? new X509Certificate2(cert, certPassword) : new X509Certificate2(Convert.FromBase64String(cert), certPassword);
		}
		public void U(bool graceful)
		{
			HttpWebRequest r = current;
			if (r != null) r.Abort();
			if (lastUri != null) ServicePointManager.FindServicePoint(lastUri).CloseConnectionGroup(group);
			connected = false;
		}
		private static WebProxy Proxy(string host, int port, string proxyUserName, string proxyPass)
		{
			WebProxy proxy = new WebProxy(host, port > 0 ? port : 80);
			if (!string.IsNullOrEmpty(proxyUserName)) proxy.Credentials = new NetworkCredential(proxyUserName, proxyPass);
			return proxy;
		}
		private static void SetHeader(HttpWebRequest r, string name, string value)
		{
			switch (name.ToLowerInvariant())
			{
				case "accept": r.Accept = value; break;
				case "content-type": r.ContentType = value; break;
				case "user-agent": r.UserAgent = value; break;
				case "referer": r.Referer = value; break;
				case "host": r.Host = value; break;
				case "expect": r.Expect = value; break;
				case "connection": case "content-length": break;
				default: r.Headers[name] = value; break;
			}
		}
		public byte[] Send(string method, string url, IList<KeyValuePair<string, string>> headers, byte[] body, string contentType)
		{
			Uri uri = new Uri(url);
			HttpWebRequest r = (HttpWebRequest)WebRequest.Create(uri);
			r.Method = string.IsNullOrEmpty(method) ? (body == null ? "GET" : "POST") : method.ToUpperInvariant();
			if (body == null && (r.Method == "POST" || r.Method == "PUT")) body = new byte[0];
			r.Timeout = r.ReadWriteTimeout = timeout > 0 ? timeout * 1000 : System.Threading.Timeout.Infinite;
			r.AllowAutoRedirect = followRedirects != 0;
			r.ConnectionGroupName = group;
			r.KeepAlive = !"false".Equals(dv("KeepAlive"), StringComparison.OrdinalIgnoreCase);
			r.ProtocolVersion = dv("HTTPVersion") == "1.0" ? HttpVersion.Version10 : HttpVersion.Version11;
			if (dv("UserAgent").Length > 0) r.UserAgent = dv("UserAgent");
			if (compression) r.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
			if (!string.IsNullOrEmpty(user) && authScheme != HttpAuthSchemes.None)
			{
				if (authScheme == HttpAuthSchemes.Basic)
					r.Headers[HttpRequestHeader.Authorization] = "Basic " + Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(user + ":" + password));
				else
					r.Credentials = new CredentialCache { { uri, authScheme.ToString(), new NetworkCredential(user, password) } };
			}
			if (!string.IsNullOrEmpty(proxyServer)) r.Proxy = Proxy(proxyServer, proxyPort, proxyAuthScheme == ProxyAuthSchemes.None ? null : proxyUser, proxyPassword);
			else if (!string.IsNullOrEmpty(firewallHost))
			{
				if (firewallType == FirewallTypes.Socks4 || firewallType == FirewallTypes.Socks5) throw new NotSupportedException("SOCKS firewalls are not supported by the HTTP stand-in.");
				r.Proxy = Proxy(firewallHost, firewallPort, firewallUser, firewallPassword);
			}
			else if (!proxyAuto) r.Proxy = null;
			if (dv("ProxyAuthorization").Length > 0) r.Headers["Proxy-Authorization"] = dv("ProxyAuthorization");
			if (clientCert != null) r.ClientCertificates.Add(clientCert);
			if (!string.IsNullOrEmpty(localHost))
			{
				IPAddress local = IPAddress.Parse(localHost);
				r.ServicePoint.BindIPEndPointDelegate = (sp, remote, retries) => new IPEndPoint(local, 0);
			}
			r.ServerCertificateValidationCallback = (s, cert, chain, errors) =>
			{
				bool[] accept = { errors == System.Net.Security.SslPolicyErrors.None };
				if (sink != null) sink.ReportServerCertificate(cert.GetRawCertData(), cert.Subject, cert.Issuer, errors.ToString(), accept);
				return accept[0];
			};
			r.CookieContainer = new CookieContainer();
			foreach (KeyValuePair<string, string> c in cookies) r.CookieContainer.Add(uri, new Cookie(c.Key, c.Value));
			if (headers != null) foreach (KeyValuePair<string, string> h in headers) SetHeader(r, h.Key, h.Value);
			if (!string.IsNullOrEmpty(contentType)) r.ContentType = contentType;
			current = r;
			lastUri = uri;
			HttpWebResponse response;
			try
			{
				if (body != null)
				{
					r.ContentLength = body.Length;
					using (Stream s = r.GetRequestStream()) s.Write(body, 0, body.Length);
					if (sink != null) sink.ReportData(0, body.Length, body.Length, body);
				}
				try { response = (HttpWebResponse)r.GetResponse(); }
				catch (WebException ex)
				{
					response = ex.Response as HttpWebResponse;
					if (response == null)
					{
						connected = false;
						if (sink != null) sink.ReportFailure((int)ex.Status, ex.Message);
						throw;
					}
				}
			}
			finally { current = null; }
			using (response)
			{
				int code = (int)response.StatusCode;
				if (sink != null)
				{
					sink.ReportStatusLine(response.ProtocolVersion.ToString(), code, response.StatusDescription);
					for (int k = 0; k < response.Headers.Count; k++) sink.ReportHeader(response.Headers.GetKey(k), k, response.Headers.Get(k));
					foreach (Cookie c in response.Cookies)
						sink.ReportCookie(c.Name, c.Value, c.Expires == DateTime.MinValue ? "" : c.Expires.ToUniversalTime().ToString("R"), c.Domain, c.Path, c.Secure);
				}
				MemoryStream data = new MemoryStream();
				using (Stream s = response.GetResponseStream()) s.CopyTo(data);
				byte[] result = data.ToArray();
				if (sink != null)
				{
					sink.ReportLength(result.Length);
					sink.ReportData(1, result.Length, result.Length, result);
				}
				connected = r.KeepAlive && !"close".Equals(response.Headers["Connection"], StringComparison.OrdinalIgnoreCase);
				return result;
			}
		}
	}

	internal sealed class Certificate
	{
		private byte[] encoded = new byte[0];
		public void U(byte[] value) { encoded = value ?? new byte[0]; }
		public byte[] d() { return encoded; }
		public void d(string value)
		{
			string text = value ?? "";
			if (text.Contains("-----BEGIN"))
			{
				int start = text.IndexOf("-----", text.IndexOf("-----BEGIN") + 10) + 5;
				text = text.Substring(start, text.IndexOf("-----END") - start);
			}
			encoded = Convert.FromBase64String(text.Replace("\r", "").Replace("\n", "").Replace(" ", ""));
		}
		private static string Hex(byte[] data) { return BitConverter.ToString(data).Replace("-", "").ToLowerInvariant(); }
		public string h() { using (var sha = System.Security.Cryptography.SHA1.Create()) return Hex(sha.ComputeHash(encoded)); }
		public string m() { using (var sha = System.Security.Cryptography.SHA256.Create()) return Hex(sha.ComputeHash(encoded)); }
		public string U()
		{
			string b64 = Convert.ToBase64String(new X509Certificate2(encoded).GetPublicKey());
			System.Text.StringBuilder pem = new System.Text.StringBuilder("-----BEGIN RSA PUBLIC KEY-----\r\n");
			for (int k = 0; k < b64.Length; k += 64) pem.Append(b64, k, Math.Min(64, b64.Length - k)).Append("\r\n");
			return pem.Append("-----END RSA PUBLIC KEY-----\r\n").ToString();
		}
	}
}
