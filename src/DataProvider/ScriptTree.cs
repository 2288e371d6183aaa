// Parsed form of a .rsd/.mirorel script: XML readers, element/attribute nodes, [expression] values and the keyword registry.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;
namespace DataProvider {
    public class XmlReaderSession {
        private readonly IFileWriter writer;
        protected readonly List<string[]> attributes = new List<string[]>();
        protected XmlReader reader;
        public XmlReaderSession() { }
        internal XmlReaderSession(IFileWriter writer) { this.writer = writer; }
        public void h(bool value) { }
        public void R(bool value) { }
        public void B(string option) { }
        public int GetAttributeCount() { return attributes.Count; }
        public string GetAttributeName(int i) { return attributes[i][0]; }
        public string GetAttributeValue(int i) { return attributes[i][1]; }
        public int Line { get { IXmlLineInfo li = reader as IXmlLineInfo; return li != null ? li.LineNumber : 0; } }
        public int Column { get { IXmlLineInfo li = reader as IXmlLineInfo; return li != null ? li.LinePosition : 0; } }
        public void An(string xml) { Parse(xml); }
        protected void Parse(string xml) {
            using (XmlTextReader r = new XmlTextReader(new StringReader(xml))) {
                r.Namespaces = false; r.DtdProcessing = DtdProcessing.Ignore; r.WhitespaceHandling = WhitespaceHandling.All;
                reader = r;
                while (r.Read()) {
                    switch (r.NodeType) {
                        case XmlNodeType.Element:
                            string qname = r.Name;
                            int colon = qname.IndexOf(':');
                            string prefix = colon < 0 ? "" : qname.Substring(0, colon), local = qname.Substring(colon + 1);
                            bool empty = r.IsEmptyElement;
                            attributes.Clear();
                            if (r.MoveToFirstAttribute()) {
                                do {
                                    attributes.Add(new string[] { r.Name, r.Value });
                                } while (r.MoveToNextAttribute());
                                r.MoveToElement();
                            }
                            OnStart("", local, qname, prefix, empty);
                            if (empty) OnEnd("", local, qname, true);
                            break;
                        case XmlNodeType.EndElement: OnEnd("", r.LocalName.Substring(r.LocalName.IndexOf(':') + 1), r.Name, false); break;
                        case XmlNodeType.Text: case XmlNodeType.Whitespace: case XmlNodeType.SignificantWhitespace: OnText(r.Value); break;
                        case XmlNodeType.CDATA: OnCData(r.Value); break;
                        case XmlNodeType.Comment: OnComment(r.Value); break;
                        case XmlNodeType.ProcessingInstruction: OnInstruction(r.Name + " " + r.Value); break;
                    }
                }
            }
        }
        protected virtual void OnStart(string ns, string local, string qname, string prefix, bool empty) { writer.MarkIgnoredElement(ns, qname, local, empty); }
        protected virtual void OnEnd(string ns, string local, string qname, bool empty) { writer.RecordElementContent(ns, qname, local, empty); }
        protected virtual void OnText(string text) { writer.AppendText(null, text); }
        protected virtual void OnCData(string text) { writer.OnCDataSection(text); writer.AppendText(null, text); }
        protected virtual void OnComment(string text) { writer.OnCommentText(text); }
        protected virtual void OnInstruction(string text) { writer.OnXmlDeclaration(text); }
    }

