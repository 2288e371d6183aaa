/*
 * Opens and runs a database client session over a packet channel. Options collected by ApplyOption
 * stay in fields until Connect pushes them into the channel, performs the handshake, and then
 * queries server variables and collations to settle the character set, packet limit and default
 * database. Connect relies on Initialize, which the constructor calls, to have built the channel,
 * session context and logger first; Disconnect sends a quit packet and drops the session context.
 * Stored procedure parameter lists are read with SHOW CREATE, split by a lexer into
 * ProcedureParameter objects and kept in a per-connection list of ProcedureCacheEntry.
 */
using System;
using System.IO;
using System.Data;
using System.Data.Common;

namespace DataProvider {
   internal class ProtocolConnection {

      /// <summary>
      /// Picks the value converter used by every result set this class reads, then resets all
      /// connection settings through Initialize. A BaseConnection supplies its own converter;
      /// otherwise a copy of the shared ValueConverter instance is given the connection's culture.
      /// </summary>
      public ProtocolConnection(BaseConnection conn, String server, int port, String dbname, String user, String passwd) {
         prv_conn = conn;
         if (prv_conn is BaseConnection) {
            cultureInfo = ((BaseConnection)prv_conn).GetValueConverter();
         } else {
            String cultureName = prv_conn.GetConnectionProperty("culture");
            cultureInfo = ValueConverter.Instance.Clone();
            cultureInfo.SetCulture(((BaseConnection)prv_conn).GetSettings().GetCulture());
         }
         Initialize(server, port, dbname, user, passwd);
      }

      /// <summary>
      /// Resets every setting to its default and builds a fresh session context, logger, channel
      /// and procedure cache, so anything set earlier through ApplyOption is lost. Defaults include
      /// a timeout of 30, certificate subject "*", and certificate type 2, which is what
      /// ParseCertificateType returns for null.
      /// </summary>
      public void Initialize(String server, int port, String dbname, String user, String passwd) {
         prv_server.SetText(server);
         prv_port = port;
         prv_dbname.SetText(dbname);
         prv_user.SetText(user);
         prv_passwd.SetText(passwd);
         prv_charset.Clear();
         prv_maxAllowedPacket = (int)ProtocolHelper.MaxPacketSize;
         prv_SSLClientCert = null;
         prv_SSLClientCertPassword = null;
         prv_SSLClientCertSubject = "*";
         prv_SSLClientCertType = ParseCertificateType(null);
         prv_SSLServerCert = null;
         prv_firewallHost.Clear();
         prv_firewallUser.Clear();
         prv_firewallPassword.Clear();
         prv_firewallPort = 0;
         prv_firewallType = 0;
         prv_timeout = 30;
         // The session context starts with a fixed client flag set; Connect later ORs in extra
         // bits for SSL and for a named database.
         prv_connectionContext = new DatabaseConnection();
         prv_connectionContext.SetClientFlags(239237);
         prv_connectionContext.SetServerFlags(0);
         prv_serverCharsetId = 0;
         prv_traceLogger = new Logger();
         // The channel is created with the host and port known now, but Connect sets both again,
         // so later "server" and "port" options still take effect.
         prv_streamer = new PacketChannel(prv_server.GetText(), prv_port);
         prv_tableInfoCache = new IndexList<ProcedureCacheEntry>();
      }

      internal DatabaseConnection GetSession() {
         DatabaseConnection tmp = prv_connectionContext;
         return tmp;
      }

      public ValueConverter GetSettings() {
          ValueConverter tmp = cultureInfo;
          return tmp;
      }

      public String GetDatabaseName() {
         String val = prv_dbname.GetText();
         return val;
      }

      /// <summary>
      /// Stores one named option, matching the key without regard to case. Unknown keys are
      /// ignored, and a repeated key overwrites the earlier value. Numeric options fall back to a
      /// default when the text does not parse: for example "port"="abc" gives 3306 and "timeout"=""
      /// gives 30. Nothing reaches the channel until Connect runs.
      /// </summary>
      public void ApplyOption(String key, String value) {
         QueryBuilder name = new QueryBuilder();
         name.SetText(key);
         if (name.EqualsIgnoreCase("characterset")) {
            prv_charset.SetText(value);
         } else if (name.EqualsIgnoreCase("SSLClientCert")) {
            prv_SSLClientCert = value;
         } else if (name.EqualsIgnoreCase("SSLClientCertPassword")) {
            prv_SSLClientCertPassword = value;
         } else if (name.EqualsIgnoreCase("SSLClientCertSubject")) {
            prv_SSLClientCertSubject = value;
         } else if (name.EqualsIgnoreCase("SSLClientCertType")) {
            prv_SSLClientCertType = ParseCertificateType(value);
         } else if (name.EqualsIgnoreCase("SSLServerCert")) {
            prv_SSLServerCert = value;
         } else if (name.EqualsIgnoreCase("firewallhost")) {
            prv_firewallHost.SetText(value);
         } else if (name.EqualsIgnoreCase("firewalluser")) {
            prv_firewallUser.SetText(value);
         } else if (name.EqualsIgnoreCase("firewallpassword")) {
            prv_firewallPassword.SetText(value);
         } else if (name.EqualsIgnoreCase("firewallport")) {
            prv_firewallPort = ParseInt(value, 0);
         } else if (name.EqualsIgnoreCase("firewalltype")) {
            // Maps the firewall type name to a code: none 0, tunnel 1, socks4 2, socks5 3. Any
            // other text falls back to 0.
            QueryBuilder tmpFirewallType = new QueryBuilder();
            tmpFirewallType.SetText(value);
            if (tmpFirewallType.EqualsIgnoreCase("none")) {
               prv_firewallType = 0;
            } else if (tmpFirewallType.EqualsIgnoreCase("tunnel")) {
               prv_firewallType = 1;
            } else if (tmpFirewallType.EqualsIgnoreCase("socks4")) {
               prv_firewallType = 2;
            } else if (tmpFirewallType.EqualsIgnoreCase("socks5")) {
               prv_firewallType = 3;
            } else {
               prv_firewallType = 0;
            }
         } else if (name.EqualsIgnoreCase("timeout")) {
            prv_timeout = ParseInt(value, 30);
         } else if (name.EqualsIgnoreCase("logfile")) {
            // Despite the method name, AppendText replaces the logger's file name with this value;
            // logging stays off until a file name and a positive verbosity are both set.
            prv_traceLogger.AppendText(value);
         } else if (name.EqualsIgnoreCase("verbosity")) {
            prv_traceLogger.SetLevel(ParseInt(value, 0));
         } else if (name.EqualsIgnoreCase("maxlogfilesize")) {
            // The maximum log file size text is kept by the logger and only passed along when its
            // writer is first created.
            prv_traceLogger.SetFile(value);
         } else if (name.EqualsIgnoreCase("user")) {
            prv_user.SetText(value);
         } else if (name.EqualsIgnoreCase("password")) {
            prv_passwd.SetText(value);
         } else if (name.EqualsIgnoreCase("database")) {
            prv_dbname.SetText(value);
         } else if (name.EqualsIgnoreCase("port")) {
            prv_port = ParseInt(value, 3306);
         } else if (name.EqualsIgnoreCase("server")) {
            prv_server.SetText(value);
         }
      }

