using System;
using System.Text;

namespace DataProvider
{
	internal class CloseConnectionCommand : INamedNode
	{
		public string GetDescription()
		{
			string description = "<mirorel:info desc='Close the alive http connections.'><input name='connectionid' desc='The connection id.' required='true' /></mirorel:info>";
			return description;
		}

		public void Execute(ISchemaWriter writer)
		{
			HttpConnection.RemoveIdleConnections(writer.GetString("connectionid"));
		}
	}

	internal class HttpConnection
	{
		private static int connectionCounter = 0;

		private static TypedHashtable<string, PooledConnection> connectionPool = new TypedHashtable<string, PooledConnection>();

		private string url;
		private NativeConnection connection = null;
		private EventForwarder eventForwarder = null;
		private IWriteSink writeSink = null;
		private string poolKey = null;
		private PooledConnection pooledConnection = null;
		private string charset = "utf-8";
		private string contentType = null;
		private byte[] postData = null;
		private string urlParameterName = "URL";
		private string method = null;
		private byte[] responseData = null;
		private byte[] requestBuffer = new byte[0];
		private byte[] responseBuffer = new byte[0];
		private string responseText = null;
		private byte[] rawData = null;
		private HeaderCollection requestHeaders = new HeaderCollection();
		private HeaderCollection responseHeaders = new HeaderCollection();
		private string lastError = "";
		private string logFile = null;
		private int verbosity = 1;
		private bool hideRequestFromLog = false;
		private string connectionId = null;
		private string extraSetting = null;
		private string sslCert = null;
		private bool isPooled = false;
		private string statusText = "";
		private string httpVersion = "1.1";
		private int statusCode = 0;
		private HeaderCollection responseCookies = new HeaderCollection();
		private HeaderCollection redirectHeaders = new HeaderCollection();
		private byte[] serverCertificate = null;
		private string serverCertIssuer = "";
		private string serverCertSubject = "";

		public HttpConnection() : this(null)
		{
		}

		public HttpConnection(IValueBag settings) : this(settings, null, null)
		{
		}

		public HttpConnection(IValueBag settings, string connectionName, string suffix)
		{
			eventForwarder = new EventForwarder(this);
			string key = null;
			if (!ValueHelper.IsNullOrEmpty(connectionName) && suffix != null)
			{
				key = ValueHelper.Format("{0}:{1}", connectionName, suffix);
			}
			if (ValueHelper.IsNullOrEmpty(key))
			{
				isPooled = false;
				poolKey = null;
				connection = new NativeConnection(this.eventForwarder);
				if (settings != null)
				{
					ConfigureNew(settings);
				}
			}
			else
			{
				isPooled = true;
				poolKey = key;
				lock (connectionPool)
				{
					if (connectionPool.ContainsKey(key))
					{
						pooledConnection = connectionPool.Get(key);
						pooledConnection.Touch();
						connection = pooledConnection.Connection;
						connection.d(this.eventForwarder);
						if (settings != null)
						{
							ConfigurePooled(settings);
						}
					}
					else
					{
						connection = new NativeConnection(this.eventForwarder);
						connection.dv("KeepAlive=True");
						pooledConnection = new PooledConnection(connection);
						if (settings != null)
						{
							ConfigureNew(settings);
						}
						connectionPool.Put(key, pooledConnection);
					}
				}
			}
		}

		public bool IsConnected()
		{
			bool connected = connection.e() == 1;
			return connected;
		}

		// Sends the request (method, url, post data, headers) through the connection; an error status is raised with its code.
		public string Send(string requestMethod, string requestUrl, byte[] data, string type)
		{
			method = requestMethod;
			postData = data;
			contentType = type;
			url = requestUrl ?? url;
			responseHeaders.Clear();
			responseCookies.Clear();
			var headers = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, string>>();
			NodeEnumerator names = requestHeaders.GetKeys();
			while (names.MoveNext())
			{
				string name = (string)names.GetCurrent();
				headers.Add(new System.Collections.Generic.KeyValuePair<string, string>(name, (string)requestHeaders.Get(name)));
			}
			responseData = connection.Send(method, url, headers, postData, contentType);
			responseText = Encoding.GetEncoding(charset).GetString(responseData);
			if (statusCode >= 400)
			{
				lastError = statusCode + " " + statusText;
				throw ErrorMessages.CreateException("HttpException", "HTTP protocol error. {0} {1}", statusCode, statusText);
			}
			return responseText;
		}

