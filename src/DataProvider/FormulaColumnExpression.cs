// A function the server evaluates, or an arithmetic expression: sent in its table's column list and read back like a column.
using EvdeFen.Sql;

namespace DataProvider {
	internal sealed class FormulaColumnExpression : ColumnNode {
		private SqlExpression expr;

		internal FormulaColumnExpression(SqlExpression expr, string alias, IExprNode parent, SqlTable table)
			: base(expr, AliasOf(expr, alias), table, AliasOf(expr, alias), null, parent) {
			this.expr = expr;
		}

		private FormulaColumnExpression(SelectResolver.ColumnIndex.ColumnEntry entry, FormulaColumnExpression source, int position, int rowIndex)
			: base(entry, source, position, rowIndex) {
			expr = source.expr;
		}

		private static string AliasOf(SqlExpression expr, string alias) {
			if (!StringUtil.IsNullOrEmpty(alias)) return alias;
			return expr is SqlFormulaColumn ? SqlUtilities.BuildFormulaAlias((SqlFormulaColumn)expr) : SqlBuilder.CreateBuilder().BuildExpr(expr);
		}

		public override bool HasExpression() { return false; }

		protected override ColumnNodeBase CreateCopy(int position, SelectResolver.ColumnIndex.ColumnEntry entry) {
			return new FormulaColumnExpression(entry, this, position, GetRowIndex());
		}

		public override string ToSqlText() {
			return SqlBuilder.CreateBuilder().BuildExpr(expr) + " AS [" + GetColumnAlias().Replace("]", "]]") + "]";
		}
	}
}
