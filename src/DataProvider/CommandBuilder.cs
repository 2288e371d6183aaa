/*
 * Turns a parsed SQL statement and its query parameters into a HeaderCollection of name-to-value
 * entries. For ordinary statements it walks the column list and the criteria tree, takes each
 * value from a bound parameter, a literal or a value list, and stores it under a key shaped by
 * configuration options. For command type 4 or stored procedures it maps each named parameter
 * straight to its value. BuildParameters must run first, since it sets the parser and the
 * mapped-name counter the helpers read.
 */
using System;
using System.Collections.Generic;

namespace DataProvider {
	internal class CommandBuilder {
		private BaseConnection connection;
		private EvdeFen.Sql.SqlParser parser;
		private HeaderCollection values;
		private int mappedIndex;
		public CommandBuilder(BaseConnection conn) {
			connection = conn;
			values = new HeaderCollection();
		}

		public HeaderCollection BuildParameters(EvdeFen.Sql.SqlParser sqlParser, int commandType, ExpressionList<EvdeFen.Sql.QueryParameter> parameters) {
			parser = sqlParser;
			mappedIndex = 1;
			values = new HeaderCollection();
			int statementKind = 0;
			// Command type 4 and stored procedures skip statement analysis. Otherwise the
			// statement type picks a kind: 1 insert or upsert, 2 update, 3 delete, 4 get-deleted;
			// any other parsed type stays 0, which keeps its columns out of the map but still
			// collects its criteria.
			if (commandType != 4 && !parser.IsStoredProcedure()) {
				if (parser.GetStatementType() == EvdeFen.Sql.StatementType.UNPARSED) {
					throw ErrorFactory3.Create("ConnectionException", "Invalid statement for the command type specified.", new Object[0]);
				} else if (parser.GetStatementType() == EvdeFen.Sql.StatementType.UPDATE) {
					statementKind = 2;
				} else if (parser.GetStatementType() == EvdeFen.Sql.StatementType.INSERT || parser.GetStatementType() == EvdeFen.Sql.StatementType.UPSERT) {
					statementKind = 1;
				} else if (parser.GetStatementType() == EvdeFen.Sql.StatementType.DELETE) {
					statementKind = 3;
				} else if (parser.GetStatementType() == EvdeFen.Sql.StatementType.GETDELETED) {
					statementKind = 4;
				}
				if (parser.GetStatement() != null) {
					CollectStatementValues(values, parser.GetStatement(), parameters, statementKind);
				}
			} else {
				values = BuildParameterMap(parameters);
			}
			HeaderCollection result = values;
			return result;
		}

		private void CollectStatementValues(HeaderCollection map, EvdeFen.Sql.SqlStatement statement, ExpressionList<EvdeFen.Sql.QueryParameter> parameters, int statementKind) {
			bool insertWithSelect = statement is EvdeFen.Sql.SqlInsertStatement && ((EvdeFen.Sql.SqlInsertStatement)statement).GetSelect() != null;
			bool updateWithSelect = statement is EvdeFen.Sql.SqlUpdateStatement && ((EvdeFen.Sql.SqlUpdateStatement)statement).GetSelect() != null;
			bool deleteWithSelect = statement is EvdeFen.Sql.SqlDeleteStatement && ((EvdeFen.Sql.SqlDeleteStatement)statement).GetSelect() != null;
			// Statements fed by a SELECT contribute nothing, neither columns nor criteria.
			if (insertWithSelect || updateWithSelect || deleteWithSelect) {
				return;
			}
			if (statement.GetColumns() != null && statementKind != 0) {
				foreach (EvdeFen.Sql.SqlColumn column in statement.GetColumns()) {
					if (column is EvdeFen.Sql.SqlGeneralColumn) {
						// Columns pass allowMultiple true, so a repeated column name gathers its
						// values into a list instead of overwriting.
						AddColumnValue(map, (EvdeFen.Sql.SqlGeneralColumn)column, null, parameters, true);
					}
				}
			}
			if (statement.GetCriteria() != null) {
				CollectCriteriaValues(map, statement.GetCriteria(), parameters);
			}
		}

