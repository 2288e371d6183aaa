// TCP channel to the MySQL server and the packets read from it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace DataProvider {
   internal class PacketChannel {
      private string host, sslMode = "NONE", serverCert, clientCert, clientCertPassword;
      private string fwHost, fwUser, fwPassword;
      private int port, timeout = 30, fwPort, fwType, clientCertType;
      private bool useIPv6;
      private Logger logger;
      private TcpClient client;
      private Stream stream;
      private string closedBy;

      public PacketChannel(string host, int port) { this.host = host; this.port = port; }

      public void SetHost(string value) { host = value; }
      public void SetPort(int value) { port = value; }
      public void SetOption(string option) {
         int i = option.IndexOf('=');
         if (i > 0 && StringHelper.EqualsIgnoreCase(option.Substring(0, i).Trim(), "UseIPv6")) {
            useIPv6 = StringHelper.EqualsIgnoreCase(option.Substring(i + 1).Trim(), "true");
         }
      }
      public void SetLogger(Logger value) { logger = value; }
      public void SetTimeout(int seconds) { timeout = seconds; if (client != null) client.ReceiveTimeout = timeout * 1000; }
      public void SetSslMode(string mode) { sslMode = mode; }
      public void SetClientCertificate(int type, string cert, string password, string subject) {
         clientCertType = type; clientCert = cert; clientCertPassword = password;
      }
      public void SetServerCertificate(string cert) { serverCert = cert; }
      public void SetFirewallHost(string value) { fwHost = value; }
      public void SetFirewallPort(int value) { fwPort = value; }
      public void SetFirewallType(int value) { fwType = value; }
      public void SetFirewallUser(string value) { fwUser = value; }
      public void SetFirewallPassword(string value) { fwPassword = value; }

      public void Open() {
         bool proxy = fwType != 0 && !ValueHelper.IsNullOrEmpty(fwHost);
         closedBy = null;
         client = new TcpClient(useIPv6 ? AddressFamily.InterNetworkV6 : AddressFamily.InterNetwork);
         client.NoDelay = true;
         IAsyncResult ar = client.BeginConnect(proxy ? fwHost : host, proxy ? fwPort : port, null, null);
         if (!ar.AsyncWaitHandle.WaitOne(timeout * 1000)) {
            Reset(false);
            throw new ProtocolException(1, "Connection timed out: " + host + ":" + port);
         }
         try {
            client.EndConnect(ar);
         } catch (SocketException ex) {
            Reset(false);
            throw new ProtocolException(1, "Unable to connect to " + (proxy ? fwHost + ":" + fwPort : host + ":" + port) + ". " + ex.Message);
         }
         client.ReceiveTimeout = client.SendTimeout = timeout * 1000;
         stream = client.GetStream();
         if (proxy) {
            OpenTunnel();
         }
      }

      // HTTP CONNECT tunnel (1), SOCKS4 (2) or SOCKS5 (3) through the firewall.
      private void OpenTunnel() {
         if (fwType == 1) {
            string req = "CONNECT " + host + ":" + port + " HTTP/1.1\r\nHost: " + host + ":" + port + "\r\n";
            if (!ValueHelper.IsNullOrEmpty(fwUser)) {
               req += "Proxy-Authorization: Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(fwUser + ":" + fwPassword)) + "\r\n";
            }
            Write(Encoding.ASCII.GetBytes(req + "\r\n"));
            StringBuilder resp = new StringBuilder();
            while (!resp.ToString().EndsWith("\r\n\r\n")) {
               resp.Append((char)ReadFully(1)[0]);
            }
            string status = resp.ToString().Split('\n')[0];
            if (status.IndexOf(" 200") < 0) {
               throw new ProtocolException(1, "Firewall: " + status.Trim());
            }
         } else if (fwType == 2) {
            byte[] ip = Array.Find(System.Net.Dns.GetHostAddresses(host), a => a.AddressFamily == AddressFamily.InterNetwork).GetAddressBytes();
            byte[] user = Encoding.ASCII.GetBytes(fwUser ?? "");
            MemoryStream m = new MemoryStream();
            m.Write(new byte[] { 4, 1, (byte)(port >> 8), (byte)port }, 0, 4);
            m.Write(ip, 0, 4); m.Write(user, 0, user.Length); m.WriteByte(0);
            Write(m.ToArray());
            if (ReadFully(8)[1] != 90) {
               throw new ProtocolException(1, "Firewall: SOCKS4 request rejected.");
            }
         } else {
            bool auth = !ValueHelper.IsNullOrEmpty(fwUser);
            Write(auth ? new byte[] { 5, 2, 0, 2 } : new byte[] { 5, 1, 0 });
            if (ReadFully(2)[1] == 2) {
               byte[] u = Encoding.UTF8.GetBytes(fwUser ?? ""), p = Encoding.UTF8.GetBytes(fwPassword ?? "");
               MemoryStream a = new MemoryStream();
               a.WriteByte(1); a.WriteByte((byte)u.Length); a.Write(u, 0, u.Length); a.WriteByte((byte)p.Length); a.Write(p, 0, p.Length);
               Write(a.ToArray());
               if (ReadFully(2)[1] != 0) {
                  throw new ProtocolException(1, "Firewall: SOCKS5 authentication failed.");
               }
            }
            byte[] h = Encoding.ASCII.GetBytes(host);
            MemoryStream m = new MemoryStream();
            m.Write(new byte[] { 5, 1, 0, 3, (byte)h.Length }, 0, 5);
            m.Write(h, 0, h.Length); m.WriteByte((byte)(port >> 8)); m.WriteByte((byte)port);
            Write(m.ToArray());
            byte[] r = ReadFully(4);
            if (r[1] != 0) {
               throw new ProtocolException(1, "Firewall: SOCKS5 request failed (" + r[1] + ").");
            }
            ReadFully(r[3] == 1 ? 6 : r[3] == 4 ? 18 : ReadFully(1)[0] + 2);
         }
      }

      public void Reset(bool reopen) {
         try {
            if (stream != null) stream.Close();
            if (client != null) client.Close();
         } catch (Exception) {
         }
         stream = null;
         client = null;
      }

      public void StartTls() {
         X509CertificateCollection certs = new X509CertificateCollection();
         if (!ValueHelper.IsNullOrEmpty(clientCert)) {
            if (clientCertType == 3 || clientCertType == 7) {
               certs.Add(new X509Certificate2(Convert.FromBase64String(clientCert), clientCertPassword));
            } else {
               certs.Add(new X509Certificate2(clientCert, clientCertPassword));
            }
         }
         SslStream ssl = new SslStream(stream, false, ValidateServer);
         ssl.AuthenticateAsClient(host, certs, SslProtocols.Tls12 | SslProtocols.Tls11 | SslProtocols.Tls, false);
         stream = ssl;
      }

      private bool ValidateServer(object sender, X509Certificate cert, X509Chain chain, SslPolicyErrors errors) {
         if (serverCert == "*" || errors == SslPolicyErrors.None) {
            return true;
         }
         X509Certificate2 c = new X509Certificate2(cert);
         return serverCert != null && (StringHelper.EqualsIgnoreCase(serverCert, c.Thumbprint) || serverCert.Replace("\r", "").Trim() == ToPem(c).Trim());
      }

      private static string ToPem(X509Certificate2 c) {
         return "-----BEGIN CERTIFICATE-----\n" + Convert.ToBase64String(c.RawData, Base64FormattingOptions.InsertLineBreaks).Replace("\r", "") + "\n-----END CERTIFICATE-----";
      }

      public void Send(byte[] data, bool flush) {
         if (logger != null) logger.LogHexDump(5, "Send", data, data.Length);
         Write(data);
         if (flush) stream.Flush();
      }

      private void Write(byte[] data) {
         if (stream == null) throw new ProtocolException(3, closedBy ?? "The connection is not open.");
         stream.Write(data, 0, data.Length);
      }

      // Reads one whole packet (4 byte header and payload; split packets are joined).
      internal byte[] ReadRaw() {
         byte[] head = ReadFully(4);
         int len = head[0] | head[1] << 8 | head[2] << 16;
         byte[] body = ReadFully(len);
         while (len == 0xFFFFFF) {
            byte[] h2 = ReadFully(4);
            len = h2[0] | h2[1] << 8 | h2[2] << 16;
            byte[] more = ReadFully(len), all = new byte[body.Length + len];
            Buffer.BlockCopy(body, 0, all, 0, body.Length);
            Buffer.BlockCopy(more, 0, all, body.Length, len);
            body = all;
         }
         byte[] packet = new byte[body.Length + 4];
         Buffer.BlockCopy(head, 0, packet, 0, 4);
         Buffer.BlockCopy(body, 0, packet, 4, body.Length);
         if (logger != null) logger.LogHexDump(5, "Receive", packet, packet.Length);
         return packet;
      }

      private byte[] ReadFully(int n) {
         if (stream == null) throw new ProtocolException(1, "The connection is not open.");
         byte[] b = new byte[n];
         for (int off = 0; off < n;) {
            WaitReadable();
            int r = stream.Read(b, off, n - off);
            if (r <= 0) throw new ProtocolException(1, "Cannot read bytes from the stream.");
            off += r;
         }
         return b;
      }

      // Waits for data up to the timeout by the clock (a socket wait interrupted by a signal restarts its own timeout).
      private void WaitReadable() {
         if (timeout <= 0 || !(stream is NetworkStream)) return;
         int end = Environment.TickCount + timeout * 1000;
         while (!client.Client.Poll(Math.Min(Math.Max(end - Environment.TickCount, 0), 2000000) * 1000, SelectMode.SelectRead)) {
            if (end - Environment.TickCount <= 0) {
               // the late answer would be read by the next command: the connection is closed
               Reset(false);
               closedBy = "The connection was closed by the timeout.";
               throw new ProtocolException(1, ResourceMessages.GetMessage("The operation is timeout.", new object[0]));
            }
         }
      }

      public Packet ReadPacket() {
         List<byte[]> list = new List<byte[]>();
         list.Add(ReadRaw());
         return new Packet(list);
      }

      // Sends a command and reads its whole response: OK/ERR, or result sets up to the last EOF.
      public Packet SendCommand(byte[] request, bool flush) {
         Send(request, flush);
         List<byte[]> list = new List<byte[]>();
         while (true) {
            byte[] p = ReadRaw();
            list.Add(p);
            int type = p.Length > 4 ? p[4] : MySqlErrorPacket.ErrorMarker;
            if (type == MySqlErrorPacket.ErrorMarker || type == 0xFB) break;
            if (type == 0) {
               if ((ProtocolHelper.ReadOkStatus(p) & 8) != 0) continue;
               break;
            }
            long n = ProtocolHelper.ReadLengthEncoded(p, 4);
            for (long i = 0; i <= n; i++) list.Add(ReadRaw());
            bool more = false;
            while (true) {
               byte[] r = ReadRaw();
               list.Add(r);
               if (r[4] == MySqlErrorPacket.ErrorMarker) break;
               if (r[4] == MySqlEofPacket.EofMarker && r.Length < 13) {
                  more = r.Length >= 9 && ((r[7] | r[8] << 8) & 8) != 0;
                  break;
               }
            }
            if (!more) break;
         }
         return new Packet(list);
      }
   }

   internal class Packet {
      private Queue<byte[]> pending;
      private bool hasOutput;

      public Packet(IEnumerable<byte[]> packets) { pending = new Queue<byte[]>(packets); }

      public byte[] GetData(bool next) { return pending.Count > 0 ? pending.Dequeue() : null; }
      public byte[] ReadPayload(bool next) { return GetData(next); }
      public Queue<byte[]> m() { return pending; }
      public void SetHasOutput(bool value) { hasOutput = value; }
      // True when the OK just read is followed by the result holding the output parameters.
      public bool o() { return hasOutput && pending.Count > 0; }
   }
}
