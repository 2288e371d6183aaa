/*
 * A value holder with get, set, update, a null test, comparison and a kind ordinal.
 */
using System;
namespace DataProvider {
	internal interface IListItem {
		object GetValue();
		void SetValue(object value);
		void UpdateValue(object value);
		Boolean IsNull();
		int CompareTo2(IListItem other);
		int GetKindOrdinal();
	}
}
