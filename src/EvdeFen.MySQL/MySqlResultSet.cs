/*
 * Reads a statement's replies from a packet stream in MySQL's text result format and exposes them
 * as a forward-only cursor. Reset must first supply the connection and the packet source.
 * ReadResultHeader then reads a result's first packet: an OK reply becomes an affected-row count
 * and an insert id, an error reply becomes an exception, and a column count leads to column
 * definitions read by ReadFields. Next pulls one row packet at a time into a shared RowBuffer
 * until the EOF marker. GetValue decodes a slot's bytes to text before converting it, and
 * NextResult drains the remaining rows and repeats the header step.
 */
using System;
using System.Data;
using System.Text;
using EvdeFen.Sql;

namespace DataProvider {
  internal class MySqlResultSet : IResultSet, IMultipleResultSet {
    private object lastInsertId;
    private bool endOfRows;
    private ColumnDefinition2[] parameterFields;
    private ValueConverter converter;
    private DatabaseConnection connection;
    private Packet packets;
    /// <summary>
    /// This is 0 after Reset or while a header is being read, 1 for an OK reply without columns, 2
    /// for an error reply, and 3 once column definitions are read.
    /// </summary>
    private int state;
    private int rowsAffected;
    private ColumnDefinition2[] fields;
    /// <summary>
    /// The EOF after column definitions sets this. Once it is false, ReadResultHeader returns -1
    /// without reading.
    /// </summary>
    private bool hasMoreResults;
    /// <summary>
    /// The same buffer serves every row: each Next swaps in the new packet's bytes, so values of an
    /// earlier row can no longer be read.
    /// </summary>
    private RowBuffer rowBuffer;
    private ColumnInfo[] metadata;
    private int currentRow = -1;
    private ProviderCommand command;
    private bool isOutputResult;

    public MySqlResultSet(ProviderCommand mysqlConnection, ValueConverter queryData) {
      // The connection and packet source stay null until Reset is called again, and
      // ReadResultHeader and Next need both.
      Reset(null, null);
      command = mysqlConnection;
      converter = queryData;
      isOutputResult = false;
      endOfRows = false;
    }

    /// <summary>
    /// The statement argument is not kept.
    /// </summary>
    public MySqlResultSet(SqlStatement statement, ValueConverter queryData) : this((ProviderCommand)null, queryData) { }

    public ProviderCommand GetCommand() { return command; }

    public bool Previous() {
      throw new ProviderException("MySqlResult", "Moving previous is not supported by current cursor.");
    }

    public bool Next() {
      if (endOfRows) {
        return false;
      }
      int fieldCount = fields.Length;
      if (fieldCount > 0) {
        rowBuffer.Bytes = null;
        byte[] packet = packets.GetData(true);
        int length = packet == null ? 0 : packet.Length;
        try {
          int packetType = ProtocolPackets.ReadPacketType(packet, length);
          // An EOF ends this result's rows. From then on endOfRows makes Next return false without
          // touching the stream.
          if (packetType == MySqlEofPacket.EofMarker) {
            hasMoreResults = true;
            endOfRows = true;
            return false;
          }
          // An error packet arriving among the rows is decoded and thrown as a provider error
          // carrying FormatError's text.
          if (packetType == MySqlErrorPacket.ErrorMarker) {
            MySqlTableInfo charset = connection.GetEncoding();
            int connectionCode = connection.U();
            MySqlErrorPacket errorPacket = new MySqlErrorPacket();
            ProtocolPackets.ReadStmtPrepareOk(packet, length, connectionCode, charset, errorPacket);
            throw new ProviderException("QueryResult", errorPacket.FormatError());
          }
          // Slots are prepared before ParseRows fills them from this packet.
          SetRowData(packet);
          ProtocolHelper.ParseRows(rowBuffer, packet, fieldCount);
        } catch (ProtocolException ex) {
          QueryBuilder builder = new QueryBuilder();
          builder.Append(ResourceMessages.GetMessage("Invalid row packet.", new object[0]));
          builder.Append(ExceptionFormatter.GetMessage(ex));
          throw new ProviderException("QueryResult", builder.GetText());
        }
      }
      // With no columns no packet is read, so the answer depends on whatever bytes the buffer
      // already holds.
      return rowBuffer.Bytes != null;
    }

    public bool Absolute(int row) {
      throw new ProviderException("MySqlResult", "Moving absolute is not supported by current cursor.");
    }

    /// <summary>
    /// The connection and packet source are kept, but columns, counts and the row buffer are
    /// dropped, so another result can be read.
    /// </summary>
    public void Close() {
      Reset(connection, packets);
    }

