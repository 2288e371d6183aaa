// A script engine bound to one data access: runs scripts and ops with the request's items and collects what they push.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
namespace DataProvider {
    internal sealed class SessionContext {
        public static string X = "UTF-8";
        public static bool j = false;
        private readonly ScriptEngine engine;
        private ISchemaWriter call;
        private IConnectionInfoProvider[] plugins = new IConnectionInfoProvider[0];
        public SessionContext(string connection, string binPath, ITypeResolver resolver) {
            engine = new ScriptEngine(connection, null);
            engine.SetPool(resolver);
        }
        public ISchemaWriter h() { if (call == null) p(null); return call; }
        public void d() { call = null; }
        public void p(IValueConsumer consumer) { call = engine.CreateExecution(new FormatDispatcher(consumer), null, null); }
        public void U(HeaderCollection headers) {
            Hashtable parameters = new Hashtable();
            NodeEnumerator keys = headers.GetKeys();
            while (keys.HasNext()) { string k = (string)keys.Next(); parameters[k] = headers.Get(k) == null || headers.Get(k) is ExpressionList<string> ? headers.Get(k) : headers.Get(k).ToString(); }
            engine.ApplyParameters(h(), parameters);
        }
        public IValueBag m() { return new CacheRowWriter(((ScriptCall)h()).GetContext().EnsureItem("_input")); }
        public void B(INamedNode command) { h().Invoke(command); }
        public void N(IConnectionInfoProvider[] providers) { plugins = providers; h().SetVariable("plugins", providers); }
    }

    internal sealed class FileStore {
        private readonly Dictionary<string, string> resources = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private FileStore(string provider) {
            System.Reflection.Assembly asm = typeof(FileStore).Assembly;
            foreach (string r in asm.GetManifestResourceNames())
                if (r.StartsWith(provider + ".", StringComparison.OrdinalIgnoreCase) && (r.EndsWith(".rsd") || r.EndsWith(".mirorel")))
                    using (StreamReader s = new StreamReader(asm.GetManifestResourceStream(r))) resources[r.Substring(provider.Length + 1)] = s.ReadToEnd();
        }
        public static FileStore g(string provider) { return new FileStore(provider); }
        public bool y(string file) { return file != null && resources.ContainsKey(file); }
        public string F(string file) { string t; return file != null && (resources.TryGetValue(file, out t) || resources.TryGetValue(file + ".rsd", out t)) ? t : null; }
        public string[] R() { return new List<string>(resources.Keys).ToArray(); }
    }

    internal sealed class ScriptFile {
        private readonly string path;
        public ScriptFile(string path) { this.path = path; }
        public bool B() { return File.Exists(path) || Directory.Exists(path); }
        public bool fW() { return File.Exists(path); }
        public void W() { if (File.Exists(path)) File.Delete(path); else if (Directory.Exists(path)) Directory.Delete(path, true); }
        public void fT() { Directory.CreateDirectory(path); }
        public string i() { return Path.GetDirectoryName(Path.GetFullPath(path)); }
        public static string q() { return Path.DirectorySeparatorChar.ToString(); }
        public override string ToString() { return path; }
    }
}
namespace EvdeFen.Sql.Util {
    using System.Collections.Generic;
    using DataProvider;
    internal sealed class ConnectionPlugin : IConnectionInfoProvider {
        private readonly BaseConnection connection;
        public ConnectionPlugin(BaseConnection connection) { this.connection = connection; }
        public string GetProperty(string name) { return connection.GetConnectionProperty(name); }
        public string GetProperty(string name, string defaultValue) { return GetProperty(name) ?? defaultValue; }
        public string[] GetPropertyNames() {
            List<string> names = new List<string>();
            foreach (string part in GetConnectionString().Split(';')) { int eq = part.IndexOf('='); if (eq > 0) names.Add(part.Substring(0, eq).Trim()); }
            return names.ToArray();
        }
        public string GetConnectionString() { return connection.GetConnectionString(false); }
    }

}
