// Static helpers of the script engine: names, paths, files, escaping and format options.
using System;
using System.IO;
using System.Text;
namespace DataProvider {
    internal static class Helpers {
        public static bool IsNullOrEmpty(string s) { return s == null || s.Length == 0; }
        public static bool p(string a, string b) { return a != null && b != null && a.Equals(b, StringComparison.OrdinalIgnoreCase); }
        public static bool F(string a, string b) { return p(a, b); }
        public static string NormalizeKey(string name) { return name == null ? null : name.Trim().ToLowerInvariant(); }
        public static string NormalizeName(string name) {
            string n = NormalizeKey(name);
            if (n == null) throw new ProviderException("mirorel:item", "The item name must be specified.");
            return n.Length == 0 ? "_response" : n;
        }
        public static string ValidateName(string name) {
            if (IsNullOrEmpty(name)) return null;
            foreach (char c in name) if (!char.IsLetterOrDigit(c) && "_:#-.@".IndexOf(c) < 0) return null;
            return name.Length == 1 && (name == "?" || name == "@") ? null : name;
        }
        public static string GetName(INamedNode command) { return command.GetType().Name; }
        public static string GetTitle(ElementInfo output) { return output.d("rss:title") ?? ""; }
        public static string GetBaseUrl() { IDocumentSource d = HttpContextAccessor.GetCurrent(); return d == null ? "" : d.GetPath(); }
        public static string e() { return GetBaseUrl(); }
        public static string W() { return DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'"); }
        public static IPageRequest CreateRequest(ScriptContext context, string directory, string name) { return new ScriptRequest(context, directory, name); }
        public static string GetConnectionString(ScriptContext context, string table) {
            object c = context.GetObject("connection");
            return c is BaseConnection ? ((BaseConnection)c).GetConnectionString(false) : null;
        }
        public static void ApplyFormatOptions(string value, ResponseOptions options) {
            if (IsNullOrEmpty(value)) return;
            foreach (string o in value.Split(',', '\t')) if (o.Trim().Length > 0 && !HasOption(o.Trim(), options)) options.Options = (options.Options ?? "") + o.Trim() + "\t";
        }
        public static bool HasOption(string option, ResponseOptions options) { return options.Options != null && options.Options.IndexOf(option, StringComparison.OrdinalIgnoreCase) >= 0; }
        public static void Xi(ScriptContext context) { }
        public static ColumnInfo2 ParseName(string name) { return XK(name); }
        public static ColumnInfo2 XK(string name) {
            if (name == null) return null;
            int c = name.IndexOf(':');
            return new ColumnInfo2(c < 0 ? null : name.Substring(0, c), c < 0 ? name : name.Substring(c + 1));
        }
        public static NodeEnumerator Xe(HeaderCollection h) { return h.GetKeys(); }
        public static string Xm(string base64) { return Encoding.UTF8.GetString(Convert.FromBase64String(base64)); }
        public static string i(string s) {
            if (s == null) return "";
            return s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;").Replace("'", "&apos;");
        }
        public static string T(string value, char[] chars, char escape) {
            StringBuilder b = new StringBuilder();
            foreach (char c in value) { if (c == escape || Array.IndexOf(chars, c) >= 0) b.Append(escape); b.Append(c); }
            return b.ToString();
        }
        public static NodeList tp(string list, string separator) {
            NodeList r = new NodeList();
            if (list == null) return r;
            foreach (string s in list.Split(new string[] { separator ?? "," }, StringSplitOptions.None)) if (s.Trim().Length > 0) r.Add(s.Trim());
            return r;
        }
        public static string T(string path) { return e(path); }
        public static string e(string path) { return path == null ? null : Path.GetDirectoryName(path); }
        public static string S(string path) { return path ?? ""; }
        public static string XB(string path) { return path == null ? "" : path.Replace('\\', '/').ToLowerInvariant(); }
        public static string a(string path) { return Path.GetFileNameWithoutExtension(path); }
        public static string ResolveLocation(string path) { return IsNullOrEmpty(path) ? path : Path.GetFullPath(path); }
        public static string tH(ScriptContext context, string path) {
            if (path == null) return null;
            if (path.IndexOf('~') >= 0) {
                string root = context != null ? context.ResponseOptions.ConnectionPath : null;
                path = path.Replace("~", IsNullOrEmpty(root) ? Directory.GetCurrentDirectory() : root);
            }
            return Path.GetFullPath(path);
        }
        public static string o(ScriptContext context, string directory, string path) {
            if (IsNullOrEmpty(path)) return directory;
            if (path.IndexOf('~') >= 0) return tH(context, path);
            return Path.IsPathRooted(path) || IsNullOrEmpty(directory) ? Path.GetFullPath(path) : Path.GetFullPath(Path.Combine(directory, path));
        }
        public static void W(string src, ElementInfo input, string[] parts) {
            int q = src.IndexOf('?');
            parts[0] = q < 0 ? src : src.Substring(0, q);
            parts[1] = q < 0 ? null : src.Substring(q + 1);
            if (parts[1] == null) return;
            foreach (string pair in parts[1].Split('&')) {
                int eq = pair.IndexOf('=');
                if (pair.Length > 0) input.SetValue(Uri.UnescapeDataString(eq < 0 ? pair : pair.Substring(0, eq)), eq < 0 ? "" : Uri.UnescapeDataString(pair.Substring(eq + 1)));
            }
        }
        public static string L(ISchemaWriter writer, string path) { return File.ReadAllText(path); }
        public static string P(ISchemaWriter writer, string path, string encoding) { return B(writer, path, encoding); }
        public static string B(ISchemaWriter writer, string path, string encoding) {
            try { return IsNullOrEmpty(encoding) ? File.ReadAllText(path) : File.ReadAllText(path, Encoding.GetEncoding(encoding)); }
            catch (IOException ex) { throw new ProviderException("mirorel:file", "Unable to read the file '" + path + "': " + ex.Message); }
        }
    }

    internal static class ConnectionKeys {
        public const string AuthTokenProperty = "authtoken";
        public const string EvdefenAuthTokenProperty = "x-evdefen-authtoken";
        public const string MelmeTroAuthTokenProperty = "x-melmetro-authtoken";
        public const string AuthTokenFromUrlProperty = "authtokenfromurl";
        public const string AuthMethodProperty = "authmethod";
        public const string AllowProperty = "allow";
        public const string ErrorCodeProperty = "errorcode";
        public const string ErrorMessageProperty = "errormessage";
        public const string IpAddressProperty = "ipaddress";
        public const string MethodProperty = "method";
        public const string PasswordProperty = "password";
        public const string RolesProperty = "roles";
        public const string ScriptProperty = "script";
        public const string UserProperty = "user";
    }
}
