// Session state of a MySQL connection, and the plain statement run on it.
using System;
using System.Collections.Generic;
using System.Text;

namespace DataProvider {
   internal class DatabaseConnection {
      private int clientFlags, serverFlags;
      private PacketChannel channel;
      private string database, clientCharset = "latin1", connectionCharset = "latin1";
      private Dictionary<int, string> charsets = new Dictionary<int, string>();
      private Dictionary<string, string> variables = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
      private Dictionary<string, MySqlTableInfo> infos = new Dictionary<string, MySqlTableInfo>();

      public int GetClientFlags() { return clientFlags; }
      public void SetClientFlags(int flags) { clientFlags = flags; }
      public void SetServerFlags(int flags) { serverFlags = flags; }
      // The capabilities both sides agree on.
      public int GetCapabilities() { return clientFlags & serverFlags; }
      public int U() { return GetCapabilities(); }
      public PacketChannel GetChannel() { return channel; }
      public void SetChannel(PacketChannel value) { channel = value; }
      public void SetDatabase(string name) { database = name; }
      public void SetVariable(string key, string value) { variables[key] = value; }
      public string GetVariable(string key) { string v; return variables.TryGetValue(key, out v) ? v : null; }
      public void AddCharset(int id, string name) { charsets[id] = name; }
      public string GetCharsetName(int id) { string v; return charsets.TryGetValue(id, out v) ? v : null; }
      public void SetClientCharset(string name) { if (!ValueHelper.IsNullOrEmpty(name)) clientCharset = name; }
      public void SetConnectionCharset(string name) { if (!ValueHelper.IsNullOrEmpty(name)) connectionCharset = name; }

      public int GetCharsetId() {
         foreach (KeyValuePair<int, string> c in charsets) {
            if (StringHelper.EqualsIgnoreCase(c.Value, clientCharset)) return c.Key;
         }
         return 8;
      }

      public MySqlTableInfo GetEncoding() { return GetInfo(clientCharset); }
      public Encoding GetResponseEncoding() { return GetInfo(connectionCharset).GetEncoding(); }

      // The charset of a column by id; the connection charset when the id is unknown.
      public MySqlTableInfo U(int id) {
         string name = id == 63 ? "binary" : GetCharsetName(id);
         return name == null ? GetEncoding() : GetInfo(name);
      }

      private MySqlTableInfo GetInfo(string name) {
         MySqlTableInfo info;
         if (!infos.TryGetValue(name, out info)) {
            string n = name.ToLowerInvariant(), enc;
            int size = 1;
            if (n.StartsWith("utf8")) { enc = "utf-8"; size = n == "utf8mb4" ? 4 : 3; }
            else if (n == "ucs2" || n == "utf16") { enc = "utf-16BE"; size = n == "ucs2" ? 2 : 4; }
            else if (n == "utf16le") { enc = "utf-16"; size = 4; }
            else if (n == "utf32") { enc = "utf-32BE"; size = 4; }
            else if (n == "latin1") enc = "windows-1252";
            else if (n == "ascii") enc = "us-ascii";
            else if (n == "binary") enc = "iso-8859-1";
            else if (n == "sjis" || n == "cp932") { enc = "shift_jis"; size = 2; }
            else if (n == "gbk" || n == "gb2312" || n == "big5" || n == "euckr" || n == "gb18030") { enc = n == "euckr" ? "euc-kr" : n; size = n == "gb18030" ? 4 : 2; }
            else enc = n;
            try { Encoding.GetEncoding(enc); } catch (Exception) { enc = "utf-8"; }
            info = new MySqlTableInfo();
            info.Initialize(name, enc, 0, size);
            infos[name] = info;
         }
         return info;
      }

      public void Close() {
         if (channel != null) channel.Reset(false);
         channel = null;
      }
   }

   // A SQL text sent as COM_QUERY on a session.
   internal class StatementBase2 {
      private DatabaseConnection session;
      private string sql;
      private Logger logger;
      private bool hasOutput;

      public void Initialize(DatabaseConnection session, string sql, Logger logger) {
         this.session = session;
         this.sql = sql;
         this.logger = logger;
      }

      public void SetHasOutput(bool value) { hasOutput = value; }

      public void Execute(MySqlResultSet result) {
         if (session == null || session.GetChannel() == null) {
            throw new ProviderException("Statement", "The connection is not open.");
         }
         if (logger != null) logger.Log(2, "Query", sql);
         PacketWriter writer = new PacketWriter();
         ProtocolPackets.WriteQuery(sql, session.GetEncoding(), writer);
         Packet response = session.GetChannel().SendCommand(writer.BuildCompressedPacket(0), true);
         response.SetHasOutput(hasOutput);
         result.Reset(session, response);
         result.ReadResultHeader();
      }

      // Runs the statement and returns the rows affected by all its results.
      public int ExecuteStatement(MySqlResultSet result, bool keepOpen) {
         MySqlResultSet rs = result ?? new MySqlResultSet((ProviderCommand)null, null);
         Execute(rs);
         int affected = rs.GetRowsAffected();
         while (rs.NextResult()) {
            affected += rs.GetRowsAffected();
         }
         return affected;
      }
   }
}
