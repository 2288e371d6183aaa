// Static helpers for strings, numbers, paths and files (readable names with their short forwards).
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace DataProvider
{
    internal static class ValueHelper
    {
        public const string TimestampFormat = "yyyy-MM-dd HH:mm:ss.fff";

        public static bool IsNullOrEmpty(string s) { return s == null || s.Length == 0; }
        public static bool IsEmpty(string s) { return IsNullOrEmpty(s); }

        public static bool EqualsIgnoreCase(string a, string b) { return a == null ? b == null : b != null && string.Equals(a, b, StringComparison.OrdinalIgnoreCase); }
        public static bool EqualsIgnorechar(string a, string b) { return EqualsIgnoreCase(a, b); }
        public static bool AreEqual(string a, string b) { return EqualsIgnoreCase(a, b); }
        public static bool AreSame(string a, string b) { return EqualsIgnoreCase(a, b); }
        public static bool IsSameName(string a, string b) { return EqualsIgnoreCase(a, b); }

        public static string GetErrorMessage(Exception ex) { return ex == null ? "" : ex.Message; }
        public static string GetExceptionMessage(Exception ex) { return GetErrorMessage(ex); }
        public static string GetMessage(Exception ex) { return GetErrorMessage(ex); }

        public static bool ToBool(string s, bool defaultValue)
        {
            if (s == null) return defaultValue;
            switch (s.Trim().ToLowerInvariant())
            {
                case "true": case "yes": case "on": case "1": return true;
                case "false": case "no": case "off": case "0": return false;
                default: return defaultValue;
            }
        }
        public static bool ToBoolean(string s, bool defaultValue) { return ToBool(s, defaultValue); }
        public static bool ParseBool(string s, bool defaultValue) { return ToBool(s, defaultValue); }

        public static int ToInt(string s, int defaultValue)
        {
            int value;
            return s != null && int.TryParse(s.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value : defaultValue;
        }
        public static int ParseInt(string s, int defaultValue) { return ToInt(s, defaultValue); }
        public static int ToInt32(string s, int defaultValue) { return ToInt(s, defaultValue); }
        public static int Al(string s) { return int.Parse(s.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture); }
        public static int lV(string certType)
        {
            string[] names = { "USER", "MACHINE", "PFXFILE", "PFXBLOB", "JKSFILE", "JKSBLOB", "PEMKEY_FILE", "PEMKEY_BLOB", "PUBLIC_KEY_FILE", "PUBLIC_KEY_BLOB", "SSHPUBLIC_KEY_BLOB", "P7BFILE", "P7BBLOB", "SSHPUBLIC_KEY_FILE", "PPKFILE", "PPKBLOB", "XMLFILE", "XMLBLOB", "JWKFILE", "JWKBLOB" };
            if (IsNullOrEmpty(certType)) return 0;
            return Array.IndexOf(names, certType.Trim().ToUpperInvariant());
        }
        public static double U(string s, double defaultValue)
        {
            double value;
            return s != null && double.TryParse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value) ? value : defaultValue;
        }

        public static string ToLower(string s) { return s == null ? null : s.ToLowerInvariant(); }
        public static string AJ(string name) { return name == null ? null : Regex.Replace(name, "\\s+", "").ToLowerInvariant(); }
        public static string Clean(string key) { return AJ(key == null ? null : key.Trim()); }
        public static string H(string s, string defaultValue) { return IsNullOrEmpty(s) ? defaultValue : s; }
        public static string A(string s, string pattern, string replacement) { return s == null ? null : Regex.Replace(s, pattern, replacement); }
        public static string C(string s, string oldValue, string newValue) { return s == null ? null : s.Replace(oldValue, newValue); }
        public static string Format(string format, params object[] args) { return string.Format(CultureInfo.InvariantCulture, format, args); }
        public static string AR(int value) { return value.ToString(CultureInfo.InvariantCulture); }
        public static string AP(bool value) { return value ? "true" : "false"; }
        public static string Ah(object value)
        {
            if (value is byte[]) return Convert.ToBase64String((byte[])value);
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }
        public static string Join(string separator, string[] values) { return string.Join(separator, values); }
        public static string Sanitize(string name) { return name == null ? null : Regex.Replace(name, "[^A-Za-z0-9_]", "_"); }
        public static string ToVariableName(string name) { return Sanitize(name.Replace("?", "_q").Replace("@", "_at")); }
        public static string NH(string key, string value) { return value == null ? null : Environment.ExpandEnvironmentVariables(value); }
        public static string Nb(string name, bool trim)
        {
            if (name == null) return null;
            if (trim) name = name.Trim();
            if (name.Length >= 2 && ((name[0] == '[' && name[name.Length - 1] == ']') || (name[0] == '"' && name[name.Length - 1] == '"') || (name[0] == '`' && name[name.Length - 1] == '`')))
                name = name.Substring(1, name.Length - 2);
            return name;
        }
        public static string DescribeConnection(string connectionString)
        {
            return connectionString == null ? "" : Regex.Replace(connectionString, "((?:password|pwd)\\s*=)[^;]*", "$1*****", RegexOptions.IgnoreCase);
        }
        public static string lX(object value) { return value.GetType().FullName; }

        public static string[] Split(string s, bool trim, params char[] separators)
        {
            if (s == null) return new string[0];
            string[] parts = s.Split(separators);
            if (!trim) return parts;
            ArrayList list = new ArrayList();
            foreach (string part in parts) if (part.Trim().Length > 0) list.Add(part.Trim());
            return (string[])list.ToArray(typeof(string));
        }
        public static string[] X(string s, bool trim, char separator) { return Split(s, trim, separator); }
        public static string[] D(string s, bool trim, string separators) { return Split(s, trim, separators.ToCharArray()); }
        public static string[] stringToArray(string s, bool trim, string separators) { return D(s, trim, separators); }
        public static string[] NW(string s, bool trim) { return Split(s, trim, ','); }
        public static string[] NF(string s, char separator) { return Split(s, false, separator); }
        public static string[] Ni(string s, string separator) { return s.Split(new string[] { separator }, StringSplitOptions.None); }

        public static string W(NodeList rows, string delimiter, bool quoteAll)
        {
            StringBuilder text = new StringBuilder();
            foreach (object row in rows)
            {
                NodeList fields = (NodeList)row;
                for (int i = 0; i < fields.GetCount(); i++)
                {
                    if (i > 0) text.Append(delimiter);
                    string field = Convert.ToString(fields.GetItem(i), CultureInfo.InvariantCulture) ?? "";
                    if (quoteAll || field.IndexOf(delimiter, StringComparison.Ordinal) >= 0 || field.IndexOfAny(new char[] { '"', '\r', '\n' }) >= 0)
                        field = "\"" + field.Replace("\"", "\"\"") + "\"";
                    text.Append(field);
                }
                text.Append("\r\n");
            }
            return text.ToString();
        }

        public static string EncodeXml(string s) { return s == null ? null : System.Security.SecurityElement.Escape(s); }
        public static string abx(string s) { return s == null ? null : System.Net.WebUtility.HtmlDecode(s); }
        public static string AT(string name) { return name == null ? null : System.Xml.XmlConvert.EncodeName(name); }
        public static string AX(string s)
        {
            StringBuilder text = new StringBuilder("\"");
            foreach (char ch in s)
            {
                switch (ch)
                {
                    case '"': text.Append("\\\""); break;
                    case '\\': text.Append("\\\\"); break;
                    case '\n': text.Append("\\n"); break;
                    case '\r': text.Append("\\r"); break;
                    case '\t': text.Append("\\t"); break;
                    case '\b': text.Append("\\b"); break;
                    case '\f': text.Append("\\f"); break;
                    default:
                        if (ch < ' ') text.Append("\\u").Append(((int)ch).ToString("x4")); else text.Append(ch);
                        break;
                }
            }
            return text.Append('"').ToString();
        }
        public static string AV(string s)
        {
            if (s == null || s.IndexOf('\\') < 0) return s;
            StringBuilder text = new StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                char ch = s[i];
                if (ch != '\\' || i + 1 >= s.Length) { text.Append(ch); continue; }
                ch = s[++i];
                switch (ch)
                {
                    case 'n': text.Append('\n'); break;
                    case 'r': text.Append('\r'); break;
                    case 't': text.Append('\t'); break;
                    case 'b': text.Append('\b'); break;
                    case 'f': text.Append('\f'); break;
                    case 'u':
                        if (i + 4 < s.Length) { text.Append((char)int.Parse(s.Substring(i + 1, 4), NumberStyles.HexNumber)); i += 4; } else text.Append(ch);
                        break;
                    default: text.Append(ch); break;
                }
            }
            return text.ToString();
        }
        public static byte[] GetBytes(string s, string encoding) { return Encoding.GetEncoding(encoding).GetBytes(s); }
        public static string Nc(byte[] data, string encoding) { return Encoding.GetEncoding(IsNullOrEmpty(encoding) ? "utf-8" : encoding).GetString(data); }
        public static string lk(byte[] data) { return Encoding.ASCII.GetString(data); }
        public static string ll(byte[] data) { return data == null ? "" : Convert.ToBase64String(data); }

        public static DateTime Now() { return DateTime.Now; }
        public static string FormatDate(DateTime value, string format) { return value.ToString(format, CultureInfo.InvariantCulture); }

        public static string W(string folder, string name) { return folder == null ? name : Path.Combine(folder, name); }
        public static string i(string path) { return IsNullOrEmpty(path) ? path : Path.GetFullPath(Environment.ExpandEnvironmentVariables(path)); }
        public static bool U(string path) { return !IsNullOrEmpty(path) && (File.Exists(path) || Directory.Exists(path)); }
        public static bool g(string path) { return !IsNullOrEmpty(path) && Directory.Exists(path); }
        public static bool z(string path) { return Path.IsPathRooted(path); }
        public static string[] p(string folder, string pattern) { return Directory.GetFiles(folder, pattern); }
        public static string F(string path) { return File.ReadAllText(path); }
        public static void F(string text, string path) { File.WriteAllText(path, text); }
        public static void R(string path) { if (!IsNullOrEmpty(path) && File.Exists(path)) File.Delete(path); }
        public static long m(string path) { return File.Exists(path) ? (File.GetLastWriteTimeUtc(path).Ticks - 621355968000000000L) / 10000L : 0; }
        public static string N(object call, string path) { string name = Path.GetFileName(path); return Path.HasExtension(name) ? name : name + ".rsd"; }
        public static string M(object call, string path) { return Path.GetFileNameWithoutExtension(path); }
        public static string i(string folder, string path)
        {
            string lockFile = W(folder, path + ".lock");
            try { using (new FileStream(lockFile, FileMode.CreateNew)) { } return lockFile; }
            catch (IOException) { return ""; }
        }

        public static void V(object gate, int milliseconds, bool interruptible)
        {
            if (gate == null) { Thread.Sleep(milliseconds); return; }
            lock (gate) { Monitor.Wait(gate, milliseconds); }
        }
        public static bool e() { return Environment.HasShutdownStarted; }
        public static Hashtable A(Hashtable values) { return values; }
        public static void K(IValueBag source, IValueBag target, bool replace)
        {
            foreach (string name in source.GetNames())
            {
                if (replace) target.Remove(name);
                foreach (string value in source.GetValues(name)) target.Add(name, value);
            }
        }
    }
}
