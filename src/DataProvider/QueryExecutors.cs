// Visitors passed to SelectResolver.Accept<T>: the first plans the query, the second opens the chain of table cursors.
using EvdeFen.Sql;

namespace DataProvider {
	internal sealed class RootQueryExecutor : IMapper<IQueryPlanner, IDataConnection> {
		private SqlQueryBuilder planner = new SqlQueryBuilder();

		public RootQueryExecutor(IDataConnection connection) { }

		public IQueryPlanner Execute222(IAcceptor<IDataConnection> node, IDataConnection connection) {
			StatementNode<IDataConnection> statement = (StatementNode<IDataConnection>)node;
			statement.DescribeTables(planner);
			if (node.GetInner() == null) statement.ProcessChildren(0, planner);
			return planner;
		}

		public IQueryPlanner GetResult() { return planner; }
	}

	internal sealed class JoinChainExecutor : IMapper<IQueryState, IDataConnection> {
		private IDataAccessNode dataAccessNode;
		private IQueryPlanner planner;
		private int fetchSize;
		private int pageSize;
		private IQueryState result;

		public JoinChainExecutor(IDataConnection connection, IDataAccessNode dataAccessNode, IQueryPlanner planner, int fetchSize, int pageSize) {
			this.dataAccessNode = dataAccessNode;
			this.planner = planner;
			this.fetchSize = fetchSize;
			this.pageSize = pageSize;
		}

		public IQueryState Execute222(IAcceptor<IDataConnection> node, IDataConnection connection) {
			SqlSelectStatement statement = (SqlSelectStatement)((StatementNode<IDataConnection>)node).GetStatement();
			int level = 0;
			for (IAcceptor<IDataConnection> inner = node.GetInner(); inner != null; inner = inner.GetInner()) level++;
			ExpressionList<SqlTable> tables = planner.GetTables(level);
			int limit = statement.GetLimit(), offset = statement.GetOffset();
			IQueryState previous = null;
			for (int i = 0; i < tables.GetCount(); i++) {
				JoinType joinType = i == 0 ? JoinType.NONE : tables.GetItem(i - 1).GetJoin().GetJoinType();
				IQueryState state = dataAccessNode.CreateNode(statement.IsDistinct(), fetchSize, pageSize, limit, offset, tables.GetItem(i), i, joinType);
				if (previous == null) result = state; else previous.SetNextStage(state);
				previous = state;
			}
			result.Open(planner, 0);
			return result;
		}

		public IQueryState GetResult() { return result; }
	}
}