      /// <summary>
      /// Copies the stored options into the channel, then runs the fixed sequence open, handshake,
      /// variables, charset, context and database. The order matters: LoadCharset reads variables
      /// loaded by LoadVariables and the charset id from the handshake, and InitializeContext reads
      /// max_allowed_packet from those variables.
      /// </summary>
      public void Connect() {
         bool sslMode = false;

         PacketChannel tmpStreamer = prv_connectionContext.GetChannel();

         // The channel is attached only when the session context has none yet, so a channel
         // already set on the context is kept.
         if (tmpStreamer == null) {
            prv_connectionContext.SetChannel(prv_streamer);
         }
         // Set the IP version.
         String machineName = prv_server.GetText();

         // A colon in the host text is taken as an IPv6 address: "::1" switches IPv6 on, while
         // "db.local" leaves it off.
         if ((machineName != null) && (machineName.IndexOf(":") > -1)) {
            prv_streamer.SetOption("UseIPv6=true");
         } else {
            prv_streamer.SetOption("UseIPv6=false");
         }
         prv_streamer.SetHost(prv_server.GetText());
         prv_streamer.SetPort(prv_port);
         if (prv_traceLogger.IsEnabled()) {
            prv_streamer.SetLogger(prv_traceLogger);
         } else {
            prv_streamer.SetLogger(null);
         }
         // A timeout of zero or less is replaced with 30 seconds.
         prv_streamer.SetTimeout(prv_timeout > 0 ? prv_timeout : 30);

         /*
          * Sets the client certificate for SSL connection.
          */
         if (ValueHelper.IsNullOrEmpty(prv_SSLClientCert) == false) {
            // SSL is switched on only by a client certificate option; a server certificate given
            // alone leaves the channel in "NONE" mode.
            sslMode = true;
            prv_streamer.SetSslMode("EXPLICIT");
            if (ValueHelper.IsNullOrEmpty(prv_SSLClientCert) == false) {
               prv_streamer.SetClientCertificate(prv_SSLClientCertType, prv_SSLClientCert, prv_SSLClientCertPassword,
                                  prv_SSLClientCertSubject);
            }
            prv_streamer.SetServerCertificate(prv_SSLServerCert);
         } else {
            prv_streamer.SetSslMode("NONE");
         }

         /*
          * Sets the firewall.
          */
         if (prv_firewallHost.GetLength() > 0) {
            prv_streamer.SetFirewallHost(prv_firewallHost.GetText());
            prv_streamer.SetFirewallPort(prv_firewallPort);
            prv_streamer.SetFirewallType(prv_firewallType);
            if (prv_firewallUser.GetLength() > 0) {
               prv_streamer.SetFirewallUser(prv_firewallUser.GetText());
               prv_streamer.SetFirewallPassword(prv_firewallPassword.GetText());
            }
         }

         /*
          * Sets the client capability flags.
          */
         if (sslMode) {
            int tmpConnectionContext = prv_connectionContext.GetClientFlags();
            prv_connectionContext.SetClientFlags(tmpConnectionContext | 2048);
         }
         // With a database name set, bit 8 is added to the client flags before the handshake sends
         // them.
         if (prv_dbname.GetLength() > 0) {
            int tmpConnectionContext = prv_connectionContext.GetClientFlags();
            prv_connectionContext.SetClientFlags(tmpConnectionContext | 8);
         }

         OpenChannel();
         PerformHandshake(sslMode);   //Session authentication and initialization
         LoadVariables();  //Load variables.
         LoadCharset();  //Load charset.
         InitializeContext();

         /*
          * Change database to default database name.
          */
         if (prv_dbname.GetLength() > 0) {
            ChangeDatabase(prv_dbname.GetText());
         }
      }

