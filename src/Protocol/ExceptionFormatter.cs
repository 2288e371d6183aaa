// Protocol errors with a numeric code, and the message text of any exception.
using System;

namespace DataProvider
{
    internal class ExceptionFormatter : ProtocolException
    {
        public ExceptionFormatter(int code, string message) : base(code, message) { }

        public static string GetMessage(Exception ex) { return MySqlErrorInfo.GetExceptionMessage(ex); }
        public static string Format(Exception ex) { return GetMessage(ex); }
    }

    internal class ExceptionText : ExceptionFormatter
    {
        public ExceptionText(int code, string message) : base(code, message) { }
    }

    internal static class ErrorText
    {
        public static string h(Exception ex) { return ExceptionFormatter.GetMessage(ex); }
    }
}
