// Static readers and writers of MySQL protocol packets (base of ProtocolPackets).
using System;
using System.Text;
using EvdeFen.Sql;

namespace DataProvider {
  internal class ProtocolHelper {
    public const long MaxPacketSize = 16777216L;

    private static readonly string[] TypeNames = { "decimal", "tinyint", "smallint", "int", "float", "double", "null", "timestamp", "bigint", "mediumint", "date", "time", "datetime", "year", "date", "varchar", "bit", "timestamp", "datetime", "time" };

    protected ProtocolHelper() { }

    // Reads a length-encoded integer at the given offset of a buffer.
    public static long ReadLengthEncoded(byte[] b, int off) {
      int first = b[off];
      if (first < 251) return first;
      if (first == 252) return b[off + 1] | b[off + 2] << 8;
      if (first == 253) return b[off + 1] | b[off + 2] << 8 | b[off + 3] << 16;
      return first == 254 ? ByteReader.ReadUInt64At(b, off + 1) : -1;
    }

    private static int LengthEncodedSize(byte[] b, int off) {
      int first = b[off];
      return first < 251 ? 1 : first == 252 ? 3 : first == 253 ? 4 : first == 254 ? 9 : 1;
    }

    // Server status flags of an OK packet (header included).
    public static int ReadOkStatus(byte[] p) {
      int off = 5;
      off += LengthEncodedSize(p, off);
      off += LengthEncodedSize(p, off);
      return off + 1 < p.Length ? (p[off] | p[off + 1] << 8) : 0;
    }

    private static long ReadLengthEncoded(ByteReader r) {
      int first = r.ReadByte();
      if (first < 251) return first;
      if (first == 252) return r.ReadUInt16();
      if (first == 253) return r.ReadUInt24();
      return first == 254 ? r.ReadUInt64() : -1;
    }

    private static string ReadLengthEncodedString(ByteReader r, Encoding enc) {
      long len = ReadLengthEncoded(r);
      return len < 0 ? null : ByteReader.DecodeString(r.ReadBuffer((int)len), 0, (int)len, enc);
    }

    public static int ReadResponseType(byte[] packet) {
      return (packet == null || packet.Length < 5) ? -1 : packet[4];
    }

    public static byte[] WrapPacket(byte[] data, byte sequence) {
      byte[] p = new byte[data.Length + 4];
      p[0] = (byte)data.Length; p[1] = (byte)(data.Length >> 8); p[2] = (byte)(data.Length >> 16); p[3] = sequence;
      Buffer.BlockCopy(data, 0, p, 4, data.Length);
      return p;
    }

    // Reads an OK packet (header included).
    public static OkPacket ReadEofPacket(ByteReader r, int capabilities, Encoding enc) {
      r.Skip(5);
      int affected = (int)ReadLengthEncoded(r);
      int insertId = (int)ReadLengthEncoded(r);
      short status = 0, warnings = 0;
      if ((capabilities & 512) > 0 && r.Remaining() >= 4) {
        status = (short)r.ReadUInt16();
        warnings = (short)r.ReadUInt16();
      }
      string info = r.Remaining() > 0 ? r.ReadString(r.Remaining(), enc ?? Encoding.UTF8) : "";
      OkPacket ok = new OkPacket();
      ok.Initialize(affected, insertId, warnings, status, info);
      return ok;
    }

    // Reads an ERR packet (header included).
    public static MySqlErrorPacket ReadErrorPacket(ByteReader r, int capabilities, Encoding enc) {
      enc = enc ?? Encoding.UTF8;
      r.Skip(5);
      short code = (short)r.ReadUInt16();
      string marker = null, state = null;
      if ((capabilities & 512) > 0 && r.Remaining() > 6) {
        marker = r.ReadString(1, enc);
        if (marker == "#") {
          state = r.ReadString(5, enc);
        } else {
          r.Skip(-1);
          marker = null;
        }
      }
      MySqlErrorPacket error = new MySqlErrorPacket();
      error.SetError(code, marker, state, r.Remaining() > 0 ? r.ReadString(r.Remaining(), enc) : "");
      return error;
    }

    // Reads a column definition packet (protocol 4.1, header included).
    public static ColumnDefinition2 ReadColumnDefinition(ByteReader r, Encoding enc, bool withDefault) {
      r.Skip(4);
      string catalog = ReadLengthEncodedString(r, enc), database = ReadLengthEncodedString(r, enc);
      string table = ReadLengthEncodedString(r, enc), orgTable = ReadLengthEncodedString(r, enc);
      string name = ReadLengthEncodedString(r, enc), orgName = ReadLengthEncodedString(r, enc);
      ReadLengthEncoded(r);
      short charset = (short)r.ReadUInt16();
      int length = r.ReadUInt32();
      int type = r.ReadByte();
      short flags = (short)r.ReadUInt16();
      byte decimals = (byte)r.ReadByte();
      r.Skip(2);
      string def = withDefault && r.HasNext() ? ReadLengthEncodedString(r, enc) : null;
      return new ColumnDefinition2(0, 0, catalog, database, table, orgTable, name, orgName, charset, length, type, flags, decimals, def);
    }

