// Byte/text conversions and byte array helpers.
using System;
using System.Globalization;
using System.Text;

namespace DataProvider
{
    internal static class ByteConverter
    {
        public static byte[] GetBytes(string s) { return Encoding.UTF8.GetBytes(s); }
        public static byte[] U(string s) { return GetBytes(s); }
        public static string GetString(byte[] data) { return Encoding.UTF8.GetString(data); }
        public static byte[] L(string base64) { return Convert.FromBase64String(base64); }
        public static byte[] N(byte[] data, int offset, int count) { byte[] part = new byte[count]; Array.Copy(data, offset, part, 0, count); return part; }
        public static string U(string s, int begin, int end) { return StringHelper.Substring(s, begin, end); }
        public static long o(string s) { return long.Parse(s.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture); }
        public static bool EqualsIgnoreCase(string a, string b) { return ValueHelper.EqualsIgnoreCase(a, b); }
    }

    internal static class ArrayUtil
    {
        public static void s(Array source, int sourceOffset, Array target, int targetOffset, int count) { Array.Copy(source, sourceOffset, target, targetOffset, count); }
    }

    internal class ByteSource
    {
        private readonly string path;
        public ByteSource(string path) { this.path = path; }
        public string GetName() { return System.IO.Path.GetFileName(path); }
    }
}