		public int GetStatusCode() { return statusCode; }
		public HeaderCollection GetResponseHeaders() { return responseHeaders; }
		public HeaderCollection GetResponseCookies() { return responseCookies; }

		public static void RemoveIdleConnections(string connectionName)
		{
			IndexList<string> keysToClose = new IndexList<string>();
			lock (connectionPool)
			{
				NodeEnumerator keys = connectionPool.GetKeys();
				string prefix = connectionName + ":";
				while (keys.MoveNext())
				{
					string key = (string)keys.GetCurrent();
					PooledConnection pooled = connectionPool.Get(key);
					if (key.StartsWith(prefix) || pooled.IsExpired())
					{
						keysToClose.Add(key);
					}
				}
			}
			var enumerator = keysToClose.GetEnumerator();
			while (enumerator.MoveNext())
			{
				string key = (string)enumerator.Current;
				ClosePooledConnection(key);
			}
		}

		private void ReadUrl(IValueBag settings)
		{
			url = settings.GetValue("url");
			bool valid = url == null || url.ToLower().StartsWith("http://") || url.ToLower().StartsWith("https://");
			if (!valid)
			{
				throw ErrorMessages.CreateException("HttpException", "The url must begin with http:// or https://");
			}
		}

		private void ConfigureAuthentication(IValueBag settings)
		{
			string user = settings.GetValue("user");
			string password = settings.GetValue("password");
			string authScheme = settings.GetValue("authscheme");
			string kerberosSpn = settings.GetValue("kerberosspn");
			string kerberosRealm = settings.GetValue("kerberosrealm");
			string kerberosKdc = settings.GetValue("kerberoskdc");
			string kerberosToken = settings.GetValue("kerberostoken");
			if (!ValueHelper.IsNullOrEmpty(authScheme))
			{
				if (StringHelper.EqualsIgnoreCase(authScheme, "basic"))
				{
					connection.p(HttpAuthSchemes.Basic);
				}
				else if (StringHelper.EqualsIgnoreCase(authScheme, "digest"))
				{
					connection.p(HttpAuthSchemes.Digest);
				}
				else if (StringHelper.EqualsIgnoreCase(authScheme, "none"))
				{
					connection.p(HttpAuthSchemes.None);
				}
				else if (StringHelper.EqualsIgnoreCase(authScheme, "ntlm"))
				{
					connection.p(HttpAuthSchemes.Ntlm);
				}
				else if (StringHelper.EqualsIgnoreCase(authScheme, "negotiate"))
				{
					connection.p(HttpAuthSchemes.Negotiate);
				}
			}
			if (!ValueHelper.IsNullOrEmpty(kerberosSpn))
			{
				connection.dv("KerberosSPN=\"" + kerberosSpn + "\"");
			}
			if (!ValueHelper.IsNullOrEmpty(kerberosToken))
			{
				connection.dv("KerberosToken=\"" + kerberosToken + "\"");
			}
			if (!ValueHelper.IsNullOrEmpty(user))
			{
				connection.dU(user);
			}
			if (!ValueHelper.IsNullOrEmpty(password))
			{
				connection.S(password);
			}
		}

