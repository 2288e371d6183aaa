/*
 * Builds result-set metadata for the columns of a parsed SQL statement by acting as a query
 * visitor. Visit(SqlStatement) records the statement, and each Visit(SqlColumn) finds the column's
 * table in the table-to-columns map, which is keyed by lowercase resolved table name. It then
 * picks a builder by column kind (plain, formula, constant, operation or subquery) that attaches a
 * SqlColumnMeta to the column. FixOriginalNames then settles the metadata's original name and its
 * formula and constant flags. The static Build*Select helpers produce bracket-quoted SELECT text
 * parsed into a SqlParser. The statement must be visited before its columns, because
 * Visit(SqlColumn) reads it.
 */
using System;
using System.Text;
using EvdeFen.Sql;

namespace DataProvider { internal sealed class SqlColumnMetadataResolver : ISqlQueryVisitor {
            /// <summary>
            /// Source of the DbOption and of the "defaultcolumnsize" property, and a required
            /// condition for the internal-name step in FixOriginalNames.
            /// </summary>
            private BaseConnection connection;
            /// <summary>
            /// May be null. In that case formula and constant columns get no metadata from their
            /// builders, and FixOriginalNames skips its formula, constant and alias step.
            /// </summary>
            private IFormulaResolver formulaResolver;
            /// <summary>
            /// Catalog and schema are handed to ColumnMetadataFactory for generated formula,
            /// constant and operation columns; the second constructor leaves both null.
            /// </summary>
            private string catalog;
            private string schema;
            /// <summary>
            /// Fallback table name for columns that carry no table name of their own, and the table
            /// name written into generated column infos.
            /// </summary>
            private string objectName;
            // Resolved table name -> columns
            private TypedHashtable<string, ColumnInfoCollection> tables;
            /// <summary>
            /// The statement whose columns are being visited. A subquery replaces it while its
            /// inner query is visited, and the outer one is restored afterwards.
            /// </summary>
            private SqlStatement statement;
            /// <summary>
            /// Created from the connection in both constructors; only its GetSourceResolvesAliases
            /// setting is read, in FixOriginalNames.
            /// </summary>
            private DbOption dbOption;
            protected internal ExpressionList<string> Warnings = new ExpressionList<string>();
            /// <summary>
            /// Keyed by lowercased alias; a hit in FixOriginalNames replaces the column's original
            /// name with the stored value.
            /// </summary>
            private TypedHashtable<string, string> aliases = new TypedHashtable<string, string>();

            /// <summary>
            /// Construct a new instance of a metadata result set mgr.  
            /// </summary>
            /// <param name="con"></param>
            /// <param name="impl"></param>
            /// <param name="catalog"></param>
            /// <param name="schema"></param>
            /// <param name="objectname"></param>
            /// <param name="rsdColumns"></param>
            public SqlColumnMetadataResolver(BaseConnection con, IFormulaResolver impl, string catalog, string schema, string objectname, TypedHashtable<string, ColumnInfoCollection> rsdColumns) {
                // The caller's map is kept as passed. Visit lowercases a table name before looking
                // it up, so the keys must already be lowercase for lookups to succeed.
                connection = con;
                this.formulaResolver = impl;
                this.catalog = catalog;
                this.schema = schema;
                objectName = objectname;
                tables = rsdColumns;
                // con is dereferenced here, so a null connection fails during construction.
                dbOption = con.CreateDbOption();
            }

            /// <summary>
            /// Constructor
            /// </summary>
            /// <param name="con"></param>
            /// <param name="impl"></param>
            /// <param name="rsdCols"></param>
            public SqlColumnMetadataResolver(BaseConnection con, IFormulaResolver impl, ColumnInfoCollection rsdCols) {
                connection = con;
                this.formulaResolver = impl;
                catalog = null;
                schema = null;
                // "dummy" is the fallback, so the map gets a key even when no table name can be
                // taken from the columns.
                objectName = "dummy";
                String tableFromCols;
                // Only for a non-empty collection. The string returned by rsdCols.Add(0) becomes
                // the table name when it is non-empty. A ProviderException from that call is
                // swallowed, which leaves "dummy".
                if (rsdCols.Count() > 0) {
                    try {
                        if (!ValueHelper.IsNullOrEmpty(tableFromCols = rsdCols.Add(0)))
                            objectName = tableFromCols;
                    } catch (ProviderException) {
                    }
                }
                // Builds a single-entry map under the lowercased name, matching how Visit looks
                // tables up. For example, "Orders" is stored as "orders".
                tables = new TypedHashtable<string, ColumnInfoCollection>();
                tables.Put(objectName.ToLower(), rsdCols);

                // As in the first constructor, con must be non-null here.
                dbOption = con.CreateDbOption();
            }

