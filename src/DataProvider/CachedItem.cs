using EvdeFen.Sql;

namespace DataProvider
{
    /// <summary>
    /// Stores the catalog of the table.
    /// </summary>
    sealed class CachedItem
    {
        // Table Name.
        private string name;

        // Columns in the table.
        private ExpressionList<ColumnInfo> columns;

        // Rows of the table.
        private ExpressionList<IValueBag> rows;

        /// <summary>
        /// Creates a new Table instance.
        /// </summary>
        public CachedItem(string name, ExpressionList<ColumnInfo> columns, ExpressionList<IValueBag> rows)
        {
            // A null columns list means the columns are derived from the first row in GetColumns.
            this.name = name;
            this.columns = columns;
            this.rows = rows;
        }

        /// <summary>
        /// Gets the table name.
        /// </summary>
        public string GetName()
        {
            string name = this.name;

            return name;
        }

        /// <summary>
        /// Gets the columns in this table.
        /// </summary>
        public ColumnInfo[] GetColumns()
        {
            // Returns a new array each call, so callers cannot change the stored column list.
            ExpressionList<ColumnInfo> cols = new ExpressionList<ColumnInfo>();

            if (columns != null)
            {
                foreach (ColumnInfo col in columns)
                {
                    cols.Add(col);
                }
            }
            else if (rows.GetCount() > 0)
            {
                // With no declared columns, the names come from the first row only. With no
                // columns and no rows, the result is empty.
                string[] names = rows.GetItem(0).GetNames();

                foreach (string name in names)
                {
                    ColumnInfo col = new ColumnInfo(name, name);

                    cols.Add(col);
                }
            }

            ColumnInfo[] values = cols.ToTypedArray(typeof(ColumnInfo));

            return values;
        }

        /// <summary>
        /// Returns the data for this table.
        /// </summary>
        public ExpressionList<IValueBag> GetRows()
        {
            // Copies the list so that later AddRow calls do not change rows already handed out.
            // The rows themselves are shared, not copied.
            ExpressionList<IValueBag> newTable = new ExpressionList<IValueBag>();

            foreach (IValueBag map in rows)
            {
                newTable.Add(map);
            }

            return newTable;
        }

        /// <summary>
        /// Appends a row to this table.
        /// </summary>
        public void AddRow(IValueBag row)
        {
            rows.Add(row);
        }
    }
}
