// Parts of the script engine: requests that run a script file or an op, name resolution, built-in items and services.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
namespace DataProvider {
    internal sealed class ScriptRequest : IPageRequest {
        private readonly string directory;
        private string name;
        public ScriptRequest(ScriptContext context, string directory, string name) { this.directory = directory; this.name = name; }
        public void SetTarget(string target) { name = target; }
        internal string ResolvePath(ScriptContext context) {
            string root = directory ?? context.ResponseOptions.ConnectionPath ?? context.ResponseOptions.Location;
            string path = Helpers.o(context, root, name);
            if (File.Exists(path)) return path;
            foreach (string ext in new string[] { ".rsd", ".mirorel" }) if (File.Exists(path + ext)) return path + ext;
            return null;
        }
        internal IStateHolder Load(ScriptContext context) {
            string path = ResolvePath(context);
            if (path == null) return null;
            IStateHolder page = (IStateHolder)context.Cache.Get(path);
            if (page == null) {
                MirorelScriptPage p = new MirorelScriptPage(path, Path.GetDirectoryName(path));
                p.ParseScriptFile();
                context.Cache.Put(path, p);
                page = p;
            }
            return page;
        }
        public void Send(ScriptContext context, bool async) {
            if (string.IsNullOrEmpty(name)) return; // no script configured (the restrict login/rule scripts)
            IStateHolder page = Load(context);
            if (page == null) {
                INamedNode op = context.ResolveCommand(name);
                if (op == null) throw new ProviderException("mirorel:call", "The script or operation '" + name + "' could not be found.");
                new CommandRequest(op).Send(context, async);
                return;
            }
            InfoResult info = page.GetRichTemplate() == null ? null : page.GetRichTemplate().c();
            if (info != null) { context.ResponseOptions.U.Put(name, info); if (context.PeekMeta().d("_opname") == null) context.PeekMeta().SetValue("_opname", name); }
            if ("info".Equals(context.ResponseOptions.Mode) && context.ContextStack.N() <= 1) {
                if (info == null) info = new InfoResult(ResolvePath(context));
                context.ResponseOptions.ResponseData = System.Text.Encoding.UTF8.GetBytes(EvdeFen.Sql.WSDL.InfoDocument.Build(context, info));
                foreach (ElementInfo item in info.ToItems()) context.ProcessWithCurrent(item);
                return;
            }
            page.Render(context);
        }
        public InfoResult GetInfo(ScriptContext context) { IStateHolder page = Load(context); return page == null || page.GetRichTemplate() == null ? null : page.GetRichTemplate().c(); }
    }

    internal sealed class CommandRequest : IPageRequest {
        private readonly INamedNode command;
        public CommandRequest(INamedNode command) { this.command = command; }
        public void SetTarget(string target) { }
        public void Send(ScriptContext context, bool async) {
            if ("info".Equals(context.ResponseOptions.Mode)) { foreach (ElementInfo item in GetInfo(context).ToItems()) context.ProcessWithCurrent(item); return; }
            ElementInfo input = context.PeekOutput();
            foreach (ElementInfo i in GetInfo(context).Inputs) { string def = i.d("info:def"); if (def != null && input.d(i.Name) == null) input.SetValue(i.Name, def); }
            ScriptCall call = new ScriptCall(context);
            command.Execute(call);
            if (call.GetResultItem().GetNames().Length > 0) call.Flush(); // outputs an op set without pushing (testConnection's result)
        }
        public InfoResult GetInfo(ScriptContext context) { InfoResult r = new InfoResult(null); r.SetXml(command.GetDescription()); return r; }
    }