            /// <summary>
            /// Builds a query that selects the given columns from the table.
            /// </summary>
            /// <param name="columns"></param>
            /// <param name="tableName"></param>
            /// <returns></returns>
            public static SqlParser BuildColumnSelect(IValueBag columns, string tableName) {
                // A null bag throws "Unable to get schema." instead of building a query.
                if (columns != null) {
                    StringBuilder sql = new StringBuilder();
                    // Names are joined with ", ", each wrapped in square brackets. For example,
                    // names a and b with table T give SELECT [a], [b] FROM [T].
                    foreach (string column in columns.GetNames()) {
                        if (sql.Length > 0)
                            sql.Append(", ");

                        sql.Append("[").Append(column).Append("]");
                    }

                    SqlParser queryParser = SqlParser.Parse
                       ("SELECT " + sql.ToString() + " FROM [" + tableName + "]");
                    return queryParser;
                }
                else {
                    throw ErrorFactory3.Create("MetadataSchemaMgr", "Unable to get schema.", new object[0]);
                }
            }


            /// <summary>
            /// Builds a query that selects the columns from the table, giving each its alias.
            /// When keysOnly is set, only the key columns are selected.
            /// </summary>
            /// <param name="columns"></param>
            /// <param name="tableName"></param>
            /// <param name="keysOnly"></param>
            /// <returns></returns>
            public static SqlParser BuildAliasedSelect(ColumnInfoCollection columns, string tableName, bool keysOnly) {
                // An empty collection throws the same "Unable to get schema." error as
                // BuildColumnSelect.
                if (!columns.IsEmpty()) {
                    StringBuilder sql = new StringBuilder();
                    for (int i = 0; i < columns.Count(); i++) {
                        // When keysOnly is set, non-key columns are skipped. The separator is
                        // written only once something is already in the builder, so skipped
                        // columns leave no stray commas.
                        if (!keysOnly || columns.IsKey(i)) {
                            if (sql.Length > 0)
                                sql.Append(", ");
                            string name = columns.GetColumnName3(i);
                            string alias = columns.GetColumnAlias2(i);
                            sql.Append("[").Append(name).Append("]");
                            // The AS clause is added only when the alias differs under
                            // case-sensitive Equals. Name "id" with alias "ID" gives [id] AS [ID];
                            // alias "id" gives just [id].
                            if (!name.Equals(alias)) {
                                sql.Append(" AS [")
                               .Append(alias)
                               .Append("]");
                            }
                        }
                    }
                    SqlParser queryParser = SqlParser.Parse
                       ("SELECT " + sql.ToString() + " FROM [" + tableName + "]");
                    return queryParser;
                }
                else {
                    throw ErrorFactory3.Create("MetadataSchemaMgr", "Unable to get schema.", new object[0]);
                }
            }

            /// <summary>
            /// Builds a query that selects all columns, with their aliases, from a dummy table.
            /// </summary>
            /// <param name="columns"></param>
            /// <returns></returns>
            public static SqlParser BuildDummySelect(ColumnInfoCollection columns) {
                // Selects every column, aliased, from a table literally named DUMMY. For example,
                // columns x and y with equal aliases give SELECT [x], [y] FROM [DUMMY].
                SqlParser queryParser = BuildAliasedSelect(columns, "DUMMY", false
                   );

                return queryParser;
            }

            /// <summary>
            /// Tables get no metadata of their own; table names are resolved through the statement
            /// when each column is visited.
            /// </summary>
            public void Visit(SqlTable x) { }