    public class MirorelParser : XmlReaderSession {
        private readonly IStringWriter handler;
        private readonly StringBuilder pending = new StringBuilder();
        public ElementNode blf;
        public int blr, bls;
        public string blt = "", blu;
        private string prefix;
        internal MirorelParser(IStringWriter handler, object owner) { this.handler = handler; }
        public int blq { get { return reader != null ? Line + blr : Count('\n') + 1; } }
        public int blm { get { return reader != null ? Column : 0; } }
        public string Location { get { return blt; } }
        private int Count(char c) { int n = 0; for (int i = 0; i < pending.Length; i++) if (pending[i] == c) n++; return n; }
        public void GU() { pending.Length = 0; blf = null; }
        public void N(string option) { }
        public void q(bool value) { }
        public void o(bool value) { }
        public void Mq(string keywordPrefix) { prefix = keywordPrefix; }
        public void U(string xml) { Parse(xml); }
        public void W(string text) { pending.Append(text); }
        public void h(string end) { string xml = System.Text.RegularExpressions.Regex.Replace(pending.ToString(), @"<\?xml[^>]*\?>", ""); pending.Length = 0; Parse(xml); }
        private readonly Stack<bool> keyword = new Stack<bool>();
        private bool IsKeyword(string qname) { return prefix == null || qname.StartsWith(prefix, StringComparison.OrdinalIgnoreCase); }
        public int R() { return blm; }
        public int T() { return attributes.Count; }
        public string F(int i) { return GetAttributeName(i); }
        public string R(int i) { return GetAttributeValue(i); }
        public string V(int i) { return GetAttributeName(i); }
        public string p(int i) { return GetAttributeValue(i); }
        public NodeList d() { NodeList l = new NodeList(); foreach (string[] a in attributes) l.Add(new AttributeNode(a[0], a[1])); return l; }
        protected override void OnStart(string ns, string local, string qname, string pfx, bool empty) {
            keyword.Push(IsKeyword(qname));
            if (!keyword.Peek()) {
                StringBuilder t = new StringBuilder("<").Append(qname);
                foreach (string[] a in attributes) t.Append(' ').Append(a[0]).Append("=\"").Append(a[1].Replace("&", "&amp;").Replace("<", "&lt;").Replace("\"", "&quot;")).Append('"');
                OnText(t.Append(empty ? "/>" : ">").ToString());
                return;
            }
            for (int k = attributes.Count - 1; k >= 0; k--) if (attributes[k][0] == "xmlns" || attributes[k][0].StartsWith("xmlns:")) attributes.RemoveAt(k);
            handler.OnElementStart(ns, local, qname, empty);
            ElementNode e = new ElementNode(blf, ns, qname, pfx, local, d(), new NodeList(), Line, Column, this, blq);
            if (blf != null) blf.i(e);
            blf = e;
        }
        protected override void OnEnd(string ns, string local, string qname, bool empty) {
            if (!keyword.Pop()) { if (!empty) OnText("</" + qname + ">"); return; }
            handler.OnElementEnd(ns, local, qname, empty);
            if (blf != null && blf.GetParent() != null) blf = blf.GetParent();
        }
        protected override void OnText(string text) { if (blf != null) blf.bkn.Append(text); handler.SetContent(text); }
        protected override void OnCData(string text) { OnText(text); }
        protected override void OnComment(string text) { handler.OnCommentNode("<!--" + text + "-->"); }
        protected override void OnInstruction(string text) { handler.OnEntityNode(text); }
    }

    public sealed class AttributeNode {
        private readonly string name, value;
        public AttributeNode(string name, string value) { this.name = name; this.value = value; }
        public string GetName() { return name; }
        public string GetValue() { return value; }
    }

    public sealed class NamespaceInfo {
        public string Prefix, Uri;
        public NamespaceInfo() { }
        public NamespaceInfo(string declaration) { Parse(declaration); }
        public string O { get { return Prefix; } }
        public string f { get { return Uri; } }
        public void Parse(string declaration) {
            int eq = declaration.IndexOf('=');
            if (eq < 0) return;
            string left = declaration.Substring(0, eq).Trim();
            Uri = declaration.Substring(eq + 1).Trim().Trim('"', '\'');
            int colon = left.IndexOf(':');
            Prefix = colon < 0 ? "" : left.Substring(colon + 1);
        }
    }

    public sealed class ElementNode {
        private ElementNode parent;
        private readonly NodeList children = new NodeList();
        private readonly string qname, local;
        public NodeList E;
        public int r;
        public object v;
        public MirorelParser q;
        public SqlTextBuilder bkn = new SqlTextBuilder();
        public ElementNode(ElementNode parent, string ns, string qname, string prefix, string local, NodeList attributes, NodeList namespaces, int line, int column, MirorelParser parser, int resultLine) {
            this.parent = parent; this.qname = qname; this.local = local;
            E = attributes; q = parser; r = resultLine;
        }
        public NodeList Attributes { get { return E; } }
        public int Line { get { return r; } }
        public int ResultCode { get { return r; } }
        public object Handler { get { return v; } set { v = value; } }
        public MirorelParser Document { get { return q; } }
        public ElementNode GetParent() { return parent; }
        public void S(ElementNode p) { parent = p; }
        public string S() { return local; }
        public string GetName() { return qname; }
        public NodeList GetChildren() { return children; }
        public void i(ElementNode child) { children.Add(child); }
        public void h(ElementNode child) { children.Remove(child); }
        public string N() { return bkn.ToString(); }
        public string GetAttribute(string name) {
            for (int i = 0; i < E.Count(); i++) { AttributeNode a = (AttributeNode)E.ItemAt(i); if (StringHelper.EqualsIgnoreCase(a.GetName(), name)) return a.GetValue(); }
            return null;
        }
    }

