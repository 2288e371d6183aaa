using System;

using EvdeFen.Sql;

namespace DataProvider {
    //
    // Summary:
    //     An interface to get a Formula class associated with a given Query, by column
    //     name. All the name of the columns will be the KEY's, and all values associated,
    //     in each column, will be in formulaMap and constantMap respectively.
    internal class FormulaRegistry : IFormulaResolver {
        private BaseConnection connection;

        private ValueConverter option;

        private TypedHashtable<string, IFormula> formulaMap = new TypedHashtable<string, IFormula>();

        private TypedHashtable<string, SqlValue> constantMap = new TypedHashtable<string, SqlValue>();

        private bool nestedRegistration;

        public FormulaRegistry( BaseConnection ftConn) {
            connection = ftConn;
            option = ftConn.GetValueConverter();
        }

        /// <summary>
        /// Find the Formula instance in formulaMap, by searching for a column name. If the
        /// search column name is not found, then return null.
        /// </summary>
        /// <param name="columnName"></param>
        /// <returns></returns>
        public IFormula GetFormula(string columnName) {
            string upperColumnName = columnName.ToUpper();
            IFormula result;
            if (formulaMap.ContainsKey(upperColumnName)) {
                result = formulaMap.Get(upperColumnName);
            } else {
                result = null;
            }
            return result;
        }

        /// <summary>
        /// Find the FormulaValue instance in constantMap, by searching for a column name. If the
        /// search column name is not found, then return null.
        /// </summary>
        /// <param name="columnName"></param>
        /// <returns></returns>
        public SqlValue GetConstant(string columnName) {
            string upperColumnName = columnName.ToUpper();
            SqlValue result;
            if (constantMap.ContainsKey(upperColumnName)) {
                result = constantMap.Get(upperColumnName);
            } else {
                result = null;
            }
            return result;
        }

        /// <summary>
        /// Registers the formulas and constants of the parsed statement. Sub-queries are
        /// traversed down the parse tree. The key for both formulaMap and constantMap is the
        /// upper-cased alias of the column as it appeared in the Sql query.
        /// </summary>
        /// <param name="parser"></param>
        /// <param name="mappedColumns"></param>
        public void Register(SqlParser parser, TypedHashtable<string, ColumnInfoCollection> mappedColumns) {
            this.RegisterColumns(parser.GetStatement(), mappedColumns);
        }

        public void RegisterColumns(SqlStatement sqlStmt, TypedHashtable<string, ColumnInfoCollection> mappedColumns) {
            if (mappedColumns == null) {
                mappedColumns = new TypedHashtable<string, ColumnInfoCollection>();
            }
            if (!nestedRegistration) {
                formulaMap.Clear();
                constantMap.Clear();
            }

            SqlCollection<SqlColumn> columns = null;
            SqlTable tableInfo = null;
            if (sqlStmt is SqlSelectStatement) {
                columns = sqlStmt.GetColumns();
                tableInfo = sqlStmt.GetTable();
            } else if ((sqlStmt is SqlCacheStatement) && (((SqlCacheStatement) sqlStmt).GetCacheStatement() != null)) {
                columns = ((SqlCacheStatement) sqlStmt).GetCacheStatement().GetColumns();
                tableInfo = ((SqlCacheStatement) sqlStmt).GetCacheStatement().GetTable();
            }
            if (columns != null) {
                string catalog = null, schema = null, table = "";
                if (tableInfo != null) {
                    catalog = tableInfo.GetCatalog();
                    schema = tableInfo.GetSchema();
                    table = tableInfo.GetName();
                }

                for (int i = 0; i < columns.Size(); i++) {
                    SqlColumn colInfo = columns.Get(i);
                    ColumnInfoCollection ci = null;
                    // For the rest of the cases, we keep track of the formulas and constants used
                    // and create a new metadata for this.

                    if (colInfo is SqlFormulaColumn || colInfo is SqlOperationColumn) {
                        if (!ValueHelper.IsNullOrEmpty(table)) {
                            string lowerTable = table.ToLower();
                            if (mappedColumns.ContainsKey(lowerTable)) {
                                ci = mappedColumns.Get(lowerTable);
                            }
                            else {
                                ci = this.connection.FindColumns(catalog, schema, table);
                                mappedColumns.Put(lowerTable, ci);
                            }
                        }
                        SqlFormulaColumn newCol;
                        if (colInfo is SqlFormulaColumn) {
                            newCol = (SqlFormulaColumn) colInfo;
                        } else if (colInfo is SqlOperationColumn) {
                            SqlCollection<SqlExpression> parameterList = new SqlCollection<SqlExpression>();
                            parameterList.Add(colInfo.GetExpr());
                            string alias = null;
                            if (colInfo.HasAlias()) {
                                alias = colInfo.GetAlias();
                            }
                            if (!ValueHelper.IsNullOrEmpty(alias)) {
                                newCol = new SqlFormulaColumn("EXPR", alias, parameterList);
                            }
                            else {
                                newCol = new SqlFormulaColumn("EXPR", parameterList);
                            }
                        } else {
                            throw ErrorFactory3.Create("Invalid column name '{0}'.", colInfo.GetColumnName());
                        }
                        string sourceFunctionProxy = MySqlProviderOptions.OptionBuilder.GetConfigAsString(DbOptions.SourceResolvesFunctions, "");
                        formulaMap.Put(colInfo.GetAlias().ToUpper(), FormulaEvaluator.Create(
                                        this.connection, option, sqlStmt, newCol, table, ci, sourceFunctionProxy));
                    } else if (colInfo is SqlConstantColumn) {
                        constantMap.Put(colInfo.GetAlias().ToUpper(), colInfo.Evaluate());
                    } else if (colInfo is SqlSubQueryColumn) {
                        SqlSubQueryExpression subQueryExpr = (SqlSubQueryExpression) ((SqlSubQueryColumn)colInfo).GetExpr();
                        if (subQueryExpr != null) {
                            bool wasNested = nestedRegistration;
                            nestedRegistration = true;
                            try {
                                RegisterColumns(subQueryExpr.GetQuery(), mappedColumns);
                            } finally {
                                nestedRegistration = wasNested;
                            }
                        }
                    }
                }
            }
        }
    }
}
