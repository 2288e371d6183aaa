// JSON reader support: the optional DOM node (JsonNode2), the reader base with "Name=value" settings, and a path splitter.
using System;
namespace DataProvider
{
    internal sealed class JsonNode2
    {
        private JsonNode2 parent;
        private string name;
        private readonly NodeList children = new NodeList();
        public int A;
        public int L;
        public SqlTextBuilder X = new SqlTextBuilder();

        public JsonNode2(JsonNode2 parent, string name, int position)
        {
            this.parent = parent;
            this.name = name;
            A = position;
            L = position;
        }
        public JsonNode2(JsonNode2 parent, int position) : this(parent, "", position) { }

        public JsonNode2 GetParent() { return parent; }
        public string GetName() { return name; }
        public void SetName(string value) { name = value; }
        public void AddChild(JsonNode2 child) { children.Add(child); }
        public NodeList GetChildren() { return children; }
        public string GetValue() { return X.ToString(); }
        public int GetValueLength() { return X.ToString().Length; }

        public string GetPath()
        {
            if (parent == null) return "/" + name;
            if (name.Length > 0) return parent.GetPath() + "/" + name;
            return parent.GetPath() + "[" + (parent.IndexOfItem(this) + 1) + "]";
        }
        private int IndexOfItem(JsonNode2 item)
        {
            int n = 0;
            for (int i = 0; i < children.GetCount(); i++)
            {
                JsonNode2 c = (JsonNode2)children.GetItem(i);
                if (c == item) return n;
                if (c.name.Length == 0) n++;
            }
            return -1;
        }
        private JsonNode2 Child(string childName, int n, bool fullMatch)
        {
            for (int i = 0; i < children.GetCount(); i++)
            {
                JsonNode2 c = (JsonNode2)children.GetItem(i);
                bool match = childName == "*" || (fullMatch ? c.name == childName : string.Equals(c.name, childName, StringComparison.OrdinalIgnoreCase));
                if (match && n-- == 0) return c;
            }
            return null;
        }
        private JsonNode2 Step(string step, bool fullMatch)
        {
            int index = 0;
            int open = step.IndexOf('[');
            if (open >= 0 && step.EndsWith("]"))
            {
                index = int.Parse(step.Substring(open + 1, step.Length - open - 2)) - 1;
                step = step.Substring(0, open);
                if (step.Length == 0) return Child("", index, true);
                JsonNode2 array = Child(step, 0, fullMatch);
                if (array != null && array.Child("", 0, true) != null) return array.Child("", index, true);
            }
            return Child(step, index, fullMatch);
        }
        public JsonNode2 Select(PathSplitter parts, bool absolute, bool fullMatch)
        {
            JsonNode2 node = this;
            if (absolute && parts.HasMore())
            {
                string first = parts.Next();
                int open = first.IndexOf('[');
                string rootName = open >= 0 ? first.Substring(0, open) : first;
                if (rootName != "*" && !string.Equals(rootName, name, StringComparison.OrdinalIgnoreCase)) return null;
            }
            while (node != null && parts.HasMore())
            {
                string step = parts.Next();
                if (step == ".") continue;
                node = step == ".." ? node.parent : node.Step(step, fullMatch);
            }
            return node;
        }

        public string T() { return GetName(); }
        public void T(JsonNode2 child) { AddChild(child); }
        public NodeList o() { return GetChildren(); }
        public JsonNode2 o(PathSplitter parts, bool absolute, bool fullMatch) { return Select(parts, absolute, fullMatch); }
    }

    internal sealed class ReadContext
    {
        private readonly string name;
        private readonly string value;
        public ReadContext(string setting)
        {
            int eq = setting.IndexOf('=');
            name = (eq < 0 ? setting : setting.Substring(0, eq)).Trim();
            value = eq < 0 ? null : setting.Substring(eq + 1).Trim();
        }
        public string GetName() { return name; }
        public string GetValue() { return value; }
        public bool IsQuery() { return value == null; }
        public bool Is(string setting) { return string.Equals(name, setting, StringComparison.OrdinalIgnoreCase); }
        public bool GetBool() { return value != null && (value.Equals("true", StringComparison.OrdinalIgnoreCase) || value == "1"); }
        public bool e(string setting) { return Is(setting); }
    }

    internal abstract class JsonReaderBase
    {
        protected object settings;
        private string encoding = "utf-8";
        protected JsonReaderBase(object settings) { this.settings = settings; }
        public void SetEncoding(string value) { encoding = value; }
        protected internal virtual string ReadContent(ReadContext context)
        {
            if (!context.Is("Encoding")) throw new ArgumentException("Unknown configuration setting: " + context.GetName());
            if (context.IsQuery()) return encoding;
            encoding = context.GetValue();
            return "";
        }
        public virtual void NotifyNumber(int code, string message) { }
    }

    internal sealed class PathSplitter
    {
        private readonly string[] parts;
        private int position;
        public PathSplitter(string path, string separator)
        {
            parts = (path ?? "").Split(new string[] { separator }, StringSplitOptions.RemoveEmptyEntries);
        }
        public bool HasMore() { return position < parts.Length; }
        public string Next() { return parts[position++]; }
    }
}