      /// <summary>
      /// Logs the close, sends a quit packet on the attached channel, resets the channel and closes
      /// the session context. A failed quit is only logged, so the channel reset and context close
      /// still happen. Afterwards the context field is null, and a second call returns right after
      /// the log line.
      /// </summary>
      public void Disconnect() {
         prv_traceLogger.Log(4, "MySqlClientConnection", "Close");
         if (prv_connectionContext == null) {
            return;
         }
         PacketChannel tmpStreamer = prv_connectionContext.GetChannel();
         if (tmpStreamer != null) {
            try {
               PacketWriter out_pkt = new PacketWriter();
               ProtocolPackets.WriteQuit(out_pkt);
               SendPacket(tmpStreamer, out_pkt, (byte) 0, false);
            } catch(Exception ex) {
               prv_traceLogger.Log(3, "Error", MySqlErrorInfo.GetExceptionMessage(ex));
            }
            tmpStreamer.Reset(false);
         }
         prv_connectionContext.Close();
         prv_connectionContext = null;
      }

      /// <summary>
      /// Wraps the writer's content in a packet with the given sequence number, compressed by
      /// BuildCompressedPacket, and sends it; flush controls whether the channel pushes the data
      /// out at once.
      /// </summary>
      private static void SendPacket(PacketChannel channel, PacketWriter writer, byte sequence, bool flush) {
         byte[] data = writer.BuildCompressedPacket(sequence);
         channel.Send(data, flush);
      }

      /// <summary>
      /// Returns cached parameters when an entry matches the table, searching the list in order so
      /// the first match wins. On a miss it loads the definition from the server, stores a new
      /// entry and returns that entry's own copy of the list, which is the last element just added.
      /// A load failure throws before anything is cached.
      /// </summary>
      public IndexList<ProcedureParameter> GetProcedureParameters(EvdeFen.Sql.SqlTable table, String command) {
         
         int i = 0;
         while (i < prv_tableInfoCache.GetCount()) {
            ProcedureCacheEntry m = prv_tableInfoCache.GetAt(i);
            if (m.Matches(table)) {
               return m.GetParameters();
            }

            ++i;
         }
         IndexList<ProcedureParameter> cacheData = new IndexList<ProcedureParameter>();
         ProcedureCacheEntry tableInfo = new ProcedureCacheEntry();

         LoadProcedureParameters(table, command, cacheData);

         tableInfo.Populate(table, cacheData);
         prv_tableInfoCache.Add(tableInfo);

         return prv_tableInfoCache.GetAt(prv_tableInfoCache.GetCount() - 1).GetParameters();
      }

      /// <summary>
      /// Returns the logger only while it is enabled, so callers can test for null instead of
      /// checking the level and file themselves.
      /// </summary>
      internal Logger GetLogger() {
         Logger logger = null;
         if (prv_traceLogger.IsEnabled()) {
            logger = prv_traceLogger;
         }
         return logger;
      }

      /// <summary>
      /// Opens the packet channel.
      /// </summary>
      private void OpenChannel() {
         // The channel is reset before opening, which allows Connect to reopen a channel that was
         // used before.
         prv_streamer.Reset(true);
         prv_streamer.Open();
      }

      /// <summary>
      /// Receives the initial handshake packet and authenticates the session.
      /// </summary>
      /// <param name="sslMode">Whether the connection switches to SSL.</param>
      private void PerformHandshake(bool sslMode) {
         prv_traceLogger.Log(4, "Connection", "Handshake");
         prv_traceLogger.Log(5, "Handshake", "Start");
         try {
            // Client packets in the handshake are numbered from 1, following the server's
            // greeting. When SSL is used the SSL request takes 1 and the handshake response takes
            // 2.
            byte sequence = 1;
            Packet initialPacket = prv_streamer.ReadPacket();
            byte[] initialData = initialPacket.GetData(false);
            int initialLength = initialData.Length;
            prv_traceLogger.Log(5, "Handshake", "Initial handshake packet is received.");

            // An error reply in place of the greeting is detected by the byte at index 4 of the
            // unprocessed data; a packet of five bytes or fewer skips this check.
            if (initialData.Length > 5 && initialData[4] == MySqlErrorPacket.ErrorMarker) {
               MySqlErrorPacket error = ProtocolHelper.ReadErrorPacket(new MemoryByteReader(initialData),
                                           prv_connectionContext.GetCapabilities(), MySqlCharset.Latin1Encoding);
               prv_traceLogger.Log(5, "Handshake", error.GetDetail());
               throw ResourceMessages.CreateException("Handshake", error.GetDetail(), new object[0]);
            }

            ResultPacket handshake = new ResultPacket();
            ProtocolPackets.ReadHandshake(initialData, initialLength, handshake);
            // The server flags and server charset id come from the parsed greeting; LoadCharset
            // later uses the charset id when no character set option was given.
            prv_connectionContext.SetServerFlags(handshake.GetCount());
            prv_serverCharsetId = handshake.GetCapacity();

            PacketWriter writer;
            if (sslMode) {
               writer = new PacketWriter();
               // In SSL mode a short request carrying the client flags is sent first, and TLS is
               // started on the channel before the full response with credentials is written.
               ProtocolPackets.WriteHandshakeHeader(prv_connectionContext.GetClientFlags(), prv_maxAllowedPacket, writer);
               prv_traceLogger.Log(5, "Handshake", "SSL request packet is sending.");
               SendPacket(prv_streamer, writer, sequence++, false);
               prv_traceLogger.Log(5, "Handshake", "Switching SSL mode.");
               prv_streamer.StartTls();
               prv_traceLogger.Log(5, "Handshake", "SSL Mode ready.");
            }

            writer = new PacketWriter();
            byte[] scramble = handshake.GetBuffer();
            ProtocolPackets.WriteHandshakeResponse(handshake.GetText(), scramble, prv_connectionContext.GetCharsetId(),
                                                   prv_connectionContext.GetCapabilities(),
                                                   prv_connectionContext.GetClientFlags(), prv_maxAllowedPacket,
                                                   prv_user.GetText(), prv_passwd.GetText(), prv_dbname.GetText(),
                                                   writer);
            prv_traceLogger.Log(5, "Handshake", "Handshake response packet is sending.");
            SendPacket(prv_streamer, writer, sequence++, true);

            Packet responsePacket = prv_streamer.ReadPacket();
            byte[] responseData = responsePacket.GetData(true);
            int responseLength = responseData.Length;
            int responseType = ProtocolPackets.ReadPacketType(responseData, responseLength);

            // A response type of 0 means the server accepted the login; the error marker and every
            // other type throw.
            if (responseType == 0) {
               prv_traceLogger.Log(5, "Handshake", "Handshake OK.");
            } else if (responseType == MySqlErrorPacket.ErrorMarker) {
               MySqlErrorPacket error = new MySqlErrorPacket();
               ProtocolPackets.ReadStmtPrepareOk(responseData, responseLength, prv_connectionContext.GetCapabilities(),
                                                 prv_connectionContext.GetEncoding(), error);
               String detail = error.GetDetail();
               prv_traceLogger.Log(3, "Error", detail);
               throw new ProviderException("Handshake", error.FormatError());
            } else {
               String detail = "Response: Unexpected packet from server.";
               prv_traceLogger.Log(3, "Error", detail);
               throw ResourceMessages.CreateException("Handshake", "Invalid response packet from server.", new object[0]);
            }
         } catch (Exception ex) {
            // Every failure inside the handshake, including the exceptions thrown above, is
            // rethrown as a ProviderException tagged "Handshake" with the original message text.
            throw new ProviderException("Handshake", MySqlErrorInfo.GetExceptionMessage(ex));
         }
      }