            /// <summary>
            /// Must run before the statement's columns are visited. Visit(SqlColumn) reads this
            /// field for the column index and for resolving table names.
            /// </summary>
            public void Visit(SqlStatement x) {
                statement = x;
            }

            /**
             * This method is called to create the metadata for each
             * column.
             * @param x SqlColumn for which to create metadata.
             */
            public void Visit(SqlColumn x) {
                // Step 1: Find the actual columns in the result
                // Find the actual table name of the column
                // Get Table name.
                String tableName = (x == null)
                   ? null
                   : x.GetTableName();

                // A missing or empty table name falls back to objectName, so unqualified columns
                // resolve against the main table.
                if (ValueHelper.IsNullOrEmpty(tableName))
                    tableName = objectName;

                // Get Column Index
                int colIndex = statement.GetColumns().IndexOf(x);

                // Get the definition of the table, if we are able to
                ColumnInfoCollection temp = null;
                // The table name goes through the statement's GetResolvedTableName and is then
                // lowercased for the lookup. Any table missing from the map throws before the
                // column kind is examined, so even formula and constant columns fail when their
                // table is unknown.
                if (!ValueHelper.IsNullOrEmpty(tableName)) {
                    tableName = statement.GetResolvedTableName(tableName);
                    string temptableName = tableName.ToLower();
                    if (tables != null && tables.ContainsKey(temptableName)) {
                        temp = tables.Get(temptableName);
                    } else {
                        throw ErrorFactory3.Create("MetadataSchemaMgr", "Unable to retrieve columns for table [{0}].", new object[] { tableName });
                    }

                }

                // A SELECT with no joins, or an empty join list, looks the column up in this one
                // table's columns. Any other case, including statements that are not SELECTs,
                // searches the whole map by the column's own table.
                if (x is SqlGeneralColumn) {


                    if (statement is SqlSelectStatement && (((SqlSelectStatement)statement).GetJoins() == null || ((SqlSelectStatement)statement).GetJoins().Size() < 1)) {
                        SetSingleTableColumnMetadata(colIndex, x, temp);
                    } else {
                        SetJoinedColumnMetadata(colIndex, x, tables);
                    }


                    // Step 2: Create a column for a formula
                } else if (x is SqlFormulaColumn) {
                    // The formula, constant and operation builders can leave the metadata unset.
                    // The formula and constant builders do so when the resolver is null or finds
                    // nothing for the alias; the null check below then throws.
                    SetFormulaColumnMetadata(colIndex, x, temp);

                    // Step 3: Create metadata for constants
                } else if (x is SqlConstantColumn) {
                    SetConstantColumnMetadata(colIndex, x, temp);

                    // Step 4: Create operation column metadata
                } else if (x is SqlOperationColumn) {
                    SetOperationColumnMetadata(colIndex, x, temp);

                    // Step 5: Create subquery
                } else if (x is SqlSubQueryColumn) {
                    // The visitor runs over the inner query, which overwrites statement. The
                    // finally block restores the outer statement, so later columns keep their
                    // indexes and table resolution. Any exception is rewrapped as a
                    // ProviderException carrying the formatted message.
                    SqlSubQueryExpression subquery = (SqlSubQueryExpression)((SqlSubQueryColumn)x).GetExpr();
                    if (subquery != null) {
                        SqlStatement outerStatement = statement;
                        try {
                            subquery.GetQuery().Accept(this);
                        } catch (Exception e) {
                            throw new ProviderException("", ExceptionFormatter.GetMessage(e));
                        } finally {
                            statement = outerStatement;
                        }
                    }
                    // just set a default column here in case the subquery had no rows
                    x.SetMetadata(new SqlColumnMeta(new ColumnInfo(x.GetColumnName(), x.GetAlias(), -1, 2000)));
                }

                // Reached without metadata in several cases: a formula or constant column the
                // resolver does not know, a joined column whose table key is absent, or a column
                // kind none of the branches handle.
                if (x.GetMetadata() == null) { // no metadata could be created for this column
                    throw ErrorFactory3.Create("MetadataSchemaMgr", "Unrecognized column [{0}] in query for table [{1}].", new object[] { x.GetColumnName(), tableName });
                }

                // Fix up the original names 
                FixOriginalNames(x, temp);
            }