    /// <summary>
    /// Metadata is built once per column set and cached. ReadResultHeader clears the cache when new
    /// columns arrive.
    /// </summary>
    public ColumnInfo[] GetMetadata() {
      if (metadata == null) {
        int columnCount = GetColumnCount();
        metadata = new ColumnInfo[columnCount];
        for (int i = 0; i < columnCount; i++) {
          ColumnDefinition2 field = fields[i];
          metadata[i] = BuildColumnInfo(i, field);
        }
      }
      return metadata;
    }

    /// <summary>
    /// The value is converted to the column's own reported data type.
    /// </summary>
    public object GetValue(int ordinal) {
      int infoDataType = GetMetadata()[ordinal].GetDataType();
      return GetValue(ordinal, infoDataType);
    }

    public object GetValue(int ordinal, int conversionType) {
      return ReadValue(ordinal, conversionType);
    }

    public int GetColumnCount() {
      return (fields == null) ? 0 : fields.Length;
    }

    public void SetCurrentRow(int row) {
      currentRow = row;
    }

    public int GetCurrentRow() {
      return currentRow;
    }

    public int GetRowsAffected() {
      return rowsAffected;
    }

    public void AddNextPageWatcher(INextPageWatcher watcher) { }

    public object GetLastInsertId() {
      return lastInsertId;
    }

    /// <summary>
    /// Fields become empty arrays rather than null, so GetColumnCount and Next see zero columns
    /// after a reset.
    /// </summary>
    public void Reset(DatabaseConnection mysqlCon, Packet mysqlStm) {
      connection = mysqlCon;
      packets = mysqlStm;
      state = 0;
      hasMoreResults = true;
      rowsAffected = 0;
      lastInsertId = null;
      parameterFields = new ColumnDefinition2[0];
      fields = new ColumnDefinition2[0];
      rowBuffer = new RowBuffer();
    }

    /// <summary>
    /// True only after an OK reply with no columns (state 1).
    /// </summary>
    public bool HasRowData() {
      return state == 1;
    }

    /// <summary>
    /// Indexes out of range, negatives included, give null instead of throwing.
    /// </summary>
    public ColumnDefinition2 GetFieldPacket(int index) {
      if (index > -1 && index < fields.Length) {
        return fields[index];
      }
      return null;
    }

    /// <summary>
    /// Unread rows are skipped first, which leaves the stream at the next result's header. The
    /// method returns false when packets.m() is empty. Any failure, the provider's own errors
    /// included, is rethrown as a ProviderException carrying the formatted message.
    /// </summary>
    public bool NextResult() {
      try {
        while (Next()) { }

        if (packets.m().Count == 0) {
          return false;
        }
        return ReadResultHeader() == 0;
      } catch (Exception ex) {
        throw new ProviderException("", ExceptionFormatter.GetMessage(ex));
      }
    }

    public bool IsSPOutputResult() {
      return isOutputResult;
    }

