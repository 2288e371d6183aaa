/*
 * Evaluates one formula column on the client. Create looks up the column's function through the
 * connection's resolver and checks the argument count; Evaluate turns every parameter expression
 * into a value for the given row and passes the list to that function. Parameters may be nested
 * formulas, evaluated by a fresh evaluator built with the same settings, columns read from an
 * IValueBag by name or from an IResultSet by index, tokens, conditions, arithmetic operations or
 * evaluatable constants. Result-set column indexes are cached per evaluator in locationMap, so
 * each column is searched by name once.
 */
using System;

using EvdeFen.Sql;

namespace DataProvider {
    //
    // Summary:
    //     Formula handler whose instance is assigned to each formula column. When 'Evaluate'
    //     gets called, this class maps the referenced columns to their values in the given
    //     data and calls Evaluate() on the Function to produce the result.
    internal class FormulaEvaluator : IFormula {
        private BaseConnection connection;

        private SqlStatement oSql;

        private SqlFormulaColumn oColumn;

        private IFunctionResolver mResolver;

        /// <summary>
        /// Set in Create; a null value makes ValidateArguments throw, so a returned evaluator
        /// always has a function.
        /// </summary>
        private IFunction metaFunc;

        /// <summary>
        /// Kept only to hand on to evaluators built for nested formulas.
        /// </summary>
        private string RefQueryTableName;

        private ValueConverter parseOption;

        /// <summary>
        /// Passed to ResolveWithFallback and on to nested evaluators.
        /// </summary>
        private string mSearch;

        /// <summary>
        /// Column metadata of the referenced table, used to map names to internal names for
        /// value-bag lookups.
        /// </summary>
        private ColumnInfoCollection _realCols = null;

        /// <summary>
        /// Maps a column to its result-set index; -1 is cached too, so an unmatched column is not
        /// searched again.
        /// </summary>
        private TypedHashtable<SqlColumn, int> locationMap = new TypedHashtable<SqlColumn, int>();

        /// <summary>
        /// Instances come only from Create.
        /// </summary>
        private FormulaEvaluator() {}

        /// <summary>
        /// Factory method which takes all related values and then creates a Formula class
        /// instance if there's a matching Function instance for the column's name. 
        /// </summary>
        /// <param name="connection"></param>
        /// <param name="option"></param>
        /// <param name="sql"></param>
        /// <param name="column"></param>
        /// <param name="refTableName"></param>
        /// <param name="_realCols"></param>
        /// <param name="native"></param>
        /// <returns>instance of Formula</returns>
        public static FormulaEvaluator Create(BaseConnection connection, ValueConverter option, SqlStatement sql, SqlFormulaColumn column, string refTableName, ColumnInfoCollection _realCols, string native) {
            FormulaEvaluator e = new FormulaEvaluator();
            e.connection = connection;
            e.parseOption = option;
            e.mResolver = connection.GetFunctionResolver();
            e.oSql = sql;
            e.oColumn = column;
            e.mSearch = native;

            // Without a statement the fixed table name Dummy is used for the function lookup.
            string t = ((sql == null) ? "Dummy" : sql.GetTableName());

            e.metaFunc = FunctionResolver.ResolveWithFallback( e.mResolver,t, column.GetColumnName(),
                native);

            e.RefQueryTableName = refTableName;
            // Throws before _realCols is set, so a failed check leaves nothing returned.
            e.ValidateArguments();

            e._realCols = _realCols;
            return e;
        }

        private void ValidateArguments() {
            if (!(metaFunc != null))
				{
					throw ErrorFactory3.Create("sql:function", "Unknown function: {0}", oColumn.GetColumnName());
				}
				// Bounds are inclusive: a function with max 2 given 3 parameters fails with
				// accepts at most 2 arguments.
				if (!(oColumn.GetParameters().Size() <= metaFunc.GetMaxArgs()))
				{
					throw new ProviderException("sql:function", "Function '" + oColumn.GetColumnName() + "' accepts at most " + metaFunc.GetMaxArgs() + " arguments.");
				}
				if (!(oColumn.GetParameters().Size() >= metaFunc.GetMinArgs()))
				{
					throw new ProviderException("sql:function", "Function '" + oColumn.GetColumnName() + "' accepts at least " + metaFunc.GetMinArgs() + " arguments.");
				}
        }

