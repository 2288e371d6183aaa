/*
 * Acts as the result of statements that report an affected-row count and, optionally, one value.
 * The constructor keeps only the key columns of the given collection as metadata. A non-null value
 * string makes Next yield exactly one row, where every column reads back as that string passed
 * through ValueHelper.ToInt with 0.
 */
using EvdeFen.Sql;

namespace DataProvider {
  internal class MySqlStaticResultSet : IResultSet {
    private int rowsAffected;
    private ColumnInfo[] columns;
    private string value;
    private int position;

    public MySqlStaticResultSet(int pFlag) : this(pFlag, null, null) { }

    public MySqlStaticResultSet(int pFlag, ColumnInfoCollection priVec, string name) {
      rowsAffected = pFlag;
      ExpressionList<ColumnInfo> list = new ExpressionList<ColumnInfo>();
      if (priVec != null) {
        for (int i = 0; i < priVec.Count(); i++) {
          if (priVec.IsKey(i)) {
            list.Add(priVec.GetAt(i));
          }
        }
      }
      columns = list.ToTypedArray(typeof(ColumnInfo));
      value = name;
      position = -1;
    }

    public bool Previous() { return false; }

    public bool Next() {
      // Position starts at -1, so the post-increment lets only the first call pass: it returns
      // true and leaves position at 0, and the next call fails because 0 < 0 is false.
      if (value != null && position++ < 0) {
        return true;
      }
      return false;
    }

    public bool Absolute(int row) { return false; }

    public void Close() { }

    public ColumnInfo[] GetMetadata() { return columns; }

    public object GetValue(int ordinal) {
      if (value != null) {
        return ValueHelper.ToInt(value, 0);
      }
      return null;
    }

    public object GetValue(int ordinal, int conversionType) {
      return GetValue(ordinal);
    }

    public int GetColumnCount() { return columns.Length; }

    public int GetRowsAffected() { return rowsAffected; }

    public void AddNextPageWatcher(INextPageWatcher watcher) { }
  }
}