    public int ReadResultHeader() {
      state = 0;
      // Both connection values are read before the hasMoreResults check, so a connection is needed
      // even when -1 is returned.
      int connectionCode = connection.U();
      MySqlTableInfo charset = connection.GetEncoding();

      if (!hasMoreResults) {
        return -1;
      }

      byte[] packet = packets.GetData(true);
      int length = packet == null ? 0 : packet.Length;
      // This value is seen only if decoding fails, and that failure throws anyway.
      int columnCount = 255;
      try {
        columnCount = ProtocolPackets.ReadLengthEncodedInteger(packet, length);
      } catch (ProtocolException ex) {
        throw new ProviderException("QueryResult", MySqlErrorInfo.GetExceptionMessage(ex));
      }
      OkPacket okPacket = new OkPacket();
      isOutputResult = false;
      bool readNext = false;
      // A zero count marks an OK reply rather than a result with columns.
      if (columnCount == 0) {
        try {
          ProtocolPackets.ReadFieldPacket(packet, length, connectionCode, charset, okPacket);
          // When packets.o() is true, the OK reply is marked as an output result and the next
          // packet supplies the column count. Otherwise the reply ends here.
          if (packets.o()) {
            readNext = true;
            isOutputResult = true;
          }
          else {
            state = 1;
            fields = new ColumnDefinition2[0];
            metadata = null;
            rowsAffected = okPacket.GetAffectedRows();
            int insertId = okPacket.GetInsertId();
            // An insert id of 0 or less is reported as null. For example, an OK reply with insert
            // id 0 leaves GetLastInsertId returning null.
            if (insertId > 0) {
              lastInsertId = insertId;
            }
            else {
              lastInsertId = null;
            }
            endOfRows = false;
            return 0;
          }
        } catch (ProtocolException ex) {
          throw new ProviderException("QueryResult", MySqlErrorInfo.GetExceptionMessage(ex));
        }
      }
      else if (columnCount == MySqlErrorPacket.ErrorMarker) {
        // State 2 is set before decoding, so it remains set after the throw below.
        state = 2;
        MySqlErrorPacket errorPacket = new MySqlErrorPacket();
        try {
          ProtocolPackets.ReadStmtPrepareOk(packet, length, connectionCode, charset, errorPacket);
        } catch (ProtocolException ex) {
          throw new ProviderException("QueryResult", MySqlErrorInfo.GetExceptionMessage(ex));
        }
        throw new ProviderException("QueryResult", errorPacket.FormatError());
      }
      else if (columnCount == 251) {
        // The server's local-file request is refused with an error naming that packet.
        throw ResourceMessages.CreateException("QueryResult", "The packet '{0}' is not supported.", new object[1] { "Protocol::LOCAL_INFILE_Data" });
      }
      if (readNext) {
        packet = packets.GetData(true);
        length = ((packet == null) ? 0 : packet.Length);
        try {
          columnCount = ProtocolPackets.ReadLengthEncodedInteger(packet, length);
        } catch (ProtocolException ex) {
          throw new ProviderException("QueryResult", MySqlErrorInfo.GetExceptionMessage(ex));
        }
      }
      // A positive count here comes either from the first packet or from the packet after an
      // output-marked OK. A second count of zero falls into the else branch and throws.
      if (columnCount > 0) {
        fields = ReadFields(columnCount);
        rowBuffer.Reset();
        metadata = null;
        state = 3;
        // A value of -1 separates a result with columns from an OK reply's count.
        rowsAffected = -1;
      }
      else {
        throw ResourceMessages.CreateException("QueryResult", "Invalid column count.", new object[0]);
      }
      endOfRows = false;
      return 0;
    }

    /// <summary>
    /// Parameter definitions are read before column definitions, and each group is followed by its
    /// own EOF when it is non-empty.
    /// </summary>
    public void ReadParameterAndColumnFields(int userCount, int fieldCount) {
      parameterFields = ReadFields(userCount);
      fields = ReadFields(fieldCount);
      rowBuffer.Reset();
    }

    private ColumnInfo BuildColumnInfo(int ordinal, ColumnDefinition2 field) {
      string text = field.Database;
      string catalog;
      string schema;
      // ProtocolPackets.IsEnabled decides where the field's database name goes: either as the
      // schema with no catalog, or as the catalog with an empty schema.
      if (ProtocolPackets.IsEnabled) {
        catalog = null;
        schema = text;
      }
      else {
        catalog = text;
        schema = string.Empty;
      }
      string orgTable = field.OrgTable;
      string table = field.Table;
      string orgName = field.OrgName;
      string name = field.Name;
      if (ValueHelper.IsNullOrEmpty(orgName)) {
        orgName = name;
      }
      // The original table is paired with the display name: OrgTable "t" and Name "n" give "t.n".
      // Without OrgTable the result is just "n".
      string fullName = (!ValueHelper.IsNullOrEmpty(orgTable)) ? (orgTable + "." + name) : name;
      MySqlTableInfo charset = field.GetOwner();
      int dbType = ProtocolHelper.GetParameterDbType(field);
      int columnSize = field.ColumnLength;
      int flags = 0;
      int precision;
      switch (field.ColumnType) {
        case 1:
        case 2:
        case 3:
        case 8:
        case 9:
          precision = columnSize;
          flags = 0;
          break;
        // Precision is one below the reported length, and one lower again unless the column is
        // unsigned. A length of 12 gives 10 when signed and 11 when unsigned.
        case 0:
        case 246:
          precision = columnSize;
          if (!field.IsUnsigned()) {
            precision--;
          }
          precision--;
          flags = field.Decimals;
          break;
        case 4:
        case 5:
          precision = columnSize;
          flags = field.Decimals;
          break;
        case 16:
          precision = columnSize;
          flags = 0;
          break;
        // The byte length becomes a character count via the owner charset: 40 bytes at 4 bytes per
        // char gives 10. Flags stay 0 here.
        case 15:
        case 247:
        case 248:
        case 253:
        case 254:
          columnSize = columnSize / charset.GetBytesPerChar();
          precision = columnSize;
          break;
        case 7:
        case 10:
        case 11:
        case 12:
        case 13:
        case 17:
        case 18:
        case 19:
          precision = columnSize;
          flags = field.Decimals;
          break;
        case 252:
          // A negative length is widened to int.MaxValue. Only non-binary data is then divided by
          // bytes per char.
          if (columnSize < 0) {
            columnSize = 2147483647;
          }
          if (field.IsBinary()) {
            precision = columnSize;
          }
          else {
            columnSize = columnSize / charset.GetBytesPerChar();
            precision = columnSize;
          }
          flags = 0;
          break;
        case 249:
        case 250:
        case 251:
          if (columnSize < 0) {
            columnSize = 2147483647;
          }
          precision = columnSize;
          flags = 0;
          break;
        default:
          precision = columnSize;
          flags = 0;
          break;
      }
      // Extra properties are stored as text: IsUnsigned as "true" or "false", and ProviderType as
      // the mapped type.
      HeaderCollection dictionary = new HeaderCollection();
      dictionary.Put("IsUnsigned", field.IsUnsigned() ? "true" : "false");
      dictionary.Put("ProviderType", string.Concat(field.MapColumnType()));
      string languageTypeName = ProtocolHelper.GetSqlTypeName(field);
      // Nullability is the inverse of the NOT NULL flag, and the auto-increment flag is passed in
      // two positions.
      return new ColumnInfo(ordinal, fullName, catalog, schema, orgTable, table, orgName, name, dbType, columnSize, precision, flags, languageTypeName, false, false, false, !field.IsNotNull(), field.IsAutoIncrement(), field.IsPrimaryKey(), field.IsAutoIncrement(), null, null, dictionary);
    }

