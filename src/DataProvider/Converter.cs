// Value conversions used by the SQL functions (with defaults) and number/bool parsers.
using System;
using System.Globalization;

namespace DataProvider
{
    internal static class Converter
    {
        public static string ToStringValue(object value, string defaultValue)
        {
            return value == null ? defaultValue : Convert.ToString(value, CultureInfo.InvariantCulture);
        }
        public static double ToDouble(object value, double defaultValue)
        {
            double result;
            if (value == null) return defaultValue;
            if (value is IConvertible && !(value is string)) return Convert.ToDouble(value, CultureInfo.InvariantCulture);
            return double.TryParse(value.ToString().Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out result) ? result : defaultValue;
        }
        public static float ToFloat(object value, float defaultValue) { return (float)ToDouble(value, defaultValue); }
        public static int ToInt32(object value, int defaultValue)
        {
            int result;
            if (value == null) return defaultValue;
            if (value is IConvertible && !(value is string)) return Convert.ToInt32(value, CultureInfo.InvariantCulture);
            return int.TryParse(value.ToString().Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out result) ? result : defaultValue;
        }
        public static DateTimeValue ToDateTimeValue(object value, DateTimeValue defaultValue)
        {
            if (value is DateTimeValue) return (DateTimeValue)value;
            if (value is DateTime) return new DateTimeValue((DateTime)value);
            if (value == null) return defaultValue;
            return DateTimeValue.Parse(value.ToString());
        }
    }

    internal static class BoolParser
    {
        public static bool W(string s) { return s != null && s.Trim().Equals("true", StringComparison.OrdinalIgnoreCase); }
        public static int U(string s) { return int.Parse(s.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture); }
    }

    internal static class NumberParser
    {
        public static bool T(string s, double[] result) { return s != null && double.TryParse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out result[0]); }
        public static bool i(string s, float[] result) { return s != null && float.TryParse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out result[0]); }
        public static void R(string function, string value) { throw new ProviderException(function, "The parameter '" + value + "' is not a valid number."); }
        public static void U(string function, string value) { R(function, value); }
    }

    internal class StringSearch
    {
        public string FindIndex(string text, string[] args)
        {
            int start = args.Length > 1 && args[1] != null ? Math.Max(ValueHelper.ToInt(args[1], 1), 1) - 1 : 0;
            if (start > text.Length) return "0";
            return (text.IndexOf(args[0], start, StringComparison.OrdinalIgnoreCase) + 1).ToString(CultureInfo.InvariantCulture);
        }
    }
}