      /// <summary>
      /// Loads the variables.
      /// </summary>
      private void LoadVariables() {
         prv_traceLogger.Log(4, "Connection", "Loading variables.");

         // Rows are read through a result set that has no statement and uses this connection's
         // value converter.
         MySqlResultSet row = new MySqlResultSet((EvdeFen.Sql.SqlStatement) null, cultureInfo);

         StatementBase2 smt = new StatementBase2();
         smt.Initialize(prv_connectionContext, "SHOW VARIABLES", prv_traceLogger);
         smt.Execute(row);

         while(row.Next()) {
            String key = (String) row.GetValue(0, 16);
            String val = (String) row.GetValue(1, 16);

            // Rows whose name or value comes back null are skipped, so GetVariable returns null
            // for them, as it does for names the server never sent.
            if ((key != null) && (val != null)) {
               prv_connectionContext.SetVariable(key, val);
            }
         }
      }

      /// <summary>
      /// Loads the charset.
      /// </summary>
      private void LoadCharset() {
         prv_traceLogger.Log(4, "Connection", "Loading charset.");

         MySqlResultSet row = new MySqlResultSet((EvdeFen.Sql.SqlStatement) null, cultureInfo);

         StatementBase2 smt = new StatementBase2();
         smt.Initialize(prv_connectionContext, "SHOW COLLATION", prv_traceLogger);
         smt.Execute(row);

         // Each SHOW COLLATION row registers its id (column 2) against its charset name (column
         // 1), so the server charset id from the handshake can be turned into a name.
         while(row.Next()) {
            object id = row.GetValue(2, 11);
            String charsetName = (String) row.GetValue(1, 16);

            if (charsetName != null && id != null) {
               prv_connectionContext.AddCharset((int) id, charsetName);
            }
         }
         QueryBuilder charsetName2 = new QueryBuilder();
         charsetName2.SetText(prv_charset.GetText());

         // An explicit "characterset" option wins. Otherwise the server's charset is used only if
         // its name starts with "utf8": a server id mapped to "utf8mb4" is kept, while one mapped
         // to "latin1" is replaced by MySqlProviderInfo.DefaultCharset.
         if (charsetName2.GetLength() == 0) {
            charsetName2.SetText(prv_connectionContext.GetCharsetName(prv_serverCharsetId));
            if (!charsetName2.GetText().StartsWith("utf8")) {
               charsetName2.SetText(MySqlProviderInfo.DefaultCharset);
            }
         }

         String characterSetClient = prv_connectionContext.GetVariable("character_set_client");
         String characterSetConnection = prv_connectionContext.GetVariable("character_set_connection");

         if (charsetName2.GetLength() > 0) {
            // SET NAMES is skipped when each of character_set_client and character_set_connection
            // is either missing or already matches the chosen charset; a mismatch in either one
            // sends it.
            if (((characterSetClient == null) || (charsetName2.Matches(characterSetClient))) &&
                ((characterSetConnection == null) || (charsetName2.Matches(characterSetConnection)))
               ) {
               // "SET NAMES" is not needed.
            } else {
               StatementBase2 smt2 = new StatementBase2();
               QueryBuilder quotedCharset = new QueryBuilder();
               quotedCharset.SetText(charsetName2.GetText());
               ProtocolPackets.QuoteIdentifier(quotedCharset);
               QueryBuilder s = new QueryBuilder();
               s.SetText("SET NAMES ");
               s.Append(quotedCharset.GetText());
               smt2.Initialize(prv_connectionContext, s.GetText(), prv_traceLogger);
               smt2.ExecuteStatement(null, false);
            }
         }
         {
            // This statement runs on every connect, whether or not SET NAMES was sent.
            StatementBase2 smt3 = new StatementBase2();
            QueryBuilder s = new QueryBuilder();
            s.SetText("SET character_set_results=NULL");
            smt3.Initialize(prv_connectionContext, s.GetText(), prv_traceLogger);
            smt3.ExecuteStatement(null, false);
         }
         // The chosen name is recorded as both the client and the connection charset, whether or
         // not SET NAMES was actually executed.
         prv_connectionContext.SetClientCharset(charsetName2.GetText());
         prv_connectionContext.SetConnectionCharset(charsetName2.GetText());
      }