		private void ConfigureAdvanced(IValueBag settings)
		{
			if (settings.GetCount("internalconfig") > 0)
			{
				int count = settings.GetCount("internalconfig");
				for (int index = 0; index < count; index++)
				{
					connection.dv(settings.GetValue("internalconfig", index));
				}
			}
			string recordFile = settings.GetValue("recordtofile");
			if (!ValueHelper.IsNullOrEmpty(recordFile))
			{
				connection.dv("RecordToFile=\"" + recordFile + "\"");
			}
			if (ValueHelper.ToBool(settings.GetValue("UseManagedSecurityAPI"), false))
			{
				connection.dv("UseManagedSecurityAPI=true");
			}
			if (ValueHelper.ToBool(settings.GetValue("UsePlatformHTTP"), false))
			{
				connection.dv("UsePlatformHTTPClient=true");
				connection.dv("KeepAlive=True");
			}
			if (!ValueHelper.IsNullOrEmpty(settings.GetValue("SSLEnabledProtocols")))
			{
				connection.dv("SSLEnabledProtocols=" + settings.GetValue("SSLEnabledProtocols"));
			}
		}

		private void ReadHeaders(IValueBag settings)
		{
			if (settings.GetCount("header:name") > 0)
			{
				int nameCount = settings.GetCount("header:name");
				int valueCount = settings.GetCount("header:value");
				if (nameCount != valueCount)
				{
					throw new ConnectionException("Mismatch between header:name and header:value parameters");
				}
				for (int index = 0; index < nameCount; index++)
				{
					string name = settings.GetValue("header:name", index);
					string value = settings.GetValue("header:value", index);
					requestHeaders.Put(name, value);
				}
			}
		}

		private void ConfigureProxy(IValueBag settings)
		{
			string proxyServer = null;
			string proxyAuto = "false";
			int proxyPort = -1;
			string proxyUser = null;
			string proxyPassword = null;
			string proxyAuthScheme = null;
			string proxyAuthToken = null;
			string proxySslType = "auto";
			proxyServer = settings.GetValue("proxy_server");
			proxyAuto = settings.GetValue("proxy_auto");
			if (ValueHelper.IsNullOrEmpty(proxyAuto))
			{
				proxyAuto = "false";
			}
			else
			{
				proxyAuto = proxyAuto.ToLower();
			}
			if (!ValueHelper.IsNullOrEmpty(proxyServer) && !proxyAuto.Equals("true"))
			{
				proxyPort = ValueHelper.ToInt(settings.GetValue("proxy_port"), 0);
				proxyUser = settings.GetValue("proxy_user");
				proxyPassword = settings.GetValue("proxy_password");
				proxyAuthToken = settings.GetValue("proxy_authtoken");
				proxyAuthScheme = settings.GetValue("proxy_authscheme");
				string sslType = settings.GetValue("proxy_ssltype");
				if (sslType != null)
				{
					proxySslType = sslType;
				}
			}
			if (!ValueHelper.IsNullOrEmpty(proxyServer) && !proxyAuto.Equals("true"))
			{
				connection.a(proxyServer, proxyPort);
				if (!ValueHelper.IsNullOrEmpty(proxyAuthScheme))
				{
					if (StringHelper.EqualsIgnoreCase(proxyAuthScheme, "basic"))
					{
						connection.Z(ProxyAuthSchemes.Basic);
					}
					else if (StringHelper.EqualsIgnoreCase(proxyAuthScheme, "digest"))
					{
						connection.Z(ProxyAuthSchemes.Digest);
					}
					else if (StringHelper.EqualsIgnoreCase(proxyAuthScheme, "proprietary"))
					{
						connection.Z(ProxyAuthSchemes.Proprietary);
					}
					else if (StringHelper.EqualsIgnoreCase(proxyAuthScheme, "none"))
					{
						connection.Z(ProxyAuthSchemes.None);
					}
					else if (StringHelper.EqualsIgnoreCase(proxyAuthScheme, "ntlm"))
					{
						connection.Z(ProxyAuthSchemes.Ntlm);
					}
					else if (StringHelper.EqualsIgnoreCase(proxyAuthScheme, "negotiate"))
					{
						connection.Z(ProxyAuthSchemes.Negotiate);
					}
				}
				if (!ValueHelper.IsNullOrEmpty(proxyUser))
				{
					connection.dG(proxyUser);
				}
				if (!ValueHelper.IsNullOrEmpty(proxyPassword))
				{
					connection.dd(proxyPassword);
				}
				if (!ValueHelper.IsNullOrEmpty(proxyAuthToken))
				{
					connection.dv("ProxyAuthorization=" + proxyAuthToken);
				}
				if (StringHelper.EqualsIgnoreCase(proxySslType, "auto"))
				{
					connection.di(ProxySslTypes.Automatic);
				}
				else if (StringHelper.EqualsIgnoreCase(proxySslType, "always"))
				{
					connection.di(ProxySslTypes.Always);
				}
				else if (StringHelper.EqualsIgnoreCase(proxySslType, "never"))
				{
					connection.di(ProxySslTypes.Never);
				}
				else if (StringHelper.EqualsIgnoreCase(proxySslType, "tunnel"))
				{
					connection.di(ProxySslTypes.Tunnel);
				}
			}
			if (proxyAuto.Equals("true"))
			{
				connection.dv("RaiseProxyReadErrors=false");
				connection.dO(true);
			}
		}

