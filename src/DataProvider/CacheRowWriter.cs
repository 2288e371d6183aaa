// The IValueBag of a script item (ElementInfo): named values, several per name; "name#" appends, "name#n" is the n-th.
using System;
using System.Collections;

namespace DataProvider
{
    internal class CacheRowWriter : IValueBag
    {
        private readonly ElementInfo element;
        private bool readOnly = true;
        private bool ignoreCase;
        private Hashtable table;
        private ArrayList list;

        public CacheRowWriter(ElementInfo element) { this.element = element; }

        public ElementInfo GetElement() { return element; }
        public ElementInfo o() { return element; }

        public void SetWritable(bool writable) { readOnly = !writable; }
        public void kA(bool writable) { SetWritable(writable); }
        public bool IsWritable() { return !readOnly; }
        public void SetReadOnly(bool readOnly) { this.readOnly = readOnly; }
        public bool IsReadOnly() { return readOnly; }
        public void SetIgnoreCase(bool ignoreCase) { this.ignoreCase = ignoreCase; }

        private static string[] ToArray(NodeList l)
        {
            string[] r = new string[l == null ? 0 : l.Count()];
            for (int i = 0; i < r.Length; i++) r[i] = (string)l.ItemAt(i);
            return r;
        }

        public string GetValue(string name) { return element.GetValue(name, true); }
        public string GetAttribute(string name) { return GetValue(name); }
        public string GetValue(string name, int index) { return element.GetIndexedValue(name, true, index + 1); }
        public string GetValueAt(string name, int index) { return GetValue(name, index); }
        public int GetCount(string name) { return element.CountValues(name, true); }
        public string[] GetNames() { return ToArray(element.ListNames("*", true)); }
        public string[] GetKeys() { return GetNames(); }
        public string[] kM(string pattern) { return ToArray(element.ListNames(pattern, true)); }
        public string[] GetValues(string name) { return ToArray(element.TryGetEntry(name, true)); }

        public void Set(string name, string value) { element.SetValue(name, value); }
        public void SetValue(string name, string value) { Set(name, value); }
        public void SetAttribute(string name, string value) { Set(name, value); }
        public void SetValueAt(string name, string value, int index) { Set(name + "#" + (index + 1), value); }
        public void Add(string name, string value) { Set(name + "#", value); }
        public void Remove(string name) { element.DeleteAttribute(name); }

        public void SetValues(string name, ArrayList values)
        {
            NodeList l = new NodeList();
            foreach (object v in values) l.Add(v);
            element.SetListValue(name, l);
        }

        public void Insert(string name, string value, int index)
        {
            ArrayList values = new ArrayList(GetValues(name));
            values.Insert(index, value);
            SetValues(name, values);
        }

        public void Merge(IValueBag other)
        {
            foreach (string name in other.GetNames()) SetValues(name, new ArrayList(other.GetValues(name)));
        }


        public int IndexOf(string name)
        {
            return Array.FindIndex(GetNames(), n => string.Equals(n, name, ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal));
        }

        public string GetName(int index) { return GetNames()[index]; }
        public string GetValueAt(int index, int valueIndex) { return GetValue(GetName(index), valueIndex); }
        public int GetCountAt(int index) { return GetCount(GetName(index)); }

        public Hashtable GetTable() { return table; }
        public Hashtable kM() { return table; }
        public void SetTable(Hashtable table) { this.table = table; }
        public ArrayList GetList() { return list; }
        public ArrayList kl() { return list; }
        public void SetList(ArrayList list) { this.list = list; }
        public bool kC() { return table != null && list != null; }
    }
}
