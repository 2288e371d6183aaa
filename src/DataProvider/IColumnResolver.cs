/*
 * Groups column nodes per table with flag lists, clones a group at an offset, and clears the
 * groups.
 */
using System;
using EvdeFen.Sql;
namespace DataProvider {
	internal interface IColumnResolver {
		void AddToGroup(SqlTable table, IColumnNode column, ActiveFlagList flags);
    KeyedSortedList<IColumnNode, ActiveFlagList> CloneWithOffset(SqlTable table, Boolean deep, int offset);
    void Clear();
	}
}
