/*
 * Rewrites parsed SQL query statements into simpler, equivalent forms, running one transformation
 * for each requested normalization option. Normalize turns the option object into an ordered list
 * through GetOptions and passes the statement through Apply once per entry, each step receiving
 * the previous step's output. Apply hands each step to a rewriting method, and most of these read
 * every part of a select statement and build a new select from the changed parts; non-select
 * statements pass through unchanged. Many helpers change the collections they receive (column
 * lists, ORDER BY and GROUP BY lists, formula parameters) in place, so the input and output
 * statements can share those collection objects. Unsupported shapes raise coded exceptions through
 * ThrowNotSupported, and Normalize lets two of those codes skip a step when more steps remain.
 */
using System;
using EvdeFen.Sql;

namespace DataProvider {
    /// <summary>
    /// Has no fields and only static members, so nothing is shared between calls except the
    /// collections and nodes that callers pass in.
    /// </summary>
    internal sealed class SqlNormalizer {
        /// <summary>
        /// Returns the input unchanged unless it is a SqlQueryStatement with at least one column
        /// and a table. The order of the list from GetOptions is the order in which the rewrites
        /// run. When a step is skipped after an error, result still holds the output of the step
        /// before it, and the loop goes on with the next option.
        /// </summary>
        public static SqlStatement Normalize(NormalizationOption option, SqlStatement statement) {
            SqlStatement result = statement;
            ExpressionList<NormalizationOptions> options = GetOptions(option);
            bool canNormalize = statement is SqlQueryStatement && HasColumnsAndTable(statement);
            if (canNormalize) {
                for (int i = 0; i < options.GetCount(); i++) {
                    try {
                        result = Apply(options.GetItem(i), result);
                    } catch (Exception ex) {
                        // An error counts as skippable only when it is a ProviderException whose
                        // code is normalizeCriteriaSubQuery or normalizeTableExprWithQuery. Any
                        // other exception propagates, including the resolveMainTableWithQuery code
                        // thrown inside MergeQuery.
                        bool skippable = false;
                        ProviderException providerException = ex as ProviderException;
                        if (providerException != null) {
                            if (ValueHelper.AreEqual("normalizeCriteriaSubQuery", providerException.GetCode()) || ValueHelper.AreEqual("normalizeTableExprWithQuery", providerException.GetCode())) {
                                skippable = true;
                            }
                        }
                        // A skippable error on the last option is still rethrown. With three
                        // options, a failure at i = 1 moves on to i = 2, but a failure at i = 2
                        // leaves through the throw below.
                        bool hasMore = i < options.GetCount() - 1;
                        if (!skippable || !hasMore) {
                            throw;
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Sends one option to its rewrite. The casts to SqlQueryStatement hold because Normalize
        /// enters its loop only for query statements and every rewrite returns one. The
        /// table-expression step runs only when the main table, or a table reachable from it, holds
        /// a subquery. An option matched by no branch, or that step with no subquery present,
        /// returns the statement as it is.
        /// </summary>
        private static SqlStatement Apply(NormalizationOptions option, SqlStatement statement) {
            SqlStatement result = statement;
            // The three implicit-join options share one conversion and differ only in the join
            // type placed between the listed tables.
            if (option == NormalizationOptions.ImplicitCrossJoin) {
                result = ConvertImplicitJoins((SqlQueryStatement)result, JoinType.CROSS);
            } else if (option == NormalizationOptions.ImplicitNaturalJoin) {
                result = ConvertImplicitJoins((SqlQueryStatement)result, JoinType.NATURAL);
            } else if (option == NormalizationOptions.ImplicitCommaJoin) {
                result = ConvertImplicitJoins((SqlQueryStatement)result, JoinType.COMMA);
            } else if (option == NormalizationOptions.TableExprWithQuery && ContainsQueryTable(statement.GetTable())) {
                result = NormalizeTableExprWithQuery((SqlQueryStatement)result);
            } else if (option == NormalizationOptions.CriteriaInJoin) {
                result = NormalizeCriteriaInJoin((SqlQueryStatement)result);
            } else if (option == NormalizationOptions.UnnecessaryTableAlias) {
                result = RemoveUnnecessaryTableAliases((SqlQueryStatement)result);
            } else if (option == NormalizationOptions.CriteriaWithSubQuery) {
                result = NormalizeCriteriaWithSubQuery((SqlQueryStatement)result);
            } else if (option == NormalizationOptions.CriteriaWithNot) {
                result = NormalizeCriteriaWithNot((SqlQueryStatement)result);
            } else if (option == NormalizationOptions.Criteria) {
                result = NormalizeCriteria((SqlQueryStatement)result);
            } else if (option == NormalizationOptions.FixUniqueAlias) {
                result = FixUniqueAliases((SqlQueryStatement)result);
            } else if (option == NormalizationOptions.OperationExpression) {
                result = NormalizeOperationExpressions((SqlQueryStatement)result);
            }
            return result;
        }

        /// <summary>
        /// Gives each constant, operation and subquery column that has no alias a generated name,
        /// writing the rebuilt column back into the caller's collection. A single counter is shared
        /// by the three kinds and advances only when a name is assigned. For [unaliased constant,
        /// general column, unaliased operation, subquery aliased x] the results are Column0,
        /// unchanged, Column1, unchanged. Columns of any other kind keep their place and alias.
        /// </summary>
        public static void AssignColumnAliases(SqlCollection<SqlColumn> columns) {
            int counter = 0;
            for (int i = 0; i < columns.Size(); i++) {
                SqlColumn column = columns.Get(i);
                if (column is SqlConstantColumn) {
                    if (column.GetAlias() == null) {
                        string alias = "Column" + counter++;
                        SqlConstantColumn constant = (SqlConstantColumn)column;
                        column = new SqlConstantColumn(alias, (SqlValueExpression)constant.GetExpr());
                        columns.Set(i, column);
                    }
                } else if (column is SqlOperationColumn) {
                    if (column.GetAlias() == null) {
                        string alias = "Column" + counter++;
                        SqlOperationColumn operation = (SqlOperationColumn)column;
                        column = new SqlOperationColumn(alias, (SqlOperationExpression)operation.GetExpr());
                        columns.Set(i, column);
                    }
                } else if (column is SqlSubQueryColumn) {
                    if (column.GetAlias() == null) {
                        string alias = "Column" + counter++;
                        SqlSubQueryColumn subQuery = (SqlSubQueryColumn)column;
                        column = new SqlSubQueryColumn(alias, (SqlSubQueryExpression)subQuery.GetExpr());
                        columns.Set(i, column);
                    }
                }
            }
        }

        /// <summary>
        /// Renames general (non-wildcard) and formula columns whose alias is repeated by another
        /// column from the same table, appending the number of such repeats. A null collection is
        /// ignored. The table argument stands in for a side that carries no table qualifier.
        /// </summary>
        private static void MakeAliasesUnique(SqlCollection<SqlColumn> columns, SqlTable table) {
            if (columns == null) {
                return;
            }
            // Walks from the last column to the first and writes each rename back at once, so
            // earlier columns are compared against the already renamed later ones. Three
            // unqualified columns all aliased ID become, at i = 2, ID2 (two others match); at i =
            // 1, ID1 (only column 0 still says ID); at i = 0, ID (nothing matches). The first
            // occurrence keeps the plain alias.
            for (int i = columns.Size() - 1; i >= 0; i--) {
                SqlColumn column = columns.Get(i);
                bool candidate = (column is SqlGeneralColumn && !(column is SqlWildcardColumn)) || column is SqlFormulaColumn;
                if (!candidate) {
                    continue;
                }
                string alias = column.GetAlias();
                int duplicates = 0;
                // A column without an alias is never renamed, because duplicates stays 0.
                if (alias != null) {
                    for (int j = 0; j < columns.Size(); j++) {
                        SqlColumn other = columns.Get(j);
                        if (j == i || other.GetAlias() == null) {
                            continue;
                        }
                        // The alias match is case-sensitive, but the table match ignores case.
                        // When both columns are qualified their table names are compared. When
                        // only one is qualified, its table name is compared with the alias of the
                        // statement's main table. When neither is qualified, they count as the
                        // same table.
                        bool sameTable = false;
                        if (alias.Equals(other.GetAlias())) {
                            if (other.GetTable() != null && column.GetTable() != null) {
                                sameTable = StringHelper.EqualsIgnoreCase(other.GetTable().GetName(), column.GetTable().GetName());
                            } else if (other.GetTable() != null) {
                                sameTable = StringHelper.EqualsIgnoreCase(other.GetTable().GetName(), table.GetAlias());
                            } else if (column.GetTable() != null) {
                                sameTable = StringHelper.EqualsIgnoreCase(column.GetTable().GetName(), table.GetAlias());
                            } else {
                                sameTable = true;
                            }
                        }
                        if (sameTable) {
                            duplicates++;
                        }
                    }
                }
                if (duplicates > 0) {
                    // The alias is the old one followed by the repeat count, for example Name2.
                    // Formula columns are rebuilt from their function name and parameter list, and
                    // general columns keep their table, name and value expression.
                    string newAlias = alias + duplicates;
                    if (column is SqlGeneralColumn) {
                        column = new SqlGeneralColumn(column.GetTable(), column.GetColumnName(), newAlias, column.GetValueExpr());
                    } else if (column is SqlFormulaColumn) {
                        column = new SqlFormulaColumn(column.GetColumnName(), newAlias, ((SqlFormulaColumn)column).GetParameters());
                    }
                    columns.Set(i, column);
                }
            }
        }

        /// <summary>
        /// Flattens a column into the list of columns it reads from, each passed through
        /// QualifyColumn against the given select list. General columns yield themselves and
        /// operation columns yield the columns of both operands. Formula columns yield their
        /// parameters, and nested operations or formulas are expanded recursively. Any other
        /// top-level kind, such as a constant or subquery column, yields an empty list.
        /// </summary>
        public static SqlCollection<SqlColumn> ExpandFormulaColumns(SqlColumn column, SqlCollection<SqlColumn> columns) {
            SqlCollection<SqlColumn> result = new SqlCollection<SqlColumn>();
            if (column is SqlFormulaColumn) {
                SqlFormulaColumn formula = (SqlFormulaColumn)column;
                // Constant parameters of a formula are kept as they are. A bare operation
                // expression is wrapped in an unaliased operation column so that the operation
                // branch can expand it. Parameters of any other kind are left out of the result.
                foreach (SqlExpression parameter in formula.GetParameters()) {
                    if (parameter is SqlGeneralColumn) {
                        result.Add(QualifyColumn((SqlColumn)parameter, columns));
                    } else if (parameter is SqlConstantColumn) {
                        result.Add((SqlColumn)parameter);
                    } else if (parameter is SqlOperationColumn || parameter is SqlFormulaColumn) {
                        foreach (SqlColumn expanded in ExpandFormulaColumns((SqlColumn)parameter, columns)) {
                            result.Add(QualifyColumn(expanded, columns));
                        }
                    } else if (parameter is SqlOperationExpression) {
                        SqlOperationColumn operation = new SqlOperationColumn((string)null, (SqlOperationExpression)parameter);
                        foreach (SqlColumn expanded in ExpandFormulaColumns(operation, columns)) {
                            result.Add(QualifyColumn(expanded, columns));
                        }
                    }
                }
            } else if (column is SqlOperationColumn) {
                // Only operands that are columns are expanded, so a constant operand contributes
                // nothing here. Results from the left operand are added as returned, while results
                // from the right operand are passed through QualifyColumn once more.
                SqlOperationExpression expression = (SqlOperationExpression)column.GetExpr();
                if (expression.GetLeft() is SqlColumn) {
                    foreach (SqlColumn expanded in ExpandFormulaColumns((SqlColumn)expression.GetLeft(), columns)) {
                        result.Add(expanded);
                    }
                }
                if (expression.GetRight() is SqlColumn) {
                    foreach (SqlColumn expanded in ExpandFormulaColumns((SqlColumn)expression.GetRight(), columns)) {
                        result.Add(QualifyColumn(expanded, columns));
                    }
                }
            } else if (column is SqlGeneralColumn) {
                result.Add(QualifyColumn(column, columns));
            }
            return result;
        }

        /// <summary>
        /// Despite its name, returns a new collection holding only the SqlGeneralColumn entries of
        /// the input; all other kinds are dropped and the input is left untouched. MergeQuery uses
        /// this as the list against which outer references to inner aliases are qualified.
        /// </summary>
        public static SqlCollection<SqlColumn> RemoveGeneralColumns(SqlCollection<SqlColumn> columns) {
            SqlCollection<SqlColumn> result = new SqlCollection<SqlColumn>();
            foreach (SqlColumn column in columns) {
                if (column is SqlGeneralColumn) {
                    result.Add(column);
                }
            }
            return result;
        }

        /// <summary>
        /// Rewrites a column so that it names an underlying column rather than an alias. Formula
        /// parameters and both operands of an operation are handled recursively and rebuilt into
        /// new objects. Wildcards and columns of other kinds come back unchanged.
        /// </summary>
        public static SqlColumn QualifyColumn(SqlColumn column, SqlCollection<SqlColumn> columns) {
            SqlColumn result = column;
            if (column is SqlFormulaColumn) {
                SqlFormulaColumn formula = (SqlFormulaColumn)column;
                SqlCollection<SqlExpression> parameters = new SqlCollection<SqlExpression>();
                foreach (SqlExpression parameter in formula.GetParameters()) {
                    if (parameter is SqlColumn) {
                        parameters.Add(QualifyColumn((SqlColumn)parameter, columns));
                    } else {
                        parameters.Add(parameter);
                    }
                }
                result = new SqlFormulaColumn(formula.GetColumnName(), formula.GetAlias(), parameters);
            } else if (column is SqlOperationColumn) {
                SqlOperationColumn operation = (SqlOperationColumn)column;
                SqlOperationExpression expression = (SqlOperationExpression)operation.GetExpr();
                SqlExpression left = expression.GetLeft();
                SqlExpression right = expression.GetRight();
                if (left is SqlColumn) {
                    left = QualifyColumn((SqlColumn)left, columns);
                }
                if (right is SqlColumn) {
                    right = QualifyColumn((SqlColumn)right, columns);
                }
                result = new SqlOperationColumn(operation.GetAlias(), new SqlOperationExpression(expression.GetOperator(), left, right));
            } else if (!(column is SqlWildcardColumn) && column is SqlGeneralColumn) {
                SqlGeneralColumn general = (SqlGeneralColumn)column;
                // A general column that has an alias loses it and keeps its table and name. An
                // unqualified column without an alias is looked up among the select list's
                // aliases. If the inner list has t.amount AS total, a reference to total becomes
                // t.amount.
                if (general.HasAlias()) {
                    result = new SqlGeneralColumn(general.GetTable(), general.GetColumnName());
                } else if (general.GetTable() == null) {
                    result = ResolveColumnAlias(general, columns);
                }
            }
            return result;
        }

        private static bool HasOperationColumn(SqlCollection<SqlColumn> columns) {
            bool result = false;
            foreach (SqlColumn column in columns) {
                if (IsOperation(column)) {
                    result = true;
                    break;
                }
            }
            return result;
        }

        /// <summary>
        /// Finds an arithmetic operand anywhere in a condition tree by recursing through AND/OR
        /// nodes. Only the direct sides of each comparison are examined. A null node or any other
        /// node kind, such as NOT or EXISTS, reports false.
        /// </summary>
        private static bool HasOperationInCondition(SqlConditionNode node) {
            bool result = false;
            if (node is SqlCriteria) {
                SqlCriteria criteria = (SqlCriteria)node;
                if (IsOperation(criteria.GetLeft()) || IsOperation(criteria.GetRight())) {
                    result = true;
                }
            } else if (node is SqlCondition) {
                SqlCondition condition = (SqlCondition)node;
                result = HasOperationInCondition((SqlConditionNode)condition.GetLeft());
                if (!result) {
                    result = HasOperationInCondition((SqlConditionNode)condition.GetRight());
                }
            }
            return result;
        }

        private static bool IsOperation(SqlExpression expression) {
            return expression is SqlOperationColumn || expression is SqlOperationExpression;
        }

        /// <summary>
        /// Wraps an operation in a formula named EXPR whose single parameter is the operation
        /// expression, keeping the alias when the input is an operation column. Any other input
        /// returns null, so callers first check IsOperation.
        /// </summary>
        private static SqlFormulaColumn ToExprFormula(SqlExpression expression) {
            SqlFormulaColumn result = null;
            SqlCollection<SqlExpression> parameters = new SqlCollection<SqlExpression>();
            if (expression is SqlOperationExpression) {
                parameters.Add(expression);
                result = new SqlFormulaColumn("EXPR", (string)null, parameters);
            } else if (expression is SqlOperationColumn) {
                SqlOperationColumn operation = (SqlOperationColumn)expression;
                SqlOperationExpression operationExpression = (SqlOperationExpression)operation.GetExpr();
                parameters.Add(operationExpression);
                result = new SqlFormulaColumn("EXPR", operation.GetAlias(), parameters);
            }
            return result;
        }

        /// <summary>
        /// Rebuilds a condition tree with each arithmetic comparison side replaced by its EXPR
        /// formula. A comparison keeps its operator, custom operator and escape. An AND/OR node
        /// descends only into sides that contain an operation, so subtrees without one are reused
        /// as they are.
        /// </summary>
        private static SqlConditionNode ConvertConditionOperations(SqlConditionNode node) {
            SqlConditionNode result = node;
            if (node is SqlCriteria) {
                SqlCriteria criteria = (SqlCriteria)node;
                SqlExpression left = criteria.GetLeft();
                if (IsOperation(left)) {
                    left = ToExprFormula(left);
                }
                SqlExpression right = criteria.GetRight();
                if (IsOperation(right)) {
                    right = ToExprFormula(right);
                }
                result = new SqlCriteria(left, criteria.GetOperator(), criteria.GetCustomOp(), right, criteria.GetEscape());
            } else if (node is SqlCondition) {
                SqlCondition condition = (SqlCondition)node;
                SqlExpression left = condition.GetLeft();
                if (left is SqlConditionNode && HasOperationInCondition((SqlConditionNode)left)) {
                    left = ConvertConditionOperations((SqlConditionNode)left);
                }
                SqlExpression right = condition.GetRight();
                if (right is SqlConditionNode && HasOperationInCondition((SqlConditionNode)right)) {
                    right = ConvertConditionOperations((SqlConditionNode)right);
                }
                result = new SqlCondition(left, condition.GetLogicOp(), right);
            }
            return result;
        }

        /// <summary>
        /// Lists every table the statement reads: all entries of a multi-table select, or else the
        /// main table, each followed by the tables along its join chain.
        /// RemoveUnnecessaryTableAliases resolves column qualifiers against this list.
        /// </summary>
        private static SqlCollection<SqlTable> CollectTables(SqlQueryStatement statement) {
            SqlCollection<SqlTable> result = new SqlCollection<SqlTable>();
            if (HasMultipleTables(statement)) {
                foreach (SqlTable table in ((SqlSelectStatement)statement).GetTables()) {
                    AddTable(result, table);
                }
            } else {
                AddTable(result, statement.GetTable());
            }
            return result;
        }

        /// <summary>
        /// Nested query tables are added as they are. Other tables are copied without their joins,
        /// keeping the alias only when it differs from the name. The join chain is then followed
        /// recursively, so FROM a JOIN b JOIN c adds a, b and c in that order.
        /// </summary>
        private static void AddTable(SqlCollection<SqlTable> tables, SqlTable table) {
            if (table.IsNestedQueryTable()) {
                tables.Add(table);
            } else if (!ValueHelper.IsSameName(table.GetName(), table.GetAlias())) {
                tables.Add(new SqlTable(table.GetName(), table.GetAlias()));
            } else {
                tables.Add(new SqlTable(table.GetName()));
            }
            if (table.HasJoin()) {
                AddTable(tables, table.GetJoin().GetTable());
            }
        }

        /// <summary>
        /// Renames repeated column aliases in place through MakeAliasesUnique and rebuilds the
        /// select around the same, now changed, column collection. Non-select statements are
        /// returned unchanged.
        /// </summary>
        private static SqlQueryStatement FixUniqueAliases(SqlQueryStatement statement) {
            SqlQueryStatement result;
            if (statement is SqlSelectStatement) {
                SqlSelectStatement select = (SqlSelectStatement)statement;
                SqlCollection<SqlColumn> columns = select.GetColumns();
                SqlConditionNode having = select.GetHavingClause();
                SqlConditionNode criteria = select.GetCriteria();
                SqlCollection<SqlOrderSpec> orderBy = select.GetOrderBy();
                SqlCollection<SqlExpression> groupBy = select.GetGroupBy();
                SqlCollection<SqlTable> tables = select.GetTables();
                SqlCollection<SqlValueExpression> parameters = select.GetParameterList();
                bool fromLast = select.GetFromLast();
                SqlExpression limit = select.GetLimitExpr();
                SqlExpression offset = select.GetOffsetExpr();
                MakeAliasesUnique(columns, select.GetTable());
                result = new SqlSelectStatement(columns, having, criteria, orderBy, groupBy, tables, parameters, fromLast, limit, offset, select.IsDistinct(), statement.GetDialectProcessor());
            } else {
                result = statement;
            }
            return result;
        }

        /// <summary>
        /// Replaces arithmetic operations in the select list, WHERE and HAVING with EXPR formulas,
        /// leaving ORDER BY and GROUP BY as they are. When none of the three parts holds an
        /// operation, the same statement object is returned rather than a copy.
        /// </summary>
        private static SqlQueryStatement NormalizeOperationExpressions(SqlQueryStatement statement) {
            SqlQueryStatement result;
            if (statement is SqlSelectStatement) {
                SqlSelectStatement select = (SqlSelectStatement)statement;
                SqlCollection<SqlColumn> columns = select.GetColumns();
                SqlConditionNode having = select.GetHavingClause();
                SqlConditionNode criteria = select.GetCriteria();
                SqlCollection<SqlOrderSpec> orderBy = select.GetOrderBy();
                SqlCollection<SqlExpression> groupBy = select.GetGroupBy();
                SqlCollection<SqlTable> tables = select.GetTables();
                SqlCollection<SqlValueExpression> parameters = select.GetParameterList();
                bool fromLast = select.GetFromLast();
                SqlExpression limit = select.GetLimitExpr();
                SqlExpression offset = select.GetOffsetExpr();
                bool columnsHaveOperation = HasOperationColumn(columns);
                bool criteriaHasOperation = HasOperationInCondition(criteria);
                bool havingHasOperation = HasOperationInCondition(having);
                SqlCollection<SqlColumn> newColumns = new SqlCollection<SqlColumn>();
                if (columnsHaveOperation || criteriaHasOperation || havingHasOperation) {
                    // Builds a new column list only when some column needs converting; otherwise
                    // the original collection is reused for the new statement.
                    if (columnsHaveOperation) {
                        for (int i = 0; i < columns.Size(); i++) {
                            SqlColumn column = columns.Get(i);
                            if (IsOperation(column)) {
                                newColumns.Add(ToExprFormula(column));
                            } else {
                                newColumns.Add(column);
                            }
                        }
                    } else {
                        newColumns = columns;
                    }
                    if (criteriaHasOperation) {
                        criteria = ConvertConditionOperations(criteria);
                    }
                    if (havingHasOperation) {
                        having = ConvertConditionOperations(having);
                    }
                    result = new SqlSelectStatement(newColumns, having, criteria, orderBy, groupBy, tables, parameters, fromLast, limit, offset, select.IsDistinct(), statement.GetDialectProcessor());
                } else {
                    result = statement;
                }
            } else {
                result = statement;
            }
            return result;
        }

        /// <summary>
        /// Attaches joined at the end of table's join chain, rebuilding every table along the way
        /// because tables are not changed in place. Tables passed through keep their join type,
        /// condition and join flags. Appending c to a JOIN b gives a JOIN (b JOIN c) as one chain.
        /// </summary>
        private static SqlTable AppendJoin(SqlTable table, SqlTable joined, JoinType type, SqlConditionNode condition) {
            SqlTable result = table;
            if (table.GetJoin() != null) {
                SqlJoin existing = table.GetJoin();
                SqlTable tail = AppendJoin(existing.GetTable(), joined, type, condition);
                result = new SqlTable(table.GetCatalog(), table.GetSchema(), table.GetName(), table.GetAlias(), new SqlJoin(existing.GetJoinType(), tail, existing.GetCondition(), existing.IsEach(), existing.HasOuter()), table.GetNestedJoin(), table.GetQuery(), table.GetTableValueFunction());
            } else {
                SqlJoin join = new SqlJoin(type, joined, condition);
                result = new SqlTable(result.GetCatalog(), result.GetSchema(), result.GetName(), result.GetAlias(), join, result.GetNestedJoin(), result.GetQuery(), result.GetTableValueFunction());
            }
            return result;
        }

        /// <summary>
        /// Reports true when every join condition along the chain compares two plain columns. A
        /// null join, which ends the chain, counts as true, and so does a join with no condition,
        /// because IsColumnComparison accepts a null node.
        /// </summary>
        private static bool JoinsAreColumnComparisons(SqlJoin join) {
            bool result = true;
            if (join != null) {
                result = IsColumnComparison(join.GetCondition());
                if (result) {
                    result = JoinsAreColumnComparisons(join.GetTable().GetJoin());
                }
            }
            return result;
        }

        /// <summary>
        /// A single comparison qualifies only when both sides are SqlGeneralColumn: a.id = b.id
        /// passes, a.id = 5 fails. AND/OR nodes need both sides to pass. Any other node, including
        /// null, NOT and EXISTS, counts as passing.
        /// </summary>
        private static bool IsColumnComparison(SqlConditionNode node) {
            bool result = true;
            if (node is SqlCriteria) {
                SqlCriteria criteria = (SqlCriteria)node;
                SqlExpression left = criteria.GetLeft();
                SqlExpression right = criteria.GetRight();
                if (!(left is SqlGeneralColumn && right is SqlGeneralColumn)) {
                    result = false;
                }
            } else if (node is SqlCondition) {
                SqlCondition condition = (SqlCondition)node;
                result = IsColumnComparison((SqlConditionNode)condition.GetLeft());
                if (result) {
                    result = IsColumnComparison((SqlConditionNode)condition.GetRight());
                }
            }
            return result;
        }

        /// <summary>
        /// Moves join-condition parts that are not plain column-to-column comparisons out of the ON
        /// clauses and into WHERE. When every join already passes, the statement is returned as is.
        /// </summary>
        private static SqlQueryStatement NormalizeCriteriaInJoin(SqlQueryStatement statement) {
            SqlQueryStatement result;
            if (statement is SqlSelectStatement) {
                SqlSelectStatement select = (SqlSelectStatement)statement;
                SqlCollection<SqlColumn> columns = select.GetColumns();
                SqlConditionNode having = select.GetHavingClause();
                SqlConditionNode criteria = select.GetCriteria();
                SqlCollection<SqlOrderSpec> orderBy = select.GetOrderBy();
                SqlCollection<SqlExpression> groupBy = select.GetGroupBy();
                SqlTable table = select.GetTable();
                SqlCollection<SqlValueExpression> parameters = select.GetParameterList();
                bool fromLast = select.GetFromLast();
                SqlExpression limit = select.GetLimitExpr();
                SqlExpression offset = select.GetOffsetExpr();
                if (JoinsAreColumnComparisons(table.GetJoin())) {
                    result = statement;
                } else {
                    SqlTable[] tableRef = new SqlTable[] { table };
                    SqlConditionNode[] criteriaRef = new SqlConditionNode[] { criteria };
                    MoveJoinCriteria(tableRef, criteriaRef);
                    // After criteria have moved out of the joins, unqualified columns in every
                    // clause are qualified with a table built from the main table's alias. Columns
                    // that already carry a table are left alone.
                    SqlTable aliasTable = new SqlTable(table.GetAlias());
                    columns = QualifyColumns(columns, aliasTable);
                    orderBy = QualifyOrderBy(orderBy, aliasTable);
                    groupBy = QualifyGroupBy(groupBy, aliasTable);
                    having = QualifyCriteria(having, aliasTable);
                    // Qualifies the combined WHERE produced by MoveJoinCriteria, not the original
                    // one held in criteria.
                    criteria = QualifyCriteria(criteriaRef[0], aliasTable);
                    result = new SqlSelectStatement(columns, having, criteria, orderBy, groupBy, tableRef[0], parameters, fromLast, limit, offset, select.IsDistinct(), statement.GetDialectProcessor());
                }
            } else {
                result = statement;
            }
            return result;
        }

        /// <summary>
        /// Returns a new collection; SetColumnTable gives a table only to unqualified general
        /// columns and to the columns inside formulas and operations.
        /// </summary>
        private static SqlCollection<SqlColumn> QualifyColumns(SqlCollection<SqlColumn> columns, SqlTable table) {
            SqlCollection<SqlColumn> result = new SqlCollection<SqlColumn>();
            foreach (SqlColumn column in columns) {
                result.Add(SetColumnTable(table, column));
            }
            return result;
        }

        /// <summary>
        /// Only ORDER BY entries whose expression is an unqualified column are rebuilt, keeping
        /// direction and null ordering; every other entry is reused.
        /// </summary>
        private static SqlCollection<SqlOrderSpec> QualifyOrderBy(SqlCollection<SqlOrderSpec> orderBy, SqlTable table) {
            SqlCollection<SqlOrderSpec> result = new SqlCollection<SqlOrderSpec>();
            foreach (SqlOrderSpec spec in orderBy) {
                if (spec.GetExpr() is SqlColumn) {
                    SqlColumn column = (SqlColumn)spec.GetExpr();
                    if (column.GetTable() == null) {
                        column = SetColumnTable(table, column);
                        result.Add(new SqlOrderSpec(column, spec.GetOrder(), spec.IsNullsFirst(), spec.HasNulls()));
                    } else {
                        result.Add(spec);
                    }
                } else {
                    result.Add(spec);
                }
            }
            return result;
        }

        /// <summary>
        /// Returns a new GROUP BY list in which only unqualified column entries receive the table;
        /// other expressions are copied across as they are.
        /// </summary>
        private static SqlCollection<SqlExpression> QualifyGroupBy(SqlCollection<SqlExpression> groupBy, SqlTable table) {
            SqlCollection<SqlExpression> result = new SqlCollection<SqlExpression>();
            foreach (SqlExpression expression in groupBy) {
                if (expression is SqlColumn) {
                    SqlColumn column = (SqlColumn)expression;
                    if (column.GetTable() == null) {
                        result.Add(SetColumnTable(table, column));
                    } else {
                        result.Add(expression);
                    }
                } else {
                    result.Add(expression);
                }
            }
            return result;
        }

        private static SqlConditionNode QualifyCriteria(SqlConditionNode node, SqlTable table) {
            return SetConditionTable(table, node);
        }

        /// <summary>
        /// Walks the join chain from the main table. From each join condition that is not pure
        /// column comparisons it pulls out the non-column parts, and then relinks the chain. On
        /// return tableRef[0] holds the rebuilt main table and criteriaRef[0] holds the original
        /// WHERE ANDed with the extracted parts. FROM a JOIN b ON a.id = b.id AND b.x = 1 WHERE a.y
        /// = 2 becomes ON a.id = b.id with WHERE a.y = 2 AND b.x = 1.
        /// </summary>
        private static void MoveJoinCriteria(SqlTable[] tableRef, SqlConditionNode[] criteriaRef) {
            SqlTable first = tableRef[0];
            SqlTable result = tableRef[0];
            SqlConditionNode criteria = criteriaRef[0];
            // The slot is cleared so that it collects only extracted criteria. The original WHERE
            // is held in criteria and placed in front of them at the end.
            criteriaRef[0] = null;
            SqlTable current = first;
            IndexList<SqlTable> rebuilt = new IndexList<SqlTable>();
            SqlJoin join = current.GetJoin();
            while (join != null) {
                SqlConditionNode condition = join.GetCondition();
                if (!IsColumnComparison(condition)) {
                    SqlConditionNode[] conditionRef = new SqlConditionNode[] { condition };
                    ExtractNonColumnCriteria(conditionRef, criteriaRef);
                    join = new SqlJoin(join.GetJoinType(), join.GetTable(), conditionRef[0], join.IsEach(), join.HasOuter());
                }
                // Each rebuilt entry carries the possibly reduced join, but that join still points
                // at the original next table. The loop after this one replaces those links with
                // the rebuilt tables.
                current = new SqlTable(current.GetCatalog(), current.GetSchema(), current.GetName(), current.GetAlias(), join, current.GetNestedJoin(), current.GetQuery(), current.GetTableValueFunction());
                rebuilt.Add(current);
                current = join.GetTable();
                join = current.GetJoin();
            }
            // Relinks from the end. The last rebuilt table is the innermost one, and each earlier
            // entry gets a new join to the table built in the step before, keeping its own join
            // type, condition and flags.
            if (rebuilt.GetSize() > 0) {
                result = rebuilt.GetAt(rebuilt.GetSize() - 1);
                for (int i = rebuilt.GetSize() - 1; i >= 1; i--) {
                    SqlTable next = result;
                    SqlTable previous = rebuilt.GetAt(i - 1);
                    SqlJoin previousJoin = previous.GetJoin();
                    previous = new SqlTable(previous.GetCatalog(), previous.GetSchema(), previous.GetName(), previous.GetAlias(), new SqlJoin(previousJoin.GetJoinType(), next, previousJoin.GetCondition(), previousJoin.IsEach(), previousJoin.HasOuter()), previous.GetNestedJoin(), previous.GetQuery(), previous.GetTableValueFunction());
                    result = previous;
                }
            }
            tableRef[0] = result;
            // With no original WHERE the extracted parts become the whole WHERE. With nothing
            // extracted the original WHERE is restored as it was.
            if (criteria != null) {
                if (criteriaRef[0] != null) {
                    criteriaRef[0] = new SqlCondition(criteria, SqlLogicalOperator.And, criteriaRef[0]);
                } else {
                    criteriaRef[0] = criteria;
                }
            }
        }

        /// <summary>
        /// Splits a condition into the column-comparison part left in conditionRef[0] and the other
        /// comparisons, which are ANDed onto criteriaRef[0]. A side that is fully extracted becomes
        /// null: for a.id = b.id AND b.x = 1 the remainder is a.id = b.id and b.x = 1 is extracted.
        /// Extracted comparisons are always joined with AND, whatever operator they sat under.
        /// </summary>
        private static void ExtractNonColumnCriteria(SqlConditionNode[] conditionRef, SqlConditionNode[] criteriaRef) {
            SqlConditionNode node = conditionRef[0];
            SqlConditionNode remaining = conditionRef[0];
            SqlConditionNode criteria = criteriaRef[0];
            SqlConditionNode extracted = criteriaRef[0];
            if (node is SqlCondition) {
                SqlCondition condition = (SqlCondition)conditionRef[0];
                SqlConditionNode left = (SqlConditionNode)condition.GetLeft();
                SqlConditionNode[] leftRef = new SqlConditionNode[] { left };
                bool leftChanged = false;
                bool rightChanged = false;
                if (!IsColumnComparison(left)) {
                    ExtractNonColumnCriteria(leftRef, criteriaRef);
                    leftChanged = true;
                }
                SqlConditionNode right = (SqlConditionNode)condition.GetRight();
                SqlConditionNode[] rightRef = new SqlConditionNode[] { right };
                if (!IsColumnComparison(right)) {
                    ExtractNonColumnCriteria(rightRef, criteriaRef);
                    rightChanged = true;
                }
                // Rebuilds the node only when a side changed. If both sides survive, the original
                // logical operator joins them; if one survives it replaces the node; if none
                // survives the remainder is null, and the caller's join then has no condition.
                if (leftChanged || rightChanged) {
                    if (leftRef[0] != null && rightRef[0] != null) {
                        remaining = new SqlCondition(leftRef[0], condition.GetLogicOp(), rightRef[0]);
                    } else if (leftRef[0] != null) {
                        remaining = leftRef[0];
                    } else if (rightRef[0] != null) {
                        remaining = rightRef[0];
                    } else {
                        remaining = null;
                    }
                    extracted = criteriaRef[0];
                }
            } else if (node is SqlCriteria) {
                // The first extracted comparison becomes the collected criteria by itself; later
                // ones are ANDed after what was already collected.
                SqlCriteria single = (SqlCriteria)node;
                if (!IsColumnComparison(single)) {
                    remaining = null;
                    if (extracted != null) {
                        extracted = new SqlCondition(criteria, SqlLogicalOperator.And, single);
                    } else {
                        extracted = single;
                    }
                }
            }
            conditionRef[0] = remaining;
            criteriaRef[0] = extracted;
        }

        /// <summary>
        /// Turns the comma-separated FROM list into one join chain of the given type with no join
        /// conditions. The new statement holds that chain as its single table.
        /// </summary>
        private static SqlQueryStatement ConvertImplicitJoins(SqlQueryStatement statement, JoinType type) {
            SqlQueryStatement result;
            if (statement is SqlSelectStatement) {
                SqlSelectStatement select = (SqlSelectStatement)statement;
                SqlCollection<SqlColumn> columns = select.GetColumns();
                SqlConditionNode having = select.GetHavingClause();
                SqlConditionNode criteria = select.GetCriteria();
                SqlCollection<SqlOrderSpec> orderBy = select.GetOrderBy();
                SqlCollection<SqlExpression> groupBy = select.GetGroupBy();
                SqlCollection<SqlTable> tables = select.GetTables();
                SqlCollection<SqlValueExpression> parameters = select.GetParameterList();
                bool fromLast = select.GetFromLast();
                SqlExpression limit = select.GetLimitExpr();
                SqlExpression offset = select.GetOffsetExpr();
                // Starts from the last table and joins each earlier table in front of it. For [a,
                // b, c] the chain is first b JOIN c, then a JOIN b JOIN c. A single-table list
                // never enters the loop and keeps that table.
                SqlTable joined = select.GetTables().Get(select.GetTables().Size() - 1);
                for (int i = tables.Size() - 1; i >= 1; i--) {
                    SqlTable table = tables.Get(i - 1);
                    joined = AppendJoin(table, joined, type, (SqlConditionNode)null);
                }
                result = new SqlSelectStatement(columns, having, criteria, orderBy, groupBy, joined, parameters, fromLast, limit, offset, select.IsDistinct(), statement.GetDialectProcessor());
            } else {
                result = statement;
            }
            return result;
        }

        /// <summary>
        /// First rewrites the column qualifiers in every clause from aliases to table names, then
        /// drops the aliases that no column still refers to. Column, GROUP BY and ORDER BY
        /// collections, and the FROM list, are updated in place.
        /// </summary>
        private static SqlQueryStatement RemoveUnnecessaryTableAliases(SqlQueryStatement statement) {
            SqlQueryStatement result;
            if (statement is SqlSelectStatement) {
                SqlSelectStatement select = (SqlSelectStatement)statement;
                SqlCollection<SqlColumn> columns = select.GetColumns();
                SqlConditionNode having = select.GetHavingClause();
                SqlConditionNode criteria = select.GetCriteria();
                SqlCollection<SqlOrderSpec> orderBy = select.GetOrderBy();
                SqlCollection<SqlExpression> groupBy = select.GetGroupBy();
                SqlCollection<SqlTable> tables = select.GetTables();
                SqlCollection<SqlValueExpression> parameters = select.GetParameterList();
                SqlCollection<SqlTable> allTables = CollectTables(statement);
                bool fromLast = select.GetFromLast();
                SqlExpression limit = select.GetLimitExpr();
                SqlExpression offset = select.GetOffsetExpr();
                // This must run before the alias removal below. FindColumnByTableName looks for
                // columns still qualified by an alias, and ResolveColumn has by then replaced o.id
                // with orders.id, or stripped the qualifier when a single simple table is read.
                columns = ResolveColumns(columns, allTables);
                criteria = ResolveCondition(criteria, allTables);
                having = ResolveCondition(having, allTables);
                groupBy = ResolveGroupBy(groupBy, allTables);
                orderBy = ResolveOrderBy(orderBy, allTables);
                for (int i = 0; i < tables.Size(); i++) {
                    SqlTable table = tables.Get(i);
                    table = RemoveTableAlias(table, columns, allTables);
                    tables.Set(i, table);
                }
                result = new SqlSelectStatement(columns, having, criteria, orderBy, groupBy, tables, parameters, fromLast, limit, offset, select.IsDistinct(), statement.GetDialectProcessor());
            } else {
                result = statement;
            }
            return result;
        }

        /// <summary>
        /// Pushes NOT operators in WHERE down to the individual comparisons; HAVING is left
        /// untouched.
        /// </summary>
        private static SqlQueryStatement NormalizeCriteriaWithNot(SqlQueryStatement statement) {
            SqlQueryStatement result;
            if (statement is SqlSelectStatement) {
                SqlSelectStatement select = (SqlSelectStatement)statement;
                SqlCollection<SqlColumn> columns = select.GetColumns();
                SqlConditionNode having = select.GetHavingClause();
                SqlConditionNode criteria = select.GetCriteria();
                SqlCollection<SqlOrderSpec> orderBy = select.GetOrderBy();
                SqlCollection<SqlExpression> groupBy = select.GetGroupBy();
                SqlCollection<SqlTable> tables = select.GetTables();
                SqlCollection<SqlValueExpression> parameters = select.GetParameterList();
                bool fromLast = select.GetFromLast();
                SqlExpression limit = select.GetLimitExpr();
                SqlExpression offset = select.GetOffsetExpr();
                criteria = PushDownNot(criteria);
                result = new SqlSelectStatement(columns, having, criteria, orderBy, groupBy, tables, parameters, fromLast, limit, offset, select.IsDistinct(), statement.GetDialectProcessor());
            } else {
                result = statement;
            }
            return result;
        }

        /// <summary>
        /// Rewrites WHERE comparisons so that a column stands on the left of a literal value;
        /// HAVING is left untouched.
        /// </summary>
        private static SqlQueryStatement NormalizeCriteria(SqlQueryStatement statement) {
            SqlQueryStatement result;
            if (statement is SqlSelectStatement) {
                SqlSelectStatement select = (SqlSelectStatement)statement;
                SqlCollection<SqlColumn> columns = select.GetColumns();
                SqlConditionNode having = select.GetHavingClause();
                SqlConditionNode criteria = select.GetCriteria();
                SqlCollection<SqlOrderSpec> orderBy = select.GetOrderBy();
                SqlCollection<SqlExpression> groupBy = select.GetGroupBy();
                SqlCollection<SqlTable> tables = select.GetTables();
                SqlCollection<SqlValueExpression> parameters = select.GetParameterList();
                bool fromLast = select.GetFromLast();
                SqlExpression limit = select.GetLimitExpr();
                SqlExpression offset = select.GetOffsetExpr();
                criteria = PutColumnsLeft(criteria);
                result = new SqlSelectStatement(columns, having, criteria, orderBy, groupBy, tables, parameters, fromLast, limit, offset, select.IsDistinct(), statement.GetDialectProcessor());
            } else {
                result = statement;
            }
            return result;
        }

        /// <summary>
        /// Recurses through AND/OR nodes and swaps the sides of a comparison whose right side is a
        /// column and left side a value expression, mirroring the operator. 5 &lt; price becomes
        /// price &gt; 5, and 10 &gt;= qty becomes qty &lt;= 10. Operators other than the six
        /// comparisons, such as LIKE, leave the node unchanged.
        /// </summary>
        private static SqlConditionNode PutColumnsLeft(SqlConditionNode node) {
            SqlConditionNode result = node;
            if (node is SqlCondition) {
                SqlCondition condition = (SqlCondition)node;
                SqlExpression left = condition.GetLeft();
                SqlExpression right = condition.GetRight();
                if (left is SqlConditionNode) {
                    left = PutColumnsLeft((SqlConditionNode)left);
                }
                if (right is SqlConditionNode) {
                    right = PutColumnsLeft((SqlConditionNode)right);
                }
                result = new SqlCondition(left, condition.GetLogicOp(), right);
            } else if (node is SqlCriteria) {
                SqlCriteria criteria = (SqlCriteria)node;
                if (criteria.GetRight() is SqlGeneralColumn && criteria.GetLeft() is SqlValueExpression) {
                    switch (criteria.GetOperator()) {
                        case ComparisonType.EQUAL:
                            result = new SqlCriteria(criteria.GetRight(), ComparisonType.EQUAL, criteria.GetLeft());
                            break;
                        case ComparisonType.BIGGER_EQUAL:
                            result = new SqlCriteria(criteria.GetRight(), ComparisonType.SMALLER_EQUAL, criteria.GetLeft());
                            break;
                        case ComparisonType.BIGGER:
                            result = new SqlCriteria(criteria.GetRight(), ComparisonType.SMALLER, criteria.GetLeft());
                            break;
                        case ComparisonType.SMALLER_EQUAL:
                            result = new SqlCriteria(criteria.GetRight(), ComparisonType.BIGGER_EQUAL, criteria.GetLeft());
                            break;
                        case ComparisonType.SMALLER:
                            result = new SqlCriteria(criteria.GetRight(), ComparisonType.BIGGER, criteria.GetLeft());
                            break;
                        case ComparisonType.NOT_EQUAL:
                            result = new SqlCriteria(criteria.GetRight(), ComparisonType.NOT_EQUAL, criteria.GetLeft());
                            break;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Recurses through AND/OR nodes and replaces each NOT node with the negation of its
        /// operand, built by Negate. Comparisons and other node kinds outside a NOT are returned as
        /// they are.
        /// </summary>
        private static SqlConditionNode PushDownNot(SqlConditionNode node) {
            SqlConditionNode result = node;
            if (node is SqlCondition) {
                SqlCondition condition = (SqlCondition)node;
                SqlExpression left = condition.GetLeft();
                SqlExpression right = condition.GetRight();
                if (left is SqlConditionNode) {
                    left = PushDownNot((SqlConditionNode)left);
                }
                if (right is SqlConditionNode) {
                    right = PushDownNot((SqlConditionNode)right);
                }
                result = new SqlCondition(left, condition.GetLogicOp(), right);
            } else if (node is SqlConditionNot) {
                SqlConditionNode inner = (SqlConditionNode)((SqlConditionNot)node).GetCondition();
                result = Negate(inner);
            }
            return result;
        }

        /// <summary>
        /// Builds the logical negation of a node without a NOT wrapper where possible. IN-subquery
        /// and EXISTS nodes are tested first, so they stay wrapped in NOT even if they are also
        /// condition nodes.
        /// </summary>
        private static SqlConditionNode Negate(SqlConditionNode node) {
            SqlConditionNode result = node;
            if (node is SqlConditionInSelect) {
                result = new SqlConditionNot(node);
            } else if (node is SqlConditionExists) {
                result = new SqlConditionNot(node);
            } else if (node is SqlCondition) {
                SqlCondition condition = (SqlCondition)node;
                SqlExpression left = condition.GetLeft();
                SqlExpression right = condition.GetRight();
                SqlLogicalOperator logicalOperator;
                // De Morgan's law: NOT (a = 1 AND b > 2) becomes a <> 1 OR b <= 2. The new NOT
                // nodes are pushed down again, so nested AND/OR trees are negated all the way to
                // the comparisons.
                if (condition.GetLogicOp() == SqlLogicalOperator.And) {
                    logicalOperator = SqlLogicalOperator.Or;
                } else {
                    logicalOperator = SqlLogicalOperator.And;
                }
                result = PushDownNot(new SqlCondition(new SqlConditionNot(left), logicalOperator, new SqlConditionNot(right)));
            } else if (node is SqlConditionNot) {
                // Double negation: NOT NOT x yields x with its own NOT nodes pushed down.
                result = PushDownNot((SqlConditionNode)((SqlConditionNot)node).GetCondition());
            } else if (node is SqlCriteria) {
                SqlCriteria criteria = (SqlCriteria)node;
                // Comparison operators are swapped for their complement: = and <>, >= and <, > and
                // <=, and also IS and IS NOT. Operators that have no complement here, such as
                // LIKE, IN, FALSE and custom operators, are wrapped in NOT instead.
                switch (criteria.GetOperator()) {
                    case ComparisonType.EQUAL:
                        result = new SqlCriteria(criteria.GetLeft(), ComparisonType.NOT_EQUAL, criteria.GetRight());
                        break;
                    case ComparisonType.BIGGER_EQUAL:
                        result = new SqlCriteria(criteria.GetLeft(), ComparisonType.SMALLER, criteria.GetRight());
                        break;
                    case ComparisonType.BIGGER:
                        result = new SqlCriteria(criteria.GetLeft(), ComparisonType.SMALLER_EQUAL, criteria.GetRight());
                        break;
                    case ComparisonType.SMALLER_EQUAL:
                        result = new SqlCriteria(criteria.GetLeft(), ComparisonType.BIGGER, criteria.GetRight());
                        break;
                    case ComparisonType.SMALLER:
                        result = new SqlCriteria(criteria.GetLeft(), ComparisonType.BIGGER_EQUAL, criteria.GetRight());
                        break;
                    case ComparisonType.NOT_EQUAL:
                        result = new SqlCriteria(criteria.GetLeft(), ComparisonType.EQUAL, criteria.GetRight());
                        break;
                    case ComparisonType.IS_NOT:
                        result = new SqlCriteria(criteria.GetLeft(), ComparisonType.IS, criteria.GetRight());
                        break;
                    case ComparisonType.IS:
                        result = new SqlCriteria(criteria.GetLeft(), ComparisonType.IS_NOT, criteria.GetRight());
                        break;
                    case ComparisonType.FALSE:
                    case ComparisonType.LIKE:
                    case ComparisonType.IN:
                        result = new SqlConditionNot(criteria);
                        break;
                    case ComparisonType.CUSTOM:
                        result = new SqlConditionNot(criteria);
                        break;
                }
            }
            return result;
        }

        /// <summary>
        /// Rewrites a WHERE comparison against a subquery into an inner join with the subquery's
        /// table plus the subquery's own WHERE. The rebuilt main table is written into the first
        /// FROM slot, changing the statement's table collection in place.
        /// </summary>
        private static SqlQueryStatement NormalizeCriteriaWithSubQuery(SqlQueryStatement statement) {
            SqlQueryStatement result;
            if (statement is SqlSelectStatement) {
                SqlSelectStatement select = (SqlSelectStatement)statement;
                SqlCollection<SqlColumn> columns = select.GetColumns();
                SqlConditionNode having = select.GetHavingClause();
                SqlConditionNode criteria = select.GetCriteria();
                SqlCollection<SqlOrderSpec> orderBy = select.GetOrderBy();
                SqlCollection<SqlExpression> groupBy = select.GetGroupBy();
                SqlTable table = select.GetTable();
                SqlCollection<SqlTable> tables = select.GetTables();
                SqlCollection<SqlValueExpression> parameters = select.GetParameterList();
                bool fromLast = select.GetFromLast();
                SqlExpression limit = select.GetLimitExpr();
                SqlExpression offset = select.GetOffsetExpr();
                SqlTable[] tableRef = new SqlTable[] { table };
                SqlConditionNode[] criteriaRef = new SqlConditionNode[] { criteria };
                ConvertSubQueryCriteria(columns, tableRef, criteriaRef);
                table = tableRef[0];
                criteria = criteriaRef[0];
                tables.Set(0, table);
                result = new SqlSelectStatement(columns, having, criteria, orderBy, groupBy, tables, parameters, fromLast, limit, offset, select.IsDistinct(), statement.GetDialectProcessor());
            } else {
                result = statement;
            }
            return result;
        }

        /// <summary>
        /// Handles a comparison whose right side is a subquery, and recurses through AND/OR nodes
        /// sharing one tableRef, so each converted subquery attaches its join to the current main
        /// table. The select list is qualified in place with the outer table. Subqueries with
        /// aggregates or GROUP BY are rejected with the skippable normalizeCriteriaSubQuery code.
        /// </summary>
        private static void ConvertSubQueryCriteria(SqlCollection<SqlColumn> columns, SqlTable[] tableRef, SqlConditionNode[] criteriaRef) {
            SqlConditionNode node = criteriaRef[0];
            if (node is SqlConditionInSelect || node is SqlCriteria) {
                SqlTable table = tableRef[0];
                SqlCriteria criteria = (SqlCriteria)node;
                if (criteria.GetRight() is SqlSubQueryExpression) {
                    SqlSubQueryExpression subQuery = (SqlSubQueryExpression)criteria.GetRight();
                    SqlQueryStatement query = subQuery.GetQuery();
                    bool simple = !HasAggregate(query.GetColumns()) && query.GetGroupBy().Size() == 0;
                    if (!simple) {
                        ThrowNotSupported("normalizeCriteriaSubQuery", query);
                    }
                    string outerAlias = table.GetAlias();
                    string innerAlias = query.GetTable().GetAlias();
                    // Equal outer and inner aliases would make the join ambiguous, so both are
                    // suffixed: two tables aliased t become t1 (outer) and t2 (inner).
                    if (outerAlias.Equals(innerAlias)) {
                        outerAlias += "1";
                        innerAlias += "2";
                    }
                    SqlTable innerTable = new SqlTable(query.GetTable().GetCatalog(), query.GetTable().GetSchema(), query.GetTable().GetName(), innerAlias);
                    SqlTable outerRef = new SqlTable(table.GetCatalog(), table.GetSchema(), outerAlias, outerAlias);
                    SqlTable innerRef = new SqlTable(innerTable.GetCatalog(), table.GetSchema(), innerAlias, innerAlias);
                    // The join compares the outer side of the original comparison with an inner
                    // column named by the comparison's resolved left name, using the original
                    // operator.
                    SqlCriteria joinCriteria = new SqlCriteria(SetColumnTable(outerRef, (SqlColumn)criteria.GetLeft()), criteria.GetOperator(), criteria.GetCustomOp(), SetColumnTable(innerRef, new SqlGeneralColumn(criteria.GetResolvedLeftName())));
                    SqlJoin join = new SqlJoin(JoinType.INNER, innerTable, joinCriteria);
                    table = new SqlTable(table.GetCatalog(), table.GetSchema(), table.GetName(), outerAlias, join, table.GetNestedJoin(), table.GetQuery(), table.GetTableValueFunction());
                    tableRef[0] = table;
                    // The outer comparison is replaced by the subquery's WHERE, qualified with the
                    // inner alias. A subquery without WHERE yields null here, and the AND/OR
                    // handling below then drops that side.
                    criteriaRef[0] = SetConditionTable(innerRef, query.GetCriteria());
                    SetColumnsTable(outerRef, columns);
                }
            } else if (node is SqlCondition) {
                SqlCondition condition = (SqlCondition)node;
                SqlConditionNode[] leftRef = new SqlConditionNode[] { (SqlConditionNode)condition.GetLeft() };
                SqlConditionNode[] rightRef = new SqlConditionNode[] { (SqlConditionNode)condition.GetRight() };
                ConvertSubQueryCriteria(columns, tableRef, leftRef);
                ConvertSubQueryCriteria(columns, tableRef, rightRef);
                // Null sides from converted subqueries are dropped; the surviving side takes the
                // place of the AND/OR node.
                if (leftRef[0] != null && rightRef[0] != null) {
                    criteriaRef[0] = new SqlCondition(leftRef[0], condition.GetLogicOp(), rightRef[0]);
                } else if (leftRef[0] != null) {
                    criteriaRef[0] = leftRef[0];
                } else if (rightRef[0] != null) {
                    criteriaRef[0] = rightRef[0];
                }
            }
        }

        /// <summary>
        /// Qualifies each column through SetColumnTable and stores the result back into the same
        /// collection.
        /// </summary>
        private static void SetColumnsTable(SqlTable table, SqlCollection<SqlColumn> columns) {
            for (int i = 0; i < columns.Size(); i++) {
                SqlColumn column = SetColumnTable(table, columns.Get(i));
                columns.Set(i, column);
            }
        }

        /// <summary>
        /// Gives the table to unqualified columns throughout a condition tree. That covers both
        /// sides of comparisons, the left column of an IN-subquery node, and nodes under NOT and
        /// AND/OR. EXISTS nodes and the subqueries themselves are left alone, and a null node
        /// returns null.
        /// </summary>
        private static SqlConditionNode SetConditionTable(SqlTable table, SqlConditionNode node) {
            SqlConditionNode result = node;
            if (node is SqlConditionInSelect) {
                SqlConditionInSelect inSelect = (SqlConditionInSelect)node;
                SqlColumn column = SetColumnTable(table, (SqlColumn)inSelect.GetLeft());
                result = new SqlConditionInSelect(column, inSelect.GetRightQuery(), inSelect.IsAll(), inSelect.GetOperator());
            } else if (!(node is SqlConditionExists)) {
                if (node is SqlConditionNot) {
                    SqlConditionNot not = (SqlConditionNot)node;
                    result = new SqlConditionNot(SetConditionTable(table, (SqlConditionNode)not.GetCondition()));
                } else if (node is SqlCondition) {
                    SqlCondition condition = (SqlCondition)node;
                    SqlExpression left = condition.GetLeft();
                    SqlExpression right = condition.GetRight();
                    if (left is SqlConditionNode) {
                        left = SetConditionTable(table, (SqlConditionNode)left);
                    }
                    if (right is SqlConditionNode) {
                        right = SetConditionTable(table, (SqlConditionNode)right);
                    }
                    result = new SqlCondition(left, condition.GetLogicOp(), right);
                } else if (node is SqlCriteria) {
                    SqlCriteria criteria = (SqlCriteria)node;
                    SqlExpression left = criteria.GetLeft();
                    SqlExpression right = criteria.GetRight();
                    if (left is SqlColumn) {
                        SqlColumn column = (SqlColumn)left;
                        if (column.GetTable() == null) {
                            left = SetColumnTable(table, column);
                        }
                    }
                    if (right is SqlColumn) {
                        SqlColumn column = (SqlColumn)right;
                        if (column.GetTable() == null) {
                            right = SetColumnTable(table, column);
                        }
                    }
                    result = new SqlCriteria(left, criteria.GetOperator(), criteria.GetCustomOp(), right);
                }
            }
            return result;
        }

        /// <summary>
        /// Only an unqualified general column receives the table, keeping its alias; a qualified
        /// one is returned unchanged. Formula columns are changed in place, their parameter list
        /// updated and the same object returned. Operation columns are rebuilt with both operands
        /// qualified.
        /// </summary>
        private static SqlColumn SetColumnTable(SqlTable table, SqlColumn column) {
            SqlColumn result = column;
            if (column is SqlGeneralColumn) {
                SqlGeneralColumn general = (SqlGeneralColumn)column;
                if (general.GetTable() == null) {
                    result = general.HasAlias() ? new SqlGeneralColumn(table, general.GetColumnName(), general.GetAlias()) : new SqlGeneralColumn(table, general.GetColumnName());
                }
            } else if (column is SqlFormulaColumn) {
                SqlFormulaColumn formula = (SqlFormulaColumn)column;
                for (int i = 0; i < formula.GetParameters().Size(); i++) {
                    SqlExpression parameter = formula.GetParameters().Get(i);
                    if (parameter is SqlColumn) {
                        parameter = SetColumnTable(table, (SqlColumn)parameter);
                        formula.GetParameters().Set(i, parameter);
                    }
                }
            } else if (column is SqlOperationColumn) {
                SqlOperationColumn operation = (SqlOperationColumn)column;
                SqlOperationExpression expression = (SqlOperationExpression)operation.GetExpr();
                SqlExpression left = expression.GetLeft();
                SqlExpression right = expression.GetRight();
                if (left is SqlColumn) {
                    left = SetColumnTable(table, (SqlColumn)left);
                }
                if (right is SqlColumn) {
                    right = SetColumnTable(table, (SqlColumn)right);
                }
                result = new SqlOperationColumn(operation.GetAlias(), new SqlOperationExpression(expression.GetOperator(), left, right));
            }
            return result;
        }

        /// <summary>
        /// Merges subqueries in FROM into the outer statement. First the main table, when it is a
        /// nested query, is merged. Then the first joined table, when it holds a query without
        /// joins of its own, is merged through MergeJoinedQueries. Shapes that cannot be merged
        /// raise the skippable normalizeTableExprWithQuery code.
        /// </summary>
        private static SqlQueryStatement NormalizeTableExprWithQuery(SqlQueryStatement statement) {
            SqlQueryStatement result;
            if (statement is SqlSelectStatement) {
                SqlSelectStatement select = (SqlSelectStatement)statement;
                SqlQueryStatement query = statement.GetTable().GetQuery();
                if (ContainsQueryTable(statement.GetTable())) {
                    if (statement.GetTable().IsNestedQueryTable()) {
                        // A nested query is merged when the outer table has no join or the inner
                        // query has no joins, and either side is free of aggregates and GROUP BY.
                        // An asterisk inner query is always merged. SELECT SUM(x) FROM (SELECT x
                        // FROM t) q passes because the inner side has no aggregate.
                        bool mergeable = !statement.GetTable().HasJoin() || !HasJoinedTables(query);
                        bool noAggregate = !HasAggregate(statement.GetColumns()) && 0 == statement.GetGroupBy().Size();
                        noAggregate = noAggregate || !HasAggregate(query.GetColumns()) && 0 == query.GetGroupBy().Size();
                        mergeable = mergeable && noAggregate;
                        mergeable = mergeable || query.IsAsteriskQuery();
                        if (mergeable) {
                            select = MergeQuery((SqlSelectStatement)statement, query);
                        } else {
                            ThrowNotSupported("normalizeTableExprWithQuery", statement);
                        }
                    }
                    bool joinHasQuery = HasJoinedTables(statement) && ContainsQueryTable(statement.GetTable().GetJoin().GetTable());
                    if (joinHasQuery) {
                        SqlQueryStatement joinedQuery = statement.GetTable().GetJoin().GetTable().GetQuery();
                        if (!HasJoinedTables(joinedQuery)) {
                            SqlTable[] tableRef = new SqlTable[] { select.GetTable() };
                            select = MergeJoinedQueries(select, tableRef);
                        } else {
                            ThrowNotSupported("normalizeTableExprWithQuery", statement);
                        }
                    }
                }
                result = select;
            } else {
                result = statement;
            }
            return result;
        }

        /// <summary>
        /// Looks for a subquery on the table itself, inside its nested join, or on any table along
        /// its join chain, checking each of those recursively.
        /// </summary>
        private static bool ContainsQueryTable(SqlTable table) {
            bool result = false;
            if (table.GetQuery() != null) {
                result = true;
            } else if (table.GetNestedJoin() != null) {
                result = ContainsQueryTable(table.GetNestedJoin());
            }
            if (!result) {
                SqlJoin join = table.GetJoin();
                while (join != null) {
                    SqlTable joined = join.GetTable();
                    if (ContainsQueryTable(joined)) {
                        result = true;
                        break;
                    }
                    join = joined.GetJoin();
                }
            }
            return result;
        }

        /// <summary>
        /// Picks the tighter of the outer and inner LIMIT when the inner one is a literal value.
        /// With outer 10 and inner 5 the result is 5; with outer 5 and inner 10 it stays 5. When
        /// the outer limit is not a value expression, including null, the inner one is used. A
        /// non-literal inner limit leaves the outer unchanged.
        /// </summary>
        private static SqlExpression MinLimit(SqlExpression limit, SqlExpression innerLimit) {
            SqlExpression result = limit;
            if (innerLimit is SqlValueExpression) {
                if (limit is SqlValueExpression) {
                    int outerValue = limit.Evaluate().GetValueAsInt(-1);
                    int innerValue = innerLimit.Evaluate().GetValueAsInt(-1);
                    if (innerValue < outerValue) {
                        result = innerLimit;
                    }
                } else {
                    result = innerLimit;
                }
            }
            return result;
        }

        /// <summary>
        /// Returns the first column whose table name equals the given name exactly, also searching
        /// the column parameters of formulas, recursively. Returns null when no column refers to
        /// that name.
        /// </summary>
        private static SqlColumn FindColumnByTableName(string tableName, SqlCollection<SqlColumn> columns) {
            SqlColumn result = null;
            foreach (SqlColumn column in columns) {
                if (column.GetTableName() != null && column.GetTableName().Equals(tableName)) {
                    result = column;
                    break;
                }
                if (column is SqlFormulaColumn) {
                    SqlFormulaColumn formula = (SqlFormulaColumn)column;
                    SqlCollection<SqlColumn> parameterColumns = new SqlCollection<SqlColumn>();
                    foreach (SqlExpression parameter in formula.GetParameters()) {
                        if (parameter is SqlColumn) {
                            parameterColumns.Add((SqlColumn)parameter);
                        }
                    }
                    SqlColumn found = FindColumnByTableName(tableName, parameterColumns);
                    if (found != null) {
                        result = found;
                        break;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// A simple table loses its alias when no column still refers to it by that alias, keeping
        /// catalog, schema and name. For a joined table that is not a nested query, the join
        /// condition's column qualifiers are resolved and the joined tables are handled
        /// recursively. The rebuilt table uses its own name as its alias.
        /// </summary>
        private static SqlTable RemoveTableAlias(SqlTable table, SqlCollection<SqlColumn> columns, SqlCollection<SqlTable> tables) {
            SqlTable result = table;
            if (IsSimpleTable(table)) {
                SqlColumn referencing = FindColumnByTableName(table.GetAlias(), columns);
                if (referencing == null) {
                    result = new SqlTable(table.GetCatalog(), table.GetSchema(), table.GetName());
                }
            } else if (!table.IsNestedQueryTable() && table.HasJoin()) {
                SqlJoin join = table.GetJoin();
                SqlConditionNode condition = ResolveCondition(join.GetCondition(), tables);
                SqlTable joined = RemoveTableAlias(join.GetTable(), columns, tables);
                join = new SqlJoin(join.GetJoinType(), joined, condition);
                result = new SqlTable(table.GetCatalog(), table.GetSchema(), table.GetName(), table.GetName(), join, table.GetNestedJoin(), table.GetQuery(), table.GetTableValueFunction());
            }
            return result;
        }

        /// <summary>
        /// Folds a FROM subquery into the outer select. The inner query is normalized first, then
        /// the outer columns are expanded against the inner select list. WHERE, HAVING, ORDER BY
        /// and GROUP BY are combined with the inner ones, and LIMIT becomes the smaller of the two.
        /// The outer OFFSET, parameters, DISTINCT flag and dialect are kept.
        /// </summary>
        private static SqlSelectStatement MergeQuery(SqlSelectStatement statement, SqlQueryStatement query) {
            SqlCollection<SqlColumn> columns = statement.GetColumns();
            SqlConditionNode having = statement.GetHavingClause();
            SqlConditionNode criteria = statement.GetCriteria();
            SqlCollection<SqlOrderSpec> orderBy = statement.GetOrderBy();
            SqlCollection<SqlExpression> groupBy = statement.GetGroupBy();
            bool fromLast = statement.GetFromLast();
            SqlExpression limit = statement.GetLimitExpr();
            SqlExpression offset = statement.GetOffsetExpr();
            SqlCollection<SqlValueExpression> parameters = statement.GetParameterList();
            SqlTable table = statement.GetTable();
            // Normalizing the inner query first merges any subqueries nested inside it, so one
            // call flattens several levels of nesting.
            query = NormalizeTableExprWithQuery(query);
            query = RemoveUnnecessaryTableAliases(query);
            // Only the inner general columns are used to qualify outer references in WHERE,
            // HAVING, ORDER BY and GROUP BY; the full inner list is used for the select list.
            SqlCollection<SqlColumn> generalColumns = RemoveGeneralColumns(query.GetColumns());
            columns = ExpandColumns(columns, query.GetColumns());
            // When the inner query has joins, outer qualifiers in each clause are resolved against
            // a one-table list made from the outer alias before the inner parts are added.
            if (HasJoins(query)) {
                criteria = ResolveConditionAlias(criteria, table.GetAlias());
            }
            // Outer WHERE comes first, ANDed with the inner WHERE. If either is missing, the other
            // is used alone.
            criteria = MergeCriteria(criteria, query.GetCriteria(), generalColumns);
            if (HasJoins(query)) {
                having = ResolveConditionAlias(having, table.GetAlias());
            }
            having = MergeHaving(having, ((SqlSelectStatement)query).GetHavingClause(), generalColumns);
            if (HasJoins(query)) {
                orderBy = ResolveOrderByAlias(orderBy, table.GetAlias());
            }
            // Inner ORDER BY and GROUP BY entries are appended after the outer ones; the outer
            // collections themselves grow.
            orderBy = AppendOrderBy(orderBy, query.GetOrderBy(), generalColumns);
            if (HasJoins(query)) {
                groupBy = ResolveGroupByAlias(groupBy, table.GetAlias());
            }
            groupBy = AppendGroupBy(groupBy, query.GetGroupBy(), generalColumns);
            limit = MinLimit(limit, query.GetLimitExpr());
            SqlSelectStatement result;
            // When the inner query lists several tables, its FROM list replaces the outer table.
            // An outer join at the same time raises resolveMainTableWithQuery, which Normalize
            // never skips.
            if (HasMultipleTables(query)) {
                if (table.HasJoin()) {
                    ThrowNotSupported("resolveMainTableWithQuery", statement);
                }
                SqlCollection<SqlTable> tables = ((SqlSelectStatement)query).GetTables();
                result = new SqlSelectStatement(columns, having, criteria, orderBy, groupBy, tables, parameters, fromLast, limit, offset, statement.IsDistinct(), statement.GetDialectProcessor());
            } else {
                SqlTable newTable = table;
                // Only a table whose name starts with NESTED_QUERY is swapped for the inner
                // query's main table with its query removed; any other table is kept as it is.
                if (table.GetName().StartsWith("NESTED_QUERY")) {
                    SqlTable innerTable = query.GetTable();
                    if (table.GetJoin() == null) {
                        // Without an outer join the inner table keeps its own joins, and takes the
                        // inner alias if the inner query has joins, else the outer alias. With an
                        // outer join the outer alias and join are kept around the inner table's
                        // name.
                        string alias = HasJoins(query) ? innerTable.GetAlias() : table.GetAlias();
                        newTable = new SqlTable(innerTable.GetCatalog(), innerTable.GetSchema(), innerTable.GetName(), alias, innerTable.GetJoin(), innerTable.GetNestedJoin(), (SqlQueryStatement)null, table.GetTableValueFunction());
                    } else {
                        newTable = new SqlTable(innerTable.GetCatalog(), innerTable.GetSchema(), innerTable.GetName(), table.GetAlias(), table.GetJoin(), table.GetNestedJoin(), (SqlQueryStatement)null, table.GetTableValueFunction());
                    }
                }
                result = new SqlSelectStatement(columns, having, criteria, orderBy, groupBy, newTable, parameters, fromLast, limit, offset, statement.IsDistinct(), statement.GetDialectProcessor());
            }
            return result;
        }

        /// <summary>
        /// Counts only select statements whose FROM list holds more than one table; joins inside
        /// one entry do not count.
        /// </summary>
        private static bool HasMultipleTables(SqlQueryStatement statement) {
            bool result = false;
            if (statement is SqlSelectStatement) {
                SqlSelectStatement select = (SqlSelectStatement)statement;
                if (select.GetTables().Size() > 1) {
                    result = true;
                }
            }
            return result;
        }

        /// <summary>
        /// Merges subqueries found on a table, on its nested join and along its join chain into the
        /// statement, returning the updated statement and leaving the rebuilt table chain in
        /// tableRef[0]. A subquery with GROUP BY or aggregates is not merged; it is normalized and
        /// kept as the table's query.
        /// </summary>
        private static SqlSelectStatement MergeJoinedQueries(SqlSelectStatement statement, SqlTable[] tableRef) {
            SqlTable table = tableRef[0];
            // A nested join is processed first, and its rebuilt chain takes the place of this
            // table for the join walk below.
            if (table.GetNestedJoin() != null) {
                tableRef[0] = table.GetNestedJoin();
                statement = MergeJoinedQueries(statement, tableRef);
                table = tableRef[0];
            } else if (table.GetQuery() != null) {
                SqlQueryStatement query = table.GetQuery();
                query = NormalizeTableExprWithQuery(query);
                bool hasAggregate = HasAggregate(query.GetColumns());
                if (query.GetGroupBy().Size() == 0 && !hasAggregate) {
                    statement = MergeQuery(statement, query);
                    // After merging, the table is renamed to the subquery's main table name while
                    // keeping its own alias and join.
                    table = new SqlTable(table.GetCatalog(), table.GetSchema(), query.GetTable().GetName(), table.GetAlias(), table.GetJoin());
                } else {
                    table = new SqlTable(table.GetCatalog(), table.GetSchema(), table.GetName(), table.GetAlias(), table.GetJoin(), table.GetNestedJoin(), query, table.GetTableValueFunction());
                }
            }
            SqlJoin join = table.GetJoin();
            IndexList<SqlTable> rebuilt = new IndexList<SqlTable>();
            SqlTable current = table;
            // Each joined table that holds a query is processed recursively, which may merge more
            // parts into the statement. The chain is then rebuilt with the same end-to-start
            // relinking used in MoveJoinCriteria.
            while (join != null) {
                SqlTable joined = join.GetTable();
                tableRef[0] = joined;
                if (joined.GetQuery() != null) {
                    statement = MergeJoinedQueries(statement, tableRef);
                }
                SqlJoin newJoin = new SqlJoin(join.GetJoinType(), tableRef[0], join.GetCondition());
                current = new SqlTable(current.GetCatalog(), current.GetSchema(), current.GetName(), current.GetAlias(), newJoin);
                rebuilt.Add(current);
                current = tableRef[0];
                join = joined.GetJoin();
            }
            SqlTable last = rebuilt.GetSize() > 0 ? rebuilt.GetAt(rebuilt.GetSize() - 1) : table;
            for (int i = rebuilt.GetSize() - 1; i >= 1; i--) {
                SqlTable previous = rebuilt.GetAt(i - 1);
                last = new SqlTable(previous.GetCatalog(), previous.GetSchema(), previous.GetName(), previous.GetAlias(), new SqlJoin(previous.GetJoin().GetJoinType(), last, previous.GetJoin().GetCondition()), previous.GetNestedJoin(), previous.GetQuery(), previous.GetTableValueFunction());
            }
            tableRef[0] = last;
            return new SqlSelectStatement(statement.GetColumns(), statement.GetHavingClause(), statement.GetCriteria(), statement.GetOrderBy(), statement.GetGroupBy(), tableRef[0], statement.GetParameterList(), statement.GetFromLast(), statement.GetLimitExpr(), statement.GetOffsetExpr(), statement.IsDistinct(), statement.GetDialectProcessor());
        }

        /// <summary>
        /// Null or empty alias leaves ORDER BY unchanged; otherwise each column entry is resolved
        /// against a one-table list made from the alias, updating the collection in place.
        /// </summary>
        private static SqlCollection<SqlOrderSpec> ResolveOrderByAlias(SqlCollection<SqlOrderSpec> orderBy, string alias) {
            SqlCollection<SqlOrderSpec> result = orderBy;
            if (alias != null && alias.Length > 0) {
                SqlTable table = new SqlTable(alias);
                SqlCollection<SqlTable> tables = new SqlCollection<SqlTable>();
                tables.Add(table);
                result = ResolveOrderBy(orderBy, tables);
            }
            return result;
        }

        /// <summary>
        /// Qualifies the inner ORDER BY entries in place against the inner general columns and adds
        /// them to the end of the outer collection, which is changed and returned.
        /// </summary>
        private static SqlCollection<SqlOrderSpec> AppendOrderBy(SqlCollection<SqlOrderSpec> orderBy, SqlCollection<SqlOrderSpec> innerOrderBy, SqlCollection<SqlColumn> columns) {
            SqlCollection<SqlOrderSpec> result = orderBy;
            SqlCollection<SqlOrderSpec> qualified = QualifyOrderByColumns(innerOrderBy, columns);
            foreach (SqlOrderSpec spec in qualified) {
                result.Add(spec);
            }
            return result;
        }

        /// <summary>
        /// Same as the ORDER BY version but for GROUP BY: a null or empty alias returns the list
        /// untouched, otherwise it is updated in place.
        /// </summary>
        private static SqlCollection<SqlExpression> ResolveGroupByAlias(SqlCollection<SqlExpression> groupBy, string alias) {
            SqlCollection<SqlExpression> result = groupBy;
            if (alias != null && alias.Length > 0) {
                SqlTable table = new SqlTable(alias);
                SqlCollection<SqlTable> tables = new SqlCollection<SqlTable>();
                tables.Add(table);
                result = ResolveGroupBy(groupBy, tables);
            }
            return result;
        }

        /// <summary>
        /// Inner GROUP BY entries are qualified in place and appended to the outer collection,
        /// which is both changed and returned.
        /// </summary>
        private static SqlCollection<SqlExpression> AppendGroupBy(SqlCollection<SqlExpression> groupBy, SqlCollection<SqlExpression> innerGroupBy, SqlCollection<SqlColumn> columns) {
            SqlCollection<SqlExpression> result = groupBy;
            SqlCollection<SqlExpression> qualified = QualifyGroupByColumns(innerGroupBy, columns);
            foreach (SqlExpression expression in qualified) {
                result.Add(expression);
            }
            return result;
        }

        /// <summary>
        /// Resolves each column's qualifier through ResolveColumn and stores the result in the same
        /// collection, which is also the return value.
        /// </summary>
        private static SqlCollection<SqlColumn> ResolveColumns(SqlCollection<SqlColumn> columns, SqlCollection<SqlTable> tables) {
            SqlCollection<SqlColumn> result = columns;
            for (int i = 0; i < columns.Size(); i++) {
                SqlColumn column = columns.Get(i);
                column = ResolveColumn(column, tables);
                columns.Set(i, column);
            }
            return result;
        }

        /// <summary>
        /// Replaces a general column whose name matches, case-insensitively, the alias of a column
        /// in the list by that column's table and name, without an alias. The first match wins, and
        /// a column with no match is returned as is.
        /// </summary>
        private static SqlColumn ResolveColumnAlias(SqlColumn column, SqlCollection<SqlColumn> columns) {
            SqlColumn result = column;
            if (column is SqlGeneralColumn) {
                foreach (SqlColumn candidate in columns) {
                    string name = column.GetColumnName();
                    if (name != null && StringHelper.EqualsIgnoreCase(name, candidate.GetAlias())) {
                        result = new SqlGeneralColumn(candidate.GetTable(), candidate.GetColumnName());
                        break;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// GROUP BY column entries are resolved in place; other expressions in the list stay
        /// untouched.
        /// </summary>
        private static SqlCollection<SqlExpression> ResolveGroupBy(SqlCollection<SqlExpression> groupBy, SqlCollection<SqlTable> tables) {
            SqlCollection<SqlExpression> result = groupBy;
            for (int i = 0; i < groupBy.Size(); i++) {
                SqlExpression expression = groupBy.Get(i);
                if (expression is SqlColumn) {
                    SqlColumn column = (SqlColumn)expression;
                    column = ResolveColumn(column, tables);
                    groupBy.Set(i, column);
                }
            }
            return result;
        }

        /// <summary>
        /// GROUP BY column entries are passed through QualifyColumn and written back into the same
        /// list.
        /// </summary>
        private static SqlCollection<SqlExpression> QualifyGroupByColumns(SqlCollection<SqlExpression> groupBy, SqlCollection<SqlColumn> columns) {
            SqlCollection<SqlExpression> result = groupBy;
            for (int i = 0; i < groupBy.Size(); i++) {
                SqlExpression expression = groupBy.Get(i);
                if (expression is SqlColumn) {
                    SqlColumn column = (SqlColumn)expression;
                    column = QualifyColumn(column, columns);
                    groupBy.Set(i, column);
                }
            }
            return result;
        }

        /// <summary>
        /// ORDER BY column entries are resolved and rebuilt with the same direction and null
        /// ordering, written back in place.
        /// </summary>
        private static SqlCollection<SqlOrderSpec> ResolveOrderBy(SqlCollection<SqlOrderSpec> orderBy, SqlCollection<SqlTable> tables) {
            SqlCollection<SqlOrderSpec> result = orderBy;
            for (int i = 0; i < orderBy.Size(); i++) {
                SqlOrderSpec spec = orderBy.Get(i);
                if (spec.GetExpr() is SqlColumn) {
                    SqlColumn column = (SqlColumn)spec.GetExpr();
                    column = ResolveColumn(column, tables);
                    spec = new SqlOrderSpec(column, spec.GetOrder(), spec.IsNullsFirst(), spec.HasNulls());
                    orderBy.Set(i, spec);
                }
            }
            return result;
        }

        /// <summary>
        /// Same as ResolveOrderBy but maps alias references through QualifyColumn against a select
        /// list instead of resolving table qualifiers.
        /// </summary>
        private static SqlCollection<SqlOrderSpec> QualifyOrderByColumns(SqlCollection<SqlOrderSpec> orderBy, SqlCollection<SqlColumn> columns) {
            SqlCollection<SqlOrderSpec> result = orderBy;
            for (int i = 0; i < orderBy.Size(); i++) {
                SqlOrderSpec spec = orderBy.Get(i);
                if (spec.GetExpr() is SqlColumn) {
                    SqlColumn column = (SqlColumn)spec.GetExpr();
                    column = QualifyColumn(column, columns);
                    spec = new SqlOrderSpec(column, spec.GetOrder(), spec.IsNullsFirst(), spec.HasNulls());
                    orderBy.Set(i, spec);
                }
            }
            return result;
        }

        /// <summary>
        /// Resolves the table qualifiers of columns throughout a condition tree: comparison sides,
        /// the left column of an IN-subquery node, and nodes under NOT and AND/OR. EXISTS nodes
        /// stay as they are, and a null node returns null.
        /// </summary>
        private static SqlConditionNode ResolveCondition(SqlConditionNode node, SqlCollection<SqlTable> tables) {
            SqlConditionNode result = node;
            if (node is SqlCondition) {
                SqlCondition condition = (SqlCondition)node;
                SqlExpression left = condition.GetLeft();
                SqlExpression right = condition.GetRight();
                if (left is SqlConditionNode) {
                    left = ResolveCondition((SqlConditionNode)left, tables);
                }
                if (right is SqlConditionNode) {
                    right = ResolveCondition((SqlConditionNode)right, tables);
                }
                result = new SqlCondition(left, condition.GetLogicOp(), right);
            } else if (!(node is SqlConditionExists)) {
                if (node is SqlConditionNot) {
                    SqlConditionNot not = (SqlConditionNot)node;
                    SqlConditionNode inner = ResolveCondition((SqlConditionNode)not.GetCondition(), tables);
                    result = new SqlConditionNot(inner);
                } else if (node is SqlConditionInSelect) {
                    SqlConditionInSelect inSelect = (SqlConditionInSelect)node;
                    SqlExpression left = inSelect.GetLeft();
                    if (left is SqlColumn) {
                        SqlColumn column = ResolveColumn((SqlColumn)left, tables);
                        result = new SqlConditionInSelect(column, inSelect.GetRightQuery(), inSelect.IsAll(), inSelect.GetOperator());
                    }
                } else if (node is SqlCriteria) {
                    SqlCriteria criteria = (SqlCriteria)node;
                    SqlExpression left = criteria.GetLeft();
                    SqlExpression right = criteria.GetRight();
                    if (left is SqlColumn) {
                        left = ResolveColumn((SqlColumn)left, tables);
                    }
                    if (right is SqlColumn) {
                        right = ResolveColumn((SqlColumn)right, tables);
                    }
                    result = new SqlCriteria(left, criteria.GetOperator(), criteria.GetCustomOp(), right);
                }
            }
            return result;
        }

        /// <summary>
        /// Maps alias references in a condition tree to underlying columns through QualifyColumn.
        /// Only comparison sides under AND/OR and NOT are touched; EXISTS and IN-subquery nodes are
        /// returned unchanged.
        /// </summary>
        private static SqlConditionNode QualifyConditionColumns(SqlConditionNode node, SqlCollection<SqlColumn> columns) {
            SqlConditionNode result = node;
            if (node is SqlCondition) {
                SqlCondition condition = (SqlCondition)node;
                SqlExpression left = condition.GetLeft();
                SqlExpression right = condition.GetRight();
                if (left is SqlConditionNode) {
                    left = QualifyConditionColumns((SqlConditionNode)left, columns);
                }
                if (right is SqlConditionNode) {
                    right = QualifyConditionColumns((SqlConditionNode)right, columns);
                }
                result = new SqlCondition(left, condition.GetLogicOp(), right);
            } else if (!(node is SqlConditionExists)) {
                if (node is SqlConditionNot) {
                    SqlConditionNot not = (SqlConditionNot)node;
                    SqlConditionNode inner = QualifyConditionColumns((SqlConditionNode)not.GetCondition(), columns);
                    result = new SqlConditionNot(inner);
                } else if (!(node is SqlConditionInSelect) && node is SqlCriteria) {
                    SqlCriteria criteria = (SqlCriteria)node;
                    SqlExpression left = criteria.GetLeft();
                    SqlExpression right = criteria.GetRight();
                    if (left is SqlColumn) {
                        left = QualifyColumn((SqlColumn)left, columns);
                    }
                    if (right is SqlColumn) {
                        right = QualifyColumn((SqlColumn)right, columns);
                    }
                    result = new SqlCriteria(left, criteria.GetOperator(), criteria.GetCustomOp(), right);
                }
            }
            return result;
        }

        /// <summary>
        /// A null or empty alias returns the condition untouched; otherwise it is resolved against
        /// a one-table list made from that alias.
        /// </summary>
        private static SqlConditionNode ResolveConditionAlias(SqlConditionNode node, string alias) {
            SqlConditionNode result = node;
            if (alias != null && alias.Length > 0) {
                SqlTable table = new SqlTable(alias);
                SqlCollection<SqlTable> tables = new SqlCollection<SqlTable>();
                tables.Add(table);
                result = ResolveCondition(node, tables);
            }
            return result;
        }

        /// <summary>
        /// A null statement counts as having no joins.
        /// </summary>
        private static bool HasJoins(SqlQueryStatement statement) {
            return statement != null && statement.GetJoins().Size() > 0;
        }

        /// <summary>
        /// The outer condition is qualified against the inner columns before being ANDed in front
        /// of the inner condition. When both are null the result is null.
        /// </summary>
        private static SqlConditionNode MergeCriteria(SqlConditionNode criteria, SqlConditionNode innerCriteria, SqlCollection<SqlColumn> columns) {
            SqlConditionNode result = criteria;
            criteria = QualifyConditionColumns(criteria, columns);
            if (criteria != null && innerCriteria != null) {
                result = new SqlCondition(criteria, SqlLogicalOperator.And, innerCriteria);
            } else if (criteria != null) {
                result = criteria;
            } else if (innerCriteria != null) {
                result = innerCriteria;
            }
            return result;
        }

        /// <summary>
        /// Here the inner HAVING is qualified and the outer one is cloned before being ANDed in
        /// front. When the inner HAVING is null the outer one is returned as it was.
        /// </summary>
        private static SqlConditionNode MergeHaving(SqlConditionNode having, SqlConditionNode innerHaving, SqlCollection<SqlColumn> columns) {
            SqlConditionNode result = having;
            if (innerHaving != null) {
                innerHaving = QualifyConditionColumns(innerHaving, columns);
                if (having != null) {
                    result = new SqlCondition((SqlExpression)having.Clone(), SqlLogicalOperator.And, innerHaving);
                } else {
                    result = innerHaving;
                }
            }
            return result;
        }

        /// <summary>
        /// Changes the outer select list in place, which is also the return value. The first
        /// wildcard clears the whole list, including columns before it, fills it with the inner
        /// columns re-aliased by ApplyAlias, and ends the loop. Other columns are mapped through
        /// the inner aliases.
        /// </summary>
        private static SqlCollection<SqlColumn> ExpandColumns(SqlCollection<SqlColumn> columns, SqlCollection<SqlColumn> innerColumns) {
            SqlCollection<SqlColumn> result = columns;
            for (int i = 0; i < columns.Size(); i++) {
                SqlColumn column = columns.Get(i);
                if (column is SqlWildcardColumn) {
                    columns.Clear();
                    foreach (SqlColumn inner in innerColumns) {
                        SqlColumn expanded = ApplyAlias(inner, column);
                        columns.Add(expanded);
                    }
                    break;
                }
                column = ResolveAliasReference(column, innerColumns);
                columns.Set(i, column);
            }
            return result;
        }

        /// <summary>
        /// Returns the first table in the list, skipping nested query tables, whose alias matches
        /// the given table's name; a match by name alone is not taken. With no match the given
        /// object is returned, which the caller detects by reference.
        /// </summary>
        private static SqlTable FindTable(SqlTable table, SqlCollection<SqlTable> tables) {
            SqlTable result = table;
            string name = table.GetName();
            foreach (SqlTable candidate in tables) {
                if (candidate.IsNestedQueryTable()) {
                    continue;
                }
                bool matched = ValueHelper.IsSameName(name, candidate.GetName()) || ValueHelper.IsSameName(name, candidate.GetAlias());
                if (matched) {
                    bool aliasMatched = ValueHelper.IsSameName(name, candidate.GetAlias());
                    if (aliasMatched) {
                        result = candidate;
                        break;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// A table counts as simple when it is not a nested query, not a nested join and has no
        /// join.
        /// </summary>
        private static bool IsSimpleTable(SqlTable table) {
            return !table.IsNestedQueryTable() && !table.IsNestedJoinTable() && !table.HasJoin();
        }

        /// <summary>
        /// When the list holds a single simple table, qualified general columns lose the qualifier,
        /// keeping their alias. Otherwise a qualifier naming a table alias becomes that table's
        /// name, so with FROM orders o a column o.id becomes orders.id. Formula parameters are
        /// resolved in place and operation columns are rebuilt.
        /// </summary>
        private static SqlColumn ResolveColumn(SqlColumn column, SqlCollection<SqlTable> tables) {
            SqlColumn result = column;
            if (column is SqlGeneralColumn && !(column is SqlWildcardColumn) && column.GetTable() != null) {
                if (tables.Size() == 1 && IsSimpleTable(tables.Get(0))) {
                    result = column.HasAlias() ? new SqlGeneralColumn(column.GetColumnName(), column.GetAlias()) : new SqlGeneralColumn(column.GetColumnName());
                } else {
                    SqlTable table = column.GetTable();
                    SqlTable found = FindTable(table, tables);
                    if (!ReferenceEquals(found, table)) {
                        SqlTable nameTable = new SqlTable(found.GetName());
                        result = column.HasAlias() ? new SqlGeneralColumn(nameTable, column.GetColumnName(), column.GetAlias()) : new SqlGeneralColumn(nameTable, column.GetColumnName());
                    }
                }
            } else if (column is SqlFormulaColumn) {
                SqlFormulaColumn formula = (SqlFormulaColumn)column;
                for (int i = 0; i < formula.GetParameters().Size(); i++) {
                    SqlExpression parameter = formula.GetParameters().Get(i);
                    if (parameter is SqlGeneralColumn) {
                        parameter = ResolveColumn((SqlColumn)parameter, tables);
                        formula.GetParameters().Set(i, parameter);
                    }
                }
            } else if (column is SqlOperationColumn) {
                SqlOperationColumn operation = (SqlOperationColumn)column;
                SqlOperationExpression expression = (SqlOperationExpression)operation.GetExpr();
                SqlExpression left = expression.GetLeft();
                SqlExpression right = expression.GetRight();
                if (left is SqlColumn) {
                    left = ResolveColumn((SqlColumn)left, tables);
                }
                if (right is SqlColumn) {
                    right = ResolveColumn((SqlColumn)right, tables);
                }
                result = new SqlOperationColumn(operation.GetAlias(), new SqlOperationExpression(expression.GetOperator(), left, right));
            }
            return result;
        }

        /// <summary>
        /// Places an inner column into the outer select list, taking its name from the outer
        /// column, source. A null source gives a clone of the inner column. For non-general kinds
        /// the source's alias, which may be null, becomes the new alias.
        /// </summary>
        private static SqlColumn ApplyAlias(SqlColumn column, SqlColumn source) {
            SqlColumn result = column;
            if (column is SqlGeneralColumn) {
                if (source != null) {
                    // Through a wildcard, each inner general column takes the wildcard's table and
                    // loses its alias; an inner wildcard is passed through as it is.
                    if (source is SqlWildcardColumn) {
                        if (!(column is SqlWildcardColumn)) {
                            result = new SqlGeneralColumn(source.GetTable(), column.GetColumnName());
                        }
                    } else {
                        SqlTable table = column.GetTable();
                        if (table == null) {
                            table = source.GetTable();
                        }
                        // The outer alias wins; otherwise a differing outer name becomes the
                        // alias. Outer total mapped to inner t.amount AS total yields t.amount AS
                        // total, and outer amount mapped to t.amount yields t.amount with no
                        // alias.
                        if (source.HasAlias()) {
                            result = new SqlGeneralColumn(table, column.GetColumnName(), source.GetAlias());
                        } else {
                            bool renamed = true;
                            string name = column.GetColumnName();
                            string sourceName = source.GetColumnName();
                            if (name.Equals(sourceName)) {
                                renamed = false;
                            }
                            if (renamed) {
                                result = new SqlGeneralColumn(table, name, sourceName);
                            } else {
                                result = new SqlGeneralColumn(table, name);
                            }
                        }
                    }
                } else {
                    result = (SqlColumn)column.Clone();
                }
            } else if (column is SqlFormulaColumn) {
                SqlFormulaColumn formula = (SqlFormulaColumn)column;
                if (source != null) {
                    result = new SqlFormulaColumn(column.GetColumnName(), source.GetAlias(), formula.GetParameters());
                } else {
                    result = (SqlColumn)column.Clone();
                }
            } else if (column is SqlConstantColumn) {
                if (source != null) {
                    result = new SqlConstantColumn(source.GetAlias(), (SqlValueExpression)column.GetExpr());
                } else {
                    result = (SqlColumn)column.Clone();
                }
            } else if (column is SqlOperationColumn) {
                if (source != null) {
                    result = new SqlOperationColumn(source.GetAlias(), (SqlOperationExpression)column.GetExpr());
                } else {
                    result = (SqlColumn)column.Clone();
                }
            } else if (column is SqlSubQueryColumn) {
                if (source != null) {
                    result = new SqlSubQueryColumn(source.GetAlias(), (SqlSubQueryExpression)column.GetExpr());
                } else {
                    result = (SqlColumn)column.Clone();
                }
            }
            return result;
        }

        /// <summary>
        /// Maps an outer column that names an inner alias to that inner column via ApplyAlias,
        /// taking the first case-insensitive match. Formula parameters are mapped in place, and
        /// general parameters lose any alias since aliases have no place inside a function call.
        /// Wildcards are returned unchanged.
        /// </summary>
        private static SqlColumn ResolveAliasReference(SqlColumn column, SqlCollection<SqlColumn> columns) {
            SqlColumn result = column;
            if (column is SqlFormulaColumn) {
                SqlFormulaColumn formula = (SqlFormulaColumn)column;
                for (int i = 0; i < formula.GetParameters().Size(); i++) {
                    SqlExpression parameter = formula.GetParameters().Get(i);
                    if (parameter is SqlColumn) {
                        SqlColumn resolved = ResolveAliasReference((SqlColumn)parameter, columns);
                        parameter = resolved;
                        if (resolved.HasAlias() && resolved is SqlGeneralColumn) {
                            parameter = new SqlGeneralColumn(resolved.GetTable(), resolved.GetColumnName());
                        }
                        formula.GetParameters().Set(i, parameter);
                    }
                }
            } else if (!(column is SqlWildcardColumn)) {
                foreach (SqlColumn candidate in columns) {
                    string name = column.GetColumnName();
                    if (name != null && StringHelper.EqualsIgnoreCase(name, candidate.GetAlias())) {
                        result = ApplyAlias(candidate, column);
                        break;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Reports false for a statement with no columns or no table, which makes Normalize return
        /// it without changes.
        /// </summary>
        private static bool HasColumnsAndTable(SqlStatement statement) {
            bool result = true;
            if (statement.GetColumns().Size() == 0) {
                result = false;
            }
            if (statement.GetTable() == null) {
                result = false;
            }
            return result;
        }

        private static bool HasJoinedTables(SqlQueryStatement statement) {
            return statement != null && statement.GetJoins().Size() > 0;
        }

        /// <summary>
        /// Reports true as soon as one column in the list is an aggregate.
        /// </summary>
        private static bool HasAggregate(SqlCollection<SqlColumn> columns) {
            bool result = false;
            foreach (SqlColumn column in columns) {
                if (IsAggregate(column)) {
                    result = true;
                    break;
                }
            }
            return result;
        }

        /// <summary>
        /// Only formula columns can be aggregates. AVG, SUM, MIN, MAX and COUNT, matched without
        /// case, count unless their only parameter is a value expression, so MAX(price) counts and
        /// MAX(5) does not. Any other function counts when a parameter is an aggregate, so
        /// UPPER(MAX(name)) counts.
        /// </summary>
        private static bool IsAggregate(SqlExpression expression) {
            bool result = false;
            if (expression is SqlFormulaColumn) {
                SqlFormulaColumn formula = (SqlFormulaColumn)expression;
                SqlCollection<SqlExpression> parameters = formula.GetParameters();
                bool aggregateFunction = IsAggregateFunction(formula.GetColumnName());
                if (!aggregateFunction) {
                    foreach (SqlExpression parameter in parameters) {
                        if (IsAggregate(parameter)) {
                            result = true;
                            break;
                        }
                    }
                } else {
                    bool constantArgument = parameters.Size() == 1 && parameters.Get(0) is SqlValueExpression;
                    if (!constantArgument) {
                        result = true;
                    }
                }
            }
            return result;
        }

        private static bool IsAggregateFunction(string name) {
            bool result = false;
            string[] functions = new string[] { "AVG", "SUM", "MIN", "MAX", "COUNT" };
            if (name != null) {
                foreach (string function in functions) {
                    if (StringHelper.EqualsIgnoreCase(function, name)) {
                        result = true;
                        break;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Renders the statement back to SQL, with the statement's dialect when it has one, and
        /// throws the exception made by ExceptionFactory with the given code and that SQL in the
        /// message. It never returns normally, so callers need no code after it.
        /// </summary>
        private static void ThrowNotSupported(string code, SqlStatement statement) {
            IDialect dialect = statement.GetDialectProcessor();
            SqlBuilder builder;
            if (dialect != null) {
                builder = SqlBuilder.CreateBuilder(statement.GetDialectProcessor());
            } else {
                builder = SqlBuilder.CreateBuilder();
            }
            object[] arguments = new object[] { builder.Build(statement) };
            throw ExceptionFactory.Create(code, "Normalization is not supported for the SQL statement '{0}'.", arguments);
        }

        /// <summary>
        /// Builds the list of steps in the order they will run: join conversion, FROM subqueries,
        /// join criteria, table aliases, WHERE subqueries, NOT push-down, comparison sides, unique
        /// aliases and operation expressions. Each step appears at most once.
        /// </summary>
        private static ExpressionList<NormalizationOptions> GetOptions(NormalizationOption option) {
            ExpressionList<NormalizationOptions> result = new ExpressionList<NormalizationOptions>();
            // Only one implicit-join option is used: comma join takes precedence over natural
            // join, which takes precedence over cross join.
            if (option.NormalizeImplicitCommaJoin()) {
                result.Add(NormalizationOptions.ImplicitCommaJoin);
            } else if (option.NormalizeImplicitNaturalJoin()) {
                result.Add(NormalizationOptions.ImplicitNaturalJoin);
            } else if (option.NormalizeImplicitCrossJoin()) {
                result.Add(NormalizationOptions.ImplicitCrossJoin);
            }
            if (option.NormalizeTableExprWithQuery()) {
                result.Add(NormalizationOptions.TableExprWithQuery);
            }
            if (option.NormalizeCriteriaInJoin()) {
                result.Add(NormalizationOptions.CriteriaInJoin);
            }
            if (option.NormalizeUnnecessaryTableAlias()) {
                result.Add(NormalizationOptions.UnnecessaryTableAlias);
            }
            if (option.NormalizeCriteriaWithSubQuery()) {
                result.Add(NormalizationOptions.CriteriaWithSubQuery);
            }
            if (option.NormalizeCriteriaWithNot()) {
                result.Add(NormalizationOptions.CriteriaWithNot);
            }
            if (option.NormalizeCriteria()) {
                result.Add(NormalizationOptions.Criteria);
            }
            if (option.NormalizeFixUniqueAlias()) {
                result.Add(NormalizationOptions.FixUniqueAlias);
            }
            if (option.NormalizeOperationExpression()) {
                result.Add(NormalizationOptions.OperationExpression);
            }
            return result;
        }
    }
}
