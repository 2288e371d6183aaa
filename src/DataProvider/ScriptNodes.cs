// Root of a parsed script, its info, the keyword registry and the keywords with no class of their own (call, case, catch, try).
using System;
using System.Collections.Generic;
using System.Xml;
namespace DataProvider {
    internal static class ScriptRunner {
        private static readonly Dictionary<string, Func<ElementNode, object>> keywords = new Dictionary<string, Func<ElementNode, object>>(StringComparer.OrdinalIgnoreCase) {
            { "script", e => new ResultItem(e) }, { "print", e => new PrintElement(e) }, { "push", e => new PushElement(e) },
            { "render", e => new RenderElement(e) }, { "select", e => new SelectTag(e) }, { "case", e => new CaseTag(e) },
            { "default", e => new DefaultStatement(e) }, { "set", e => new SetTag(e) }, { "setc", e => new SetCTag(e) },
            { "setm", e => new SetMultipleTag(e) }, { "equals", e => new ConditionTag(e, new EqualsNode(e)) }, { "notequals", e => new ConditionTag(e, new NotEqualsNode(e)) },
            { "null", e => new ConditionTag(e, new NullNode(e)) }, { "notnull", e => new ConditionTag(e, new NotNullNode(e)) }, { "first", e => new FirstNode(e) },
            { "continue", e => new ContinueStatement(e) }, { "finally", e => new FinallyNode(e) }, { "include", e => new IncludeNode(e) },
            { "includec", e => new IncludeCNode(e) }, { "info", e => new InfoDirective(e) }, { "restrict", e => new RestrictKeyword(e) },
            { "call", e => new CallElement(e) }, { "catch", e => new CatchElement(e) }, { "try", e => new TryElement(e) } };
        public static void CheckName(string name) {
            int c = name.IndexOf(':');
            if (!keywords.ContainsKey(name.Substring(c + 1))) throw new ProviderException("mirorel:parse", "Unknown keyword " + name + ".");
        }
        public static void F(ElementNode element) {
            if (element == null || element.v != null) return;
            Func<ElementNode, object> create;
            if (!keywords.TryGetValue(element.S(), out create)) throw new MirorelSyntaxException("mirorel:parse", "Unknown keyword " + element.GetName() + ".", element);
            element.v = create(element);
            ElementNode parent = element.GetParent();
            if (parent == null || !(element.v is DefaultStatement || element.v is CatchElement || element.v is FinallyNode)) return;
            F(parent);
            if (parent.v is IRowPrinter) ((IRowPrinter)parent.v).SetOtherwise(element);
        }
        public static void Validate(ElementNode element) { F(element); }
        internal static void ExecuteChildren(ElementNode element, ScriptContext context) {
            NodeList children = element.GetChildren();
            for (int i = 0; i < children.Count(); i++) { ICacheWriter w = ((ElementNode)children.ItemAt(i)).v as ICacheWriter; if (w != null) w.Execute(context); }
        }
        internal static void WriteChildren(ElementNode element, CodeWriter writer) {
            NodeList children = element.GetChildren();
            for (int i = 0; i < children.Count(); i++) { ICacheWriter w = ((ElementNode)children.ItemAt(i)).v as ICacheWriter; if (w != null) w.WriteOutput(writer); }
        }
    }

    internal sealed class ResultItem : ICacheWriter {
        private readonly ElementNode element;
        public ResultItem(ElementNode element) { this.element = element; }
        public string L() { return element.q == null ? "" : element.q.blt; }
        public InfoResult c() { return Find(element); }
        private static InfoResult Find(ElementNode e) {
            NodeList children = e.GetChildren();
            for (int i = 0; i < children.Count(); i++) {
                ElementNode ch = (ElementNode)children.ItemAt(i);
                if (ch.v is InfoDirective) return ((InfoDirective)ch.v).GetResult();
                if (ch.v is ResultItem) { InfoResult r = Find(ch); if (r != null) return r; }
            }
            return null;
        }
        public void Execute(ScriptContext context) {
            string methods = element.GetAttribute("method");
            if (methods != null && Array.IndexOf(methods.ToUpperInvariant().Replace(" ", "").Split(','), (AttributeValue.Lookup("_input.@x-http-method", context) ?? "GET").ToUpperInvariant()) < 0) return;
            NodeList children = element.GetChildren();
            for (int i = 0; i < children.Count(); i++) {
                RestrictKeyword restrict = ((ElementNode)children.ItemAt(i)).v as RestrictKeyword;
                if (restrict != null && restrict.CompilePhase == 0 && !restrict.IsAuthorized(context)) throw new ProviderException("mirorel:restrict", ValueHelper.IsNullOrEmpty(restrict.GetAuthorizedUser()) ? "Unauthorized." : restrict.GetAuthorizedUser());
            }
            try { ScriptRunner.ExecuteChildren(element, context); }
            catch (TagEvaluationException) { }
        }
        public void WriteOutput(CodeWriter writer) { ScriptRunner.WriteChildren(element, writer); }
    }

