/*
 * Wraps an array of column descriptions and reports whether the column at a given position has a
 * non-empty reference.
 */
namespace DataProvider {
	internal class ColumnInfoSet : ColumnInfoCollection {
		public ColumnInfoSet(EvdeFen.Sql.ColumnInfo[] columns)
			: base(columns) {
		}

		public bool GetOrdinal2(int index) {
			string reference = GetAt(index).GetReference();
			bool hasReference = !ValueHelper.IsNullOrEmpty(reference);
			return hasReference;
		}
	}
}