		private void ConfigureFirewall(IValueBag settings)
		{
			string firewallServer = settings.GetValue("firewall_server");
			if (!ValueHelper.IsNullOrEmpty(firewallServer))
			{
				int firewallPort = ValueHelper.ToInt(settings.GetValue("firewall_port"), 0);
				string firewallUser = settings.GetValue("firewall_user");
				string firewallPassword = settings.GetValue("firewall_password");
				string firewallType = ValueHelper.H(settings.GetValue("firewall_type"), "");
				connection.W();
				connection.L(firewallServer);
				connection.a(firewallPort);
				if (!ValueHelper.IsNullOrEmpty(firewallUser))
				{
					connection.K(firewallUser);
					connection.J(firewallPassword);
				}
				if (StringHelper.EqualsIgnoreCase(firewallType, "none"))
				{
					connection.q(FirewallTypes.None);
				}
				else if (StringHelper.EqualsIgnoreCase(firewallType, "tunnel"))
				{
					connection.q(FirewallTypes.Tunnel);
				}
				else if (StringHelper.EqualsIgnoreCase(firewallType, "socks4"))
				{
					connection.q(FirewallTypes.Socks4);
				}
				else if (StringHelper.EqualsIgnoreCase(firewallType, "socks5"))
				{
					connection.q(FirewallTypes.Socks5);
				}
			}
		}

		private void ConfigureSession(IValueBag settings)
		{
			string charsetValue = settings.GetValue("charset");
			if (!ValueHelper.IsNullOrEmpty(charsetValue))
			{
				charset = charsetValue;
			}
			if (!ValueHelper.IsNullOrEmpty(settings.GetValue("verbosity")))
			{
				logFile = settings.GetValue("logfile");
				verbosity = ValueHelper.ToInt(settings.GetValue("verbosity"), 1);
				hideRequestFromLog = ValueHelper.ToBool(settings.GetValue("hiderequestfromlogfile"), false);
				connectionId = settings.GetValue("connectionid");
			}
			extraSetting = settings.GetValue("");
			sslCert = settings.GetValue("sslcert");
			if (!ValueHelper.IsNullOrEmpty(settings.GetValue("localhost")))
			{
				connection.F(settings.GetValue("localhost"));
			}
			if (!ValueHelper.IsNullOrEmpty(settings.GetValue("SSLClientCert")))
			{
				int certType = ValueHelper.lV(settings.GetValue("SSLClientCertType"));
				string clientCert = settings.GetValue("SSLClientCert");
				string certPassword = ValueHelper.IsNullOrEmpty(settings.GetValue("SSLClientCertPassword")) ? "" : settings.GetValue("SSLClientCertPassword");
				string certSubject = ValueHelper.IsNullOrEmpty(settings.GetValue("SSLClientCertSubject")) ? "*" : settings.GetValue("SSLClientCertSubject");
				if (certType == -1)
				{
					throw new ConnectionException("The OAuthJWTCertType value '" + settings.GetValue("SSLClientCertType") + "' is invalid.");
				}
				connection.A(certType, clientCert, certPassword, certSubject);
			}
		}

