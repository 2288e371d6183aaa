/*
 * Base SQL dialect whose hooks mostly return defaults: SQLite rebuild options, no parsed statement
 * or column, and empty text. Only the custom comparison hook does real work, matching the lexer's
 * current token against configured operators. Its nested function type marks a function as
 * evaluated on the server.
 */
using System;

namespace DataProvider {
	internal class BaseDialect : EvdeFen.Sql.IDialect {
		internal sealed class GenericFunction : SqlFunction {
			public GenericFunction(string name, int type, int minArgs, int maxArgs) : base(name, type, minArgs, maxArgs) { }
			public override bool IsEvaluatedOnServer() { return true; }
		}

		public virtual EvdeFen.Sql.RebuildOptions GetRebuildOptions() {
			EvdeFen.Sql.RebuildOptions options = EvdeFen.Sql.RebuildOptions.SQLite;
			return options;
		}

		public virtual EvdeFen.Sql.SqlStatement Parse(SqlLexer lexer) {
			EvdeFen.Sql.SqlStatement statement = null;
			return statement;
		}

		public virtual string GetCustomCompareOp(SqlLexer lexer) {
			// Operators come from configuration; when none are configured, or none equals the
			// current token, null is returned.
			string[] operators = MySqlProviderOptions.OptionBuilder.GetConfigAsStringArray(EvdeFen.Sql.DbOptions.SQLDialectCustomCompareOp);
			if (operators != null) {
				SqlToken token = lexer.GetCurrentToken();
				foreach (String op in operators) {
					if (token.Equals(op)) {
						return op;
					}
				}
			}
			return null;
		}

		public virtual EvdeFen.Sql.SqlColumn ReadColumn(SqlLexer lexer) {
			EvdeFen.Sql.SqlColumn column = null;
			return column;
		}

		public virtual string WriteColumn(EvdeFen.Sql.SqlColumn column) {
			String text = "";
			return text;
		}

		public virtual string Build(EvdeFen.Sql.SqlStatement statement) {
			String text = "";
			return text;
		}
	}
}