    internal sealed class Resolver {
        private static readonly Dictionary<string, Type> ops = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase) {
            { "testConnection", typeof(TestConnectionCommand) }, { "selectQuery", typeof(QueryCommand) }, { "executeStatement", typeof(StatementCommand) },
            { "executeProcedure", typeof(StoredProcedureCommand) }, { "getTables", typeof(TablesCommand) }, { "getTableColumns", typeof(ColumnsCommand) },
            { "getDeleted", typeof(DeletedRowsCommand) }, { "closeConnection", typeof(CloseConnectionCommand) } };
        private static Type Find(string name, ScriptContext context) {
            Type t = null;
            if (string.IsNullOrEmpty(name)) return null;
            if (ops.TryGetValue(name, out t)) return t;
            return Type.GetType(name, false, true) ?? typeof(Resolver).Assembly.GetType(name, false, true);
        }
        public INamedNode ResolveCommand(string name, ScriptContext context) { Type t = Find(name, context); return t != null && typeof(INamedNode).IsAssignableFrom(t) ? (INamedNode)Activator.CreateInstance(t) : null; }
        public IJoinBuilder ResolveBlock(string name, ScriptContext context) {
            Type t = FunctionFormatterRegistry.ResolveFormatterType("MELMETRO.FORMATTERS." + name.ToUpperInvariant()) ?? Find(name, context);
            return t != null && typeof(IJoinBuilder).IsAssignableFrom(t) ? (IJoinBuilder)Activator.CreateInstance(t) : null;
        }
        public IExpressionBuilder ResolveRecord(string name, ScriptContext context) {
            Type t = Find(name, context);
            if (t != null && typeof(IExpressionBuilder).IsAssignableFrom(t)) return (IExpressionBuilder)Activator.CreateInstance(t);
            return new ScriptRequest(context, (string)context.ContextStack.Peek(), name).ResolvePath(context) != null ? new ScriptFormat(context, name) : null;
        }
        public ITemplateEvaluator ResolveTemplate(string name, ScriptContext context) { Type t = Find(name, context); return t != null && typeof(ITemplateEvaluator).IsAssignableFrom(t) ? (ITemplateEvaluator)Activator.CreateInstance(t) : null; }
        public IStateHolder ResolveFormatter(string name, ScriptContext context) {
            Type t = Find(name, context);
            if (t == null || !typeof(IStateHolder).IsAssignableFrom(t)) throw new ProviderException("mirorel:template", "The compiled template '" + name + "' could not be found.");
            return (IStateHolder)Activator.CreateInstance(t);
        }
        public MethodInfo ResolveMethod(string package, string function, string[] args, ScriptContext context) {
            Type t = Find(package, context);
            if (t == null) throw new ProviderException("mirorel:invoke_function", "The package '" + package + "' could not be found.");
            foreach (MethodInfo m in t.GetMethods(BindingFlags.Public | BindingFlags.Static))
                if (m.Name.Equals(function, StringComparison.OrdinalIgnoreCase) && (m.GetParameters().Length == args.Length || m.GetParameters().Length == args.Length + 1)) return m;
            throw new ProviderException("mirorel:invoke_function", "The function '" + function + "' could not be found.");
        }
    }

    internal sealed class ScriptFormat : IExpressionBuilder {
        private readonly ScriptContext context;
        private readonly string name;
        public ScriptFormat(ScriptContext context, string name) { this.context = context; this.name = name; }
        private string Run(string evt, ElementInfo item) {
            ResponseStream buffer = new ResponseStream();
            ScriptContext sub = context.Clone(context.PeekProcessor(), null, buffer);
            sub.ResponseOptions = context.ResponseOptions;
            ElementInfo input = sub.EnsureItem("_input");
            if (item != null) input.SetAll(item, false);
            input.SetValue("mirorel:event", evt);
            sub.RunScript(name, null, null, null, null);
            return System.Text.Encoding.UTF8.GetString(((MemoryStream)buffer.Inner).ToArray());
        }
        public string Build(IValueBag values, string[] args) { return Run("item", ((CacheRowWriter)values).GetElement()); }
        public string Build(IValueBag values) { return Build(values, null); }
        public string GetPrefix() { return Run("prefix", context.PeekMeta()); }
        public string GetSuffix() { return Run("suffix", context.PeekMeta()); }
    }

    internal static class ScriptLoader {
        public static void d(ScriptContext context, IStateHolder page, string directory, string name) {
            if (page == null) throw new ProviderException("mirorel:template", "The compiled template for '" + name + "' could not be found.");
        }
    }

    internal sealed class Session {
        private ScriptEngine engine;
        public Session(ScriptEngine engine) { this.engine = engine; }
        public void Dispatch(string name, ElementInfo output, IValueConsumer consumer, ElementInfo local, ElementInfo meta) {
            if (engine == null) throw new ProviderException("mirorel:callasync", "The session is closed.");
            FormatDispatcher dispatcher = new FormatDispatcher(consumer);
            ISchemaWriter call = engine.CreateExecution(dispatcher, null, null);
            ((ScriptCall)call).GetContext().RunScript(name, output, dispatcher, local, meta);
        }
        public void Close() { engine = null; }
    }

    internal sealed class ContextConfig {
        public readonly Session Session;
        public readonly HeaderCollection Values = new HeaderCollection();
        public ContextConfig(Session session) { Session = session; }
    }

    internal sealed class SettingsFile {
        private readonly Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public SettingsFile(string connection) {
            foreach (string part in (connection ?? "").Split(';')) { int eq = part.IndexOf('='); if (eq > 0) values[part.Substring(0, eq).Trim()] = part.Substring(eq + 1).Trim(); }
        }
        public string GetValue(string name) { string v; return values.TryGetValue(name ?? "", out v) ? v : null; }
    }

    internal sealed class HostLookup : IChainedLookup {
        private readonly string name;
        private readonly ContextConfig config;
        public HostLookup(string name, ContextConfig config) { this.name = name; this.config = config; }
        public IChainedLookup GetChild(string child) { return new HostLookup(name == null ? child : name + "/" + child, config); }
        public LookupResult Lookup(string key, int index) { object v = config.Values.Get(key); return v == null ? null : new LookupResult(key, v.ToString()); }
    }
    internal sealed class PoolLookup : IIndexedLookup {
        private readonly IChainedLookup host;
        private readonly ITypeResolver pool;
        private readonly HeaderCollection defined = new HeaderCollection();
        public PoolLookup(IChainedLookup host, ITypeResolver pool) { this.host = host; this.pool = pool; }
        public void Define(string name, string key, string value) { defined.Put(name + "/" + key, new LookupResult(key, value)); }
        public LookupResult Lookup(string name, int index) {
            LookupResult r = (LookupResult)defined.Get(name + "/" + index);
            if (r == null && pool != null) { Type t = pool.GetTypeByName(name); if (t != null) r = new LookupResult(name, t.AssemblyQualifiedName); }
            return r ?? (host == null ? null : host.Lookup(name, index));
        }
    }
    internal sealed class CachedLookup : IIndexedLookup {
        private readonly IIndexedLookup inner;
        private readonly HeaderCollection cache = new HeaderCollection();
        public CachedLookup(IIndexedLookup inner, IChainedLookup host) { this.inner = inner; }
        public void Define(string name, string key, string value) { cache.Clear(); inner.Define(name, key, value); }
        public LookupResult Lookup(string name, int index) {
            string k = name + "#" + index;
            LookupResult r = (LookupResult)cache.Get(k);
            if (r == null) { r = inner.Lookup(name, index); if (r != null) cache.Put(k, r); }
            return r;
        }
    }

    internal class ContextBoundItem : ElementInfo {
        protected readonly ScriptContext Context;
        public ContextBoundItem(ScriptContext context, string name) : base(name) { Context = context; }
    }
    internal sealed class RequestItem : ContextBoundItem {
        public const string ItemName = "_request";
        public RequestItem(ScriptContext context) : base(context, ItemName) {
            IDocumentSource d = HttpContextAccessor.GetCurrent();
            if (d == null) return;
            SetValue("method", d.GetMethod()); SetValue("path", d.GetPath());
            foreach (string k in d.GetReader().GetQueryNames()) SetValue("qstring:" + k, d.GetReader().GetQueryValue(k));
        }
    }
    internal sealed class AboutItem : ContextBoundItem {
        public AboutItem(ScriptContext context) : base(context, "_about") { SetValue("platform", ScriptEngine.PlatformName); SetValue("version", typeof(AboutItem).Assembly.GetName().Version.ToString()); }
    }
    internal sealed class ContextItem : ContextBoundItem {
        public ContextItem(ScriptContext context) : base(context, "_context") { }
        public override string GetText(string path, bool reqType) {
            if (StringHelper.EqualsIgnoreCase(path, "scriptname")) return Context.ResponseOptions.ScriptName;
            if (StringHelper.EqualsIgnoreCase(path, "format")) return Context.ResponseOptions.Format;
            if (StringHelper.EqualsIgnoreCase(path, "location")) return Context.ResponseOptions.Location ?? Context.ResponseOptions.ConnectionPath;
            return base.GetText(path, reqType);
        }
    }
    internal sealed class SessionItem : ContextBoundItem {
        public const string ItemName = "_session";
        public SessionItem(ScriptContext context) : base(context, ItemName) { }
    }
    internal sealed class EngineItem : ContextBoundItem {
        public EngineItem(ScriptContext context) : base(context, "_mirorel") { }
        public string r { get { return GetText("user", false); } set { SetValue("user", value); } }
    }

    internal sealed class ScriptListener {
        public string Name;
    }

    internal sealed class LanguageService {
        private readonly ScriptContext context;
        public LanguageService(ScriptContext context) { this.context = context; }
        public string Evaluate(string text) { return AttributeValue.Evaluate(text, context); }
    }
    internal sealed class LogService : IErrorLog {
        private readonly ScriptContext context;
        public LogService(ScriptContext context) { this.context = context; }
        public void LogError(Exception error) { LogError(ExceptionFormatter.Format(error)); }
        public void LogError(string message) { LogError("mirorel", message); }
        public void LogError(string source, string message) {
            object c = context == null ? null : context.GetObject("connection");
            if (c is BaseConnection) ((BaseConnection)c).WriteLog(source + ": " + message, 1);
            else Console.Error.WriteLine(source + ": " + message);
        }
    }
    internal sealed class ResourceLoader : IMetadataSource {
        private readonly ScriptContext context;
        public ResourceLoader(ScriptContext context) { this.context = context; }
        public string ResolvePath(string path) { return Helpers.tH(context, path); }
        public Stream OpenInputStream(string path, string encoding, bool binary) { return new ResponseStream(File.OpenRead(ResolvePath(path))); }
        public Stream OpenOutputStream(string path, string encoding, bool append) { return new ResponseStream(new FileStream(ResolvePath(path), append ? FileMode.Append : FileMode.Create)); }
        public void Rename(string source, string target) { File.Move(ResolvePath(source), ResolvePath(target)); }
        public void Delete(string path) { File.Delete(ResolvePath(path)); }
        public void CreateDirectory(string path) { Directory.CreateDirectory(ResolvePath(path)); }
        public long GetLength(string path) { return new FileInfo(ResolvePath(path)).Length; }
        public void AddEntry(string path, string name, string value) { File.AppendAllText(Path.Combine(ResolvePath(path), name), value); }
        public void Move(string source, string target) { Rename(source, target); }
        public void Copy(string source, string target) { File.Copy(ResolvePath(source), ResolvePath(target), true); }
        public FileEntry[] ListFiles(string path, string pattern, string options) {
            List<FileEntry> r = new List<FileEntry>();
            foreach (string f in Directory.GetFiles(ResolvePath(path), string.IsNullOrEmpty(pattern) ? "*" : pattern)) r.Add(new FileEntry(f));
            return r.ToArray();
        }
        public bool Exists(string path, string name) { string p = string.IsNullOrEmpty(name) ? ResolvePath(path) : Path.Combine(ResolvePath(path), name); return File.Exists(p) || Directory.Exists(p); }
        public string GetEntry(string path, string name) { string p = Path.Combine(ResolvePath(path), name); return File.Exists(p) ? File.ReadAllText(p) : null; }
        public string GetDirectory(string path) { return Path.GetDirectoryName(ResolvePath(path)); }
        public void SetEntry(string path, string name, string value) { File.WriteAllText(Path.Combine(ResolvePath(path), name), value); }
    }
    public sealed class FileEntry {
        public readonly string Path;
        public FileEntry(string path) { Path = path; }
    }

    internal sealed class ResultHandler : IParameterBinder {
        private readonly IValueConsumer consumer;
        public ResultHandler(IValueConsumer consumer) { this.consumer = consumer; }
        public void ProcessItem(ScriptContext context, ElementInfo item) { if (consumer != null) consumer.AddItem(new CacheRowWriter(ElementInfo.B(item, false))); }
    }

    internal sealed class RemoteCall : IParameterBinder {
        public const int QueryMode = 1;
        public int Mode;
        public bool HasInput;
        private readonly ScriptContext context;
        private readonly string directory, name;
        private readonly INamedNode op;
        private readonly NodeList results = new NodeList();
        public RemoteCall(ScriptContext context, string directory, string name) { this.context = context; this.directory = directory; this.name = name; }
        public RemoteCall(ScriptContext context, string directory, INamedNode op) { this.context = context; this.directory = directory; this.op = op; }
        public void ProcessItem(ScriptContext c, ElementInfo item) { results.Add(ElementInfo.B(item, false)); }
        public void Execute(ScriptContext c) { Execute(c, new ElementInfo()); }
        public void Execute(ScriptContext c, ElementInfo local) {
            ElementInfo meta = new ElementInfo();
            results.Clear();
            results.Add(meta);
            ElementInfo input = HasInput ? c.PeekOutput() : new ElementInfo();
            if (op != null) c.RunCommand(op, input, this, local, meta);
            else c.RunScript(name, input, this, local, meta);
        }
        public NodeList GetResults() { return results; }
    }

    internal sealed class RowSource : IRowCollection {
        private readonly ScriptCall call;
        private readonly INamedNode op;
        private readonly string name;
        private readonly IValueBag input;
        private IValueBag[] rows;
        private int position = -1, pageSize, maxRows;
        private ProviderException error;
        public RowSource(ScriptCall call, INamedNode op, IValueBag input) { this.call = call; this.op = op; this.input = input; }
        public RowSource(ScriptCall call, string name, IValueBag input) { this.call = call; this.name = name; this.input = input; }
        private IValueBag[] Rows() {
            if (error != null) throw error;
            if (rows == null) rows = op != null ? call.QueryItems(op, input) : call.QueryItems(name, input);
            return rows;
        }
        public bool HasRows() { return Rows().Length > 0; }
        public bool MoveTo(int index) { position = index; return index >= 0 && index < Rows().Length; }
        public IValueBag GetCurrent() { return position >= 0 && position < Rows().Length ? Rows()[position] : null; }
        public void Bind(ISchemaWriter writer) { }
        public void Reset() { position = -1; }
        public void SetError(ProviderException e) { error = e; }
        public IValueBag Next() { return MoveTo(position + 1) ? GetCurrent() : null; }
        public bool IsClosed() { return rows != null && position >= rows.Length; }
        public int GetPosition() { return position; }
        public void SetPosition(int p) { position = p; }
        public int GetPageSize() { return pageSize; }
        public void SetPageSize(int size) { pageSize = size; }
        public int GetMaxRows() { return maxRows; }
        public void SetMaxRows(int count) { maxRows = count; }
        public IEnumerator<IValueBag> GetEnumerator() { return ((IEnumerable<IValueBag>)Rows()).GetEnumerator(); }
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }
}
namespace EvdeFen.Sql.WSDL {
    using DataProvider;
    internal static class InfoDocument {
    internal static string Build(ScriptContext context, InfoResult info) {
        string f = context.ResponseOptions.Format, url = Helpers.GetBaseUrl();
        if ("wsdl".Equals(f)) return new WsdlGenerator().BuildWsdl(info, context.PeekOutput());
        if ("info-j".Equals(f)) return JsonFormatter.ToJson(info.ToItems());
        if ("iqy".Equals(f)) return "WEB\r\n1\r\n" + url + "?@html\r\n";
        if ("googlegadgetinfo".Equals(f)) return "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\r\n<Module><ModulePrefs title=\"" + Helpers.i(info.Title) + "\" description=\"" + Helpers.i(info.aro) + "\"/><Content type=\"url\" href=\"" + Helpers.i(url + "?@html") + "\"/></Module>";
        return (info.Xml ?? "").Replace("<mirorel:info ", "<mirorel:info xmlns:mirorel=\"http://www.melmetro.com/ns?MirorelOps/v2/\" xmlns:xs=\"http://www.w3.org/2001/XMLSchema\" ");
    }
    }
}