		private void CollectCriteriaValues(HeaderCollection map, EvdeFen.Sql.SqlExpression expression, ExpressionList<EvdeFen.Sql.QueryParameter> parameters) {
			// NOT is looked through, so a negated condition adds its values like a plain one;
			// binary conditions recurse into both sides; a comparison adds a value only when its
			// left side is a plain column.
			if (expression is EvdeFen.Sql.SqlConditionNot) {
				CollectCriteriaValues(map, ((EvdeFen.Sql.SqlConditionNot)expression).GetCondition(), parameters);
				return;
			}
			if (expression is EvdeFen.Sql.SqlCriteria) {
				if (((EvdeFen.Sql.SqlCriteria)expression).GetLeft() is EvdeFen.Sql.SqlGeneralColumn) {
					AddColumnValue(map, (EvdeFen.Sql.SqlGeneralColumn)((EvdeFen.Sql.SqlCriteria)expression).GetLeft(), ((EvdeFen.Sql.SqlCriteria)expression).GetRight(), parameters, false);
				}
			} else if (expression is EvdeFen.Sql.SqlCondition) {
				CollectCriteriaValues(map, ((EvdeFen.Sql.SqlCondition)expression).GetLeft(), parameters);
				CollectCriteriaValues(map, ((EvdeFen.Sql.SqlCondition)expression).GetRight(), parameters);
			}
		}

		private void AddColumnValue(HeaderCollection map, EvdeFen.Sql.SqlGeneralColumn column, EvdeFen.Sql.SqlExpression valueExpr, ExpressionList<EvdeFen.Sql.QueryParameter> parameters, bool allowMultiple) {
			// With no right-hand expression, as for insert or update columns, the value comes from
			// the column itself.
			string tableName = parser.GetStatement().GetTableName().ToLower();
			String columnName = column.GetColumnName();
			if (valueExpr == null) {
				valueExpr = column.GetValueExpr();
			}
			string targetName = columnName;
			// With internal names enabled, the table's column metadata may supply an internal
			// column name for the base name (the text before '#'); an empty or missing one falls
			// back to the name as written.
			if (MySqlProviderOptions.OptionBuilder.GetConfigAsBoolean(EvdeFen.Sql.DbOptions.UseInternalName)) {
				ColumnInfoCollection columns = connection.FilterColumns(null, null, tableName, false, true);
				String baseName = StripSuffix(columnName);
				if (columns.ContainsName(baseName)) {
					targetName = columns.GetExtraInfo2(baseName, "internalcolumnname");
				}
				if (targetName == null || targetName.Length <= 0) {
					targetName = columnName;
				}
			}
			if (ExpressionEvaluator.IsParameter(valueExpr)) {
				EvdeFen.Sql.QueryParameter parameter = FindParameter(parameters, ((EvdeFen.Sql.SqlValueExpression)valueExpr).GetParameterName());
				// A parameter is used only when it is found, holds a value, and the column name is
				// not yet a key in the map; otherwise the column adds nothing.
				if (parameter != null && parameter.GetOriginalValue() != null && !map.ContainsKey(columnName)) {
					PutValue(map, targetName, parameter.GetValueAsString(connection.GetSettings().GetValueFormat()), allowMultiple);
				}
			} else if (valueExpr is EvdeFen.Sql.SqlExpressionList) {
				// A value list becomes parenthesized text: strings and datetimes are quoted with
				// inner quotes doubled, other values are written bare. For example the literals 5
				// and O'Brien give (5,'O''Brien').
				SqlTextBuilder text = new SqlTextBuilder();
				EvdeFen.Sql.SqlExpression[] items = ((EvdeFen.Sql.SqlExpressionList)valueExpr).GetExprList();
				for (int index = 0; index < items.Length; index++) {
					EvdeFen.Sql.SqlExpression item = items[index];
					if (text.Length() > 0) {
						text.Append(",");
					}
					EvdeFen.Sql.SqlValueType valueType = EvdeFen.Sql.SqlValueType.UNKNOWN;
					String valueText = "";
					if (ExpressionEvaluator.IsParameter(item)) {
						EvdeFen.Sql.QueryParameter parameter = FindParameter(parameters, ((EvdeFen.Sql.SqlValueExpression)item).GetParameterName());
						// An unusable parameter leaves an empty slot, so the list keeps its comma,
						// as in (5,).
						if (parameter != null && parameter.GetOriginalValue() != null && !map.ContainsKey(columnName)) {
							valueType = EvdeFen.Sql.SqlValue.TypeOf(parameter.GetOriginalValue());
							valueText = parameter.GetValueAsString(connection.GetSettings().GetValueFormat());
						}
					} else {
						EvdeFen.Sql.SqlValue value = item.Evaluate();
						valueType = value.GetValueType();
						valueText = value.GetValueAsString("");
					}
					if (valueType == EvdeFen.Sql.SqlValueType.STRING || valueType == EvdeFen.Sql.SqlValueType.DATETIME) {
						text.Append("'").Append(valueText.Replace("'", "''")).Append("'");
					} else {
						text.Append(valueText);
					}
				}
				PutValue(map, targetName, "(" + text.ToString() + ")", allowMultiple);
			} else if (valueExpr is EvdeFen.Sql.SqlValueExpression) {
				EvdeFen.Sql.SqlValue value = valueExpr == null ? null : valueExpr.Evaluate();
				if (value != null && value.GetValueType() != EvdeFen.Sql.SqlValueType.NULL) {
					string valueText = value.GetValueAsString(null);
					PutValue(map, targetName, valueText, allowMultiple);
				}
			}
		}

