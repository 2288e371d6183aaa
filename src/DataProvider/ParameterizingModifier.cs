/*
 * Rewrites a parsed SQL statement as a visitor. Table references whose name changes under
 * StripTableSuffix are rebuilt with the stripped name. Literal values in the column list are
 * replaced by generated @paramN placeholders, and each placeholder gets a new QueryParameter
 * appended to the caller's list. The constructor seeds the taken-name set from the caller's
 * existing parameters, and generated names are checked against it. String literals take their data
 * type from the target table's column metadata, fetched through the connection.
 */
using System;

using EvdeFen.Sql;

namespace DataProvider
{
    /**
     * Class will modify SQL code stored in SqlParser.
     * Table names are stripped of their suffix, and literal values in the column list are replaced by generated parameters like @param0.
     */
    internal sealed class ParameterizingModifier : SqlModifier
    {
        private BaseConnection connection;
        private ExpressionList<QueryParameter> parameters;
        /// <summary>
        /// Every name already in use, both the caller's and those generated here;
        /// GenerateUniqueName scans it and Visit(SqlColumn) adds to it.
        /// </summary>
        private ExpressionList<string> parameterNames;
        public ParameterizingModifier(BaseConnection connection, ExpressionList<QueryParameter> currentParams)
        {
            this.connection = connection;
            this.parameters = currentParams;
            parameterNames = new ExpressionList<string>();
            int index;
            if (this.parameters != null)
            {
                for (index = 0; index < currentParams.GetCount(); index++)
                {
                    parameterNames.Add(currentParams.GetItem(index).GetName());
                }
            }
        }
        protected override SqlTable Visit(SqlTable table)
        {
            string name = table.GetName();
            SqlTable result;
            if (!ValueHelper.IsNullOrEmpty(name))
            {
                string stripped = ColumnMetadataFactory.StripTableSuffix(name);
                if (!ValueHelper.AreSame(name, stripped))
                {
                    string alias = table.GetAlias();
                    // An alias that only repeats the old name follows the new name, while a
                    // distinct alias is kept as written.
                    if (ValueHelper.AreSame(name, alias))
                    {
                        alias = stripped;
                    }
                    // Only the name and possibly the alias change; catalog, schema, joins,
                    // subquery and table-valued function are carried over.
                    result = new SqlTable(table.GetCatalog(), table.GetSchema(), stripped, alias, table.GetJoin(), table.GetNestedJoin(), table.GetQuery(), table.GetTableValueFunction());
                }
                else
                {
                    result = base.Visit(table);
                }
            }
            else
            {
                result = base.Visit(table);
            }
            return result;
        }
        protected override SqlColumn Visit(SqlColumn column)
        {
            ColumnInfoCollection columns = null;
            if (_clause == SqlModifier.CLAUSE_TYPE.COLUMNS)
            {
                // Only general columns in the column list that are not already parameters are
                // rewritten.
                if (column is SqlGeneralColumn && !column.IsValueParameter())
                {
                    SqlValue value = column.EvaluateValue();
                    SqlValueType valueType = value.GetValueType();
                    // NULL literals stay inline, so no parameter or name is used for them.
                    if (valueType == SqlValueType.NULL)
                    {
                        return (column);
                    }
                    string paramName = GenerateUniqueName("param", parameterNames, 0);
                    SqlGeneralColumn newColumn;
                    if (column.HasAlias())
                    {
                        newColumn = new SqlGeneralColumn(column.GetTable(), column.GetColumnName(), column.GetAlias(), new SqlValueExpression("@" + paramName));
                    }
                    else
                    {
                        newColumn = new SqlGeneralColumn(column.GetTable(), column.GetColumnName(), new SqlValueExpression("@" + paramName));
                    }
                    // The name is recorded at once so the next literal gets a different one.
                    parameterNames.Add(paramName);
                    QueryParameter parameter;
                    if (valueType == SqlValueType.BOOLEAN)
                    {
                        parameter = new QueryParameter(paramName, 3, c_bool(value));
                    }
                    else if (valueType == SqlValueType.NUMBER)
                    {
                        parameter = new QueryParameter(paramName, 8, value.GetValueAsDouble(0.0));
                    }
                    else if (valueType == SqlValueType.STRING)
                    {
                        // 16 is the fallback type when the column is not found in the metadata.
                        int dataType = 16;
                        // Changed to include DataSchema to determine type
                        if (columns == null)
                        {
                            // The suffix is stripped here as in Visit(SqlTable), so the lookup
                            // uses the same name the rewritten statement refers to.
                            string tableName = _statement.GetTableName();
                            string rawTableName = ColumnMetadataFactory.StripTableSuffix(tableName);
                            columns = connection.FindColumns(null, null, rawTableName);
                        }
                        string columnName = column.GetColumnName();
                        if (columns.ContainsColumn(columnName))
                            dataType = columns.GetDataTypeByName(columnName);
                        // Only do special if it is actually a date type
                        if (dataType == 5 || dataType == 6)
                            parameter = new QueryParameter(paramName, dataType, value.GetValueAsDate(DateTimeValue.UtcNow()));
                        else
                            parameter = new QueryParameter(paramName, dataType, value.GetValueAsString(""));
                    }
                    else
                    {
                        // Any other literal type keeps its original value and uses the
                        // QueryParameter constructor that takes no type code.
                        parameter = new QueryParameter(paramName, value.GetOriginalValue());
                    }
                    this.parameters.Add(parameter);
                    return newColumn;
                }
            }
            // Everything not rewritten above is passed to the base visitor.
            return base.Visit(column);
        }

        private static object c_bool(SqlValue value)
        {
            return value.GetValueAsBool(false);
        }

        /// <summary>
        /// Counts up from start until prefix plus number is unused, so "param0" and "param2" taken
        /// gives "param1"; after adding it, the next call walks 0, 1, 2 and returns "param3".
        /// </summary>
        private static string GenerateUniqueName(string prefix, ExpressionList<string> names, int start)
        {
            while (names.Contains(prefix + start))
                start++;
            return prefix + start;
        }
    }
}