    // Locates the values of a text protocol row (header included); NULL gets length -1.
    public static void ParseRows(RowBuffer rows, byte[] packet, int fieldCount) {
      int off = 4;
      for (int i = 0; i < fieldCount; i++) {
        MySqlFieldSlot slot = rows.Items[i];
        if (packet[off] == 0xFB) {
          slot.Offset = ++off;
          slot.Length = -1;
          continue;
        }
        int size = LengthEncodedSize(packet, off);
        slot.Length = (int)ReadLengthEncoded(packet, off);
        slot.Offset = off + size;
        off = slot.Offset + slot.Length;
      }
    }

    // COM_STMT_EXECUTE with every parameter sent as a string.
    public static void WriteExecute(ByteWriter w, int statementId, ExpressionList<QueryParameter> parameters, MySqlTableInfo enc) {
      int n = parameters == null ? 0 : parameters.GetCount();
      w.WriteByte(23);
      w.WriteUInt32(statementId);
      w.WriteByte(0);
      w.WriteUInt32(1);
      if (n == 0) return;
      byte[] nulls = new byte[(n + 7) / 8];
      for (int i = 0; i < n; i++) {
        if (parameters.GetItem(i).GetValueAsString() == null) nulls[i / 8] |= (byte)(1 << (i % 8));
      }
      w.WriteBytes(nulls);
      w.WriteByte(1);
      for (int i = 0; i < n; i++) w.WriteUInt16(253);
      for (int i = 0; i < n; i++) {
        string v = parameters.GetItem(i).GetValueAsString();
        if (v == null) continue;
        byte[] b = (enc == null ? Encoding.UTF8 : enc.GetEncoding()).GetBytes(v);
        if (b.Length < 251) {
          w.WriteByte(b.Length);
        } else if (b.Length < 65536) {
          w.WriteByte(252); w.WriteUInt16(b.Length);
        } else if (b.Length < 16777216) {
          w.WriteByte(253); w.WriteUInt24(b.Length);
        } else {
          w.WriteByte(254); w.WriteUInt64(b.Length);
        }
        w.WriteBytes(b);
      }
    }

    // MySQL type name (upper case) to a field type code; binary tells a binary string type.
    public static int ParseFieldType(string typeName, bool[] binary) {
      if (binary != null && binary.Length > 0) {
        binary[0] = typeName.Contains("BLOB") || typeName.Contains("BINARY");
      }
      return ProtocolPackets.GetFieldTypeCode(typeName, false);
    }

    public static int ToParameterType(int typeCode) {
      bool unsigned = typeCode >= 500;
      return MapDataType(unsigned ? typeCode - 500 : typeCode, unsigned, typeCode == 249 || typeCode == 250 || typeCode == 251 || typeCode == 252);
    }

    public static int GetParameterDbType(ColumnDefinition2 field) {
      return MapDataType(field.ColumnType, field.IsUnsigned(), field.IsBinary() && field.CharacterSet == 63);
    }

    // Field type code to the provider's data type code.
    private static int MapDataType(int type, bool unsigned, bool binary) {
      switch (type) {
        case 1: return unsigned ? 2 : 10;
        case 2: return unsigned ? 11 : 10;
        case 3: return unsigned ? 12 : 11;
        case 9: return 11;
        case 8: return unsigned ? 7 : 12;
        case 16: return 12;
        case 4: return 15;
        case 5: return 8;
        case 0: case 246: return 7;
        case 10: case 14: case 13: return 5;
        case 7: case 12: case 17: case 18: return 6;
        case 11: case 19: return 17;
        case 15: case 249: case 250: case 251: case 252: case 253: case 254: case 255: return binary || type == 255 ? 1 : 16;
        default: return 16;
      }
    }

    public static string GetSqlTypeName(ColumnDefinition2 field) {
      int t = field.ColumnType;
      bool bin = field.IsBinary() && field.CharacterSet == 63;
      if (t < TypeNames.Length) return t == 15 && bin ? "varbinary" : TypeNames[t];
      switch (t) {
        case 245: return "json";
        case 246: return "decimal";
        case 247: return "enum";
        case 248: return "set";
        case 249: return bin ? "tinyblob" : "tinytext";
        case 250: return bin ? "mediumblob" : "mediumtext";
        case 251: return bin ? "longblob" : "longtext";
        case 252: return bin ? "blob" : "text";
        case 253: return bin ? "varbinary" : "varchar";
        case 254: return bin ? "binary" : "char";
        default: return "geometry";
      }
    }
  }
}