            /// <summary>
            /// Condition nodes contribute no column metadata.
            /// </summary>
            public void Visit(SqlConditionNode x) {
            }

            /// <summary>
            /// Sets the original name in stages, and each later stage can override the earlier
            /// ones. It starts from the info's column name ("" if empty), then applies the alias
            /// map, then the internal column name, then the lowercased alias when a resolver
            /// exists, then the lowercased alias when the source resolves aliases. For example,
            /// column name aliased N with a resolver present ends as "n".
            /// </summary>
            private void FixOriginalNames(SqlColumn x, ColumnInfoCollection columns) {
                SqlColumnMeta cMd = x.GetMetadata();

                // Assign the column name here
                cMd.OriginalName = cMd.GetInfo().GetColumnName();
                // The alias is normalised to a lowercase, non-null string. It serves as the key
                // for both the alias map and the formula resolver below.
                var colAlias = x.GetAlias();
                if (ValueHelper.IsNullOrEmpty(cMd.OriginalName))
                    cMd.OriginalName = ""; // We need to set with empty string or else the original name would get set to null

                if (ValueHelper.IsNullOrEmpty(colAlias))
                    colAlias = "";

                colAlias = colAlias.ToLower();
                // The alias-map lookup uses the lowercased alias, so the map's keys must be
                // lowercase to match.
                if (aliases.GetCount() > 0 && aliases.ContainsKey(colAlias)) {
                    cMd.OriginalName = aliases.Get(colAlias);
                }


                // When the column info has no table name, the statement's table name is used
                // instead.
                string tableName = cMd.GetInfo().GetTableName();
                if (ValueHelper.IsNullOrEmpty(tableName))
                    tableName = statement.GetTableName();
                // This stage needs a connection, a table name and the global UseInternalName
                // option read from MySqlProviderOptions.OptionBuilder.
                if (connection != null && !ValueHelper.IsNullOrEmpty(tableName) &&
                         MySqlProviderOptions.OptionBuilder.GetConfigAsBoolean(DbOptions.UseInternalName)) {
                    // Tables whose lowercased name starts with "sys_" keep their original name
                    // unchanged.
                    if (!tableName.ToLower().StartsWith("sys_")) {
                        if (columns.ContainsName(cMd.OriginalName)) {
                            // A non-empty "internalcolumnname" extra-info value on the matching
                            // column replaces the original name.
                            String originalColumnName = columns.GetExtraInfo2(cMd.OriginalName, "internalcolumnname");
                            if (!ValueHelper.IsNullOrEmpty(originalColumnName))
                                cMd.OriginalName = originalColumnName;
                        }
                    }
                }
                // Check to see if this is a formula column, not all columns
                // are evaluated ever.  Some may be ignored.
                if (this.formulaResolver != null) {
                    // The formula is looked up by lowercased alias. EvaluateFormula ends true only
                    // when a formula exists and its function, if any, is not evaluated on the
                    // server.
                    cMd.Formula = this.formulaResolver.GetFormula(colAlias);

                    if (cMd.Formula != null) {
                        cMd.EvaluateFormula = true;
                        var formulaFunction = cMd.Formula.GetFunction();
                        if (formulaFunction != null) {
                            if (formulaFunction.IsEvaluatedOnServer())
                                cMd.EvaluateFormula = false;
                        }
                    } else {
                        cMd.EvaluateFormula = false;
                    }

                    // Check to see if this is a constant column.
                    cMd.SqlConstant = this.formulaResolver.GetConstant(colAlias);

                    // EvaluateConstant simply records whether the resolver returned a constant for
                    // the alias.
                    if (cMd.SqlConstant != null) {
                        cMd.EvaluateConstant = true;
                    } else {
                        cMd.EvaluateConstant = false;
                    }

                    // With a resolver present, an aliased column's original name becomes its
                    // lowercased alias, overriding the alias-map and internal-name results.
                    if (x.HasAlias()) {
                        cMd.OriginalName = colAlias;
                    }
                }


                // statement.GetTableName() is dereferenced here, so it must be non-null. This
                // StartsWith test is case-sensitive, unlike the lowercased "sys_" test above.
                if (dbOption.GetSourceResolvesAliases() && statement != null && !statement.GetTableName().StartsWith("sys_")) {
                    if (x.HasAlias()) {
                        cMd.OriginalName = colAlias;
                    }
                }

            }