      private void InitializeContext() {
         prv_traceLogger.Log(4, "Connection", "Initializing context.");
         // Replaces the packet limit with the server's max_allowed_packet; a missing or
         // non-numeric value restores ProtocolHelper.MaxPacketSize.
         prv_maxAllowedPacket = ParseInt(prv_connectionContext.GetVariable("max_allowed_packet"), (int)ProtocolHelper.MaxPacketSize);
      }

      /// <summary>
      /// Sends USE with the identifier quoted and then records that quoted text as the current
      /// database. An empty name does nothing and sends no statement.
      /// </summary>
      private void ChangeDatabase(String Database) {
         StatementBase2 smt = new StatementBase2();
         QueryBuilder query = new QueryBuilder();

         QueryBuilder dbName = new QueryBuilder();
         dbName.SetText(Database);
         if (dbName.GetLength() > 0) {
            ProtocolPackets.QuoteIdentifier(dbName);
            query.SetText("USE ");
            query.Append(dbName.GetText());
            smt.Initialize(prv_connectionContext, query.GetText(), prv_traceLogger);
            smt.ExecuteStatement(null, false);
            prv_connectionContext.SetDatabase(dbName.GetText());
         }
      }

      /// <summary>
      /// Converts to integer from string.
      /// </summary>
      /// <param name="oValue">The text to convert.</param>
      /// <param name="iDefault">The value returned when the text is not a number.</param>
      /// <returns>The converted value.</returns>
      private int ParseInt(string oValue, int iDefault) {
         // Any parse failure returns the default: null, empty text, "abc" and an overflowing
         // "99999999999" all give iDefault, while "3307" gives 3307.
         try {
            return int.Parse(oValue);
         } catch (System.Exception) {
            return iDefault;
         }
      }

      /// <summary>
      /// Loads the parameters of a stored procedure or function.
      /// </summary>
      /// <param name="table">The procedure.</param>
      /// <param name="command">The object type, as used in SHOW CREATE.</param>
      /// <param name="cacheData">The list that receives the parameters.</param>
      private void LoadProcedureParameters(EvdeFen.Sql.SqlTable table, string command, IndexList<ProcedureParameter> cacheData)
      {
         // Builds a statement such as SHOW CREATE PROCEDURE followed by the name from
         // GetFullName('`').
         QueryBuilder smt = new QueryBuilder();

         smt.SetText("SHOW CREATE ");
         smt.Append(command);
         smt.Append(" ");
         smt.Append(table.GetFullName('`'));

         // The target list is emptied first, so it ends up holding only this definition's
         // parameters.
         cacheData.Clear();

         StatementBase2 query = new StatementBase2();
         query.Initialize(prv_connectionContext, smt.GetText(), GetTraceLogger());
         MySqlResultSet row = new MySqlResultSet((EvdeFen.Sql.SqlStatement) null, cultureInfo);
         query.Execute(row);

         // The definition text is read from column 2 of the first row. If there is no row, or that
         // column is empty, the procedure is reported as unknown.
         if (row.Next() == true) {
            String val = (String) row.GetValue(2, 16);
            if (ValueHelper.IsNullOrEmpty(val) == true) {
               throw ResourceMessages.CreateException("CallSP", "Unknown store procedure '{0}'.", new object[] { table.GetFullName() });
            }
            ParseParameters(val, cacheData);
         }
         else
         {
            throw ResourceMessages.CreateException("CallSP", "Unknown store procedure '{0}'.", new object[] { table.GetFullName() });
         }
      }

      private Logger GetTraceLogger()
      {
         Logger logger = null;
         if (prv_traceLogger.IsEnabled()) {
            logger = prv_traceLogger;
         }
         return logger;
      }

      /// <summary>
      /// Wraps lexer failures in a ProviderException tagged "CallSP", so parse errors surface the
      /// same way as other procedure lookup errors.
      /// </summary>
      private SqlToken NextToken(SqlLexer lexer)
      {
         try {
            return lexer.NextToken();
         } catch (System.Exception ex) {
            throw new ProviderException("CallSP", MySqlErrorInfo.GetExceptionMessage(ex));
         }
      }

