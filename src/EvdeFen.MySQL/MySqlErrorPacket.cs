/*
 * Holds an error's number, state, message and detail once SetError fills them. FormatError joins
 * them into the single text that MySqlResultSet puts into a ProviderException.
 */
namespace DataProvider {
  internal class MySqlErrorPacket : MySqlPacketBase {
    /// <summary>
    /// MySqlResultSet compares a packet's first value against this to recognise an error reply.
    /// </summary>
    public static int ErrorMarker = 255;
    private short errorNumber;
    private string state;
    private string message;
    private string detail;

    public int SetError(short number, string state, string message, string detail) {
      errorNumber = number;
      this.state = state;
      this.message = message;
      this.detail = detail;
      int result = 0;
      return result;
    }

    public short GetErrorNumber() {
      return errorNumber;
    }

    public string GetMessage() {
      return message;
    }

    public string GetDetail() {
      return detail;
    }

    /// <summary>
    /// Null parts are skipped: message "m", detail "d" and number 1 give "[m] d (1)". A null detail
    /// also drops the number.
    /// </summary>
    public string FormatError() {
      SqlTextBuilder builder = new SqlTextBuilder();
      if (GetMessage() != null) {
        builder.Append("[").Append(GetMessage()).Append("] ");
      }
      if (GetDetail() != null) {
        builder.Append(GetDetail()).Append(" (").Append(GetErrorNumber()).Append(")");
      }
      string result = builder.ToString();
      return result;
    }
  }
}