            /// <summary>
            /// A column found in the table copies that table's info and adds the result index, the
            /// table alias and the query alias. An unknown name still gets minimal name-and-alias
            /// metadata, so it does not trigger the "Unrecognized column" error.
            /// </summary>
            private void SetSingleTableColumnMetadata(int index, SqlColumn x, ColumnInfoCollection columns) {
                System.String columnName = x.GetColumnName();
                String tableAlias = null;
                SqlTable table = x.GetTable();
                if (table != null) {
                    tableAlias = table.GetAlias();
                }

                if (columns != null && columns.ContainsName(columnName)) {
                    ColumnInfo cInfo = columns.GetColumnByName(columnName);
                    x.SetMetadata(new SqlColumnMeta(new ColumnInfo(
                                   index, cInfo.GetTableName(), tableAlias, cInfo.GetColumnName(), x.GetAlias(), cInfo)));
                } else {
                    x.SetMetadata(new SqlColumnMeta(new ColumnInfo(
                                                     columnName, x.GetAlias()
                                                     )));
                }
            }

            /// <summary>
            /// The table comes from the column's own table name, resolved through the statement and
            /// lowercased. If that key is absent, nothing is set and Visit throws "Unrecognized
            /// column". If the table is present but the column is not, minimal metadata is
            /// attached.
            /// </summary>
            private void SetJoinedColumnMetadata(int index, SqlColumn x, TypedHashtable<string, ColumnInfoCollection> columns) {
                System.String tableName = x.GetTableName();
                tableName = statement.GetResolvedTableName(tableName);
                System.String lowerCaseTablename = tableName.ToLower();
                String tableAlias = null;
                SqlTable table = x.GetTable();
                if (table != null) {
                    tableAlias = table.GetAlias();
                }

                if (columns.ContainsKey(lowerCaseTablename)) {
                    ColumnInfoCollection columnList = columns.Get(lowerCaseTablename);
                    var columnName = x.GetColumnName();
                    if (columnList != null && columnList.ContainsName(columnName)) {
                        ColumnInfo cInfo = columnList.GetColumnByName(columnName);
                        x.SetMetadata(new SqlColumnMeta(new ColumnInfo(
                                       index, cInfo.GetTableName(), tableAlias, cInfo.GetColumnName(), x.GetAlias(), cInfo)));
                    } else {
                        x.SetMetadata(new SqlColumnMeta(new ColumnInfo(
                                           columnName, x.GetAlias())));
                    }
                }
            }