    internal sealed class InfoResult {
        public string Location, Xml, Title = "", aro = "", arq = "", arr = "";
        public NodeList arf = new NodeList(), O = new NodeList();
        public readonly List<ElementInfo> Columns = new List<ElementInfo>(), Inputs = new List<ElementInfo>();
        public InfoResult(string location) { Location = location; }
        public NodeList arh { get { return arf; } }
        public string arj { get { return aro; } }
        public string q() { return "  <author><name>" + Helpers.i(Title) + "</name></author>\r\n"; }
        public void g(ElementInfo meta) { if (meta.d("rss:title") == null && Title.Length > 0) meta.SetValue("rss:title", Title); }
        public void SetXml(string xml) { Xml = xml; EvdeFen.Sql.Xml.InfoXmlReader.Read(xml, this); }
        public List<ElementInfo> ToItems() {
            ElementInfo s = new ElementInfo("info");
            s.SetValue("info:type", "SUMMARY"); s.SetValue("info:title", Title); s.SetValue("info:description", aro);
            s.SetValue("info:methods", arq); s.SetValue("info:properties", arr);
            List<ElementInfo> r = new List<ElementInfo> { s };
            r.AddRange(Columns); r.AddRange(Inputs);
            return r;
        }
    }

    internal sealed class CallElement : ICacheWriter {
        private readonly ElementNode element;
        private AttributeValue op, item, output;
        public CallElement(ElementNode element) {
            this.element = element;
            for (int i = 0; i < element.E.Count(); i++) {
                AttributeNode a = (AttributeNode)element.E.ItemAt(i);
                if (StringHelper.EqualsIgnoreCase(a.GetName(), "op")) op = new AttributeValue(a.GetValue(), element);
                else if (StringHelper.EqualsIgnoreCase(a.GetName(), "item") || StringHelper.EqualsIgnoreCase(a.GetName(), "in") || StringHelper.EqualsIgnoreCase(a.GetName(), "input")) item = new AttributeValue(a.GetValue(), element);
                else if (StringHelper.EqualsIgnoreCase(a.GetName(), "out") || StringHelper.EqualsIgnoreCase(a.GetName(), "output")) output = new AttributeValue(a.GetValue(), element);
                else throw new MirorelSyntaxException("mirorel:call", "Unknown attribute " + a.GetName() + ".", element);
            }
            if (op == null) throw new MirorelSyntaxException("mirorel:call", "The parameter op must be specified.", element);
        }
        public void Execute(ScriptContext context) {
            context.Flush();
            context.SetResultCode(element.r);
            ElementInfo input = item == null ? context.PeekOutput() : context.GetOrCreateItem(item.S(context));
            RemoteCall call = new RemoteCall(context, (string)context.ContextStack.Peek(), op.S(context)) { HasInput = true };
            context.PushOutput(input);
            try { call.Execute(context); } finally { context.PopOutput(); }
            NodeList results = call.GetResults();
            if (results.Count() > 0) context.PeekMeta().SetAll((ElementInfo)results.ItemAt(0), false);
            bool first = true;
            for (int i = 1; i < results.Count(); i++) {
                ElementInfo row = (ElementInfo)results.ItemAt(i);
                ElementInfo target = output == null ? row : context.GetOrCreateItem(output.S(context));
                if (output != null) { target.Clear(); target.CopyFrom(row, false); }
                context.PushOutput(target);
                context.PushLocal(target);
                try {
                    NodeList children = element.GetChildren();
                    for (int c = 0; c < children.Count(); c++) {
                        ICacheWriter w = ((ElementNode)children.ItemAt(c)).v as ICacheWriter;
                        if (w == null || (w is FirstNode && !first)) continue;
                        w.Execute(context);
                    }
                } catch (BreakException) { }
                finally { context.PopOutput(); context.PopLocal(); first = false; }
            }
        }
        public void WriteOutput(CodeWriter writer) { writer.WriteComment("mirorel:call").NewLine(); ScriptRunner.WriteChildren(element, writer); }
    }

