/*
 * Reads and writes MySQL client/server protocol packets using static helpers over byte arrays,
 * PacketReader and PacketWriter, and maps SQL type names to column type codes and default sizes.
 * ReadHandshake and the three packet readers each let the response object consume the packet
 * header, check the first payload byte, and fill the response through one Initialize, SetError or
 * SetCounts call. The handshake runs from ReadHandshake, which gathers the salt and the server
 * capability bits, to WriteHandshakeResponse, which lays out the reply from those bits and
 * scrambles the password with GetPasswordToken. IOExceptions raised while reading or writing are
 * rethrown as ProtocolException with a numeric code. GetColumnSizes builds on GetFieldTypeCode and
 * GetColumnLength, so the two tables must stay in step.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace DataProvider {

  /// <summary>
  /// Contains supported and useful operations on a MySQL connection
  /// </summary>
  internal sealed class ProtocolPackets : ProtocolHelper {

    /// <summary>
    /// Column type codes returned by GetFieldTypeCode and switched on by GetColumnLength and
    /// GetColumnSizes. Callers see these exact numbers, or the same numbers plus 500 when
    /// GetFieldTypeCode is asked for the flagged form.
    /// </summary>
    private const int FIELD_TYPE_DECIMAL = 0;
    private const int FIELD_TYPE_TINY = 1;
    private const int FIELD_TYPE_SHORT = 2;
    private const int FIELD_TYPE_LONG = 3;
    private const int FIELD_TYPE_FLOAT = 4;
    private const int FIELD_TYPE_DOUBLE = 5;
    private const int FIELD_TYPE_TIMESTAMP = 7;
    private const int FIELD_TYPE_LONGLONG = 8;
    private const int FIELD_TYPE_INT24 = 9;
    private const int FIELD_TYPE_DATE = 10;
    private const int FIELD_TYPE_TIME = 11;
    private const int FIELD_TYPE_DATETIME = 12;
    private const int FIELD_TYPE_YEAR = 13;
    private const int FIELD_TYPE_NEWDATE = 14;
    private const int FIELD_TYPE_VARCHAR = 15;
    private const int FIELD_TYPE_BIT = 16;
    private const int FIELD_TYPE_TIMESTAMP2 = 17;
    private const int FIELD_TYPE_DATETIME2 = 18;
    private const int FIELD_TYPE_TIME2 = 19;
    private const int FIELD_TYPE_NEWDECIMAL = 246;
    private const int FIELD_TYPE_ENUM = 247;
    private const int FIELD_TYPE_SET = 248;
    private const int FIELD_TYPE_TINY_BLOB = 249;
    private const int FIELD_TYPE_MEDIUM_BLOB = 250;
    private const int FIELD_TYPE_LONG_BLOB = 251;
    private const int FIELD_TYPE_BLOB = 252;
    private const int FIELD_TYPE_VAR_STRING = 253;
    private const int FIELD_TYPE_STRING = 254;

    public static bool IsEnabled = true;

    /// <summary>
    /// Wraps the given identifier in backticks unless it already contains one.
    /// </summary>
    public static void QuoteIdentifier(QueryBuilder buffer) {

      QueryBuilder secureSQL;

      // A backtick anywhere in the text, not only at the ends, leaves the text unchanged.
      // Otherwise orders becomes `orders`, and the result is written back into the same buffer so
      // the caller sees it through its own reference.
      if (!buffer.Contains("`")) {
        secureSQL = new QueryBuilder();
        secureSQL.Append("`");
        secureSQL.Append(buffer.GetText());
        secureSQL.Append("`");
        buffer.SetText(secureSQL.GetText());
      }
    }

    /// <summary>
    /// Computes a 20-byte password token given a salt and a password string.
    /// </summary>
    private static byte[] GetPasswordToken(byte[] salt, string password) {
      try {
        // The password is encoded as ASCII before hashing.
        byte[] passwordBytes = ValueHelper.GetBytes(password, "ASCII");
        HashAlgorithm hashAlgorithm = SHA1.Create();

        // Builds the salt followed by SHA1(SHA1(password)) in one buffer. The salt must come first
        // because the second stage hashes the bytes in exactly this order.
        PacketWriter temp = new PacketWriter();
        temp.WriteBytes(salt);
        temp.WriteBytes(hashAlgorithm.ComputeHash(hashAlgorithm.ComputeHash(passwordBytes)));

        // stage1 is SHA1(password) and stage2 is SHA1(salt + SHA1(SHA1(password))). The token is
        // their byte-wise XOR.
        byte[] stage1 = hashAlgorithm.ComputeHash(passwordBytes);
        byte[] stage2 = hashAlgorithm.ComputeHash(temp.GetBytes());
        // SHA-1 digests are 20 bytes, so both stages have equal length and the loop over stage1
        // fills every byte of the token.
        byte[] token = new byte[20];

        for (int i = 0; i < stage1.Length; i++) {
          token[i] = (byte)(stage1[i] ^ stage2[i]);
        }

        return token;
      } catch (Exception e) {
        // Any failure, including one during encoding or hashing, surfaces as ProtocolException
        // code 4 carrying the original message.
        throw new ProtocolException(4, MySqlErrorInfo.GetExceptionMessage(e));
      }
    }

    /// <summary>
    /// Reads the packet type byte that follows the packet header.
    /// </summary>
    public static int ReadPacketType(byte[] data, int offset) {
      // A packet shorter than five bytes has no byte after the four header bytes, so it is
      // rejected before indexing.
      if (data.Length < 5) { throw new ProtocolException(1, ResourceMessages.GetMessage("Cannot read bytes from the stream.", new object[0])); }

      // Index 4 is the first byte after the four header bytes, and the value is returned in the
      // range 0 to 255.
      return 255 & data[4];
    }

    /// <summary>
    /// Reads the length-encoded integer that follows the packet header.
    /// </summary>
    public static int ReadLengthEncodedInteger(byte[] data, int offset) {
      if (data.Length < 5) { throw new ProtocolException(1, ResourceMessages.GetMessage("Cannot read bytes from the stream.", new object[0])); }

      // The byte at index 4 is either the value itself or a prefix that says how many following
      // bytes hold the value.
      int length = 255 & data[4];

      switch (length) {
        case 252:
          // Prefix 252 means a two-byte little-endian value at indexes 5 and 6, and any of those
          // bytes beyond the array counts as 0. Example: 252, 0x10, 0x02 gives 0x0210 = 528.
          int b1 = (data.Length < 6) ? 0 : data[5];
          int b2 = (data.Length < 7) ? 0 : data[6];
          return (255 & b1) | (0xff00 & (b2 << 8));

        case 253:
          // Prefix 253 adds a third byte as the high byte. Example: 253, 0x01, 0x00, 0x01 gives
          // 0x010001 = 65537.
          b1 = (data.Length < 6) ? 0 : data[5];
          b2 = (data.Length < 7) ? 0 : data[6];
          int b3 = (data.Length < 8) ? 0 : data[7];
          return (255 & b1) | (0xff00 & (b2 << 8)) | (0xff0000 & (b3 << 16));
        case 254:
          // Prefix 254 returns 0 without reading any further bytes.
          return 0;
        default:
          // Any other prefix, including 251 and 255, is returned as the value itself; for example
          // 0x05 gives 5.
          return length;
      }
    }

    /// <summary>
    /// Reads the server's handshake packet from the buffer into the response.
    /// </summary>
    public static void ReadHandshake(byte[] buffer, int limit, ResultPacket response) {

      // These defaults reach response.Initialize only on the protocol-10 path with capability bit
      // 512 set, because every other path throws.
      PacketReader buf = new PacketReader(buffer);
      byte protocolVersion = 0;
      QueryBuilder serverVersion = new QueryBuilder();
      int connectionID = 0;
      int charsetIndex = 0;
      int serverStatus = 0;
      int serverCapabilities = 0;
      QueryBuilder authPluginInfo = new QueryBuilder();
      QueryBuilder salt = new QueryBuilder();

      try {
        // The response consumes the packet header first, which leaves the reader on the protocol
        // version byte.
        response.ReadHeader(buf);
        protocolVersion = (byte)buf.ReadByte();
        // Only protocol version 10 is accepted; any other value throws code 4 in the matching else
        // branch.
        if (protocolVersion == 10) {
          serverVersion.SetText(buf.ReadLengthEncodedString(null));
          connectionID = buf.ReadUInt32();
          // The first eight salt bytes follow the connection id. The single byte after them is
          // read and discarded.
          byte[] array = buf.ReadBytes(8);
          salt.AppendBytes(array, 8);
          buf.ReadByte();
          // The capabilities arrive as two 16-bit halves, with the charset byte and the status
          // between them.
          int i = buf.ReadUInt16();
          charsetIndex = buf.ReadByte();
          serverStatus = buf.ReadUInt16();
          int serverCapabilitiesHigh = buf.ReadUInt16();

          // Joins the halves: a high half of 0x000F and a low half of 0xA20D give 0x000FA20D. A
          // high half with its top bit set yields a negative int. The bit tests below still work
          // because each one checks a single bit below bit 31.
          long num = (long)(0xffff & serverCapabilitiesHigh) << 16;
          serverCapabilities = (int)(0xffffffffL & (num | i));

          // Without capability bit 512 the handshake is refused with code 4.
          if ((serverCapabilities & 512) > 0) {
            // read authentication plugin and salt data length
            int authPluginDataLength = (byte)buf.ReadByte();
            if (authPluginDataLength == 0) {
              // A reported length of 0 is treated as 21, which makes the code below append 12 more
              // salt bytes, 20 in total.
              authPluginDataLength = 21;
            }

            // skip 10 reserved bytes
            buf.ReadBytes(10);

            if ((serverCapabilities & 32768) > 0)
            {
              // The second salt part is the reported length minus the eight bytes already read,
              // capped at 13. One byte fewer is read and appended, and the last byte of the part
              // is consumed separately and dropped. Example: length 21 gives 13, so 12 bytes are
              // appended.
              int numOfBytesToRead = authPluginDataLength - 8;
              if (numOfBytesToRead > 13)
              {
                numOfBytesToRead = 13;
              }
              byte[] array42 = buf.ReadBytes(numOfBytesToRead - 1);
              salt.AppendByteRange(array42, numOfBytesToRead - 1);
              buf.ReadByte();
            }

            if ((serverCapabilities & 524288) > 0)
            {
              // The plugin name is read only under capability bit 524288; otherwise authPluginInfo
              // keeps the text of a fresh builder.
              authPluginInfo.SetText(buf.ReadStringValue(null, false));
            }
          }
          else {
            throw new ProtocolException(4, ResourceMessages.GetMessage("The protocol version must greater than 4.1.", new object[0]));
          }

        } else {
          throw new ProtocolException(4, ResourceMessages.GetMessage("The driver supports only version 10 of the protocol.", new object[0]));
        }

        // The salt bytes and their length are passed together, so Initialize receives the first
        // and second salt parts as one block.
        byte[] buff = salt.GetBytes();
        int num3 = salt.GetLength();
        response.Initialize(protocolVersion, serverVersion.GetText(), connectionID, buff, num3, serverCapabilities, charsetIndex, serverStatus, authPluginInfo.GetText());
      } catch (IOException iOException) {
        // IOExceptions from the reader become ProtocolException code 1.
        throw new ProtocolException(1, MySqlErrorInfo.GetExceptionMessage(iOException));
      }
    }

    /// <summary>
    /// Reads a packet from the buffer into the packet.
    /// </summary>
    public static void ReadFieldPacket(byte[] buffer, int offset, int limit, MySqlTableInfo encoding, OkPacket response) {
      PacketReader packet = new PacketReader(buffer);

      int affectedRows = 0;
      int insertId = 0;
      short serverStatus = 0;
      short warningCount = 0;
      QueryBuilder message = new QueryBuilder();

      try {
        response.ReadHeader(packet);
        int fieldCount = packet.ReadByte();

        // A first payload byte of 0 marks an OK packet; any other value is rejected with code 1 as
        // an invalid header.
        if (fieldCount == 0) {
          // this is an OK reponse

          affectedRows = (int)packet.ReadLengthEncodedInteger();
          // Affected rows and insert id are length-encoded and narrowed to int.
          insertId = (int)packet.ReadLengthEncodedInteger();

          // Here limit is tested as a capability mask. Bit 512 reads both the status and the
          // warning count, otherwise bit 8192 reads the status alone, otherwise both stay 0.
          // Reading the wrong set would shift where the message starts.
          if ((limit & 512) > 0) {
            serverStatus = (short)packet.ReadUInt16();
            warningCount = (short)packet.ReadUInt16();
          } else if ((limit & 8192) > 0) {
            serverStatus = (short)packet.ReadUInt16();
          }

          // read in the message, if any
          message.SetText(packet.ReadRestAsString(encoding));
          // Everything after the counters is decoded with the given encoding as the message, then
          // passed with the counters in one Initialize call.
          response.Initialize(affectedRows, insertId, serverStatus, warningCount, message.GetText());
        } else {
          throw new ProtocolException(1, ResourceMessages.GetMessage("Invalid packet header.", new object[0]));
        }

      } catch (IOException e) {
        throw new ProtocolException(1, MySqlErrorInfo.GetExceptionMessage(e));
      }
    }

    /// <summary>
    /// Reads an error packet from the buffer into the packet.
    /// </summary>
    public static void ReadStmtPrepareOk(byte[] buffer, int offset, int limit, MySqlTableInfo encoding, MySqlErrorPacket response) {
      PacketReader packet = new PacketReader(buffer);

      short errorCode = 0;
      QueryBuilder marker = new QueryBuilder();
      QueryBuilder sqlState = new QueryBuilder();
      QueryBuilder message = new QueryBuilder();

      try {
        response.ReadHeader(packet);
        int receivedFieldCount = packet.ReadByte();

        // Only a first byte equal to MySqlErrorPacket.ErrorMarker is accepted; anything else
        // throws code 1.
        if (receivedFieldCount == MySqlErrorPacket.ErrorMarker) {
          // this is an error packet
          errorCode = (short)packet.ReadUInt16();

          // With bit 512 in limit, a one-character marker and a five-character SQL state follow
          // the two-byte error code. Without that bit neither is read, and the message starts
          // right after the code.
          if ((limit & 512) > 0) {
            marker.SetText(packet.ReadFixedString(encoding, 1));
            sqlState.SetText(packet.ReadFixedString(encoding, 5));
          }

          // Read the message, if present
          message.SetText(packet.ReadRestAsString(encoding));

          // When bit 512 is clear, the marker and state passed here are the texts of untouched
          // fresh builders.
          response.SetError(errorCode, marker.GetText(), sqlState.GetText(), message.GetText());
        } else {
          throw new ProtocolException(1, ResourceMessages.GetMessage("Invalid packet header.", new object[0]));
        }

      } catch (IOException e) {
        throw new ProtocolException(1, MySqlErrorInfo.GetExceptionMessage(e));
      }
    }

    /// <summary>
    /// Reads a packet from the buffer into the packet.
    /// </summary>
    public static void ReadEofPacket(byte[] buffer, int offset, MySqlEofPacket response) {
      PacketReader packet = new PacketReader(buffer);
      short errorCode = 0;
      short sqlState = 0;

      try {
        response.ReadHeader(packet);
        int fieldCount = packet.ReadByte();
        // The first payload byte must equal MySqlEofPacket.EofMarker.
        if (fieldCount == MySqlEofPacket.EofMarker) {
          // The two 16-bit values are read only when bytes remain after the marker. A bare marker
          // leaves both at 0, and they go to SetCounts as errorCode, then sqlState.
          if (packet.HasRemaining()) {
            errorCode = (short)packet.ReadUInt16();
            sqlState = (short)packet.ReadUInt16();
          }
          response.SetCounts(errorCode, sqlState);
        } else {
          throw new ProtocolException(1, ResourceMessages.GetMessage("Invalid packet header.", new object[0]));
        }

      } catch (IOException e) {
        throw new ProtocolException(1, MySqlErrorInfo.GetExceptionMessage(e));
      }
    }

    /// <summary>
    /// Writes the two header values, the character set and the reserved filler of a handshake packet.
    /// </summary>
    public static void WriteHandshakeHeader(int maxRows, int blobSize, PacketWriter buffer) {
      try {
        // A new byte array is all zeros, so the 23 bytes after the fixed byte 8 are zero filler.
        // The whole block is 4 + 4 + 1 + 23 = 32 bytes.
        byte[] limits = new byte[23];

        buffer.WriteUInt32(maxRows);
        buffer.WriteUInt32(blobSize);
        buffer.WriteByte(8);
        buffer.WriteBytes(limits);
      } catch (IOException e) {
        throw new ProtocolException(1, MySqlErrorInfo.GetExceptionMessage(e));
      }
    }

    /// <summary>
    /// Writes the client handshake reply: the same 32-byte prefix as WriteHandshakeHeader, but with
    /// standardCapabilities and maximumPacketSize, then the user name, password token, database and
    /// plugin name. serverCapabilities, not standardCapabilities, decides which optional parts
    /// appear and how the token is framed.
    /// </summary>
    public static void WriteHandshakeResponse(string authName, byte[] salt, int charsetIndex, int serverCapabilities, int standardCapabilities, int maximumPacketSize, string strUID, string strPassword, string database, PacketWriter buffer) {
      // The token is computed before the try block, even for an empty password, so a hashing
      // failure reaches the caller as code 4 from GetPasswordToken rather than code 1.
      byte[] password = GetPasswordToken(salt, strPassword);
      byte[] packet = new byte[23];
      // passLen matches the 20-byte token length.
      int passLen = 20;

      try {
        QueryBuilder temp = new QueryBuilder();
        buffer.WriteUInt32(standardCapabilities);
        buffer.WriteUInt32(maximumPacketSize);
        buffer.WriteByte(8);
        buffer.WriteBytes(packet);  // filler

        buffer.WriteNullTerminatedString(strUID, null);

        temp.SetText(strPassword);
        // An empty password is sent as a single zero byte instead of a token.
        if (temp.GetLength() > 0) {
          // Token framing follows the server bits. Bit 2097152 writes a length-encoded length, bit
          // 32768 writes a single length byte of 20, and with neither the token is followed by a
          // zero character.
          if ((serverCapabilities & 2097152) > 0) {
            buffer.WriteLengthEncodedInteger(passLen);
            buffer.WriteBytes(password);
          } else if ((serverCapabilities & 32768) > 0) {
            buffer.WriteByte(passLen);
            buffer.WriteBytes(password);
          } else {
            buffer.WriteBytes(password);
            buffer.WriteString("\0", null);
          }
        } else {
          buffer.WriteByte(0);
        }

        // The database name is written only under server bit 8 and the plugin name only under bit
        // 524288, in that order.
        if ((serverCapabilities & 8) > 0) {
          buffer.WriteNullTerminatedString(database, null);
        }
        
        if ((serverCapabilities & 524288) > 0) {
          buffer.WriteNullTerminatedString(authName, null);
        }
      } catch (IOException e) {
        throw new ProtocolException(1, MySqlErrorInfo.GetExceptionMessage(e));
      }
    }

    /// <summary>
    /// Writes a quit command to the server.
    /// </summary>
    public static void WriteQuit(PacketWriter buffer) {
      try {
        // The quit command is the single byte 1 with no arguments; write failures become code 3.
        buffer.WriteByte(1);
      } catch (IOException e) {
        throw new ProtocolException(3, MySqlErrorInfo.GetExceptionMessage(e));
      }
    }

    /// <summary>
    /// Writes a query to the server.
    /// </summary>
    public static void WriteQuery(string query, MySqlTableInfo encoding, PacketWriter buffer) {
      try {
        // Command byte 3 comes before the query text, which is written with the given encoding;
        // write failures become code 3.
        buffer.WriteByte(3);
        buffer.WriteString(query, encoding);
      } catch (IOException e) {
        throw new ProtocolException(3, MySqlErrorInfo.GetExceptionMessage(e));
      }
    }

    /// <summary>
    /// Translates a SQL Name into a supported MySQL Type
    /// </summary>
    public static int GetFieldTypeCode(string typeName, bool returnTypeFlag) {
      // The name is trimmed before matching. The tests run in the order below and the first hit
      // decides, so a name that more than one test accepts gets the earliest result.
      QueryBuilder stringBuffer = new QueryBuilder();
      stringBuffer.SetText(typeName);
      stringBuffer.Trim();
      int returnValue;

      if (stringBuffer.Matches("CHAR")) {
        returnValue = FIELD_TYPE_STRING;
      }
      else if (stringBuffer.Matches("VARCHAR")) {
        returnValue = FIELD_TYPE_VARCHAR;
      }
      else if (stringBuffer.Matches("DATE")) {
        returnValue = FIELD_TYPE_DATE;
      }
      else if (stringBuffer.Matches("DATETIME")) {
        returnValue = FIELD_TYPE_DATETIME;
      }
      else if (stringBuffer.Matches("NUMERIC") || stringBuffer.Matches("DECIMAL") || 
              stringBuffer.Matches("DEC") || stringBuffer.Matches("FIXED")) {
        returnValue = FIELD_TYPE_NEWDECIMAL;
      }
      else if (stringBuffer.Matches("YEAR")) {
        returnValue = FIELD_TYPE_YEAR;
      }
      else if (stringBuffer.Matches("TIME")) {
        returnValue = FIELD_TYPE_TIME;
      }
      else if (stringBuffer.Matches("TIMESTAMP")) {
        returnValue = FIELD_TYPE_TIMESTAMP;
      }
      else if (stringBuffer.Matches("SET")) {
        returnValue = FIELD_TYPE_SET;
      }
      else if (stringBuffer.Matches("ENUM")) {
        returnValue = FIELD_TYPE_ENUM;
      }
      else if (stringBuffer.Matches("BIT")) {
        returnValue = FIELD_TYPE_BIT;
      }
      else if (stringBuffer.Matches("TINYINT") || stringBuffer.Matches("BOOL") || stringBuffer.Matches("BOOLEAN")) {
        returnValue = FIELD_TYPE_TINY;
      }
      else if (stringBuffer.Matches("SMALLINT")) {
        returnValue = FIELD_TYPE_SHORT;
      }
      else if (stringBuffer.Matches("MEDIUMINT")) {
        returnValue = FIELD_TYPE_INT24;
      }
      else if (stringBuffer.Matches("INT") || stringBuffer.Matches("INTEGER")) {
        returnValue = FIELD_TYPE_LONG;
      }
      else if (stringBuffer.Matches("BIGINT")) {
        returnValue = FIELD_TYPE_LONGLONG;
      }
      else if (stringBuffer.Matches("FLOAT")) {
        returnValue = FIELD_TYPE_FLOAT;
      }
      else if (stringBuffer.Matches("DOUBLE")) {
        returnValue = FIELD_TYPE_DOUBLE;
      }
      else if (stringBuffer.Matches("REAL")) {
        returnValue = FIELD_TYPE_DOUBLE;
      }
      else if (stringBuffer.Matches("TEXT") || stringBuffer.Matches("TINYTEXT") || stringBuffer.Matches("MEDIUMTEXT") || stringBuffer.Matches("LONGTEXT")) {
        // The text types share FIELD_TYPE_STRING with CHAR.
        returnValue = FIELD_TYPE_STRING;
      }
      else if (stringBuffer.Matches("BLOB")) {
        returnValue = FIELD_TYPE_BLOB;
      }
      else if (stringBuffer.Matches("LONGBLOB") || stringBuffer.Matches("BINARY") || stringBuffer.Matches("VARBINARY")) {
        returnValue = FIELD_TYPE_LONG_BLOB;
      }
      else if (stringBuffer.Matches("MEDIUMBLOB")) {
        returnValue = FIELD_TYPE_MEDIUM_BLOB;
      }
      else if (stringBuffer.Matches("TINYBLOB")) {
        returnValue = FIELD_TYPE_TINY_BLOB;
      }
      else {
        // Any name not recognised falls back to FIELD_TYPE_STRING, 254.
        returnValue = FIELD_TYPE_STRING;
      }

      // Adds 500 to the code on request: INT gives 3, or 503 with the flag. GetColumnSizes passes
      // false, so its switch sees the plain codes.
      if (returnTypeFlag) {
        returnValue += 500;
      }

      return returnValue;
    }

    /// <summary>
    /// Returns the default precision for the given MySQL column type.
    /// Returns -1 for types without a default.
    /// </summary>
    public static int GetColumnLength(int columnType) {
      // -1 stays for every type without a case, such as the blob, string, set, enum, year and
      // decimal codes.
      int precision = -1;

      switch (columnType) {
        // The integer precisions are the digit counts of the signed maxima: 127 has 3 digits,
        // 32767 has 5, 8388607 has 7, 2147483647 has 10 and 9223372036854775807 has 19.
        case FIELD_TYPE_TINY:
          precision = 3;
          break;
        case FIELD_TYPE_SHORT:
          precision = 5;
          break;
        case FIELD_TYPE_INT24:
          precision = 7;
          break;
        case FIELD_TYPE_LONG:
          precision = 10;
          break;
        case FIELD_TYPE_LONGLONG:
          precision = 19;
          break;
        case FIELD_TYPE_DOUBLE:
          precision = 22;
          break;
        case FIELD_TYPE_FLOAT:
          precision = 12;
          break;
        // The date and time types give the character length of their text form, and each plain
        // variant shares its value with its 2 variant.
        case FIELD_TYPE_DATETIME:
        case FIELD_TYPE_DATETIME2:
          precision = 19;
          break;
        case FIELD_TYPE_DATE:
          precision = 10;
          break;
        case FIELD_TYPE_TIME:
        case FIELD_TYPE_TIME2:
          precision = 8;
          break;
        case FIELD_TYPE_TIMESTAMP:
        case FIELD_TYPE_TIMESTAMP2:
          precision = 19;
          break;
      }

      return precision;
    }

    /// <summary>
    /// Returns an array containing the precision, size, and scale for the given parameters.
    /// </summary>
    public static int[] GetColumnSizes(string typeName, string colSize, string strPrecisionMax, string strScaleMax) {

      // These type codes have no +500 offset, so they match the constants in the cases below.
      int typeId = GetFieldTypeCode(typeName, false);

      int precision;
      int size;
      int scale;

      switch (typeId) {

        //doubles
        case FIELD_TYPE_DOUBLE:
          // Precision and size come from strPrecisionMax, with the type's default length as
          // ToInt's second argument. Scale is half the size, so the defaults give a double 22 and
          // scale 11, and a float 12 and scale 6.
          precision = size = ValueHelper.ToInt(strPrecisionMax, GetColumnLength(typeId));
          scale = (size / 2);
          break;

        //floats
        case FIELD_TYPE_FLOAT:
          precision = size = ValueHelper.ToInt(strPrecisionMax, GetColumnLength(typeId));
          scale = (size / 2);
          break;

        //decimals
        case FIELD_TYPE_DECIMAL:
        case FIELD_TYPE_NEWDECIMAL:
          // Decimals use 12 as the default for both precision and scale.
          precision = size = ValueHelper.ToInt(strPrecisionMax, 12);
          scale = ValueHelper.ToInt(strScaleMax, 12);
          break;

        //datetime
        //date
        //timestamp
        case FIELD_TYPE_TIMESTAMP:
        case FIELD_TYPE_DATE:
        case FIELD_TYPE_DATETIME:
        case FIELD_TYPE_NEWDATE:
        case FIELD_TYPE_TIMESTAMP2:
        case FIELD_TYPE_DATETIME2:
          // Every date-like type reports the DATETIME length 19 as its precision, so DATE also
          // yields 19; size and scale are 0.
          precision = GetColumnLength(FIELD_TYPE_DATETIME);
          size = scale = 0;
          break;

        //time
        case FIELD_TYPE_TIME:
        case FIELD_TYPE_TIME2:
          // Both time codes report the TIME length 8 as their precision.
          precision = GetColumnLength(FIELD_TYPE_TIME);
          size = scale = 0;
          break;

        //varchar
        //string
        case FIELD_TYPE_VARCHAR:
        case FIELD_TYPE_VAR_STRING:
        case FIELD_TYPE_STRING:
          // Equals is exact and case-sensitive on the untrimmed name. Only lower-case longtext
          // gets int.MaxValue, while LONGTEXT takes the colSize branch with 2000 as its default.
          if (typeName.Equals("longtext")) {
            precision = int.MaxValue;
          } else {
            precision = ValueHelper.ToInt(colSize, 2000);
          }
          size = scale = 0;
          break;

        //blobs
        case FIELD_TYPE_TINY_BLOB:
        case FIELD_TYPE_MEDIUM_BLOB:
        case FIELD_TYPE_LONG_BLOB:
        case FIELD_TYPE_BLOB:
          // All blob codes report a fixed 65535 whatever colSize holds.
          precision = 65535;
          size = scale = 0;
          break;

        //year
        case FIELD_TYPE_YEAR:
          // YEAR reuses the LONG length, giving precision and size 10.
          precision = size = GetColumnLength(FIELD_TYPE_LONG);
          scale = 0;
          break;

        //integers
        case FIELD_TYPE_TINY:
        case FIELD_TYPE_SHORT:
        case FIELD_TYPE_LONG:
        case FIELD_TYPE_LONGLONG:
        case FIELD_TYPE_INT24:
          int length = GetColumnLength(typeId);
          // Example: SMALLINT with no usable strPrecisionMax gets precision and size 5, and its
          // scale comes from strScaleMax with 0 as the default.
          precision = size = ValueHelper.ToInt(strPrecisionMax, length);
          scale = ValueHelper.ToInt(strScaleMax, 0);
          break;
        default:
          // The remaining codes, such as SET, ENUM and BIT, use 2000 as the default precision and
          // size and 0 as the default scale.
          precision = size = ValueHelper.ToInt(strPrecisionMax, 2000);
          scale = ValueHelper.ToInt(strScaleMax, 0);
          break;
      }

      // The result order is precision, size, scale.
      int[] returnValues = new int[3];
      returnValues[0] = precision;
      returnValues[1] = size;
      returnValues[2] = scale;

      return returnValues;
    }
  }
}
