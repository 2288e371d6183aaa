using DataProvider;

namespace EvdeFen.Sql {
    /// <summary>
    /// Class with the same name will 
    /// be returned whenever ResultSet is requested.<br/>
    /// <br/>
    /// Must have a constructor that takes the following as arguments in this order:<br/>
    /// <br/>
    /// 1. An array of ColumnInfo<br/>
    /// 2. An array of Table for table that has a parent query and relation command<br/>
    /// <br/>
    /// ex) public MyResultSet(ColumnInfo[] cols, Table[] refTable)
    /// </summary>
    public interface IResultSet {
        /// <summary>
        /// Interfaces cannot declare constructors, so nothing here checks the constructor shape
        /// described above.
        /// </summary>
        bool Previous();
        bool Next();
        bool Absolute(int row);
        void Close();
        ColumnInfo[] GetMetadata();
        object GetValue(int colIndex);
        /// <summary>
        /// Both parameters are int, so swapping the column index and the data type still compiles.
        /// </summary>
        object GetValue(int colIndex, int dataType);
        int GetColumnCount();
        int GetRowsAffected();

        void AddNextPageWatcher(INextPageWatcher watcher);
    }
}
