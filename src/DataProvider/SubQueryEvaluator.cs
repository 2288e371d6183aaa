// A sub-query in a select list or a condition, run once through the engine: its first value, or all its values for IN.
using EvdeFen.Sql;

namespace DataProvider {
	internal sealed class SubQueryEvaluator : LiteralBase {
		private SqlSubQueryExpression expr;
		private IDataAccess dataAccess;
		private IDataConnection connection;
		private IListItem value;
		private ColumnInfo info;

		internal SubQueryEvaluator(SqlSubQueryExpression expr, IExprNode parent, IDataAccess dataAccess, IDataConnection connection) : base("EXPR", parent) {
			this.expr = expr;
			this.dataAccess = dataAccess;
			this.connection = connection;
		}

		protected override ColumnInfo CreateColumnInfo() {
			return info != null ? info : new ColumnInfo(GetDisplayName(), GetColumnAlias());
		}

		public override void ReplaceChild(IStatementNode oldChild, IStatementNode newChild) { }

		public override ExpressionList<IStatementNode> GetChildren() { return null; }

		public override bool HasExpression() { return true; }

		public override void BindParameter(IQueryContext context) {
			if (value != null) return;
			DataAccessNode node = new DataAccessNode(dataAccess);
			node.SetConnection(connection);
			ExpressionList<QueryParameter> parameters = context.GetParameters();
			IResultSet rs = node.ExecuteStatement(expr.GetQuery(), parameters == null ? new ExpressionList<QueryParameter>() : parameters, 0);
			try {
				ColumnInfo[] metadata = rs.GetMetadata();
				if (metadata.Length > 0) info = metadata[0];
				CriteriaConditionNode parent = GetParentNode() as CriteriaConditionNode;
				if (parent != null && (parent.GetComparisonType() == ComparisonType.IN || parent.GetComparisonType() == ComparisonType.NOT_IN)) {
					CompositeExpression list = new CompositeExpression("IN", this);
					while (rs.Next()) list.Add(new DataValue(rs.GetValue(0)));
					value = list;
				} else {
					value = rs.Next() ? (IListItem)new DataValue(rs.GetValue(0)) : ScalarValue.Null;
				}
			} finally {
				rs.Close();
			}
		}

		public override IListItem ResolveValue(IExprList row) { return value; }

		public override IListItem ResolveSource(IExprList row) { return value; }
	}
}
