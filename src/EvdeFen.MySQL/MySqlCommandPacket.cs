/*
 * Models a client command packet on top of the header fields in MySqlPacketBase. A numeric command
 * code is turned into a COM_ name by a static lookup. ToString builds a readable summary from that
 * code and the first argument. Only derived types can construct it.
 */
namespace DataProvider {
  internal class MySqlCommandPacket : MySqlPacketBase {
    /// <summary>
    /// -1 matches no code in the lookup, so while this value holds, GetCommandName returns an empty
    /// string.
    /// </summary>
    private int commandCode = -1;
    private string argument = null;
    private string secondArgument = null;
    private byte flags = 0;
    private short statementFlags = 0;
    private long statementId = 0L;
    private long iterationCount = 0L;
    private byte[] payload = null;

    /// <summary>
    /// Protected, so instances come only from derived types.
    /// </summary>
    protected MySqlCommandPacket() { }

    public string GetCommandName() {
      return GetCommandNameFromCode(commandCode);
    }

    /// <summary>
    /// Codes 3 and 22 are tested before the switch, which is why the switch lists neither. Any
    /// value outside 0 to 28, such as -1 or 29, falls to default and returns an empty string, while
    /// 14 gives COM_PING.
    /// </summary>
    public static string GetCommandNameFromCode(int code) {
      int num = code;
      if (num != 3) {
        if (num != 22) {
          switch (num) {
            case 0:
              return "COM_SLEEP";
            case 1:
              return "COM_QUIT";
            case 2:
              return "COM_INIT_DB";
            case 4:
              return "COM_FIELD_LIST";
            case 5:
              return "COM_CREATE_DB";
            case 6:
              return "COM_DROP_DB";
            case 7:
              return "COM_REFRESH";
            case 8:
              return "COM_SHUTDOWN";
            case 9:
              return "COM_STATISTICS";
            case 10:
              return "COM_PROCESS_INFO";
            case 11:
              return "COM_CONNECT";
            case 12:
              return "COM_PROCESS_KILL";
            case 13:
              return "COM_DEBUG";
            case 14:
              return "COM_PING";
            case 15:
              return "COM_TIME";
            case 16:
              return "COM_DELAYED_INSERT";
            case 17:
              return "COM_CHANGE_USER";
            case 18:
              return "COM_BINLOG_DUMP";
            case 19:
              return "COM_TABLE_DUMP";
            case 20:
              return "COM_CONNECT_OUT";
            case 21:
              return "COM_REGISTER_SLAVE";
            case 23:
              return "COM_STMT_EXECUTE";
            case 24:
              return "COM_STMT_SEND_LONG_DATA";
            case 25:
              return "COM_STMT_CLOSE";
            case 26:
              return "COM_STMT_RESET";
            case 27:
              return "COM_SET_OPTION";
            case 28:
              return "COM_STMT_FETCH";
            default:
              return "";
          }
        }
        return "COM_STMT_PREPARE";
      }
      return "COM_QUERY";
    }

    /// <summary>
    /// Codes 3 and 22 show the argument as SQL, codes 2, 5 and 6 as a database name, and code 4 as
    /// a table name, with a null argument shown as empty. For example, code 4 with argument t1
    /// gives "Table: t1", while code 14 falls back to "COM_PING".
    /// </summary>
    public override string ToString() {
      string text;
      switch (commandCode) {
        case 3:
        case 22:
          text = "SQL: " + ((argument == null) ? "" : argument);
          break;
        case 2:
          text = "Database: " + ((argument == null) ? "" : argument);
          break;
        case 5:
        case 6:
          text = "Database: " + ((argument == null) ? "" : argument);
          break;
        case 4:
          text = "Table: " + ((argument == null) ? "" : argument);
          break;
        default:
          text = GetCommandName();
          break;
      }
      return text;
    }
  }
}
