// Script item: named attributes with one or more values each, namespace prefixes and linked input items.
using System;
using System.Collections.Generic;
namespace DataProvider {
    public class ElementInfo {
        private readonly List<string> names = new List<string>();
        private readonly Dictionary<string, List<string>> values = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, string> namespaces = new Dictionary<string, string>();
        private readonly List<ElementInfo> linked = new List<ElementInfo>();
        public string Name = "";
        public ElementInfo() { }
        public ElementInfo(string name) { Name = name; }
        public string W { get { return Name; } set { Name = value; } }
        public string b { get { return Name; } }

        private static string Split(string name, out int index) {
            index = 0;
            int p = name.LastIndexOf('#');
            if (p < 0) return name;
            string n = name.Substring(0, p), s = name.Substring(p + 1);
            if (s.Length == 0) { index = -1; return n; }
            return int.TryParse(s, out index) ? n : name;
        }
        private List<string> Find(string name) {
            List<string> l;
            if (values.TryGetValue(name, out l)) return l;
            foreach (ElementInfo e in linked) { NodeList v = e.GetList(name, false); if (v != null) { l = new List<string>(); for (int i = 0; i < v.Count(); i++) l.Add((string)v.ItemAt(i)); return l; } }
            return null;
        }
        private static bool Matches(string name, string pattern) {
            if (pattern == null || pattern.Length == 0 || pattern == "*") return true;
            if (pattern.EndsWith("*")) return name.StartsWith(pattern.Substring(0, pattern.Length - 1), StringComparison.OrdinalIgnoreCase);
            return string.Equals(name, pattern, StringComparison.OrdinalIgnoreCase);
        }
        private static NodeList ToList(IEnumerable<string> l) { NodeList r = new NodeList(); foreach (string s in l) r.Add(s); return r; }

        public virtual void SetValue(string name, string value) {
            int index;
            string n = Split(name, out index);
            List<string> l;
            if (!values.TryGetValue(n, out l)) { l = new List<string>(); values[n] = l; names.Add(n); }
            if (index == 0) { l.Clear(); l.Add(value); }
            else if (index < 0) l.Add(value);
            else { while (l.Count < index) l.Add(""); l[index - 1] = value; }
        }
        public virtual void SetRawValue(string path, string val) { SetValue(path, val); }
        public virtual void SetString(string path, string val) { SetValue(path, val); }
        public virtual void SetAttributeValue(string path, string val) { SetValue(path, val); }
        public virtual void SetListValue(string path, NodeList m) {
            WriteText(path);
            if (m != null) for (int i = 0; i < m.Count(); i++) SetValue(path + "#", (string)m.ItemAt(i));
        }
        public virtual void SetAttribute(string title, string value) { namespaces[title] = value; }
        public virtual void WriteText(string name) {
            foreach (string n in names.ToArray()) if (Matches(n, name)) { names.Remove(n); values.Remove(n); }
        }
        public virtual void Clear() { WriteText("*"); }
        public virtual void ClearList(NodeList list) { for (int i = 0; i < list.Count(); i++) WriteText((string)list.ItemAt(i)); }
        public virtual void CopyFrom(ElementInfo path, bool prop) {
            NodeList ns = path.GetListOrDefault("*", prop);
            for (int i = 0; i < ns.Count(); i++) { string n = (string)ns.ItemAt(i); SetListValue(n, path.GetList(n, prop)); }
            NodeList ps = path.GetNode();
            for (int i = 0; i < ps.Count(); i++) { string p = (string)ps.ItemAt(i); SetAttribute(p, path.GetNodeByName(p)); }
        }
        public virtual void AppendChild(ElementInfo chSRC) { if (chSRC != this && !linked.Contains(chSRC)) linked.Add(chSRC); }
        public virtual ElementInfo GetOrAddChild(string path, bool create) { return new ElementInfo(path); }
        public virtual NodeList GetList(string path, bool indexed) {
            int index;
            string n = Split(path, out index);
            List<string> l = Find(n);
            if (l == null) return null;
            if (index > 0) return index <= l.Count ? ToList(new string[] { l[index - 1] }) : null;
            return ToList(l);
        }
        public virtual string GetText(string path, bool reqType) {
            NodeList l = GetList(path, reqType);
            return l == null || l.Count() == 0 ? null : (string)l.ItemAt(0);
        }
        public virtual string GetString(string name, bool reqType) { return GetText(name, reqType); }
        public virtual string GetTextIndexed(string path, bool create, int extra) { NodeList l = GetList(path, create); return l == null || extra < 1 || extra > l.Count() ? null : (string)l.ItemAt(extra - 1); }
        public virtual int GetInt(string path, bool reqType) { NodeList l = GetList(path, reqType); return l == null ? 0 : l.Count(); }
        public virtual NodeList GetListOrDefault(string name, bool recurse) {
            List<string> r = new List<string>();
            foreach (string n in names) if (Matches(n, name)) r.Add(n);
            foreach (ElementInfo e in linked) { NodeList l = e.GetListOrDefault(name, recurse); for (int i = 0; i < l.Count(); i++) { string n = (string)l.ItemAt(i); if (!r.Exists(x => string.Equals(x, n, StringComparison.OrdinalIgnoreCase))) r.Add(n); } }
            return ToList(r);
        }
        public virtual bool HasAttribute(string path, string val) {
            NodeList l = GetList(path, false);
            if (l == null) return false;
            if (val == null) return true;
            for (int i = 0; i < l.Count(); i++) if (val.Equals(l.ItemAt(i))) return true;
            return false;
        }
        public virtual NodeList GetNode() { return ToList(namespaces.Keys); }
        public virtual string GetNodeByName(string name) { string u; return name != null && namespaces.TryGetValue(name, out u) ? u : null; }
        public virtual HeaderCollection Evaluate() { HeaderCollection h = new HeaderCollection(); foreach (KeyValuePair<string, string> p in namespaces) h.Put(p.Key, p.Value); return h; }