		private void ApplyDefaults()
		{
			connection.dv("SynchronizeEvents=false");
			connection.dv("OutBufferSize=0x10100");
			connection.dv("InBufferSize=0x10100");
			connection.dv("SSLIncludeCertChain=True");
			connection.dv("UserAgent=EvdeFen Data Provider Engine - www.evdefen.example - Accepts: gzip");
			connection.dv("HTTPVersion=1.1");
			connection.i(true);
			connection.y(1);
			connection.dp(60);
		}

		private void ConfigureNew(IValueBag settings)
		{
			ApplyDefaults();
			ReadUrl(settings);
			ConfigureAuthentication(settings);
			var cookieKeys = settings.kM("cookie:*");
			if (cookieKeys != null)
			{
				for (int index = 0; index < cookieKeys.Length; index++)
				{
					string cookieKey = cookieKeys[index];
					connection.e(StringHelper.Substring(cookieKey, 7), settings.GetValue(cookieKey));
				}
			}
			ReadHeaders(settings);
			connection.dp(ValueHelper.ToInt(settings.GetValue("timeout"), 60));
			ConfigureProxy(settings);
			ConfigureFirewall(settings);
			ConfigureAdvanced(settings);
			ConfigureSession(settings);
		}

		private void ConfigurePooled(IValueBag settings)
		{
			ReadUrl(settings);
			ReadHeaders(settings);
			ConfigureSession(settings);
		}

		private static void ClosePooledConnection(string key)
		{
			if (key != null && connectionPool.ContainsKey(key))
			{
				PooledConnection pooled = null;
				lock (connectionPool)
				{
					pooled = connectionPool.Get(key);
					connectionPool.Remove(key);
				}
				if (pooled != null && pooled.Connection != null)
				{
					try
					{
						pooled.Connection.U(false);
					}
					catch (Exception)
					{
					}
				}
			}
		}

		private void DropPooledConnection()
		{
			ClosePooledConnection(poolKey);
			poolKey = null;
			isPooled = false;
			pooledConnection = null;
		}

		internal sealed class EventForwarder : IWriteSink
		{
			public EventForwarder(HttpConnection owner) : base()
			{
				this.owner = owner;
			}
			private HttpConnection owner = null;

			public void ReportStatus(int code, string text)
			{
				if (owner.writeSink != null)
				{
					owner.writeSink.ReportStatus(code, text);
				}
				owner.statusCode = code;
				owner.statusText = text;
				TouchPool();
			}

			public void ReportHeader(string name, int code, string value)
			{
				owner.responseHeaders.Put(name, value);
				if (owner.writeSink != null)
				{
					owner.writeSink.ReportHeader(name, code, value);
				}
				TouchPool();
			}

			public void ReportFailure(int code, string text)
			{
				if (owner.writeSink != null)
				{
					owner.writeSink.ReportFailure(code, text);
				}
				owner.DropPooledConnection();
			}

			public void ReportCode(int code)
			{
				if (owner.writeSink != null)
				{
					owner.writeSink.ReportCode(code);
				}
				TouchPool();
			}

			public void ReportProgress(int code, string text)
			{
				if (owner.writeSink != null)
				{
					owner.writeSink.ReportProgress(code, text);
				}
				if (!ValueHelper.e())
				{
					owner.statusCode = code;
					owner.statusText = text;
				}
				TouchPool();
			}

			public void ReportInfo(string name, string value)
			{
				if (owner.writeSink != null)
				{
					owner.writeSink.ReportInfo(name, value);
				}
				TouchPool();
			}

			public void ReportReset(string location, bool[] accept)
			{
				if (owner.writeSink != null)
				{
					owner.writeSink.ReportReset(location, accept);
				}
				if (owner.IsConnected())
				{
					accept[0] = true;
					owner.redirectHeaders.Clear();
					owner.responseCookies.Clear();
				}
				TouchPool();
			}