        public BaseConnection GetContext() {
            BaseConnection conn = connection;
            return conn;
        }

        public ColumnInfoCollection GetColumnMap() {
            ColumnInfoCollection refer = _realCols;
            return refer;
        }

        public SqlStatement GetStatement() {
            SqlStatement p = oSql;
            return p;
        }

        /// <summary>
        /// Retrieves the Formula's SqlFormulaColumn object
        /// </summary>
        /// <returns>SqlColumn object of the Formula</returns>
        public SqlFormulaColumn GetColumn() {
            SqlFormulaColumn scol = oColumn;
            return scol;
        }

        /// <summary>
        /// Retrieves the Function instance attached to the Formula.
        /// </summary>
        /// <returns></returns>
        public IFunction GetFunction() {
            IFunction tFun = metaFunc;
            return tFun;
        }

        /// <summary>
        /// This method creates a list of arguments needed, given the data, immediately
        /// sends the arguments to result function class by calling 'evaluate' method,
        /// collects evaluated value and then returns it back to the caller.
        /// <para>
        /// Data can be a null, meaning there's no arguments passed down from an outer-query
        /// and so the formula is only referring to either, formula constants or sub-queries
        /// or again, null.
        /// </para>
        /// </summary>
        /// <param name="data">row data from the result set</param>
        /// <returns>evaluated value</returns>
        public object Evaluate(object data) {
            // With data null, column parameters throw, while constants and tokens still evaluate.
            object obj = EvaluateFormula(this, data);
            return obj;
        }

        /// <summary>
        /// Looks up the value of a column in a value bag or result set row.
        /// </summary>
        private static object ResolveColumnValue(TypedHashtable<SqlColumn, int> map, object data, SqlStatement oSql, SqlColumn sqlCol, ColumnInfoCollection _realCols) {
            
                // Null data or a data object of another type yields null.
                object m1;
                if (!(data == null))
				{
					if (data is IValueBag)
					{
						IValueBag vdmo = (IValueBag)data;
						// The bag key comes from the alias: its last dot-separated part, mapped to
						// an internal name, then prefixed with the table. Alias o.amount with
						// table o gives o.amount, lowercased, when kC() is true, and o_amount
						// otherwise.
						string columnName = sqlCol.GetAlias();
						string[] divide = columnName.Split('.');
						if (divide.Length > 0)
						{
							columnName = ResolveInternalColumnName(divide[divide.Length - 1], _realCols);
							if (sqlCol.GetTableName() != null && !sqlCol.GetTableName().Equals(""))
							{
								if (vdmo.kC())
								{
									columnName = sqlCol.GetTableName() + '.' + columnName;
								}
								else
								{
									columnName = sqlCol.GetTableName() + '_' + columnName;
								}
							}
							if (vdmo.kC())
							{
								columnName = columnName.ToLower();
							}
						}
						return vdmo.GetValue(columnName);
					}

					if (data is IResultSet)
					{
                        IResultSet set = (IResultSet)data;
                        try {
                            int cIndex = -1;
                            // Only join queries include the table name in the lookup, where one
                            // column name may occur in several tables.
                            bool evaluateForSelect = oSql != null && oSql.IsJoinQuery();
                            if (!map.ContainsKey(sqlCol)) {
                                ColumnInfoCollection mm = new ColumnInfoCollection(set.GetMetadata());
                                string tName = null;
                                if (evaluateForSelect) {
                                    tName = sqlCol.GetTableName();
                                }
                                string cName = sqlCol.GetColumnName();
                                string alias;
                                // The alias helps matching only when the source resolves aliases.
                                if (MySqlProviderOptions.OptionBuilder.GetConfigAsBoolean(DbOptions.SourceResolvesAliases, false)) {
                                    alias = sqlCol.GetAlias();
                                } else {
                                    alias = null;
                                }
                                cIndex = mm.FindColumnIndexFull(tName, cName, alias);
                                map.Put(sqlCol, cIndex);
                            } else {
                                cIndex = map.Get(sqlCol);
                            }
                            // An unmatched column reads as null, not an error.
                            if (cIndex <= -1)
                            {
                                m1 = null;
                            }
                            else
                            {
                                m1 = set.GetValue(cIndex);
                            }
                            
                        }
                        catch (Exception e) {
                            // Any read failure is rethrown as ProviderException with the formatted
                            // message.
                            throw new ProviderException("", ExceptionFormatter.GetMessage(e));
                        }
                    } else {
                        m1 = null;
                    }
                }
                else
                {
                    m1 = null;
                }
            