      /// <summary>
      /// Parses the parameter list of a procedure or function definition.
      /// </summary>
      /// <param name="definition">The CREATE statement.</param>
      /// <param name="cacheData">The list that receives the parameters.</param>
      private void ParseParameters(string definition, IndexList<ProcedureParameter> cacheData)
      {
         SqlLexer lexer = new SqlLexer(definition);
         SqlToken token;
         bool found = false;

         while (!lexer.IsAtEnd()) {
            token = NextToken(lexer);
            if (token.Equals("PROCEDURE") || token.Equals("FUNCTION")) {
               found = true;
               break;
            }
         }
         if (!found) {
            throw ResourceMessages.CreateException("CallSP", "No 'PROCEDURE' or 'FUNCTION' defines.", new object[0]);
         }

         found = false;
         while (!lexer.IsAtEnd()) {
            token = NextToken(lexer);
            if (token.Equals("(")) {
               found = true;
               break;
            }
         }
         if (!found) {
            return;
         }

         while (!lexer.IsAtEnd()) {
            QueryBuilder direction = new QueryBuilder();
            QueryBuilder paramName = new QueryBuilder();
            QueryBuilder typeName = new QueryBuilder();

            token = NextToken(lexer);
            if (token.Equals("IN") || token.Equals("OUT") || token.Equals("INOUT")) {
               direction.SetText(token.Text);
               token = NextToken(lexer);
            } else {
               // A ")" where a parameter should start ends the list; this covers an empty list
               // such as "()".
               if (token.Equals(")")) {
                  return;
               }
               // A parameter written without IN, OUT or INOUT defaults to IN.
               direction.SetText("IN");
            }
            paramName.SetText(token.Text);
            token = NextToken(lexer);
            typeName.SetText(token.Text);
            token = NextToken(lexer);

            String length = null;
            String precision = null;
            String scale = null;
            // Inside the type's parentheses, the first token sets length and precision for VARCHAR
            // and DECIMAL only, and the second token, after an optional comma, sets scale for
            // DECIMAL only. For VARCHAR(255) this gives length and precision "255" with no scale;
            // for INT(11) nothing is recorded.
            if (token.Equals("(")) {
               int index = -1;
               while (!lexer.IsAtEnd()) {
                  index++;
                  token = NextToken(lexer);
                  if (index == 0) {
                     if (typeName.EqualsIgnoreCase("VARCHAR") || typeName.EqualsIgnoreCase("DECIMAL")) {
                        length = token.Text;
                        precision = length;
                     }
                  } else if (index == 1) {
                     if (token.Equals(",")) {
                        token = NextToken(lexer);
                     }
                     if (typeName.EqualsIgnoreCase("DECIMAL")) {
                        scale = token.Text;
                     }
                  }
                  if (token.Equals(")")) {
                     break;
                  }
               }
               // The token after the type's closing ")" is read so the UNSIGNED and end checks
               // below see what follows the type.
               token = NextToken(lexer);
            }

            bool isUnsigned = false;
            if (token.Equals("UNSIGNED")) {
               isUnsigned = true;
               token = NextToken(lexer);
            }

            ProcedureParameter parameter = new ProcedureParameter(paramName.GetText(),
                                              ProcedureParameter.ParseDirection(direction.GetText()),
                                              typeName.GetText(), isUnsigned, length, precision, scale);
            cacheData.Add(parameter);

            // After a parameter the current token is either the closing ")", which ends parsing,
            // or a separator that the next pass of the loop reads past as it fetches the next
            // parameter's first token.
            if (token.Equals(")")) {
               return;
            }
         }
      }

      /// <summary>
      /// Maps the certificate type name, ignoring case, to a code from 0 to 11; null or an unknown
      /// name gives 2, the same code as "PFXFILE".
      /// </summary>
      private static int ParseCertificateType(String value) {
         if (value != null) {
            if (StringHelper.EqualsIgnoreCase(value, "USER")) {
               return 0;
            } else if (StringHelper.EqualsIgnoreCase(value, "MACHINE")) {
               return 1;
            } else if (StringHelper.EqualsIgnoreCase(value, "PFXFILE")) {
               return 2;
            } else if (StringHelper.EqualsIgnoreCase(value, "PFXBLOB")) {
               return 3;
            } else if (StringHelper.EqualsIgnoreCase(value, "JKSFILE")) {
               return 4;
            } else if (StringHelper.EqualsIgnoreCase(value, "JKSBLOB")) {
               return 5;
            } else if (StringHelper.EqualsIgnoreCase(value, "PEMKEY_FILE")) {
               return 6;
            } else if (StringHelper.EqualsIgnoreCase(value, "PEMKEY_BLOB")) {
               return 7;
            } else if (StringHelper.EqualsIgnoreCase(value, "PUBLIC_KEY_FILE")) {
               return 8;
            } else if (StringHelper.EqualsIgnoreCase(value, "PUBLIC_KEY_BLOB")) {
               return 9;
            } else if (StringHelper.EqualsIgnoreCase(value, "SSHPUBLIC_KEY_FILE")) {
               return 10;
            } else if (StringHelper.EqualsIgnoreCase(value, "P7BFILE")) {
               return 11;
            }
         }

         return 2;
      }

      /// <summary>
      /// The owning connection.
      /// </summary>
      private EvdeFen.Sql.IDataConnection prv_conn;

      /// <summary>
      /// The value converter for all client/server transactions.
      /// </summary>
      private ValueConverter cultureInfo;

      /// <summary>
      /// The streamer writer connection.
      /// </summary>
      private DatabaseConnection prv_connectionContext;

      /// <summary>
      /// The streamer attached to connection.
      /// </summary>
      private PacketChannel prv_streamer;

      /// <summary>
      /// The maximum allowed packet.
      /// </summary>
      private int prv_maxAllowedPacket;

      /// <summary>
      /// The name of the catalog.
      /// </summary>
      private QueryBuilder prv_dbname = new QueryBuilder();
      private QueryBuilder prv_user = new QueryBuilder();
      private String prv_SSLClientCert;
      private String prv_SSLClientCertPassword;
      private QueryBuilder prv_passwd = new QueryBuilder();
      private String prv_SSLClientCertSubject;
      private int prv_SSLClientCertType;
      private String prv_SSLServerCert;
      private QueryBuilder prv_firewallHost = new QueryBuilder();
      private QueryBuilder prv_firewallUser = new QueryBuilder();
      private QueryBuilder prv_firewallPassword = new QueryBuilder();
      private int prv_firewallPort;
      private int prv_firewallType;
      private QueryBuilder prv_charset = new QueryBuilder();

      /// <summary>
      /// The port to use.
      /// </summary>
      private int prv_port;

      /// <summary>
      /// The timeout.
      /// </summary>
      private int prv_timeout;