        public virtual string GetValue(string attrname, bool eval) { return GetText(attrname, eval); }
        public virtual string GetIndexedValue(string attrname, bool eval, int index) { return GetTextIndexed(attrname, eval, index); }
        public virtual int CountValues(string attrname, bool eval) { return GetInt(attrname, eval); }
        public virtual NodeList ListNames(string attrname, bool eval) { return GetListOrDefault(attrname, eval); }
        public virtual NodeList TryGetEntry(string attrname, bool eval) { return GetList(attrname, eval); }
        public virtual void DeleteAttribute(string attrname) { WriteText(attrname); }
        public virtual void SetAll(ElementInfo attrs, bool eval) { CopyFrom(attrs, eval); }
        public virtual ElementInfo CreateChild(string name, bool evaluate) { return GetOrAddChild(name, evaluate); }

        public string GetValue(string name) { return GetValue(name, true); }
        public string d(string name) { return GetValue(name, true); }
        public string g(string name, int index) { return GetIndexedValue(name, true, index); }
        public int m(string name) { return CountValues(name, true); }
        public NodeList B(string pattern) { return ListNames(pattern, true); }
        public NodeList GetNames(string pattern, bool eval) { return ListNames(pattern, eval); }
        public NodeList GetKeys(string pattern) { return ListNames(pattern, true); }
        public NodeList GetValues(string name, bool eval) { return TryGetEntry(name, eval); }
        public void SetHeader(string name, string value) { SetValue(name, value); }
        public string XO(ColumnInfo2 name, bool eval) { return GetValue(name.Prefix == null ? name.Name : name.Prefix + ":" + name.Name, eval); }

        public static ElementInfo B(ElementInfo item, bool eval) { ElementInfo c = new ElementInfo(item.Name); c.SetAll(item, eval); return c; }
        public static ElementInfo h(ElementInfo item, bool eval) { return B(item, eval); }
        public static ElementInfo Sort(ElementInfo item, bool eval) {
            ElementInfo c = new ElementInfo(item.Name);
            NodeList ns = item.ListNames("*", eval);
            List<string> l = new List<string>();
            for (int i = 0; i < ns.Count(); i++) l.Add((string)ns.ItemAt(i));
            l.Sort(StringComparer.OrdinalIgnoreCase);
            foreach (string n in l) c.SetListValue(n, item.TryGetEntry(n, eval));
            return c;
        }
    }

    public abstract class CacheProviderBase : ElementInfo {
        public override string GetText(string path, bool reqType) { return GetValue(path, reqType); }
        public override string GetTextIndexed(string path, bool create, int extra) { return GetIndexedValue(path, create, extra); }
        public override int GetInt(string path, bool reqType) { return CountValues(path, reqType); }
        public override NodeList GetList(string path, bool indexed) { return TryGetEntry(path, indexed); }
        public override NodeList GetListOrDefault(string name, bool recurse) { return ListNames(name, recurse); }
        public override void WriteText(string name) { DeleteAttribute(name); }
        public override void CopyFrom(ElementInfo path, bool prop) { SetAll(path, prop); }
        public override ElementInfo GetOrAddChild(string path, bool create) { return CreateChild(path, create); }
        public override string GetValue(string attrname, bool eval) { return base.GetText(attrname, eval); }
        public override string GetIndexedValue(string attrname, bool eval, int index) { return base.GetTextIndexed(attrname, eval, index); }
        public override int CountValues(string attrname, bool eval) { return base.GetInt(attrname, eval); }
        public override NodeList ListNames(string attrname, bool eval) { return base.GetListOrDefault(attrname, eval); }
        public override NodeList TryGetEntry(string attrname, bool eval) { return base.GetList(attrname, eval); }
        public override void DeleteAttribute(string attrname) { base.WriteText(attrname); }
        public override void SetAll(ElementInfo attrs, bool eval) { base.CopyFrom(attrs, eval); }
        public override ElementInfo CreateChild(string name, bool evaluate) { return base.GetOrAddChild(name, evaluate); }
    }
}
