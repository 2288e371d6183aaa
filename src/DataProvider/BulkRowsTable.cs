/*
 * Reads or drops a table named by a string that may end in a "#" suffix, which picks the data
 * access that runs the SQL. ResolveTarget splits the name and picks the access, and QuoteTableName
 * quotes the table part for that access. ReadBulkRows and DropBulkRows then build SQL text, parse
 * it and execute it. Both accesses are built once in the constructor from the connection's schema
 * cache and are shared by every call.
 */
using EvdeFen.Sql;
using System;

namespace DataProvider
{
    internal class BulkRowsTable
    {
        private IDataAccess schemaAccess;

        private IDataAccess cacheAccess;

        private BaseConnection connection;

        public BulkRowsTable(BaseConnection _executor)
        {
            this.connection = _executor;
            // The cache manager supplies both the schema-cache access and the active database that
            // the session access is bound to.
            CacheManager options = _executor.GetSchemaCache();
            this.schemaAccess = options.GetSchemaCache();
            this.cacheAccess = new SessionDataAccess(_executor, options.ActiveDatabase);
        }

        public IValueBag[] ReadBulkRows(string tableName)
        {
            this.connection.WriteLog("Query data from BulkRows table:" + tableName, 3);
            // Resolved first so the SELECT uses the stripped table name and runs on the chosen
            // access.
            BulkRowsTable.TableTarget fromTableName = this.ResolveTarget(tableName);
            ExpressionList<IValueBag> list = new ExpressionList<IValueBag>();

            SqlTextBuilder sb = new SqlTextBuilder();
            sb.Append("SELECT * FROM ").Append(BulkRowsTable.QuoteTableName(fromTableName, fromTableName.TableName));
            SQLQuery query = new SQLQuery(SqlParser.Parse(sb.ToString()), 1);
            IResultSet resultSet = fromTableName.DataAccess.ExecuteQuery(query, null, 0);
            // ExecuteQuery runs before the try, so if it throws there is no result set to close.
            IValueBag[] rows;
            try
            {
                ColumnInfo[] metadata = resultSet.GetMetadata();
                while (resultSet.Next())
                {
                    IValueBag row = OptionsFactory.CreateDefaultRow();
                    for (int i = 0; i < metadata.Length; i++)
                    {
                        ColumnInfo columnInfo = metadata[i];
                        string text = columnInfo.GetColumnName();
                        // Each cell is fetched with the same type code and cast to string, then
                        // stored under its column name, so every row holds the same keys as the
                        // metadata.
                        string value = (string)resultSet.GetValue(i, 16);
                        row.SetValue(text, value);
                    }
                    list.Add(row);
                }
                rows = list.ToArray();
            }
            finally
            {
                if (resultSet != null)
                {
                    resultSet.Close();
                }
            }
            return rows;
        }

        public void DropBulkRows(string tableName)
        {
            this.connection.WriteLog("Drop BulkRows table:" + tableName, 3);
            BulkRowsTable.TableTarget fromTableName = this.ResolveTarget(tableName);
            string sql = "DROP TABLE " + BulkRowsTable.QuoteTableName(fromTableName, fromTableName.TableName);
            try
            {
                IResultSet resultSet = fromTableName.DataAccess.ExecuteQuery(new SQLQuery(SqlParser.Parse(sql), 1), null, 0);
                resultSet.Close();
            }
            catch (Exception ex)
            {
                this.connection.WriteLog(ExceptionFormatter.GetMessage(ex), 3);
                throw;
            }
        }

        /// <summary>
        /// Splits at the last "#": "Orders#CACHE" gives table "Orders" on the cache access. A
        /// different suffix still strips the name but keeps the schema access, and a name with no
        /// "#" is used whole.
        /// </summary>
        private BulkRowsTable.TableTarget ResolveTarget(string tableName)
        {
            int num = tableName.LastIndexOf("#");
            IDataAccess fromSchema = this.schemaAccess;
            string text;
            if (num > -1)
            {
                text = tableName.Substring(0, num);
                string text2 = tableName.Substring(num + 1);
                if (ValueHelper.AreEqual(text2, "CACHE"))
                {
                    fromSchema = this.cacheAccess;
                }
            }
            else
            {
                text = tableName;
            }
            return new BulkRowsTable.TableTarget(fromSchema, tableName, text);
        }

        private static string QuoteTableName(BulkRowsTable.TableTarget target, string name)
        {
            string result;
            if (target.DataAccess is SessionDataAccess)
            {
                result = ((SessionDataAccess)target.DataAccess).QuoteName(name);
            }
            else
            {
                // Brackets the name and doubles any "]", so "a]b" becomes "[a]]b]"; a null name
                // gives "[]".
                result = "[" + (name ?? string.Empty).Replace("]", "]]") + "]";
            }
            return result;
        }

        private sealed class TableTarget
        {
            public readonly IDataAccess DataAccess;

            /// <summary>
            /// Holds the name exactly as passed, suffix included.
            /// </summary>
            public readonly string Source;

            public readonly string TableName;

            public TableTarget(IDataAccess _fromSchema, string _newScope, string _newTable)
            {
                this.DataAccess = _fromSchema;
                this.Source = _newScope;
                this.TableName = _newTable;
            }
        }
    }
}