    internal sealed class ConditionTag : ICacheWriter {
        private readonly ElementNode element;
        private readonly string test, action, attr, item, value;
        private readonly bool ignoreCase;
        public ConditionTag(ElementNode element, ConditionNode checkedNode) {
            this.element = element;
            test = element.S().ToLowerInvariant();
            attr = element.GetAttribute("attr"); item = element.GetAttribute("item"); value = element.GetAttribute("value"); action = element.GetAttribute("action");
            string c = element.GetAttribute("case");
            ignoreCase = c != null && (StringHelper.EqualsIgnoreCase(c, "ignore") || StringHelper.EqualsIgnoreCase(c, "insensitive"));
        }
        private bool Passes(ScriptContext context) {
            string name = attr == null ? null : AttributeValue.Evaluate(attr, context);
            ElementInfo target = item != null ? context.FindItem(AttributeValue.Evaluate(item, context)) : null;
            string v = name == null ? null : target != null ? target.d(name) : AttributeValue.Lookup(name, context);
            if (name == null) v = target == null ? null : "";
            if (test == "null") return v == null;
            if (test == "notnull") return v != null;
            bool eq = v != null && string.Equals(v, AttributeValue.Evaluate(value ?? "", context), ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
            return test == "equals" ? eq : !eq;
        }
        public void Execute(ScriptContext context) {
            context.Flush();
            context.SetResultCode(element.r);
            if (!Passes(context)) return;
            if (StringHelper.EqualsIgnoreCase(action, "break")) throw new BreakException(element);
            ScriptRunner.ExecuteChildren(element, context);
        }
        public void WriteOutput(CodeWriter writer) { writer.WriteComment("mirorel:" + test).NewLine(); ScriptRunner.WriteChildren(element, writer); }
    }

    internal sealed class CaseTag : ICacheWriter, ICustomTag {
        private readonly ElementNode element;
        private readonly AttributeValue value;
        private readonly bool matchAll;
        public CaseTag(ElementNode element) {
            this.element = element;
            string v = element.GetAttribute("value");
            if (v == null) throw new MirorelSyntaxException("mirorel:case", "The parameter value must be specified for mirorel:case.", element);
            value = new AttributeValue(v, element);
            matchAll = "true".Equals(element.GetAttribute("match"), StringComparison.OrdinalIgnoreCase);
        }
        public bool i(string selected, ScriptContext context) { return selected != null && selected.Equals(value.S(context)); }
        public void XM(ScriptContext context) { Execute(context); }
        public void P(CodeWriter writer, string selected, string matched) {
            writer.WriteFormat("if ({0}.Equals({1})) {{", selected, "\"" + value + "\"").NewLine().Indent();
            ScriptRunner.WriteChildren(element, writer);
            writer.WriteFormat("{0} = true", matched).EndStatement().Dedent().Write("}").NewLine();
        }
        public void Execute(ScriptContext context) { context.Flush(); context.SetResultCode(element.r); ScriptRunner.ExecuteChildren(element, context); }
        public void WriteOutput(CodeWriter writer) { writer.WriteComment("mirorel:case").NewLine(); ScriptRunner.WriteChildren(element, writer); }
    }

