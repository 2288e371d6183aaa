/*
 * Wraps another data access object. Metadata and transaction calls go through overridable Core
 * methods, which default to the wrapped object. SetConnection passes the connection on, stores it,
 * and registers aggregate and client-side functions on it. ExecuteQuery runs qualifying SELECTs
 * itself through CachedResultSet and sends other queries to the wrapped object. When the wrapped
 * object is itself a node, CreateNode and query execution are handed down to it. SetConnection
 * must run before CreateNode or execution, because both pass the stored connection on.
 */
using System;
using EvdeFen.Sql;
using System.Data;

namespace DataProvider
{
	internal class DataAccessNode : IDataAccessNode, IDataAccess, IDataNode
	{
		private IDataAccess wps;
		/// <summary>
		/// Exposes the wrapped data access object.
		/// </summary>
		internal IDataAccess InnerAccess { get { return wps; } }
		private IDataConnection conn;
		private bool isNodeSourceChild;
		private IDataNode parent;
		/// <summary>
		/// Wires the wrapped object's parent to this node. A null argument fails at the SetParent
		/// call, before the assertion is reached.
		/// </summary>
		public DataAccessNode(IDataAccess _wps)
		{
			this.wps = _wps;
			wps.SetParent(this);
			Assertion.Assert(this.wps != null, "You should pass data source instance to ExecModel c-tor");
			Assertion.Assert(this.wps != this, "When class is inherited, you cannot use 'this' instance as argument value in c-tor. You should override ExecModel methods instead.");
			// True when the wrapped object is itself a node. Creation and querying are then handed
			// down, and local SELECT execution is refused.
			this.isNodeSourceChild = wps is IDataAccessNode;
		}
		/// <summary>
		/// For subclasses with no wrapped object. They must override the Core methods, whose
		/// assertions fail otherwise.
		/// </summary>
		protected DataAccessNode()
		{
			this.wps = null;
		}
		public virtual IQueryState CreateNode(bool onlyDistinct, int fields, int tables, int where, int groupOrderBy, SqlTable query, int depth, JoinType joinType)
		{
			// A nested node builds the state itself. Otherwise a SqlPagedCursor is built over this
			// node's connection and wrapped object.
			IQueryState exec = this.isNodeSourceChild ? (IQueryState) (((IDataAccessNode) wps).CreateNode(onlyDistinct, fields, tables, where, groupOrderBy, query, depth, joinType)) : new SqlPagedCursor(this.conn, this, wps, onlyDistinct, fields, tables, where, groupOrderBy, query, depth, joinType);
			return exec;
		}
		public void SetParent(IDataNode node)
		{
			this.parent = node;
		}
		public IDataNode GetParent()
		{
			IDataNode result = parent;
			return result;
		}
		/// <summary>
		/// Each call registers the aggregate and extra functions again on the new connection.
		/// </summary>
		public virtual void SetConnection(IDataConnection conn)
		{
			if (this.wps != null)
			{
				wps.SetConnection(conn);
			}
			this.conn = conn;
			this.conn.RegisterFunction(new CountFunction());
			this.conn.RegisterFunction(new AvgFunction());
			this.conn.RegisterFunction(new SumFunction());
			this.conn.RegisterFunction(new MinFunction());
			this.conn.RegisterFunction(new MaxFunction());
			// Client-side functions the server lacks (MySQL namesakes stay with the server: see MySqlProviderOptions' function lists)
			foreach (IFunction function in new IFunction[] { new Atan2Function(), new CharIndexFunction(), new DateAddFunction() }) this.conn.RegisterFunction(function);
		}
		public virtual void Connect()
		{
			wps.Connect();
		}
		public virtual void Disconnect()
		{
			wps.Disconnect();
		}
		/// <summary>
		/// Only SqlSelectStatement is accepted, and only when the wrapped object is not a node. The
		/// result is opened from the statement with no SQLQuery set.
		/// </summary>
		internal IResultSet ExecuteStatement(SqlQueryStatement query, ExpressionList<QueryParameter> parameters, int startIndex)
		{
			bool ian = !QueryKindChecks.IsSelectStatement(query) || this.isNodeSourceChild;
			if (ian)
			{
				throw new Exception("Provider doesn't support query from: " + query.GetTableName());
			}
			CachedResultSet result = new CachedResultSet(this.conn, this, wps, parameters);
			result.SetQuery(null);
			result.OpenResult(query);
			return result;
		}
		/// <summary>
		/// A qualifying SELECT is executed locally and cached. Anything else goes to the wrapped
		/// object, and it throws when there is none.
		/// </summary>
		public IResultSet ExecuteQuery(SQLQuery query, ExpressionList<QueryParameter> parameters, int startIndex)
		{
			IResultSet resultSet;
			bool isSupported = QueryKindChecks.IsSelectQuery(query) && !this.isNodeSourceChild;
			if (!isSupported)
			{
				isSupported = !(wps == null);
				if (!isSupported)
				{
					throw new Exception("Provider doesn't support query: " + query.GetQuery().GetOriginal());
				}
				resultSet = wps.ExecuteQuery(query, parameters, startIndex);
			}
			else
			{
				CachedResultSet cached = new CachedResultSet(this.conn, this, wps, parameters);
				cached.SetQuery(query);
				cached.ExecuteSelect();
				resultSet = cached;
			}
			return resultSet;
		}
		/// <summary>
		/// Always returns null.
		/// </summary>
		public IResultSet PrepareQuery(SQLQuery query)
		{
			IResultSet ff = null;
			return ff;
		}
		public DbOption GetDbOption()
		{
			DbOption result = GetDbOptionCore();
			return result;
		}
		public TableInfo[] GetViews(string catalog, string schema)
		{
			TableInfo[] result = GetViewsCore(catalog, schema);
			return result;
		}
		public string[] GetCatalogs()
		{
			string[] result = GetCatalogsCore();
			return result;
		}
		public SchemaInfo[] GetSchemas(string catalog)
		{
			SchemaInfo[] result = GetSchemasCore(catalog);
			return result;
		}
		public void TestConnection()
		{
			TestConnectionCore();
		}
		public bool GetAutoCommit()
		{
			bool autoCommit = GetAutoCommitCore();
			return autoCommit;
		}
		public void SetAutoCommit(bool val)
		{
			SetAutoCommitCore(val);
		}
		public void BeginTransaction()
		{
			BeginTransactionCore();
		}
		public void CommitTransaction()
		{
			CommitTransactionCore();
		}
		public void RollbackTransaction()
		{
			RollbackTransactionCore();
		}
		public int GetIsolationLevel()
		{
			int isolationLevel = GetIsolationLevelCore();
			return isolationLevel;
		}
		public void SetIsolationLevel(int val)
		{
			SetIsolationLevelCore(val);
		}
		public TableInfo[] GetTables(string catalog, string schema)
		{
			TableInfo[] result = GetTablesCore(catalog, schema);
			return result;
		}
		public ColumnInfo[] GetColumns(string catalog, string schema, string table)
		{
			ColumnInfo[] result = GetColumnsCore(catalog, schema, table);
			return result;
		}
		public SpInfo[] GetProcedures(string catalog, string schema)
		{
			SpInfo[] result = this.GetProceduresCore(catalog, schema);
			return result;
		}
		public SpParameterInfo[] GetProcedureParameters(string catalog, string schema, string spName)
		{
			SpParameterInfo[] result = this.GetProcedureParametersCore(catalog, schema, spName);
			return result;
		}
		protected virtual DbOption GetDbOptionCore()
		{
			// Each Core method below asserts that a wrapped object exists before delegating to it.
			Assertion.Assert(this.wps != null, "You should override the method: onGetDbOption");
			DbOption result = wps.GetDbOption();
			return result;
		}
		protected virtual bool GetAutoCommitCore()
		{
			Assertion.Assert(this.wps != null, "You should override the method: onGetAutoCommit");
			bool res = wps.GetAutoCommit();
			return res;
		}
		protected virtual void SetAutoCommitCore(bool val)
		{
			Assertion.Assert(this.wps != null, "You should override the method: onSetAutoCommit");
			wps.SetAutoCommit(val);
		}
		protected virtual void BeginTransactionCore()
		{
			Assertion.Assert(this.wps != null, "You should override the method: onBeginTransaction");
			wps.BeginTransaction();
		}
		protected virtual void CommitTransactionCore()
		{
			Assertion.Assert(this.wps != null, "You should override the method: onCommitTransaction");
			wps.CommitTransaction();
		}
		protected virtual void RollbackTransactionCore()
		{
			Assertion.Assert(this.wps != null, "You should override the method: onRollbackTransaction");
			wps.RollbackTransaction();
		}
		protected virtual int GetIsolationLevelCore()
		{
			Assertion.Assert(this.wps != null, "You should override the method: onGetIsolationLevel");
			int res = wps.GetIsolationLevel();
			return res;
		}
		protected virtual void SetIsolationLevelCore(int val)
		{
			Assertion.Assert(this.wps != null, "You should override the method: onSetIsolationLevel");
			wps.SetIsolationLevel(val);
		}
		protected virtual TableInfo[] GetTablesCore(string catalog, string schema)
		{
			Assertion.Assert(this.wps != null, "You should override the method: onGetTables");
			TableInfo[] tables = wps.GetTables(catalog, schema);
			return tables;
		}
		protected virtual ColumnInfo[] GetColumnsCore(string catalog, string schema, string table)
		{
			Assertion.Assert(this.wps != null, "You should override the method: onGetColumns");
			ColumnInfo[] columns = wps.GetColumns(catalog, schema, table);
			return columns;
		}
		protected virtual SpInfo[] GetProceduresCore(string catalog, string schema)
		{
			Assertion.Assert(this.wps != null, "You should override the method: onGetProcedures");
			SpInfo[] aps = wps.GetProcedures(catalog, schema);
			return aps;
		}
		protected virtual SpParameterInfo[] GetProcedureParametersCore(string catalog, string schema, string spName)
		{
			Assertion.Assert(this.wps != null, "You should override the method: onGetProcedureParameters");
			SpParameterInfo[] pis = wps.GetProcedureParameters(catalog, schema, spName);
			return pis;
		}
		public virtual TableInfo[] GetViewsCore(string catalog, string schema)
		{
			Assertion.Assert(this.wps != null, "You should override the method: onGetViews");
			TableInfo[] res = wps.GetViews(catalog, schema);
			return res;
		}
		public virtual string[] GetCatalogsCore()
		{
			// Unlike the methods above, this and the next two have no assertion, so a missing
			// wrapped object fails on dereference.
			string[] res = wps.GetCatalogs();
			return res;
		}
		public virtual SchemaInfo[] GetSchemasCore(string catalog)
		{
			SchemaInfo[] res = wps.GetSchemas(catalog);
			return res;
		}
		public virtual void TestConnectionCore()
		{
			wps.TestConnection();
		}
		private sealed class QueryKindChecks
		{
			/// <summary>
			/// Local execution needs a SELECT with a source table, and no ORDER BY item that is a
			/// formula column from the select list. Otherwise the query goes to the wrapped object.
			/// </summary>
			public static bool IsSelectQuery(SQLQuery query)
			{
				bool result;
				bool isSelect = ((Enum) query.GetQuery().GetStatementType()).CompareTo(EvdeFen.Sql.StatementType.SELECT) == 0 && query.GetQuery().GetSelect().GetTable() != null;
				// ORDER BY the alias of a select-list formula (an aggregate above all): the engine sorts by columns and group keys only, the server sorts it
				if (isSelect) foreach (SqlOrderSpec spec in query.GetQuery().GetSelect().GetOrderBy()) isSelect = isSelect && !(spec.GetExpr() is SqlFormulaColumn && query.GetQuery().GetSelect().GetColumns().IndexOf((SqlColumn)spec.GetExpr()) >= 0);
				if (!isSelect)
				{
					result = false;
				}
				else
				{
					result = true;
				}
				return result;
			}
			public static bool IsSelectStatement(SqlQueryStatement query)
			{
				bool result = query is SqlSelectStatement;
				return result;
			}
		}
	}
}
