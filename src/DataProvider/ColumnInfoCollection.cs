/*
 * Keeps ColumnInfo entries in a NamedCollection keyed by column name. Thin wrappers over GetAt and
 * GetByName expose each column's attributes by position or by name. Positional wrappers throw
 * ProviderException for an index outside 0..Count-1, and name wrappers throw when the name is not
 * in the lookup. FindColumnIndexFull adds a search by table alias, column alias or column name
 * that reports -1 instead of throwing.
 */
using System;
using EvdeFen.Sql;
namespace DataProvider {
  internal class ColumnInfoCollection : NamedCollection<ColumnInfo> {
    public ColumnInfoCollection() 
      : base(new ColumnInfo[0]) {
    }

    public ColumnInfoCollection(ColumnInfo[] @params)
      : base(@params) {
    }

    public ColumnInfo GetColumnAt(int index) { return GetAt(index); }
    public ExpressionList<ColumnInfo> L() { return GetItems(); }
    public bool W(String name) { return ContainsName(name); }
    public bool ContainsColumn(String name) { return ContainsName(name); }
    public ColumnInfo GetColumnByName(String name) { return GetByName(name); }

    public String GetColumnId(int index) { return GetAt(index).GetId(); }

    public int GetOrdinal2(int index) { return GetAt(index).GetOrdinal(); }

    public String Add(int index) { return GetAt(index).GetTableName(); }

    public String GetColumnName3(int index) { return GetAt(index).GetColumnName(); }

    public String GetColumnAlias2(int index) { return GetAt(index).GetColumnAlias(); }

    public int GetDataType2(int index) { return GetAt(index).GetDataType(); }
    public int GetDataTypeByName(String name) { return GetByName(name).GetDataType(); }

    public String GetDataTypeName2(int index) { return GetAt(index).GetDataTypeName(); }

    public bool IsDbGenerated(int index) { return GetAt(index).GetIsDbGenerated(); }

    public bool IsOwnedByDb(int index) { return GetAt(index).GetIsOwnedByDB(); }

    public bool IsNullable(int index) { return GetAt(index).GetIsNullable(); }

    public bool IsReadOnlyByName(String name) { return GetByName(name).GetIsReadonly(); }

    public bool IsKey(int index) { return GetAt(index).GetIsKey(); }
    public bool IsKeyByName(String name) { return GetByName(name).GetIsKey(); }

    public bool HasColumn(String column, String alias)     { return FindColumn(column, alias) != null; }

    /// <summary>
    /// Turns a -1 index into null, and the catch keeps a lookup that fails inside GetAt from
    /// escaping as an exception.
    /// </summary>
    public ColumnInfo FindColumn(String column, String alias) {
      int i = FindColumnIndex(column, alias);
      try {
        return (i > -1) ? GetAt(i) : null;
      }
      catch (ProviderException) {
        return null;
      }
    }

    public int FindColumnIndex(String column, String alias) { return FindColumnIndexFull(null, column, alias); }

    /// <summary>
    /// When an alias is given and differs from the column, only the column alias is compared;
    /// otherwise the column name is. With column "id" and alias "pk", a row aliased "pk" matches
    /// even if its name differs, while column "id" with alias "id" matches by name. A non-empty
    /// table limits the search to rows whose table alias equals it. Any exception ends the search
    /// with -1.
    /// </summary>
    public int FindColumnIndexFull(String table, String column, String alias) {
      try {
        bool checkAlias = !ValueHelper.IsEmpty(alias) && !StringHelper.AreEqual(alias, column);
        for (int i = 0; i < Count(); i++) {
          ColumnInfo currColumn = GetAt(i);
          if (!ValueHelper.IsEmpty(table)) {
            if (!StringHelper.AreEqual(table, currColumn.GetTableAlias())) {
              continue;
            }
          }
          if (checkAlias) {
            if (StringHelper.AreEqual(alias, currColumn.GetColumnAlias()))
              return i;
          }
          else {
            if (column != null && StringHelper.AreEqual(column, currColumn.GetColumnName()))
              return i;
          }
        }
      }
      catch (Exception) {
      }

      return -1;
    }

    public override String GetExtraInfo3(int index, String name) { return GetAt(index).GetExtraInfo(name); }

    public override String GetExtraInfo2(String field, String name) { return GetByName(field).GetExtraInfo(name); }

    public override String[] ListExtraInfo(int index, String name) { return GetAt(index).ListExtraInfoNames(); }

    public override String[] ListExtraInfo(String field) { return GetByName(field).ListExtraInfoNames(); }

    /// <summary>
    /// Orders by column name, and if either side is null the pair counts as equal.
    /// </summary>
    public override int Compare(ColumnInfo x, ColumnInfo y) {
      int result;
      if (x != null && y != null) {
        result = x.GetColumnName().CompareTo(y.GetColumnName());
      }
      else {
        result = 0;
      }

      return result;
    }

    /// <summary>
    /// The column name is the key used by the inherited name lookup and by Filter.
    /// </summary>
    protected internal override String GetName(ColumnInfo item) { return item.GetColumnName(); }
  }
}