            return m1;
		}

		/// <summary>
		/// This method is used when one or more arguments are columns in the result sets
		/// or even formuals within each other.
		/// </summary>
		/// <param name="expr">
		/// argument expression of the formula</param>
		/// <returns>resolved value</returns>
		private static object ResolveArgument(object expr, FormulaEvaluator f, object data, ColumnInfoCollection _realCols) {
			if (expr is SqlFormulaColumn)
			{
				// The nested evaluator is validated again and has its own index cache.
				return EvaluateFormula(Create(f.connection, f.parseOption, f.oSql, (SqlFormulaColumn)expr, f.RefQueryTableName, f._realCols, f.mSearch), data);
			}
			if (expr is SqlColumn)
			{
				if (data == null)
				{
					throw new ProviderException("Formula", "This function is result dependent and cannot be evaluated statically.");
				}
				SqlColumn sqlcol = (SqlColumn)expr;
				SqlStatement s = f.GetStatement();
				if (s != null)
				{
					// The statement's resolved column, with its table and alias, is preferred over
					// the argument as written.
					SqlColumn col = s.GetResolvedColumn(sqlcol.GetTableName(), sqlcol.GetColumnName());
					if (col != null)
					{
						sqlcol = col;
					}
				}
				return ResolveColumnValue(f.locationMap, data, (SqlStatement)f.oSql, sqlcol, _realCols);
			}
			if (expr is SqlToken)
			{
				// A token gives its stored value unchanged.
				return ((SqlToken)expr).p;
			}
			if (expr is SqlConditionNode)
			{
				// a condition (CASE WHEN ...) over the row: its columns take the row's values
				SqlValue condition = BindCondition((SqlExpression)expr, f, data, _realCols).Evaluate();
				// A NULL condition result becomes null; anything else a bool.
				return condition.GetValueType() == SqlValueType.NULL ? null : (object)condition.GetValueAsBool(false);
			}
			if (expr is SqlOperationExpression)
			{
				SqlOperationExpression operation = (SqlOperationExpression)expr;
				SqlExpression left = operation.GetLeft();
				// Column and nested operation operands are resolved for the row and wrapped as
				// literals typed by their runtime type; other operands stay as they are.
				if ((null != left && left is SqlColumn) || left is SqlOperationExpression)
				{
					object v = ResolveArgument(operation.GetLeft(), f, data, _realCols);
					if (null == v)
					{
						left = new SqlValueExpression(SqlValueType.NULL, null);
					}
					else
					{
						// Strings and bools keep their type; every other value is tagged NUMBER.
						if (v is string)
						{
							left = new SqlValueExpression(SqlValueType.STRING, v + "");
						}
						else
						{
							if (v is bool)
							{
								left = new SqlValueExpression(SqlValueType.BOOLEAN, v + "");
							}
							else
							{
								left = new SqlValueExpression(SqlValueType.NUMBER, v + "");
							}
						}
					}
				}
				SqlExpression right = operation.GetRight();
				if ((null != right && right is SqlColumn) || right is SqlOperationExpression)
				{
					object v = ResolveArgument(operation.GetRight(), f, data, _realCols);
					if (null == v)
					{
						right = new SqlValueExpression(SqlValueType.NULL, null);
					}
					else
					{
						right = new SqlValueExpression(v is string ? SqlValueType.STRING : v is bool ? SqlValueType.BOOLEAN : SqlValueType.NUMBER, v + "");
					}
				}
				try {
                    // With price 10 in price * 2, the left side becomes NUMBER 10 and the result
                    // is returned as the double 20.0.
                    SqlValue sqlValue = new SqlOperationExpression(operation.GetOperator(), left, right).Evaluate();
                    SqlValueType type = sqlValue.GetValueType();
                    if (type == SqlValueType.NULL) {
                        return null;
                    }
                    if (type == SqlValueType.NUMBER) {
                        return sqlValue.GetValueAsDouble(0D);
                    }
                    if (type == SqlValueType.BOOLEAN) {
                        return sqlValue.GetValueAsBool(false);
                    }
                    return sqlValue.GetValueAsString(null);
                } catch (Exception e) {
                    throw new ProviderException("", ExceptionFormatter.GetMessage(e));
                }
			}
			else
			{
				// Other evaluatable expressions are returned as strings; anything else falls
				// through to null.
				if (expr is SqlExpression && ((SqlExpression)expr).IsEvaluatable())
				{
					try
					{
						return ((SqlExpression)expr).Evaluate().GetValueAsString(null);
					}
					catch (Exception ex)
					{
						throw new ProviderException("", ExceptionFormatter.GetMessage(ex));
					}
				}
			}
            return null;
        }

