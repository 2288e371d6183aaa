/*
 * Pairs a numeric error code with an SQL state and a message, and keeps shared static instances
 * for the errors the provider raises. It also has a helper that extracts the text of an exception.
 */
using System;

namespace DataProvider {
  internal class MySqlErrorInfo {
    private int errorNumber;
    private string sqlState;
    private string message;
    /// <summary>
    /// Each shared instance is created once and has an empty message, so only the number and SQL
    /// state tell them apart. Some pairs share a state, for example 1064 and 1148.
    /// </summary>
    public static MySqlErrorInfo OutOfMemoryError = new MySqlErrorInfo(1037, "HY001", "");
    public static MySqlErrorInfo HandshakeError = new MySqlErrorInfo(1043, "08S01", "");
    public static MySqlErrorInfo ParseError = new MySqlErrorInfo(1064, "42000", "");
    public static MySqlErrorInfo CommandNotAllowedError = new MySqlErrorInfo(1148, "42000", "");
    public static MySqlErrorInfo UnknownCommandError = new MySqlErrorInfo(1047, "08S01", "");
    public static MySqlErrorInfo ProcedureError = new MySqlErrorInfo(1314, "0A000", "");
    public static MySqlErrorInfo AccessDeniedError = new MySqlErrorInfo(1045, "28000", "");
    public static MySqlErrorInfo UnsupportedError = new MySqlErrorInfo(2001, "42000", "");

    public MySqlErrorInfo(int errorNumber, string sqlState, string message) {
      this.errorNumber = errorNumber;
      this.sqlState = sqlState;
      this.message = message;
    }

    /// <summary>
    /// Returns only exception.Message, without inner exceptions or stack trace. A null argument
    /// throws NullReferenceException.
    /// </summary>
    public static string GetExceptionMessage(Exception exception) {
      string message = exception.Message;
      return message;
    }
  }
}