			public void ReportCookie(string name, string value, string expires, string domain, string path, bool secure)
			{
				if (owner.writeSink != null)
				{
					owner.writeSink.ReportCookie(name, value, expires, domain, path, secure);
				}
				string cookie = value;
				if (!ValueHelper.IsNullOrEmpty(expires))
				{
					cookie = cookie + "; expires=" + expires;
				}
				if (!ValueHelper.IsNullOrEmpty(domain))
				{
					cookie = cookie + "; domain=" + domain;
				}
				if (!ValueHelper.IsNullOrEmpty(path))
				{
					cookie = cookie + "; path=" + path;
				}
				if (secure)
				{
					cookie += "; secure";
				}
				if (owner.responseCookies.ContainsKey(name))
				{
					if (owner.responseCookies.Get(name) is NodeList)
					{
						((NodeList)owner.responseCookies.Get(name)).Add(cookie);
					}
					else
					{
						NodeList cookies = new NodeList();
						cookies.Add((string)owner.responseCookies.Get(name));
						cookies.Add(cookie);
						owner.responseCookies.p(name);
						owner.responseCookies.Put(name, cookies);
					}
				}
				else
				{
					owner.responseCookies.Put(name, cookie);
				}
				TouchPool();
			}

			public void ReportStatusLine(string version, int code, string text)
			{
				if (owner.writeSink != null)
				{
					owner.writeSink.ReportStatusLine(version, code, text);
				}
				owner.httpVersion = version;
				owner.statusCode = code;
				owner.statusText = text;
				TouchPool();
			}

			public void ReportLength(int length)
			{
				if (owner.writeSink != null)
				{
					owner.writeSink.ReportLength(length);
				}
				TouchPool();
			}

			public void ReportData(int direction, long bytesTransferred, int percentDone, byte[] text)
			{
				if (owner.writeSink != null)
				{
					owner.writeSink.ReportData(direction, bytesTransferred, percentDone, text);
				}
				TouchPool();
			}

			public void ReportMessage(string message)
			{
				if (owner.writeSink != null)
				{
					owner.writeSink.ReportMessage(message);
				}
				TouchPool();
			}

			public void ReportServerCertificate(byte[] certEncoded, string certSubject, string certIssuer, string status, bool[] accept)
			{
				try
				{
					accept[0] = CertificateValidator.IsCertificateTrusted(owner.sslCert, owner.logFile, certEncoded, accept[0]);
				}
				catch (Exception)
				{
				}
				if (owner.writeSink != null)
				{
					owner.writeSink.ReportServerCertificate(certEncoded, certSubject, certIssuer, status, accept);
				}
				owner.serverCertificate = certEncoded;
				owner.serverCertIssuer = certIssuer;
				owner.serverCertSubject = certSubject;
				TouchPool();
			}

			private void TouchPool()
			{
				if (owner.pooledConnection != null)
				{
					owner.pooledConnection.Touch();
				}
			}
		}

		internal sealed class PooledConnection
		{
			private DateTime lastUsed;
			public NativeConnection Connection = null;
			private long idleMinutes = 20L;

			public PooledConnection(NativeConnection nativeConnection)
			{
				Connection = nativeConnection;
				Touch();
			}

			public bool IsExpired()
			{
				TimeSpan idle = System.DateTime.Now - lastUsed;
				if (idle.TotalMinutes > idleMinutes)
				{
					return true;
				}
				return false;
			}

			public void Touch()
			{
				lastUsed = System.DateTime.Now;
			}
		}
	}

	internal class ErrorMessages : IStringTransform
	{
		public static ErrorMessages Instance = new ErrorMessages();

		private TypedHashtable<string, string> translations = null;

		protected internal ErrorMessages() : base()
		{
			translations = new TypedHashtable<string, string>();

			translations.Put("The url must begin with http:// or https://", "URLは http:// または https:// から始まる必要があります。");
		}

		public string Localize(string language, string message)
		{
			string result = message;
			if (language.Equals(ResourceHelper.h))
			{
				string translated = translations.Get(message);
				if (translated != null)
				{
					result = translated;
				}
			}
			return result;
		}

		public static ProviderException CreateException(string code, string message, params object[] args)
		{
			ProviderException exception = ResourceHelper.H(Instance, code, message, args);
			return exception;
		}
	}