            /// <summary>
            /// The formula is looked up by the alias as written, not lowercased as in
            /// FixOriginalNames. If there is no formula, no metadata is set and Visit throws.
            /// </summary>
            private void SetFormulaColumnMetadata(int index, SqlColumn x, ColumnInfoCollection columns) {
                IFormula f = (this.formulaResolver != null) ? this.formulaResolver.GetFormula(x.GetAlias()) : null;
                if (f != null) {
                    IFunction function = f.GetFunction();
                    // Formula Column Found
                    String columnSize = "" + GetDefaultColumnSize();
                    ColumnInfo info = null;
                    HeaderCollection extraInfo = new HeaderCollection();
                    if (columns != null && columns.HasColumn(null, x.GetAlias())) {
                        info = columns.FindColumn(null, x.GetAlias());
                        columnSize = "" + info.GetColumnSize();

                        String internalTableName = info.GetExtraInfo("InternalTableName");
                        if (!ValueHelper.IsNullOrEmpty(internalTableName))
                            extraInfo.Put("InternalTableName", internalTableName);
                    }
                    String scale = "" + 6;
                    bool isNumeric = false;

                    // The function's return type is the starting type code; CAST and CONCAT can
                    // override it below.
                    Int32 pseudoDataType = function.GetReturnDataType();

                    if (function is CastFunction) {

                        SqlFormulaColumn fc = (SqlFormulaColumn)x;
                        SqlCollection<SqlExpression> @params = fc.GetParameters();

                        // Sized to the parameter count; slot 0 is never filled. Slot 1 gets the
                        // second parameter as a string, and slots 2 and 3 get the third and fourth
                        // as ints, defaulting to -1. Precision and scale values of -1 keep the
                        // defaults above.
                        object[] param = new object[@params.Size()];
                        try {
                            if (@params.Size() >= 2) {
                                param[1] = @params.Get(1).Evaluate().GetValueAsString(null);
                            }
                            if (@params.Size() >= 3) {
                                param[2] = @params.Get(2).Evaluate().GetValueAsInt(-1);
                            }
                            if (@params.Size() >= 4) {
                                param[3] = @params.Get(3).Evaluate().GetValueAsInt(-1);
                            }

                            pseudoDataType = CastFunction.GetDataType(param);
                            int precision = CastFunction.GetPrecision(param);
                            if (precision > -1) {
                                columnSize = "" + precision;
                            }

                            int scale_ = CastFunction.GetScale(param);
                            if (scale_ > -1) {
                                scale = "" + scale_;
                            }
                        } catch (Exception t) {
                            throw new ProviderException("", ExceptionFormatter.GetMessage(t));
                        }


                        // When the cast's first argument is a column of this table, whether it is
                        // a key becomes the isNumeric argument of BuildColumnInfo.
                        SqlColumn curcolumn = f.GetColumn().GetParameters().Get(0) as SqlColumn;

                        if (curcolumn != null && columns != null && columns.ContainsName(curcolumn.GetColumnName())) {
                            isNumeric = columns.IsKeyByName(curcolumn.GetColumnName());
                        }
                    } else if (function is ConcatFunction) {
                        // Handle Concat operator
                        SqlCollection<SqlExpression> precedence = ((SqlFormulaColumn)x).GetParameters();
                        // Applies only when the first parameter is an operation expression. A
                        // CONCAT operator gives 16, the code GetTypeCode assigns to "string"; any
                        // other operator gives 8, its code for "double".
                        if (precedence != null && precedence.Size() > 0 && precedence.Get(0) is SqlOperationExpression) {
                            SqlOperationExpression oe = (SqlOperationExpression)precedence.Get(0);

                            if (oe.GetOperator() == SqlOperationType.CONCAT) {
                                pseudoDataType = 16;
                            } else {
                                pseudoDataType = 8;
                            }
                        }
                    }

                    string sqlTypeName;
                    // An unknown type (-1) borrows the existing column's type when it has one.
                    // Otherwise it becomes "DATA_TYPE_NOT_SPECIFIED", which GetTypeCode maps back
                    // to -1.
                    if (pseudoDataType == -1) {
                        if (info != null && info.GetDataType() != -1) {
                            sqlTypeName = SchemaDefinitions.GetSqlTypeName(info.GetDataType(), "");
                        } else {
                            sqlTypeName = "DATA_TYPE_NOT_SPECIFIED";
                        }
                    } else {
                        sqlTypeName = SchemaDefinitions.GetSqlTypeName(pseudoDataType, "");
                    }

                    // The generated info is not visible, not auto-increment and not searchable.
                    // Its description names the formula's function.
                    ColumnInfo columnInfo = ColumnMetadataFactory.BuildColumnInfo(catalog, schema, objectName,
                                                                 x.GetColumnName(),
                                                                 columnSize,
                                                                 -1,
                                                                 sqlTypeName,
                                                                 isNumeric,
                                                                 false,
                                                                 null,
                                                                 "This column is automatically generated and maps to the formula " + function.GetName(),
                                                                 null,
                                                                 scale,
                                                                 false,
                                                                 null,
                                                                 false
                                                                 );




                    String alias = x.GetAlias();
                    // Rewrapped with the result index and the query alias and no table name or
                    // table alias. It is then rewrapped again with the extra info, which holds at
                    // most InternalTableName.
                    columnInfo = new ColumnInfo(index, null,
                                                null, columnInfo.GetColumnName(), alias, columnInfo);
                    columnInfo = new ColumnInfo(columnInfo, extraInfo);
                    x.SetMetadata(new SqlColumnMeta(columnInfo));

                }
            }