    public sealed class AttributeValue {
        private readonly string text;
        public AttributeValue(string text, ElementNode element) { this.text = text ?? ""; }
        public AttributeValue(string text, ElementNode element, bool attribute) : this(text, element) { }
        public override string ToString() { return text; }
        internal string S(ScriptContext context) { return Evaluate(text, context); }
        internal static string Evaluate(string s, ScriptContext context) {
            StringBuilder b = new StringBuilder();
            for (int i = 0; i < s.Length; i++) {
                char c = s[i];
                if (c == '\\' && i + 1 < s.Length && (s[i + 1] == '[' || s[i + 1] == ']')) { b.Append(s[++i]); continue; }
                if (c != '[') { b.Append(c); continue; }
                int end = Match(s, i);
                if (end < 0) { b.Append(s.Substring(i)); break; }
                b.Append(EvaluateExpression(s.Substring(i + 1, end - i - 1), context));
                i = end;
            }
            return b.ToString();
        }
        private static int Match(string s, int start) {
            int depth = 0; char quote = '\0';
            for (int i = start; i < s.Length; i++) {
                char c = s[i];
                if (quote != '\0') { if (c == quote) quote = '\0'; continue; }
                if (c == '\\') { i++; continue; }
                if ((c == '\'' || c == '"') && depth > 0) quote = c;
                else if (c == '[') depth++;
                else if (c == ']' && --depth == 0) return i;
            }
            return -1;
        }
        private static List<string> SplitTop(string s, char sep) {
            List<string> r = new List<string>(); int depth = 0, last = 0; char quote = '\0';
            for (int i = 0; i < s.Length; i++) {
                char c = s[i];
                if (quote != '\0') { if (c == quote) quote = '\0'; continue; }
                if (c == '\\') { i++; continue; }
                if (c == '\'' || c == '"') quote = c;
                else if (c == '[' || c == '(') depth++;
                else if (c == ']' || c == ')') depth--;
                else if (c == sep && depth == 0) { r.Add(s.Substring(last, i - last)); last = i + 1; }
            }
            r.Add(s.Substring(last));
            return r;
        }
        private static string Literal(string arg, ScriptContext context) {
            arg = arg.Trim();
            if (arg.Length >= 2 && (arg[0] == '\'' || arg[0] == '"') && arg[arg.Length - 1] == arg[0]) arg = arg.Substring(1, arg.Length - 2);
            return Evaluate(arg, context);
        }
        internal static string Lookup(string name, ScriptContext context) {
            int dot = name.IndexOf('.');
            ElementInfo item = dot > 0 ? context.FindItem(name.Substring(0, dot)) : context.PeekOutput();
            return item == null ? null : item.d(dot > 0 ? name.Substring(dot + 1) : name);
        }
        private static string EvaluateExpression(string expr, ScriptContext context) {
            List<string> parts = SplitTop(expr, '|');
            string head = parts[0].Trim();
            string value = head.Length > 0 && (head[0] == '\'' || head[0] == '"') ? Literal(head, context) : Lookup(Evaluate(head, context), context);
            for (int p = 1; p < parts.Count; p++) {
                string f = parts[p].Trim(), name = f;
                string[] args = new string[0];
                int open = f.IndexOf('(');
                if (open > 0 && f.EndsWith(")")) {
                    name = f.Substring(0, open).Trim();
                    string inner = f.Substring(open + 1, f.Length - open - 2);
                    List<string> a = inner.Trim().Length == 0 ? new List<string>() : SplitTop(inner, ',');
                    args = a.ConvertAll(x => Literal(x, context)).ToArray();
                }
                if (StringHelper.EqualsIgnoreCase(name, "def")) { if (string.IsNullOrEmpty(value)) value = args.Length > 0 ? args[0] : ""; continue; }
                IJoinBuilder block = context.GetBlock(name);
                if (block == null) throw new ProviderException("mirorel:formatter", "The formatter '" + name + "' could not be found.");
                value = block.Invoke(new string[] { value ?? "" }, args);
            }
            return value ?? "";
        }
    }

    internal class MirorelSyntaxException : ProviderException {
        public ElementNode Element;
        public MirorelSyntaxException(string code, string message, ElementNode element) : base(code, element != null ? message + " (line " + element.r + ")" : message) { Element = element; }
    }
    internal sealed class TagEvaluationException : ProviderException {
        public TagEvaluationException(string message) : base("mirorel:exit", message) { }
    }

    internal interface ICustomTag {
        bool i(string value, ScriptContext context);
        void XM(ScriptContext context);
        void P(CodeWriter writer, string selected, string matched);
    }

    internal sealed class BufferVariable {
        public string u;
        public override string ToString() { return u; }
    }
}