        /// <summary>
        /// Rebuilds a condition tree bottom up, replacing column and operation leaves by literals
        /// of the row's values, formatted with the invariant culture; other leaves are kept.
        /// </summary>
        private static SqlExpression BindCondition(SqlExpression expr, FormulaEvaluator f, object data, ColumnInfoCollection _realCols) {
            if (expr is SqlCriteria) {
                SqlCriteria c = (SqlCriteria)expr;
                return new SqlCriteria(BindCondition(c.GetLeft(), f, data, _realCols), c.GetOperator(), c.GetCustomOp(), BindCondition(c.GetRight(), f, data, _realCols), c.GetEscape());
            }
            if (expr is SqlCondition) {
                SqlCondition c = (SqlCondition)expr;
                return new SqlCondition(BindCondition(c.GetLeft(), f, data, _realCols), c.GetLogicOp(), BindCondition(c.GetRight(), f, data, _realCols));
            }
            if (expr is SqlConditionNot) {
                return new SqlConditionNot(BindCondition(((SqlConditionNot)expr).GetCondition(), f, data, _realCols));
            }
            if (!(expr is SqlColumn) && !(expr is SqlOperationExpression)) {
                return expr;
            }
            object v = ResolveArgument(expr, f, data, _realCols);
            return new SqlValueExpression(v is string ? SqlValueType.STRING : v is bool ? SqlValueType.BOOLEAN : SqlValueType.NUMBER, v == null ? null : Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Resolves all arguments of the formula and passes them to its function.
        /// </summary>
        private static object EvaluateFormula(FormulaEvaluator a, object Data) {
            // No resolver or no function gives null.
            if (a != null && a.mResolver != null)
			{
				ExpressionList<object> lst =  new ExpressionList<object>();
				IFunction fn = a.GetFunction();
				if (fn != null)
				{
					// A ScalarFunction gets the evaluator and the raw row before its parameters:
					// for (a, b) it receives [evaluator, row, a, b], other functions just [a, b].
					if (fn is ScalarFunction)
					{
						lst.Add(a);
						lst.Add(Data);
					}
					ColumnInfoCollection rr = a.GetColumnMap();
					SqlFormulaColumn fcol = a.GetColumn();
					int curOffset = fcol.GetParameters().Size();
					for (int i = 0; i < curOffset; i++)
					{
						SqlExpression consExpr = fcol.GetParameters().Get(i);
						lst.Add(ResolveArgument(consExpr, a, Data, rr));
					}
					object[] toProcess =  lst.ToTypedArray(typeof(object));
					return fn.Evaluate(toProcess);
				}
				return null;
			}
            return null;
        }

        /// <summary>
        /// With UseInternalName on and the column known, the internalcolumnname extra info replaces
        /// the name; an empty value or any exception keeps the given name.
        /// </summary>
        private static string ResolveInternalColumnName(string ColName, ColumnInfoCollection columnMap) {
            string name = ColName;
            if (MySqlProviderOptions.OptionBuilder.GetConfigAsBoolean(DbOptions.UseInternalName) && columnMap != null) {
                try {
                    if (columnMap.HasColumn(null, ColName)) {
                        name = columnMap.GetExtraInfo2(ColName, "internalcolumnname");
                    }
                    if (name == null || name.Length <= 0) {
                        name = ColName;
                    }
                } catch (Exception) {}
            }
            return name;
        }
    }
}
