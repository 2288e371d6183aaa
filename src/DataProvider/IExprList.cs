/*
 * An indexable list of IListItem with size, dimension, flattened adding and nesting into a new
 * list.
 */
using System.Collections;
using System.Collections.Generic;
namespace DataProvider {
	internal interface IExprList : IList<IListItem>, ICollection<IListItem>, IEnumerable<IListItem>, IEnumerable {
		int GetSize();
		int GetDimension();
		IListItem GetItem(int index);
		void AddFlattened(IListItem item);
		IExprList Nest();
	}
}
