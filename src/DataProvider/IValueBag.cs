/*
 * Declares a named collection of strings in which one name can hold several values, reached by
 * name or by position. It also carries attributes and a read-only flag, and exposes a backing
 * Hashtable and ArrayList that callers can read or replace.
 */
using System.Collections;
namespace DataProvider {
	internal interface IValueBag {
		string GetValue(string name);
		void Set(string name, string value);
		string GetAttribute(string name);
		string GetValue(string name, int index);
		int GetCount(string name);
		string[] GetNames();
		string[] GetValues(string name);
		void Add(string name, string value);
		void Insert(string name, string value, int index);
		void Remove(string name);
    void Merge(IValueBag other);
		void SetReadOnly(bool readOnly);
		bool IsReadOnly();
		Hashtable GetTable();
		void SetTable(Hashtable table);
		ArrayList GetList();
		void SetList(ArrayList list);
		int IndexOf(string name);
		void SetAttribute(string name, string value);
		void SetValues(string name, ArrayList values);
		string GetName(int index);
		/// <summary>
		/// Positional counterpart of GetValue(name, index): the first index picks an entry, the
		/// second picks one of that entry's values.
		/// </summary>
		string GetValueAt(int index, int valueIndex);
		int GetCountAt(int index);
		string[] GetKeys(); string[] kM(string pattern); Hashtable kM(); bool kC();
		void SetValue(string name, string value); void kA(bool writable);
	}
}
