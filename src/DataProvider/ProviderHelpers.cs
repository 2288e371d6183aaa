/*
 * Links a schema writer to the statement layer. It builds or fetches a connection, reads query
 * parameters from the writer's input, executes a query with optional hidden key columns, and
 * writes a result set's column descriptions and rows back to the writer. ExecuteQuery and
 * WriteRows share the hiddenColumns list: the first may extend it with key columns and the second
 * uses it to flag columns as hidden.
 */
using System;
using EvdeFen.Sql;
namespace DataProvider
{
    internal class ProviderHelpers
    {
        /// <summary>
        /// Reads the "connection" option from the writer and casts it. An option of another type
        /// raises InvalidCastException.
        /// </summary>
        internal static BaseConnection GetConnection(ISchemaWriter writer)
        {
            return (BaseConnection)writer.GetOption("connection");
        }
        /// <summary>
        /// Parses a connection string into a new ConnectionInfo. Each key has its spaces removed,
        /// and its value is stored as a property, so "Data Source=x" becomes the property
        /// "DataSource" with the value "x".
        /// </summary>
        internal static BaseConnection BuildConnectionProperties(string connectionString)
        {
            BaseConnection connection = new ConnectionInfo("Data Provider");
            try
            {
                // DbConnectionStringBuilder does the key=value parsing. A malformed string makes
                // the assignment throw, and the catch below wraps that exception.
                System.Data.Common.DbConnectionStringBuilder dbConnectionStringBuilder = new System.Data.Common.DbConnectionStringBuilder();
                dbConnectionStringBuilder.ConnectionString = connectionString;
                System.Collections.IEnumerator enumerator = dbConnectionStringBuilder.Keys.GetEnumerator();
                try
                {
                    while (enumerator.MoveNext())
                    {
                        string text = (string)enumerator.Current;
                        string text2 = text.Replace(" ", "");
                        connection.SetConnectionProperty(text2, (string)dbConnectionStringBuilder[text]);
                    }
                }
                finally
                {
                    System.IDisposable disposable = enumerator as System.IDisposable;
                    bool flag = disposable != null;
                    if (flag)
                    {
                        disposable.Dispose();
                    }
                }
                connection.ApplyStoredSettings();
                // Any non-empty value, even "false", is rewritten as "true" under the key spelled
                // NormalizeSchema. The lookup uses the spelling Normalizeschema.
                bool flag2 = !ValueHelper.IsNullOrEmpty(connection.GetConnectionProperty("Normalizeschema"));
                if (flag2)
                {
                    connection.SetConnectionProperty("NormalizeSchema", "true");
                }
                flag2 = !ValueHelper.IsNullOrEmpty(connection.GetConnectionProperty("NormalizeQuery"));
                if (flag2)
                {
                    connection.SetConnectionProperty("NormalizeQuery", "true");
                }
            }
            catch (System.Exception ex)
            {
                // Only the original exception's message is kept.
                throw new ProviderException("getconnection", ex.Message);
            }
            return connection;
        }
        /// <summary>
        /// Builds the parameter list from two sources. The first is the indexed items paramname,
        /// paramvalue and the optional paramtype. The second is every item matched by the "param:*"
        /// pattern. Each parameter starts with data type 16, and only the indexed form can replace
        /// it.
        /// </summary>
        public static ExpressionList<QueryParameter> ReadParameters(ISchemaWriter writer)
        {
            ExpressionList<QueryParameter> parameters = new ExpressionList<QueryParameter>();
            // The number of paramname items drives the loop, and the paramvalue item at the same
            // index supplies the value.
            int num = writer.GetInputItem().GetCount("paramname");
            int num2 = writer.GetInputItem().GetCount("paramtype");
            for (int i = 0; i < num; i++)
            {
                string name = writer.GetStringAt("paramname", i);
                object value = writer.GetStringAt("paramvalue", i);
                QueryParameter queryParameter = new QueryParameter(name, 16, value);
                bool flag = num2 >= i && !ValueHelper.IsNullOrEmpty(writer.GetStringAt("paramtype", i));
                if (flag)
                {
                    // ColumnMetadataFactory maps the type text to a type code, which replaces the
                    // default 16.
                    int dataType = ColumnMetadataFactory.GetTypeCode(writer.GetStringAt("paramtype", i));
                    queryParameter.SetDataType(dataType);
                }
                parameters.Add(queryParameter);
            }
            string[] array = writer.GetInputItem().kM("param:*");
            bool flag2 = array != null && array.Length > 0;
            if (flag2)
            {
                for (int j = 0; j < array.Length; j++)
                {
                    // Drops the "param:" prefix, so the item "param:id" becomes a parameter named
                    // "id" whose value is read under the full item name.
                    string name = array[j].Substring("param:".Length);
                    object value = writer.GetString(array[j]);
                    QueryParameter queryParameter = new QueryParameter(name, 16, value);
                    parameters.Add(queryParameter);
                }
            }
            return parameters;
        }
        internal static void WriteRows(IResultSet resultSet, ISchemaWriter writer, NodeList hiddenColumns)
        {
            int num = 0;
            IValueBag bag = writer.GetReturnItem();
            SqlTextBuilder builder = new SqlTextBuilder();
            try
            {
                ColumnInfo[] metadata = resultSet.GetMetadata();
                ExpressionList<string> names = new ExpressionList<string>();
                for (int i = 0; i < metadata.Length; i++)
                {
                    string text = ValueHelper.AT(metadata[i].GetColumnName());
                    object dataTypeName = metadata[i].GetDataTypeName();
                    object tableName = metadata[i].GetTableName();
                    int ordinal = metadata[i].GetOrdinal();
                    bool isKey = metadata[i].GetIsKey();
                    bool flag = hiddenColumns != null && hiddenColumns.Contains(text);
                    names.Add(text);
                    // A comma goes only between names, never before the first one.
                    bool flag2 = builder.GetLength() > 0;
                    if (flag2)
                    {
                        builder.Append(",");
                    }
                    builder.Append(text);
                    bag.Set("prov:" + text + "@type", "" + dataTypeName);
                    // A bool concatenated onto "" gives "True" or "False".
                    bag.Set("prov:" + text + "@iskey", "" + isKey);
                    bag.Set("prov:" + text + "@hidden", "" + flag);
                    bag.Set("prov:" + text + "@ordinal", "" + ordinal);
                    bag.Set("prov:" + text + "@basetable", "" + tableName);
                }
                bag.Set("prov:columnnames", builder.ToString());
                // Values are written by position under the names gathered above, so column i of
                // each row pairs with names item i. Flush is called once per row.
                while (resultSet.Next())
                {
                    for (int i = 0; i < names.GetCount(); i++)
                    {
                        object value = resultSet.GetValue(i);
                        writer.SetProperty(names.GetItem(i), (value == null) ? null : ValueHelper.Ah(value));
                    }
                    num++;
                    writer.Flush();
                }
            }
            catch (System.Exception ex)
            {
                throw new ProviderException("provider", ValueHelper.GetErrorMessage(ex));
            }
            // Reached only when every row was written, because any failure is rethrown above.
            bag.Set("prov:count", "" + num);
        }
        internal static void WriteRows(IResultSet resultSet, ISchemaWriter writer)
        {
            WriteRows(resultSet, writer, null);
        }
        public static IResultSet ExecuteQuery(BaseConnection connection, string query, ExpressionList<QueryParameter> parameters, int commandType)
        {
            return ProviderHelpers.ExecuteQuery(connection, query, parameters, commandType, null);
        }
        /// <summary>
        /// Creates a statement for the command type and query, adds hidden columns when asked, then
        /// executes it with the parameters.
        /// </summary>
        public static IResultSet ExecuteQuery(BaseConnection connection, string query, ExpressionList<QueryParameter> parameters, int commandType, NodeList hiddenColumns)
        {
            IResultSet result;
            try
            {
                StatementBase statement = new StatementFactory().CreateCommand(connection, commandType, query);
                SqlParser parser = statement.GetQuery();
                // Hidden columns are added only when a list is supplied and IsSingleWildcardQuery
                // returns false for the select part.
                bool flag = hiddenColumns != null && !ColumnMetadataFactory.IsSingleWildcardQuery(parser.GetSelect());
                if (flag)
                {
                    SqlTable table = parser.GetStatement().GetTable();
                    // Looks up the columns of the statement's table by catalog, schema and name.
                    // Each key column not already selected, compared ignoring case, is appended to
                    // the caller's hiddenColumns. For example, selecting name from a table keyed
                    // by id appends "id", so id is fetched and WriteRows writes it with @hidden
                    // "True".
                    ColumnInfoCollection tableMetadata = connection.FindColumns(table.GetCatalog(), table.GetSchema(), table.GetName());
                    for (int i = 0; i < tableMetadata.Count(); i++)
                    {
                        bool flag2 = tableMetadata.IsKey(i);
                        if (flag2)
                        {
                            string text = tableMetadata.GetColumnName3(i);
                            bool flag3 = false;
                            SqlCollectionEnum<SqlColumn> enumerator = parser.GetStatement().GetColumns().GetEnumerator();
                            try
                            {
                                while (enumerator.MoveNext())
                                {
                                    SqlColumn current = enumerator.Current;
                                    string columnName = current.GetColumnName();
                                    bool flag4 = StringHelper.EqualsIgnoreCase(columnName, text);
                                    if (flag4)
                                    {
                                        flag3 = true;
                                        break;
                                    }
                                }
                            }
                            finally
                            {
                                bool flag5 = enumerator != null;
                                if (flag5)
                                {
                                    enumerator.Dispose();
                                }
                            }
                            bool flag6 = !flag3;
                            if (flag6)
                            {
                                hiddenColumns.Add(text);
                            }
                        }
                    }
                    // Every entry in hiddenColumns is added to the statement's column list, both
                    // the caller's entries and the appended keys.
                    for (int i = 0; i < hiddenColumns.GetCount(); i++)
                    {
                        string text2 = (string)hiddenColumns.GetItem(i);
                        SqlGeneralColumn value = new SqlGeneralColumn(text2, text2);
                        parser.GetStatement().GetColumns().Add(value);
                    }
                }
                result = statement.ExecuteQuery2(parameters);
            }
            catch (System.Exception ex)
            {
                // Only the original exception's message is kept.
                throw new ProviderException("executequery", ex.Message);
            }
            return result;
        }
    }
}