	internal class CertificateValidator
	{
		public static void LogCertificateDecision(string logFile, string authorizedCert, byte[] serverCert, bool accepted)
		{
			try
			{
				if (!ValueHelper.IsNullOrEmpty(logFile))
				{
					Logger2 logger = Logger2.d(logFile);
					if (logger != null)
					{
						logger.y(4, "User Authorized SSL Cert: [{0}] Server Cert: [{1}] Accepted: {2}", authorizedCert, ValueHelper.ll(serverCert), ValueHelper.AP(accepted));
					}
				}
			}
			catch (Exception)
			{
			}
		}

		public static bool IsCertificateTrusted(string sslCert, string logFile, byte[] serverCert, bool defaultAccept)
		{
			bool accepted = defaultAccept;
			string expected = "";
			try
			{
				expected = sslCert;
				if (expected == null || expected.Length <= 0 || expected.ToLower().Equals("trusted"))
				{
					LogCertificateDecision(logFile, expected, serverCert, accepted);
					return accepted;
				}
				if (expected.Equals("*"))
				{
					LogCertificateDecision(logFile, expected, serverCert, true);
					return true;
				}
				Certificate certificate = new Certificate();
				certificate.U(serverCert);
				if (StringHelper.EqualsIgnoreCase(expected, certificate.h()))
				{
					accepted = true;
				}
				else if (StringHelper.EqualsIgnoreCase(expected, certificate.m()))
				{
					accepted = true;
				}
				else if (expected.StartsWith("-----BEGIN RSA PUBLIC KEY-----"))
				{
					string publicKey = expected.Replace(" ", "\r\n");
					publicKey = publicKey.Replace("\r\nRSA\r\nPUBLIC\r\n", " RSA PUBLIC ");
					if (publicKey.StartsWith("\r"))
					{
						publicKey = StringHelper.Substring(publicKey, 1);
					}
					if (publicKey.StartsWith("\n"))
					{
						publicKey = StringHelper.Substring(publicKey, 1);
					}
					if (!publicKey.EndsWith("\r\n"))
					{
						publicKey = publicKey + "\r\n";
					}
					if (certificate.U().Equals(publicKey))
					{
						accepted = true;
					}
				}
				else if (expected.StartsWith("-----BEGIN CERTIFICATE-----"))
				{
					string pem = expected.Replace(" ", "\r\n");
					pem = pem.Replace("\r\nCERTIFICATE", " CERTIFICATE");
					if (pem.StartsWith("\r"))
					{
						pem = StringHelper.Substring(pem, 1);
					}
					if (pem.StartsWith("\n"))
					{
						pem = StringHelper.Substring(pem, 1);
					}
					if (!pem.EndsWith("\r\n"))
					{
						pem = pem + "\r\n";
					}
					ASCIIEncoding encoding = new ASCIIEncoding();
					byte[] pemBytes = encoding.GetBytes(pem);
					accepted = true;
					if (pemBytes.Length != serverCert.Length)
					{
						accepted = false;
					}
					else
					{
						for (int index = 0; index < serverCert.Length; index++)
						{
							if (serverCert[index] != pemBytes[index])
							{
								accepted = false;
								break;
							}
						}
					}
				}
				else
				{
					accepted = true;
					certificate = new Certificate();
					certificate.d(expected);
					if (certificate.d().Length != serverCert.Length)
					{
						accepted = false;
					}
					else
					{
						for (int index = 0; index < serverCert.Length; index++)
						{
							if (serverCert[index] != certificate.d()[index])
							{
								accepted = false;
								break;
							}
						}
					}
				}
			}
			catch (Exception)
			{
				accepted = false;
			}
			LogCertificateDecision(logFile, expected, serverCert, accepted);
			return accepted;
		}

		protected internal NodeList acceptedCerts = new NodeList();

		protected internal ISchemaWriter request = null;

		protected internal byte[] certificate = null;

		protected internal NodeList extraData = new NodeList();

		protected internal bool isEnabled = true;

		private string certStore = null;

		private string certStoreType = null;

		private string certPassword = null;

		private string certSubject = null;

		private string certThumbprint = null;

		private bool useSystemStore = true;
	}
}
