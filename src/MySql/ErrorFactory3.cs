// Error factories: messages looked up in the message catalogue (ResourceMessages), formatted with their arguments.
using System;
using System.Globalization;

namespace DataProvider
{
    internal static class ResourceHelper
    {
        public const string h = "ja";
        public const string DefaultLocale = "en";

        public static string CurrentLocale { get { return CultureInfo.CurrentUICulture.TwoLetterISOLanguageName; } }

        public static string Format(IStringTransform catalog, string format, params object[] args)
        {
            string text = catalog == null || format == null ? format : catalog.Localize(CurrentLocale, format);
            return args == null || args.Length == 0 || text == null ? text : string.Format(text, args);
        }


        public static ProviderException H(IStringTransform catalog, string code, string format, params object[] args)
        {
            return new ProviderException(code, Format(catalog, format, args));
        }
    }

    internal class ErrorFactory3 : ResourceMessages
    {
        public static ProviderException Create(string code, string format, params object[] args) { return CreateException(code, format, args); }
        public static ProviderException New(string code, string message) { return CreateException(code, message); }
        public static string Format(string format, params object[] args) { return GetMessage(format, args); }
        public static string FormatMessage(string format, params object[] args) { return GetMessage(format, args); }
    }

    internal class ErrorFactory2 : ErrorFactory3 { }

    internal class ExceptionFactory : ErrorFactory3 { }

    internal class FunctionErrors : ErrorFactory3
    {
        public static ProviderException b(string function, string message) { return CreateException(function, message); }
    }

    internal static class ErrorFactory
    {
        private static string GetText(int code)
        {
            switch (code)
            {
                case 201: return "The connection is not open.";
                case 240: return "The connection cannot be null.";
                case 300: return "Invalid attempt to read when the reader is closed.";
                case 302: return "Invalid attempt to read when no data is present.";
                case 401: return "Specified cast is not valid.";
                case 402: return "JOIN queries are not supported.";
                case 403: return "An ORDER BY clause is required for queries with both LIMIT and OFFSET.";
                case 404: return "Renaming tables is not supported.";
                case 405: return "The primary key must be the only criteria of SQL statement.";
                case 406: return "AUTOINCREMENT is only allowed on a PRIMARY KEY column.";
                case 407: return "Only one AUTOINCREMENT column is allowed in a table.";
                case 408: return "AUTOINCREMENT is only allowed on an INTEGER column.";
                case 409: return "AUTOINCREMENT is not allowed with a composite PRIMARY KEY.";
                case 450: return "The query cannot be executed in Offline mode.";
                default: return "Error " + code + ".";
            }
        }

        private static ProviderException P(int code, string message, object[] args)
        {
            return ErrorFactory3.CreateException(code.ToString(), message ?? GetText(code), args);
        }

        public static Exception F(int code, string message, object[] args)
        {
            return code == 401 ? new InvalidCastException(GetText(code)) : (Exception)P(code, message, args);
        }

        public static ProviderException Create(int code) { return P(code, null, null); }
        public static ProviderException V(int code) { return P(code, null, null); }
        public static ProviderException i(int code, string message) { return P(code, message, null); }
        public static ProviderException CreateWithMessage(int code, string message) { return P(code, message, null); }

        public static ProviderException K(Exception e)
        {
            return e as ProviderException ?? new ProviderException("ExecuteException", ExceptionFormatter.GetMessage(e));
        }
    }
}