    private object ReadValue(int ordinal, int conversionType) {
      MySqlFieldSlot slot = rowBuffer.Items[ordinal];
      string text = null;
      // A negative slot length returns null. Type 16 values are read as a little-endian number and
      // turned into digits, and every other type is decoded with the slot's encoding.
      if (slot.Length > -1) {
        text = ((16 != slot.Type) ? slot.Encoding.GetString(rowBuffer.Bytes, slot.Offset, slot.Length) : string.Concat(ByteReader.ReadLittleEndian(rowBuffer.Bytes, slot.Offset, slot.Length)));
      }
      if (text == null) {
        return null;
      }
      // A scale of -1 is passed when none applies. Conversion types 7, 8 and 15 use the column's
      // decimal count instead.
      int scale = -1;
      switch (conversionType) {
        case 7:
        case 8:
        case 15:
          scale = GetFieldPacket(ordinal).Decimals;
          break;
        case 1:
          // Conversion type 1 returns the text re-encoded as Latin-1 bytes, not the raw column
          // bytes.
          return ByteWriter.GetStringBytes(text, MySqlCharset.Latin1Encoding);
        case 17: {
            GetMetadata()[ordinal].GetPrecision();
            return ParseTime(text);
          }
        // For slot type 13, the text goes to DateTimeValue.S with the "yyyy" pattern. For slot
        // type 10, ParseDate is tried, and a failure falls through to the general converter below;
        // conversion 6 behaves the same way.
        case 5:
          if (13 == slot.Type) {
            return DateTimeValue.S(text, "yyyy");
          }
          if (10 == slot.Type) {
            try {
              return ParseDate(text);
            } catch (Exception) {
            }
          }
          break;
        case 6:
          if (10 == slot.Type) {
            try {
              return ParseDate(text);
            } catch (Exception) {
            }
          }
          break;
        case 3:
          try {
            return converter.ConvertTo(text, conversionType, scale);
          } catch (Exception) {
            return text != null;
          }
      }
      return converter.ConvertTo(text, conversionType, scale);
    }

    /// <summary>
    /// Times are parsed by fixed offsets around the dot or from the end. "12:34:56.7" gives 12 h,
    /// 34 min, 56 s and 700 ms: the fraction is padded to three digits, and any digits beyond three
    /// are dropped.
    /// </summary>
    private static object ParseTime(string text) {
      if (text == null) {
        return null;
      }
      try {
        int length = text.Length;
        int dotIndex = text.LastIndexOf('.');
        int milliseconds = 0;
        int seconds = 0;
        int minutes = 0;
        int hours = 0;
        if (dotIndex > 0 && dotIndex < length - 1) {
          milliseconds = int.Parse((StringHelper.Substring(text, dotIndex + 1) + "00").Substring(0, 3));
          seconds = int.Parse(StringHelper.Substring(text, dotIndex - 2, dotIndex));
          minutes = int.Parse(StringHelper.Substring(text, dotIndex - 5, dotIndex - 3));
          hours = int.Parse(StringHelper.Substring(text, 0, dotIndex - 6));
        }
        else {
          seconds = int.Parse(StringHelper.Substring(text, length - 2));
          minutes = int.Parse(StringHelper.Substring(text, length - 5, length - 3));
          hours = int.Parse(StringHelper.Substring(text, 0, length - 6));
        }
        // The sign lives on the hours, so minutes, seconds and milliseconds are negated as well.
        // The leading "-" check covers "-00:30:00", whose hours parse as 0, so the result is minus
        // 30 minutes.
        if (hours < 0 || text.StartsWith("-", StringComparison.Ordinal)) {
          minutes = -minutes;
          seconds = -seconds;
          milliseconds = -milliseconds;
        }
        return new TimeSpan(0, hours, minutes, seconds, milliseconds);
      } catch (Exception) {
        throw ResourceMessages.CreateException("Parse", "The data format of the value '{0}' is invalid for type '{1}'.", new object[2] { text, "Time" });
      }
    }

