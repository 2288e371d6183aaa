// Writes the code form of a parsed script (each keyword's WriteOutput), with indentation and unique variable names.
using System;
using System.Collections.Generic;
using System.Text;
namespace DataProvider {
    public sealed class CodeWriter {
        private readonly StringBuilder text = new StringBuilder();
        private readonly Stack<string> names = new Stack<string>();
        private readonly HashSet<string> used = new HashSet<string>();
        private int indent, counter;
        private bool lineStart = true;
        public CodeWriter() { names.Push("context"); }
        public override string ToString() { return text.ToString(); }
        public CodeWriter Write(object value) {
            if (lineStart) { text.Append(' ', indent * 2); lineStart = false; }
            text.Append(value);
            return this;
        }
        public CodeWriter WriteFormat(string format, params object[] args) { return Write(string.Format(format, args)); }
        public CodeWriter NewLine() { text.Append('\n'); lineStart = true; return this; }
        public CodeWriter EndStatement() { return Write(";").NewLine(); }
        public CodeWriter Indent() { indent++; return this; }
        public CodeWriter Dedent() { if (indent > 0) indent--; return this; }
        public CodeWriter Truncate(int count) { text.Length = Math.Max(0, text.Length - count); return this; }
        public CodeWriter WriteComment(string comment) { return Write("/* " + (comment ?? "").Replace("*/", "* /") + " */"); }
        public CodeWriter WriteMember(ElementNode element) { return WriteComment(element.GetName() + " (line " + element.r + ")"); }
        public CodeWriter WriteName() { return Write(names.Peek()); }
        public CodeWriter WriteString(string value) { return Write(Quote(value)); }
        public CodeWriter WriteCall(string type, params object[] args) {
            Write("new ").Write(type).Write("(");
            for (int i = 0; i < args.Length; i++) { if (i > 0) Write(", "); Write(args[i] is string ? Quote((string)args[i]) : args[i] is bool ? ((bool)args[i] ? "true" : "false") : args[i] == null ? "null" : Quote(args[i].ToString())); }
            return Write(")");
        }
        public string DeclareVariable(string type, object[] args) {
            string name = MakeUnique(type.ToLowerInvariant());
            Write(type).Write(" ").Write(name).Write(" = ").WriteCall(type, args);
            return name;
        }
        public string MakeUnique(string prefix) { string n; do n = (string.IsNullOrEmpty(prefix) ? "v" : prefix) + (++counter); while (!used.Add(n)); return n; }
        public string NextVarName() { string n = MakeUnique("context"); names.Push(n); return n; }
        public string PopName() { return names.Count > 1 ? names.Pop() : names.Peek(); }
        private static string Quote(string s) { return s == null ? "null" : "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\0", "\\0") + "\""; }
        public static string ToClassName(string path) {
            string n = System.IO.Path.GetFileNameWithoutExtension(path ?? "");
            StringBuilder b = new StringBuilder();
            foreach (char c in n) b.Append(char.IsLetterOrDigit(c) ? c : '_');
            return b.Length > 0 && char.IsDigit(b[0]) ? "_" + b : b.ToString();
        }
        public static string GetClassName(string path) { return "MIRORELScript_" + ToClassName(path); }
    }
}
