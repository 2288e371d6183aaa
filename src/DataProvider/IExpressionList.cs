/*
 * An IExprList that also compares keys with another list and keeps a reference to a parent list.
 */
using System.Collections;
using System.Collections.Generic;
namespace DataProvider {
	internal interface IExpressionList : IExprList, IList<IListItem>, ICollection<IListItem>, IEnumerable<IListItem>, IEnumerable {
		int CompareKeys(IExpressionList other);
		IExpressionList GetParent();
		void SetParent(IExpressionList parent);
	}
}