    /// <summary>
    /// Year, month and day are read from the fixed ranges 0-4, 5-7 and 8-10 of yyyy-MM-dd text. Any
    /// failure becomes a Parse exception naming type Date.
    /// </summary>
    private static DateTimeValue ParseDate(string B) {
      try {
        int year = int.Parse(StringHelper.Substring(B, 0, 4));
        int month = int.Parse(StringHelper.Substring(B, 5, 7));
        int day = int.Parse(StringHelper.Substring(B, 8, 10));
        return new DateTimeValue(year, month, day);
      } catch (Exception) {
        throw ResourceMessages.CreateException("Parse", "The data format of the value '{0}' is invalid for type '{1}'.", new object[2] { B, "Date" });
      }
    }

    private ColumnDefinition2[] ReadFields(int count) {
      ExpressionList<ColumnDefinition2> list = new ExpressionList<ColumnDefinition2>();
      for (int i = 0; i < count; i++) {
        byte[] packet = packets.GetData(true);
        int length = packet == null ? 0 : packet.Length;
        // An empty or missing packet where a definition is due means the reply ended early.
        if (length == 0) {
          throw ResourceMessages.CreateException("QueryResult", "No expected response packet from server.", new object[0]);
        }
        ColumnDefinition2 field;
        try {
          MySqlTableInfo charset = connection.GetEncoding();
          ByteReader buffer = new MemoryByteReader(packet);
          // Each definition is decoded with the connection encoding before its own charset is
          // known.
          field = ProtocolHelper.ReadColumnDefinition(buffer, charset.GetEncoding(), false);
          int characterSet = field.CharacterSet;
          int columnType = field.ColumnType;
          MySqlTableInfo fieldCharset = null;
          // A type 3 column with character set 63 keeps the connection charset. Every other column
          // gets whatever connection.U returns for its character-set number.
          if (columnType == 3 && characterSet == 63) {
            fieldCharset = charset;
          }
          if (fieldCharset == null) {
            fieldCharset = connection.U(characterSet);
          }
          field.SetOwner(fieldCharset);
        } catch (ProtocolException ex) {
          throw new ProviderException("QueryResult", MySqlErrorInfo.GetExceptionMessage(ex));
        }
        list.Add(field);
      }
      // A non-empty definition list is followed by one EOF packet, and bit 8 of its server status
      // sets hasMoreResults. A count of zero reads nothing more.
      if (count > 0) {
        try {
          byte[] packet = packets.GetData(true);
          int length = ((packet == null) ? 0 : packet.Length);
          MySqlEofPacket eofPacket = new MySqlEofPacket();
          ProtocolPackets.ReadEofPacket(packet, length, eofPacket);
          hasMoreResults = (eofPacket.GetServerStatus() & 8) > 0;
        } catch (ProtocolException ex) {
          throw new ProviderException("QueryResult", MySqlErrorInfo.GetExceptionMessage(ex));
        }
      }
      return list.ToTypedArray(typeof(ColumnDefinition2));
    }

    /// <summary>
    /// When rowBuffer.IsUnset() is true, slots are allocated and given each column's type and
    /// encoding, falling back to the connection encoding when a column has no owner. Otherwise only
    /// the bytes are swapped.
    /// </summary>
    private void SetRowData(byte[] data) {
      rowBuffer.Bytes = data;
      if (rowBuffer.IsUnset()) {
        rowBuffer.Allocate(fields.Length);
        MySqlTableInfo defaultCharset = connection.GetEncoding();
        for (int i = 0; i < fields.Length; i++) {
          ColumnDefinition2 field = fields[i];
          MySqlFieldSlot slot = rowBuffer.Items[i];
          slot.Type = field.ColumnType;
          MySqlTableInfo charset = field.GetOwner() ?? defaultCharset;
          slot.Encoding = charset.GetEncoding();
        }
      }
    }
  }
}
