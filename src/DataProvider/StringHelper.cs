// String helpers with Java-style substring (begin, end) and case-insensitive comparison.
using System;

namespace DataProvider
{
    internal static class StringHelper
    {
        public static bool EqualsIgnoreCase(string a, string b) { return ValueHelper.EqualsIgnoreCase(a, b); }
        public static bool AreEqual(string a, string b) { return EqualsIgnoreCase(a, b); }

        public static string Substring(string s, int begin) { return s.Substring(begin); }
        public static string Substring(string s, int begin, int end) { return s.Substring(begin, end - begin); }
        public static string Substring(SqlTextBuilder s, int begin, int end) { return Substring(s.ToString(), begin, end); }
        public static string K(SqlTextBuilder s, int begin) { return Substring(s.ToString(), begin); }
        public static string i(SqlTextBuilder s, int begin, int end) { return Substring(s, begin, end); }

        public static string[] m(string s, string separator)
        {
            string[] parts = s.Split(new string[] { separator }, StringSplitOptions.None);
            int count = parts.Length;
            while (count > 0 && parts[count - 1].Length == 0) count--;
            Array.Resize(ref parts, count);
            return parts;
        }
    }

    internal static class StringUtil
    {
        public static bool EqualsIgnoreCase(string a, string b) { return ValueHelper.EqualsIgnoreCase(a, b); }
        public static bool IsNullOrEmpty(string s) { return ValueHelper.IsNullOrEmpty(s); }
        public static int CompareIgnoreCase(string a, string b) { return string.Compare(a, b, StringComparison.OrdinalIgnoreCase); }
    }
}