            /// <summary>
            /// The constant is looked up by the alias as written. If there is none, no metadata is
            /// set and Visit throws.
            /// </summary>
            private void SetConstantColumnMetadata(int index, SqlColumn x, ColumnInfoCollection columns) {
                SqlValue value = (this.formulaResolver != null) ? this.formulaResolver.GetConstant(x.GetAlias()) : null;
                if (value != null) {
                    // A Sql value column was found.
                    String sqlTypeName = "string";

                    // A NUMBER that SqlUtilities.ParseInt accepts becomes "int"; for example, "42"
                    // becomes int. Any exception from parsing makes it "double". BOOLEAN becomes
                    // "bool", and every other value type stays "string".
                    if (value.GetValueType() == SqlValueType.NUMBER) {
                        try {
                            SqlUtilities.ParseInt(value.GetValueAsString(null));
                            sqlTypeName = "int";
                        } catch (Exception) {
                            sqlTypeName = "double";
                        }
                    } else if (value.GetValueType() == SqlValueType.BOOLEAN) {
                        sqlTypeName = "bool";
                    }

                    ColumnInfo columnInfo;
                    // Check to see if the sql constant column already
                    // exists  in the columns.
                    if (columns != null && columns.ContainsName(x.GetAlias())) {
                        // An existing column named like the alias is reused with the result index.
                        // Otherwise a new info is generated from the computed type name.
                        columnInfo = new ColumnInfo(index,
                                       columns.GetColumnByName(x.GetAlias()));
                    } else {
                        columnInfo = ColumnMetadataFactory.CreateColumnInfo(catalog, schema, objectName,
                                                                                     x.GetAlias(),
                                                                                     -1,
                                                                                     sqlTypeName,
                                                                                     false,
                                                                                     false,
                                                                                     "This column ia automatically generated and maps to a constant.");
                    }

                    x.SetMetadata(new SqlColumnMeta(columnInfo));

                }
            }

            /// <summary>
            /// Requires x to be a SqlOperationColumn whose expression is a SqlOperationExpression;
            /// the casts throw otherwise. Metadata is always set here.
            /// </summary>
            private void SetOperationColumnMetadata(int index, SqlColumn x, ColumnInfoCollection columns) {
                SqlOperationExpression oe = (SqlOperationExpression)((SqlOperationColumn)x).GetExpr();
                int pseudoDataType;

                // Uses the same codes as the CONCAT case of formula columns: 16 for CONCAT and 8
                // for any other operator.
                if (oe.GetOperator() == SqlOperationType.CONCAT) {
                    pseudoDataType = 16;
                } else {
                    pseudoDataType = 8;
                }

                String sqlTypeName = SchemaDefinitions.GetSqlTypeName(pseudoDataType, "");

                var columnInfo = ColumnMetadataFactory.CreateColumnInfo(catalog, schema, objectName,
                                      x.GetAlias(),
                                      -1,
                                      sqlTypeName,
                                      false,
                                      false,
                                      "This column ia automatically generated and maps to a operation column.");
                x.SetMetadata(new SqlColumnMeta(columnInfo));
            }

            /// <summary>
            /// Reads the "defaultcolumnsize" connection property. A null or empty value gives 2000,
            /// and "500" gives 500. Any other text goes straight to SqlUtilities.ParseInt.
            /// </summary>
            internal int GetDefaultColumnSize() {
                string size = connection.GetConnectionProperty("defaultcolumnsize");
                if (size == null || size.Length <= 0)
                    size = "" + 2000;

                int defaultColumnSize = SqlUtilities.ParseInt(size);
                return defaultColumnSize;
            }

        }
}