    internal sealed class CatchElement : ICacheWriter {
        private readonly ElementNode element;
        private readonly string code;
        private ProviderException error;
        private bool handled;
        public CatchElement(ElementNode element) { this.element = element; code = element.GetAttribute("code") ?? "*"; }
        public void c(ProviderException e) { error = e; handled = false; }
        public bool h() { return handled; }
        public void XM(ScriptContext context) {
            if (error == null || (code != "*" && !StringHelper.EqualsIgnoreCase(code, error.GetCode()))) return;
            ElementInfo local = context.PeekLocal();
            local.SetValue("mirorel:ecode", error.GetCode());
            local.SetValue("mirorel:emessage", ExceptionFormatter.GetMessage(error));
            handled = true;
            ScriptRunner.ExecuteChildren(element, context);
        }
        public void Execute(ScriptContext context) { }
        public void WriteOutput(CodeWriter writer) { writer.WriteComment("mirorel:catch " + code).NewLine(); ScriptRunner.WriteChildren(element, writer); }
    }

    internal sealed class TryElement : ICacheWriter, IRowPrinter {
        private readonly ElementNode element;
        private readonly List<CatchElement> catches = new List<CatchElement>();
        private FinallyNode finallyNode;
        public TryElement(ElementNode element) { this.element = element; }
        public void SetOtherwise(ElementNode node) {
            element.h(node);
            if (node.v is CatchElement) catches.Add((CatchElement)node.v);
            else if (node.v is FinallyNode) finallyNode = (FinallyNode)node.v;
        }
        public void Execute(ScriptContext context) {
            context.Flush();
            context.SetResultCode(element.r);
            try { ScriptRunner.ExecuteChildren(element, context); }
            catch (ProviderException e) when (!(e is TagEvaluationException) && !(e is BreakException)) {
                bool handled = false;
                foreach (CatchElement c in catches) { c.c(e); c.XM(context); if (handled = c.h()) break; }
                if (!handled) throw;
            }
            finally { if (finallyNode != null) finallyNode.Execute(context); }
        }
        public void WriteOutput(CodeWriter writer) { writer.WriteComment("mirorel:try").NewLine(); ScriptRunner.WriteChildren(element, writer); }
    }
}
namespace EvdeFen.Sql.Xml {
    using System;
    using System.Xml;
    using DataProvider;
    internal static class InfoXmlReader {
        public static void Read(string xml, InfoResult info) {
            XmlDocument doc = new XmlDocument();
            xml = System.Text.RegularExpressions.Regex.Replace(xml, @"(\s[\w:\-]+)\s*=\s*([^\s'""<>/][^\s'""<>]*?)(?=\s|/?>)", "$1=\"$2\"");
            doc.Load(new XmlTextReader(new System.IO.StringReader(xml)) { Namespaces = false });
            XmlElement root = doc.DocumentElement;
            info.Title = root.GetAttribute("title");
            info.aro = root.HasAttribute("description") ? root.GetAttribute("description") : root.GetAttribute("desc");
            info.arq = root.GetAttribute("methods");
            info.arr = root.GetAttribute("properties");
            foreach (XmlNode n in root.SelectNodes("//*")) {
                if (n == root || !(n is XmlElement)) continue;
                XmlElement x = (XmlElement)n;
                string local = x.Name.Substring(x.Name.IndexOf(':') + 1);
                bool input = local == "input";
                if (!input && local != "attr" && local != "output") continue;
                ElementInfo c = new ElementInfo(x.GetAttribute("name"));
                c.SetValue("info:type", input ? "INPUT" : "OUTPUT");
                foreach (XmlAttribute a in x.Attributes) {
                    string k = a.Name.Substring(a.Name.IndexOf(':') + 1).ToLowerInvariant();
                    k = k == "type" ? "datatype" : k == "key" ? "iskey" : k == "desc" ? "description" : k == "req" ? "required" : k == "readonly" ? "isreadonly" : k;
                    c.SetValue("info:" + k, a.Value);
                }
                FormatOptions f = new FormatOptions { alias = x.GetAttribute("name"), owner = x.GetAttribute("other:alias"), schema = c.d("info:datatype") ?? "string", showHidden = "true".Equals(c.d("info:iskey"), StringComparison.OrdinalIgnoreCase) };
                (input ? info.Inputs : info.Columns).Add(c);
                (input ? info.O : info.arf).Add(f);
            }
        }
    }
}
