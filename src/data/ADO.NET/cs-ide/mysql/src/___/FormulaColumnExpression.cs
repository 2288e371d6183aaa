// A formula column whose function the server evaluates: it is sent in the table's column list and read back like a column.
using EvdeFen.Sql;

namespace DataProvider {
	internal sealed class FormulaColumnExpression : ColumnNode {
		private SqlFormulaColumn formula;

		internal FormulaColumnExpression(SqlFormulaColumn formula, IExprNode parent, SqlTable table)
			: base(formula, AliasOf(formula), table, AliasOf(formula), null, parent) {
			this.formula = formula;
		}

		private FormulaColumnExpression(SelectResolver.ColumnIndex.ColumnEntry entry, FormulaColumnExpression source, int position, int rowIndex)
			: base(entry, source, position, rowIndex) {
			formula = source.formula;
		}

		private static string AliasOf(SqlFormulaColumn formula) {
			string alias = formula.GetAlias();
			return StringUtil.IsNullOrEmpty(alias) ? SqlUtilities.BuildFormulaAlias(formula) : alias;
		}

		public override bool HasExpression() { return false; }

		protected override ColumnNodeBase CreateCopy(int position, SelectResolver.ColumnIndex.ColumnEntry entry) {
			return new FormulaColumnExpression(entry, this, position, GetRowIndex());
		}

		public override string ToSqlText() {
			return SqlBuilder.CreateBuilder().BuildExpr(formula) + " AS [" + GetColumnAlias() + "]";
		}
	}
}