      /// <summary>
      /// The server host name.
      /// </summary>
      private QueryBuilder prv_server = new QueryBuilder();
      /// <summary>
      /// Cache of procedure parameter lists for this connection, searched in order and only ever
      /// appended to; Initialize replaces it with an empty list.
      /// </summary>
      private IndexList<ProcedureCacheEntry> prv_tableInfoCache;

      /// <summary>
      /// The character set id reported by the server.
      /// </summary>
      private int prv_serverCharsetId;
      private static object syncRoot = new object();
      private Logger prv_traceLogger;
   }

   /// <summary>
   /// Filters log lines by level and writes them through a Logger2 that is created on the first
   /// write that passes the filter. A line is written only when the set level is at least the
   /// line's level and a file name is set.
   /// </summary>
   internal sealed class Logger
   {
      /// <summary>
      /// Created once by Write and reused after that, so later changes to the file name, level or
      /// size text do not reach an existing writer.
      /// </summary>
      internal Logger2 writer;

      public Logger()
      {
         Reset();
      }

      public void Reset()
      {
         mode = 0;
         traceFile.Clear();
      }

      /// <summary>
      /// Logging counts as enabled only when both the level is positive and a file name is set;
      /// either one alone is not enough.
      /// </summary>
      public bool IsEnabled()
      {
         var tmp = (mode > 0) && (traceFile.GetLength() > 0);
         return tmp;
      }

      public int GetLevel()
      {
         var tmp = mode;
         return tmp;
      }

      public void SetLevel(int mode)
      {
         this.mode = mode;
      }

      public void SetFile(string maxtracefilesize)
      {
         this.maxtracefilesize = maxtracefilesize;
      }

      public int AppendText(string filename)
      {
         var tmp = traceFile.SetText(filename);
         return tmp;
      }

      /// <summary>
      /// Formats each byte as two uppercase hex digits followed by a space, starting a new line
      /// after every 16 bytes. For example, byte 0x3F gives index 3 for '3' and index 15 for 'F',
      /// written as "3F ".
      /// </summary>
      public void LogHexDump(int level, string msg, byte[] barr, int n)
      {
         if ((mode >= level) && (traceFile.GetLength() > 0)) {
            SqlTextBuilder data = new SqlTextBuilder();
            data.Append("\r\n");
            int num = 1;
            for (int index = 0; index < barr.Length; index++, num++) {
               byte b = barr[index];
               data.Append(hexdigit[b >> 4 & 15]);
               data.Append(hexdigit[b & 15]);
               data.Append(" ");
               if (num % 16 == 0) {
                  data.Append("\r\n");
               }
            }
            Log(level, msg, data.ToString());
         }
      }

      /// <summary>
      /// With level 4 set, level 4 calls such as the connection steps are written, while the level
      /// 5 handshake details are skipped.
      /// </summary>
      public void Log(int level, string msg, string str)
      {
         if ((mode >= level) && (traceFile.GetLength() > 0)) {
            LogEntry(level, msg, str, "");
         }
      }

      /// <summary>
      /// The number is appended straight after the text with no separator: str "Sent" and n 12 end
      /// the line with "Sent12".
      /// </summary>
      public void LogWithNumber(int level, string msg, string str, int n)
      {
         if ((mode >= level) && (traceFile.GetLength() > 0)) {
            QueryBuilder data = new QueryBuilder();
            data.AppendInt(n);
            LogEntry(level, msg, str, data.GetText());
         }
      }

      /// <summary>
      /// Produces lines of the form [time][level]msg,str followed by position, with the time in
      /// ValueHelper.TimestampFormat.
      /// </summary>
      public void LogEntry(int level, string msg, string str, string position)
      {
         if ((mode >= level) && (traceFile.GetLength() > 0)) {
            QueryBuilder data = new QueryBuilder();
            string time = ValueHelper.FormatDate(ValueHelper.Now(), ValueHelper.TimestampFormat);
            data.Append("[");
            data.Append(time);
            data.Append("]");
            data.Append("[");
            data.AppendInt(level);
            data.Append("]");
            data.Append(msg);
            data.Append(",");
            data.Append(str);
            data.Append(position);
            Write(level, data.GetText());
         }
      }


      /// <summary>
      /// The lock is static, so all Logger instances share it for creating and using writers, and
      /// only one thread writes at a time.
      /// </summary>
      private void Write(int lvl, string msg)
      {

         lock (syncBlock) {
            if (writer == null) {
               writer = Logger2.Create(traceFile.GetText(), mode, maxtracefilesize);
            }
            if (writer != null) {
               writer.Write(lvl, msg);
            }
         }
      }

      private static Object syncBlock = new Object();
      private static char[] hexdigit = new char[] {
                                                      '0',
                                                      '1',
                                                      '2',
                                                      '3',
                                                      '4',
                                                      '5',
                                                      '6',
                                                      '7',
                                                      '8',
                                                      '9',
                                                      'A',
                                                      'B',
                                                      'C',
                                                      'D',
                                                      'E',
                                                      'F'
                                                  };
      private int mode;
      private QueryBuilder traceFile = new QueryBuilder();
      private string maxtracefilesize;
   }
   /// <summary>
   /// Caches the parameters of a stored procedure.
   /// </summary>
   internal sealed class ProcedureCacheEntry
   {
      private EvdeFen.Sql.SqlTable name;

      #region FIELD MEMBER METHODS

