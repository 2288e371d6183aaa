using System.Data;
using EvdeFen.Sql;

namespace DataProvider {
  sealed class ResultSetHelper {
    // no columns are skipped
    public static bool IsSkipped(IResultSet row, int index) {
      return false;
    }

    public static object GetColumnValue(IResultSet row, int index) {
      object value = row.GetValue(index);
      // unwrap date values.
      if (value is DateTimeValue) {
        value = ((DateTimeValue)value).V();
      }
      return value;
    }

    // returns the column name in this given index
    public static string GetColumnName2(IResultSet row, int index) {
      return row.GetMetadata()[index].GetColumnName();
    }

    // returns the number of columns currently in the provided data source
    public static int GetColumnCount(IResultSet row) {
      return row.GetColumnCount();
    }

    // gets whether or not the given column is a key in this result set
    public static bool IsKeyColumn(DatabaseCache repl, IResultSet row, int index) {
      return row.GetMetadata()[index].GetIsKey();
    }

    // gets the datatype of the given column from the given result set
    public static DbType GetColumnDbType(IResultSet row, int index) {
      return (DbType)row.GetMetadata()[index].GetDataType();
    }

    // gets the column size of the given column from the given result set
    public static int GetColumnSize2(IResultSet row, int index) {
      return row.GetMetadata()[index].GetColumnSize();
    }
  }
}