		private static EvdeFen.Sql.QueryParameter FindParameter(ExpressionList<EvdeFen.Sql.QueryParameter> parameters, String name) {
			EvdeFen.Sql.QueryParameter parameter = SqlUtilities.FindParameterByName(parameters, name);
			return parameter;
		}

		/// <summary>
		/// Everything from the first '#' on is dropped: Name#2 becomes Name, and a name without '#'
		/// is returned unchanged.
		/// </summary>
		private static String StripSuffix(String name) {
			string result;
			if (name.Contains("#")) {
				result = StringHelper.Substring(name, 0, name.IndexOf('#'));
			} else {
				result = name;
			}
			return result;
		}

		public HeaderCollection BuildParameterMap(ExpressionList<EvdeFen.Sql.QueryParameter> parameters) {
			HeaderCollection map = new HeaderCollection();
			// Parameters without a name or without a value are left out; a null list yields an
			// empty map.
			for (int index = 0; parameters != null && index < parameters.GetCount(); index++) {
				EvdeFen.Sql.QueryParameter parameter = parameters.GetItem(index);
				if (parameter.GetName() == null || parameter.GetOriginalValue() == null) {
					continue;
				}
				map.Put(parameter.GetName(), parameter.GetValueAsString(connection.GetSettings().GetValueFormat()));
			}
			HeaderCollection result = map;
			return result;
		}

		private void PutValue(HeaderCollection map, String name, String value, bool allowMultiple) {
			string key;
			// Flexible schema keeps the full name as the key; otherwise any '#' suffix is dropped.
			if (MySqlProviderOptions.OptionBuilder.GetConfigAsBoolean(EvdeFen.Sql.DbOptions.FlexibleSchema)) {
				key = name;
			} else {
				key = StripSuffix(name);
			}
			bool useMappedInput = MySqlProviderOptions.OptionBuilder.GetConfigAsBoolean(EvdeFen.Sql.DbOptions.UseMappedInput);
			// Mapped input records the real key under map:mappednameN and stores the value under
			// mappednameN; the counter restarts at 1 in each BuildParameters call, so the first
			// value goes to mappedname1.
			if (useMappedInput) {
				map.Put("map:mappedname" + mappedIndex, key);
				key = "mappedname" + mappedIndex++;
			}
			// For a repeated key with allowMultiple, a single string becomes a two-item list and
			// an existing list grows; without allowMultiple the newer value replaces the old one.
			if (map.ContainsKey(key) && allowMultiple) {
				object existing = map.Get(key);
				if (existing is ExpressionList<string>) {
					((ExpressionList<string>)existing).Add(value);
				} else {
					String single = (string)existing;
					map.Remove(key);
					ExpressionList<String> list = new ExpressionList<string>();
					list.Add(single);
					list.Add(value);
					map.Put(key, list);
				}
			} else {
				map.Put(key, value);
			}
			return;
		}
	}
}