      /// <summary>
      /// Copies the element references into this entry's own list and stores a clone of the table,
      /// so later changes to the caller's list or table object do not affect the cached key or
      /// list. Always returns 0.
      /// </summary>
      public int Populate(EvdeFen.Sql.SqlTable table, IndexList<ProcedureParameter> parameters)
      {
         if (parameters != null) {
            for (int i = 0; i < parameters.GetCount(); i++) {
               cacheData.Add(parameters.GetAt(i));
            }
         }

         name = (EvdeFen.Sql.SqlTable) table.Clone();

         int tmpVal = 0;

         return tmpVal;
      }

      /// <summary>
      /// Names are compared without regard to case. When the cached table has no catalog, only the
      /// name is checked, so a cached entry without a catalog matches the same name in any catalog.
      /// </summary>
      public bool Matches(EvdeFen.Sql.SqlTable table)
      {
         String schema = name.GetCatalog();

         if (schema != null)
         {
            if (!StringHelper.EqualsIgnoreCase(schema, table.GetCatalog()))
            {
               return false;
            }
         }
         
         String tableName = name.GetName();
         return StringHelper.EqualsIgnoreCase(tableName, table.GetName());
      }

      #endregion

      #region PROP MEMBER METHODS

      public IndexList<ProcedureParameter> GetParameters()
      {
         IndexList<ProcedureParameter> tmp = cacheData;
         return tmp;
      }
      #endregion

      #region MEMBERS

      /// <summary>
      /// The cached parameters.
      /// </summary>
      private IndexList<ProcedureParameter> cacheData = new IndexList<ProcedureParameter>();

      #endregion
   }

   internal class ProcedureParameter
   {
      /// <summary>
      /// Builds a parameter from a direction and a type code given directly, with the type name
      /// fixed to "VARCHAR" and the default value text kept as given.
      /// </summary>
      public ProcedureParameter(String name, int n1, int n2, String encDefVal)
      {
         prv_name = name;
         prv_colType = n1;
         prv_columnSize = n2;
         prv_encodedColumnType = "VARCHAR";
         prv_isUnsigned = false;
         prv_encPrec = null;
         prv_encScale = null;
         prv_encodedColumnDef = null;
         prv_encodedDefVal = encDefVal;
      }

      /// <summary>
      /// Builds a parameter from parsed definition text; the type code is derived from the type
      /// name and the unsigned flag through ProtocolPackets.GetFieldTypeCode. The last three texts
      /// are stored in order and returned by GetLengthText, GetPrecisionText and GetScaleText.
      /// </summary>
      public ProcedureParameter(String name, int n1, String encodedColumnType, bool isUnsigned, String encPrec, String encScale,
                   String defVal)
      {
         prv_name = name;
         prv_colType = n1;
         prv_columnSize = ProtocolPackets.GetFieldTypeCode(encodedColumnType, isUnsigned);
         prv_encodedColumnType = encodedColumnType;
         prv_isUnsigned = isUnsigned;
         prv_encPrec = encPrec;
         prv_encScale = encScale;
         prv_encodedColumnDef = defVal;
      }

      #region PROP MEMBER METHODS

      public String GetName()
      {
         String tmp = prv_name;
         return tmp;
      }

      public int GetDirection()
      {
         int tmp = prv_colType;
         return tmp;
      }

      public int GetTypeCode()
      {
         int tmp = prv_columnSize;
         return tmp;
      }

      public String GetTypeName()
      {
         String tmp = prv_encodedColumnType;
         return tmp;
      }

      public String GetLengthText()
      {
         String tmp = prv_encPrec;
         return tmp;
      }

      public String GetPrecisionText()
      {
         String tmp = prv_encScale;
         return tmp;
      }

      public String GetScaleText()
      {
         String tmp = prv_encodedColumnDef;
         return tmp;
      }

      /// <summary>
      /// Returns "NULL" when the null default flag is set, otherwise the stored default text.
      /// </summary>
      public String GetDefaultValue()
      {
         String tmp;
         if (prv_isNullDefault) {
            tmp = "NULL";
         } else {
            tmp = prv_encodedDefVal;
         }
         return tmp;
      }

      /// <summary>
      /// Only direction code 2, which ParseDirection gives for "OUT", counts as output here.
      /// </summary>
      public bool IsOutput()
      {
         bool tmp = prv_colType == 2;
         return tmp;
      }

      /// <summary>
      /// Checks the type code against a fixed set of codes; a parameter with the null default flag
      /// set is never treated as a string type.
      /// </summary>
      public bool IsStringType()
      {
         bool tmp;
         if (prv_isNullDefault) {
            tmp = false;
         } else {
            switch (prv_columnSize) {
               case 11:
               case 15:
               case 19:
               case 247:
               case 248:
               case 253:
               case 254:
                  tmp = true;
                  break;
               default:
                  tmp = false;
                  break;
            }
         }
         return tmp;
      }

      /// <summary>
      /// Matching is exact and case-sensitive: "IN" gives 1, "OUT" 2 and "INOUT" 3, and any other
      /// text, such as "in", falls back to 1.
      /// </summary>
      public static int ParseDirection(string inOutType)
      {
         int tmpVal;

         if (inOutType.Equals("IN")) {
            tmpVal = 1;
         } else if (inOutType.Equals("OUT")) {
            tmpVal = 2;
         } else  if (inOutType.Equals("INOUT")) {
            tmpVal = 3;
         } else {
            tmpVal = 1;
         }
         return tmpVal;
      }
      #endregion

      #region MEMBERS

      private int prv_columnSize;
      private bool prv_isNullDefault;
      private bool prv_isUnsigned;
      private String prv_name;
      private String prv_encPrec;
      private String prv_encScale;
      private String prv_encodedColumnDef;
      private String prv_encodedColumnType;
      private String prv_encodedDefVal;

      /// <summary>
      /// The parameter direction.
      /// </summary>
      private int prv_colType;

      #endregion
   }
}
