/*
 * Turns a parsed SELECT statement into a tree of expression nodes and binds every column reference
 * to one of the statement's tables. GetTables builds the table list, chaining comma-separated FROM
 * tables into inner joins. It then converts the join conditions, the select list, WHERE, ORDER BY,
 * GROUP BY and HAVING, and records each bound column in a ColumnIndex keyed by table alias and
 * column alias. ProcessNode reads that index: it merges it into the inner resolver's index,
 * expanding "*" entries, rejects "*" where it is not allowed, and hands the per-table column
 * groups to the planner. ColumnIndex stores a ColumnEntry per key, and each added node is replaced
 * in its parent by a derived copy.
 */
using System;
using System.Collections.Generic;
using EvdeFen.Sql;

namespace DataProvider {
	/// <summary>
	/// Represents a <see cref="SqlSelectStatement">query</see>.
	/// </summary>
	internal class SelectResolver : StatementNode<IDataConnection>{

		/// <summary>
		/// Handed to every SubQueryEvaluator built in _doneExpr for a sub-select.
		/// </summary>
		private IDataAccess dataAccess;

		/// <summary>
		/// Filled by registerTable through convertColumnToSql, emptied by ClearChildren, and read
		/// in ProcessNode, both for this resolver and for the resolver that has this one as its
		/// inner.
		/// </summary>
		private ColumnIndex columnIndex = new ColumnIndex();

		private static void checkIllegalPosition(IColumnNode column){
			// Climbs to the root node so the message names the whole clause rather than the nested
			// expression; the method always throws.
			IExprNode parent = column == null ? null : column.GetParentNode();
			if(parent != null){
				while(parent.GetParentNode() != null) parent = parent.GetParentNode();
			}
			throw new Exception("* cannot be put into clause " + parent.GetDisplayName());
		}

		private static void throwUnknownColumn(IColumnNode column, Exception inner){
			// A null column is reported as ".."; the clause name is added only when the column has
			// a parent.
			string name = column == null ? ".." : column.GetName2();
			IExprNode parent = column == null ? null : column.GetParentNode();
			if(parent != null){
				while(parent.GetParentNode() != null) parent = parent.GetParentNode();
				throw new Exception("Unknown column name '" + name + "'in " + parent.GetDisplayName(), inner);
			}
			throw new Exception("Unknown column name '" + name + "'", inner);
		}

		public static void ThrowDuplicateColumn(string name, SqlTable table){
			// The " for 'table'" suffix is added only when a table with a full name is given.
			throw new Exception("Column '" + name + "' was specified multiple times" + 
			                    (table == null || table.GetFullName() == null ? "" : 
			                     " for '" + table.GetFullName() + "'"));
		}

		internal SelectResolver(IDataConnection conn, IDataAccess da, SqlSelectStatement stmt, StatementNode<IDataConnection> prev)
			: base(conn, stmt, prev){

			TryClearChildren();
			this.dataAccess = da;
		} 

		protected override void ClearChildren(ExpressionList<IAcceptor<IDataConnection>> stack){
			// Clearing the child nodes also empties columnIndex, so bindings are dropped together
			// with the nodes they were made from.
			base.ClearChildren(stack);
			this.columnIndex.Clear();
		} 

		// merges the columns of the given index into the target index
		private void mergeColumnIndex(ColumnIndex cmap, ColumnIndex j, int level){
			// cmap, the inner resolver's index, is changed in place; j, this resolver's index,
			// supplies the nodes. With no inner resolver there is nothing to merge.
			if(cmap == null) return;

			// The columns are copied into a separate list first because the loop below removes and
			// adds entries in cmap.
			ExpressionList<IColumnNode> lst = new ExpressionList<IColumnNode>();

			foreach(ColumnIndex.ColumnEntry entry in cmap.Values){
				foreach(IColumnNode _tmp in entry.GetNodes())
					lst.Add(_tmp);
			}

			foreach(IColumnNode column in lst){

				string tmpColumn = column.GetName2();
				string tmpTableFullname = column.GetTable().GetName();

				// A "*" is replaced by the first non-condition node of every entry in j, with row
				// indices counting up from the star's own. Example: a star at row 5 over entries
				// A.X and A.Y yields A.X at 5 and A.Y at 6. An entry with two or more
				// non-condition nodes raises the duplicate-column error.
				if(tmpColumn.Equals("*")){
					int ptr = column.GetRowIndex();

					foreach(ColumnIndex.ColumnEntry entry in j.Values){
						if(entry.IsAmbiguous()) ThrowDuplicateColumn(column.GetName2(), column.GetTable());

						cmap.RemoveEntry(column);

						foreach(IColumnNode node in entry.GetNodes()){
							if(node.IsCondition()) continue;
							cmap.AddEntry(node.GetColumnIndex(), ptr++, node);
							break;
						}
					}
				}else{
					// A named column looks up "table name.column name" in j. Each non-condition
					// node of a match is copied onto it; an ambiguous entry has already been
					// rejected, so at most one copy is made.
					string key = tmpTableFullname + "." + tmpColumn;
					if(j.ContainsKey(key)){
						ColumnIndex.ColumnEntry entry = j.Get(key);
						if(entry.IsAmbiguous()) ThrowDuplicateColumn(column.GetName2(), column.GetTable());

						foreach(IColumnNode node in entry.GetNodes()){
							if(node.IsCondition()) continue;
							column.CopyFrom(node);
						}
					}
				}
			}

			// Condition nodes of j are appended with row index -1, which computeRowIndex turns
			// into int.MaxValue because they are conditions.
			foreach(ColumnIndex.ColumnEntry entry in j.Values){
				foreach(IColumnNode _tmp in entry.GetNodes()){
					if(_tmp.IsCondition())
						cmap.AddEntry(_tmp.GetColumnIndex(), -1, _tmp);
				}
			}
		}

		private void convertColumnToSql(IColumnNode _target){

			Assertion.Assert(_target.GetTable() != null);

			// The current chain depth from CountChain is stored as the entry's level, and the row
			// index -1 leaves the choice to computeRowIndex.
			int i = CountChain();

			ExpressionList<IColumnNode> lst = new ExpressionList<IColumnNode>();
			lst.Add(_target);

			foreach(IColumnNode col in lst)
				columnIndex.AddEntry(i, -1, col);
		}

		private void registerTable(IColumnNode column, ExpressionList<SqlTable> tables){
			Assertion.Assert(column != null);
			Assertion.Assert(column.HasExpression() || !StringUtil.IsNullOrEmpty(column.GetName2()));

			// An unqualified column with no tables is an unknown column. With several tables, a
			// non-pseudo column must be "*", and a derived copy is bound to each table; otherwise
			// the first table is used. A qualified plain column is swapped for the statement's
			// resolved table of that name.
			SqlTable table = column.GetTable();
			if(table == null){
				string name = column.GetName2();
				if(tables.GetCount() == 0) throwUnknownColumn(column, null);

				// Example: in SELECT * FROM A, B the star becomes two derived columns, one bound
				// to A and one to B, while an unqualified X over the same tables raises the
				// duplicate-column error.
				if(tables.GetCount() > 1 && !column.IsPseudoColumn()){
					if(!StringHelper.EqualsIgnoreCase(name, "*")) ThrowDuplicateColumn(name, null);

					// a wildcard is bound to every table
					foreach(SqlTable t in tables){
						IColumnNode copy = column.Derive(column.GetColumnIndex(), column.GetSourceRef());
						copy.SetTable(t);
						convertColumnToSql(copy);
					}
					return;
				}

				table = tables.GetItem(0);
				column.SetTable(table);
			}else if(!column.HasExpression()){
				SqlTable resolved = GetStatement().GetResolvedTable(table.GetName());
				if(resolved == null) throwUnknownColumn(column, null);
				column.SetTable(resolved);
			}

			// The column is recorded only after its table is set, because ColumnIndex keys and
			// groups entries by table.
			convertColumnToSql(column);
		}

		private IStatementNode convertColumn(SqlColumn column, IExprNode parent, bool flow){

			// A formula column whose uppercased name is AVG, COUNT, MIN, MAX or SUM becomes an
			// AggregateColumn. Any other name is resolved as a function on the connection:
			// server-evaluated functions go to serverExpression, and the rest become a
			// ServerFunctionNode with their parameters as children.
			if(column is SqlFormulaColumn){
				SqlFormulaColumn formula = (SqlFormulaColumn)column;
				IStatementNode _target = null;
				string nam = formula.GetColumnName();
				if(nam != null){
					nam = nam.ToUpper();
				}
				bool detached = false;

				bool aggregate = StringUtil.EqualsIgnoreCase(nam, "AVG") || StringUtil.EqualsIgnoreCase(nam, "COUNT") ||
					StringUtil.EqualsIgnoreCase(nam, "MIN") || StringUtil.EqualsIgnoreCase(nam, "MAX") || StringUtil.EqualsIgnoreCase(nam, "SUM");

				if(aggregate){
					// An aggregate is allowed without a parent, as at the top of the select list,
					// or under HAVING, where flow is true. Inside WHERE, a join, ORDER BY, GROUP
					// BY or another function's parameters it is rejected.
					if(parent != null && !flow){
						throw new Exception("An aggregate may not appear in " + parent.GetDisplayName() + " clause");
					}

					_target = new AggregateColumn(formula, parent);
				}

				else{
					// SQL function
					IDataConnection conn = GetNodeValue();
					IFunction function = conn.ResolveFunction(nam);
					Assertion.Assert(function != null);
					
					if(function != null && function.IsEvaluatedOnServer()) {
						return serverExpression(formula, formula.GetParameters(), formula.GetAlias(), parent, flow);
					}

					_target = new ServerFunctionNode(nam, parent, function, formula.GetAlias());
				}

				// function parameters
				foreach(SqlExpression re in formula.GetParameters()){
					// Parameters are converted with the function node as parent, so aggregates
					// among them follow the flow rule above.
					IStatementNode _Tp = _doneExpr(re, (detached?null:_target), null, flow);
					_target.ReplaceChild(null, _Tp);
				}

				return _target;
			}

			// A non-formula column with an arithmetic expression is computed on the server over
			// both operands; any other expression is converted directly, and a plain
			// SqlGeneralColumn becomes a ColumnNode.
			SqlExpression expr = column.GetExpr();
			if(expr is SqlOperationExpression) return serverExpression(expr, new SqlExpression[] { ((SqlOperationExpression)expr).GetLeft(), ((SqlOperationExpression)expr).GetRight() }, column.GetAlias(), parent, flow);
			if(expr != null) return _doneExpr(expr, parent, null, flow);

			if(column is SqlGeneralColumn) return new ColumnNode(column, parent);

			throw new Exception("Not supported clause: " + column.GetColumnName());
		}

			
		// a server-side function or an arithmetic expression is computed by the server in the column list of its one table
		private IStatementNode serverExpression(SqlExpression expr, IEnumerable<SqlExpression> args, string alias, IExprNode parent, bool flow){
			// The arguments are converted without a parent only to find the tables they name,
			// keyed by upper-case alias. Example: a.x + a.y finds one table A; a.x + b.y finds two
			// and is rejected. With no qualified column the table stays null.
			TypedHashtable<string, SqlTable> tables = new TypedHashtable<string, SqlTable>();
			foreach(SqlExpression re in args){
				if(re != null) setTableAssoc(_doneExpr(re, null, null, flow), tables);
			}

			if(tables.GetCount() > 1)
				throw new Exception("Statement clause with server-side function is not supported: " + SqlBuilder.CreateBuilder().BuildExpr(expr));

			SqlTable table = null;
			foreach(SqlTable t in tables.GetValueList()){
				table = t;
				break;
			}
			return new FormulaColumnExpression(expr, alias, parent, table);
		}

		private void setTableAssoc(IExprNode node,TypedHashtable<string,SqlTable> list){

			// Children are visited before the node itself; the constant marker alias is not
			// counted as a table.
			if(node.GetChildren() != null){
				foreach(IStatementNode ds in node.GetChildren())
					setTableAssoc(ds,list);
			}
				
			if(node is IColumnNode){
				SqlTable table = ((IColumnNode)node).GetTable();
				if(table != null){
					string alias = table.GetAlias();
					if(alias != null && !StringHelper.EqualsIgnoreCase(alias, ColumnNodeBase.ConstantMarker))
						list.Put(alias.ToUpper(),table);
				}						
			}
		}  

		// IN / NOT IN (SELECT ...): the sub-query's values form the list (SubQueryEvaluator)
		private static bool IsInList(SqlCriteria criteria){
			return criteria.GetOperator() == ComparisonType.IN || criteria.GetOperator() == ComparisonType.NOT_IN;
		}

		private IStatementNode _doneCond(SqlConditionNode condition,IExprNode condin,SqlJoin join,bool inverted){
				
			// inverted is the same flow flag as elsewhere and is passed down unchanged; it is true
			// only for HAVING.
			if(condition is SqlCondition){

				LogicalConditionNode unary = new LogicalConditionNode((SqlCondition)condition, condin, join, inverted);

			
				unary.SetLeft(_doneExpr(((SqlCondition)condition).GetLeft(), unary, null, inverted));
				unary.SetRight(_doneExpr(((SqlCondition)condition).GetRight(), unary, null, inverted));


				return unary;

			}else if(condition is SqlCriteria && (!(condition is SqlConditionInSelect) || IsInList((SqlCriteria)condition))){

				CriteriaConditionNode formula = new CriteriaConditionNode((SqlCriteria)condition, condin, join, inverted);


				SqlExpression tmpl = ((SqlCriteria) condition).GetLeft();
				SqlExpression tmpl1 =((SqlCriteria) condition).GetRight();

				// A criterion with one side missing gets a boolean true constant on the other, so
				// both children are always set; with both missing, _doneExpr throws on null.
				if(tmpl == null && tmpl1 != null)
					tmpl = new SqlValueExpression(SqlValueType.BOOLEAN, "true");
					
				if(tmpl1 == null && tmpl != null)
					tmpl1 = new SqlValueExpression(SqlValueType.BOOLEAN, "true");



				IStatementNode first_arg = _doneExpr(tmpl, formula, null, inverted);
				IStatementNode second_arg = _doneExpr(tmpl1, formula, null, inverted);

				formula.SetLeft(first_arg);
				formula.SetRight(second_arg);

				return formula;

			} else if(condition is SqlConditionNot){

				NotConditionNode neg = new NotConditionNode((SqlConditionNot)condition, condin, join, inverted);

				neg.ReplaceChild(null, _doneExpr(((SqlConditionNot)condition).GetCondition(), neg, join, inverted));
				return neg;

			} else {
				throw new Exception("Expression is not supported by condition clause: " + condition.ToString());
			}
		} 


		private IStatementNode _doneExpr(SqlExpression expr,IExprNode parentNode,SqlJoin j,bool flow){
                       

			// A null expression is rejected here, before any type dispatch.
			if(expr == null) throw new Exception("Syntax is not supported");
				
			if(expr is SqlColumn){
				return convertColumn((SqlColumn)expr, parentNode,flow);
			}else if(expr is SqlConditionNode)
				return _doneCond((SqlConditionNode)expr, parentNode,j,flow);
			else if(expr is SqlValueExpression){

				return new ConstantNode((SqlValueExpression)expr, parentNode);

			}else if(expr is SqlSubQueryExpression){
				// A sub-query that is not a SELECT falls through to the final exception.
				if(((SqlSubQueryExpression)expr).GetQuery() is SqlSelectStatement){
					return new SubQueryEvaluator((SqlSubQueryExpression)expr, parentNode, dataAccess, GetNodeValue());
				}
			} else if(expr is SqlOperationExpression){
				return serverExpression(expr, new SqlExpression[] { ((SqlOperationExpression)expr).GetLeft(), ((SqlOperationExpression)expr).GetRight() }, null, parentNode, flow);
			} else if(expr is SqlExpressionList){

				return _doneItems((SqlExpressionList)expr,parentNode,j,flow);
			}

			throw new Exception("Expression is not supported: " + expr.ToString());
			
		} 

		private IStatementNode _doneItems(SqlExpressionList exprList,IExprNode parentNode,SqlJoin join,bool flow){

			SqlExpression[] expr = exprList.GetExprList();

			// Every item of an expression list becomes a child of one composite node labelled
			// "IN".
			IStatementNode res = new CompositeExpression("IN",parentNode);
			foreach(SqlExpression re in expr){
				res.ReplaceChild(null, _doneExpr(re, res, join, flow));
			}
			return res;
		}

		private ExpressionList<IColumnNode> getAllColumnsFromNode(IExprNode node){

			ExpressionList<IColumnNode> result = new ExpressionList<IColumnNode>();

			// Collects columns depth first, children before the node itself; a null node yields an
			// empty list.
			if(node == null) return result;

			if(node.GetChildren() != null){

				foreach(IStatementNode ds in node.GetChildren()){
					result.AddRange(getAllColumnsFromNode(ds));
				}
			}

			if(node is IColumnNode) result.Add((IColumnNode)node);

			return result;
		}

		protected override ExpressionList<SqlTable> GetTables(IQueryPlanner mode) {
			
			SqlStatement _s = GetStatement();
			Assertion.Assert(_s is SqlSelectStatement);
			
			ExpressionList<SqlTable> listTables = new ExpressionList<SqlTable>();

			SqlSelectStatement tmpStat = (SqlSelectStatement)_s;

			SqlTable exprTemp = _s.GetTable();		// return the first table to querie
           
			Assertion.Assert(exprTemp != null);

			SqlCollection<SqlTable> tables = tmpStat.GetTables();

			// With no explicit join and several FROM tables, copies are chained from the last
			// table back as inner joins. Example: FROM A, B, C WHERE w gives A joined to B with no
			// condition, and B joined to C on w.
			if (exprTemp.GetJoin() == null && tables.Size() > 1) {
				SqlTable c0 = tables.Get(tables.Size() - 1);
				SqlConditionNode jointExpr = _s.GetCriteria();
				for (int j = tables.Size() - 2; j >= 0; j--) {
					// create a new join condition
					SqlJoin ly = new SqlJoin(JoinType.INNER, c0, jointExpr);
					SqlTable tx = tables.Get(j);
					tx = new SqlTable(tx.GetCatalog(), tx.GetSchema(), tx.GetName(), tx.GetAlias(), ly);
					c0 = tx;
					jointExpr = null;
				}
				exprTemp = c0;
			}

			// Tables are added while walking the join chain, so a join condition is bound only
			// against tables listed up to its own join.
			listTables.Add(exprTemp);

			SqlJoin sqljoin = exprTemp.GetJoin();
			while (sqljoin != null) {
				exprTemp = sqljoin.GetTable();
				listTables.Add(exprTemp);

				_doneCond(sqljoin.GetCondition(), listTables, sqljoin, false);
				sqljoin = exprTemp.GetJoin();
			}

			// Order: select list, WHERE, ORDER BY and GROUP BY, then HAVING, the only part
			// converted with flow set to true.
			getListedColumns(_s.GetColumns(), listTables);

			_doneCond(_s.GetCriteria(), listTables, null , false);

			// check the ORDER BY list
			_checkOrderedColumns(((SqlSelectStatement)_s).GetGroupBy(), ((SqlSelectStatement)_s).GetOrderBy(), listTables);

			_doneCond(((SqlSelectStatement)_s).GetHavingClause(),listTables, null, true);

			return listTables;
		}

		private void getListedColumns(SqlCollection<SqlColumn> tableList, ExpressionList<SqlTable> j){

			// Each select-list item is converted without a parent, then every column inside it is
			// bound.
			foreach(SqlColumn c1 in tableList){

				IStatementNode c2 = _doneExpr(c1, null, null, false);

				foreach(IColumnNode c4 in getAllColumnsFromNode(c2)){
					this.registerTable(c4,j);
				}
			}
		}

		private void _checkOrderedColumns(SqlCollection<SqlExpression> groupByList, SqlCollection<SqlOrderSpec> orderList, ExpressionList<SqlTable> j){

			// With neither GROUP BY nor ORDER BY there is nothing to check.
			if((groupByList == null || groupByList.Size() == 0  )&& 
				(orderList == null || orderList.Size() == 0)) return;

			ExpressionList<IColumnNode> groupfields = null;

			if(orderList != null && orderList.Size() > 0){

				GroupByNode parent = new GroupByNode(groupByList, orderList);
				foreach(SqlOrderSpec orderExpr in orderList){
					parent.ReplaceChild(null, _doneExpr(orderExpr.GetExpr(), parent, null, false));
				}
				groupfields = getAllColumnsFromNode(parent);
				foreach(IColumnNode c1 in groupfields){
					this.registerTable(c1,j);
				}

				// Collected again because registerTable replaces each column in its parent with a
				// derived copy, and later steps must see those copies.
				groupfields = getAllColumnsFromNode(parent);
			}

			ExpressionList<IColumnNode> nodeFields = null;
			GroupByNode _node = null;

			if(groupByList != null && groupByList.Size() > 0){

					_node = new GroupByNode(groupByList, orderList);
					foreach(SqlExpression clause in groupByList){
						_node.ReplaceChild(null, _doneExpr(clause, _node, null, false));
					}


					nodeFields = getAllColumnsFromNode(_node);
					foreach(IColumnNode col in nodeFields){
						registerTable(col,j);

					}

				// Collected again for the same reason: binding swaps the nodes under _node.
				nodeFields = getAllColumnsFromNode(_node);
			}
	
			if(nodeFields != null && groupfields != null){
				foreach(IColumnNode c2 in groupfields){

					// ORDER BY columns that carry an expression are not checked against the GROUP
					// BY list.
					if(c2.HasExpression())continue;

					// Check whether the order by fields are contained in the group by list
					bool imp = false;
					foreach(IColumnNode c1 in nodeFields){
						imp = c2.Equals(c1);
						if(imp) break;
					}

					if(!imp)
						throw new Exception("Column " + c2.GetTableAlias() 
							+ "." + c2.GetColumnAlias() +
							" is invalid in the ORDER BY clause because it is not contained in the GROUP BY clause");

				}// check the column is contained in the group by list
				
				// Walking ORDER BY columns in reverse and moving each match to the front puts
				// GROUP BY in ORDER BY order. Example: GROUP BY y, x with ORDER BY x, y moves y
				// first, then x, giving x, y.
				for(int i = groupfields.GetCount() - 1;i >= 0;i--){
					IColumnNode column = groupfields.GetItem(i);
					for(int j1=0;j1 < nodeFields.GetCount();j1++){
						IColumnNode tmpColumn = nodeFields.GetItem(j1);
						if(column.Equals(tmpColumn)){
							_node.MoveChildToFront(tmpColumn);
							break;
						}
					}
					// Every ORDER BY column is taken out of the index; RemoveEntry needs the
					// source entry set when the column was added.
					this.columnIndex.RemoveEntry(column);
				}
			}
		} 
		private void _doneCond(SqlConditionNode exp,ExpressionList<SqlTable> j,SqlJoin join,bool folgt){

			// A missing clause is skipped. folgt is the flow flag, true only for HAVING.
			if(exp == null)return;
			IExprNode parent = _doneExpr(exp, null, join, folgt);

			ExpressionList<IColumnNode> lList = getAllColumnsFromNode(parent);
			foreach(IColumnNode col in lList){
				// update all the tables referenced by the columns
				registerTable(col, j);
			}
		} 

		protected override void ProcessNode(int level, IQueryPlanner planner){
			// Merges into the inner resolver's index when there is one, then checks "*" positions
			// and passes the table groups to the planner.
			mergeColumnIndex(GetInner() == null ? null : ((SelectResolver)GetInner()).columnIndex, this.columnIndex, level);
			quotedColumnList(getMap());
			planner.SetAliasTables(getMap());
		}

		private void quotedColumnList(KeyedSortedList<string, ITableBinding> map){ 
			foreach(ITableBinding vector in map.Values){

				foreach(IColumnNode colExpr in vector.GetItems()){

					// A "*" inside a condition or grouping raises an error. Under a scoped root
					// only COUNT is accepted, so COUNT(*) passes and SUM(*) does not.
					if(StringUtil.EqualsIgnoreCase(colExpr.GetName2(), "*")){
						if(colExpr.IsCondition() || colExpr.IsGrouped() )
							checkIllegalPosition(colExpr);

						if(colExpr.IsScoped()){
							IExprNode _node = colExpr;
							while(_node.GetParentNode() != null)_node = _node.GetParentNode();
							if(_node.IsScoped() && !((IAggregate)_node).IsCountFunction()){
								checkIllegalPosition(colExpr);
							}

						}

					}
				}
			}

		}

		private KeyedSortedList<string, ITableBinding> getMap(){
			KeyedSortedList<string, ITableBinding> temp = columnIndex.GetGroups();
			return temp;
		}



	/// <summary>
	/// Maps "tableAlias.columnAlias" keys, compared case-insensitively, to the column nodes bound
	/// under them.
	/// </summary>
	public sealed class ColumnIndex: KeyedSortedList<string, ColumnIndex.ColumnEntry> {


    public ColumnIndex():base(new CaseInsensitiveComparer()){}




	// table name -> columns of that table
	private KeyedSortedList<string, ITableBinding> groups = null;



	/// <summary>
	/// Last row index handed out to columns with none of their own; it rises by 10000 each time.
	/// </summary>
	private int lastRowIndex = -1;

	private int computeRowIndex(int b, IStatementNode c)
	{
		int ret;

		// Condition, grouped and ordered columns sort last with int.MaxValue. A non-negative index
		// is kept, and a negative one takes the next slot: 9999, then 19999, and so on.
		if(c != null && (c.IsCondition() || c.IsGrouped() || c.IsOrdered()))
			ret = int.MaxValue;
		else
		{
			if(b >= 0)
				ret = b;
			else
			{
				lastRowIndex += 10000;
				ret = lastRowIndex;
			}
		}

		return ret;
	}

		// unique key for a group of columns
		private string makeKey(string b, string c){
		// Builds the key as table then column, the reverse of the parameter order: makeKey("COL",
		// "T") gives "T.COL".
		string ret = c + "." + b;
		return ret;
	}	


	public void AddEntry(int b, int c, IColumnNode h){
		ColumnEntry i;
		// A new entry is created on the first use of a key; later nodes with the same aliases
		// share it.
		string j = makeKey(h.GetColumnAlias(), h.GetTableAlias());
		if(ContainsKey(j)){
			i = Get(j);
		}else{
			i = new ColumnEntry();
			Put(j, i);
		}

		i.AddNode(b, computeRowIndex(c, (IStatementNode)h), h);
	}

	public void RemoveEntry(IColumnNode b){
		// The entry comes from the node's source ref, not from a lookup, and the key is removed
		// once that entry has no nodes left.
		ColumnEntry c = b.GetSourceRef();
		string tmpfullname = makeKey(b.GetColumnAlias(), b.GetTableAlias());
		Assertion.Assert(c != null, "Associated node is not assigned");
		c.GetNodes().Remove(b);

		if(c.GetNodes().GetCount() == 0)		// remove key if list is empty
			Remove(tmpfullname);

	}

	// build column map
	public KeyedSortedList<string, ITableBinding> GetGroups(){
		// The map is built from the entries present at the first call and returned unchanged
		// afterwards.
		if(groups != null) return groups;
		KeyedSortedList<string, ITableBinding> list = new KeyedSortedList<string, ITableBinding>(new CaseInsensitiveComparer());
		foreach(ColumnEntry t in Values){

			foreach(IColumnNode _tmp in t.GetNodes()){
				// Columns are grouped by their table's full name, case-insensitively.
				string _tfullname = _tmp.GetTable().GetFullName();
				ITableBinding tmpVector;

				if(list.ContainsKey(_tfullname)){			// contained in the map
					tmpVector = list.Get(_tfullname);
				}else{
					tmpVector = new ColumnGroup();
					list.Put(_tfullname, tmpVector);
				}

				tmpVector.AddItem(_tmp);
			}
		}

		groups = list;
		return list;
	}

	public sealed class ColumnEntry{
		    private ExpressionList<IColumnNode> nodes = new ExpressionList<IColumnNode>();
			public void AddNode(int b, int c, IColumnNode h){

				Assertion.Assert(h != null);
				IExprNode i = h.GetParentNode();
				// The stored node is a derived copy that carries the level and this entry as its
				// source ref, so RemoveEntry can find the entry later; the copy takes the
				// original's place in its parent.
				IColumnNode j = h.Derive(b, this);

				j.SetRowIndex(c);

				if(i != null)
					i.ReplaceChild(h,j);

				nodes.Add(j);
			} 

			public bool IsAmbiguous(){
				// Only non-condition nodes count, so one select column plus any number of
				// condition references is not ambiguous.
				int cnt = 0;
				foreach(IColumnNode dati in nodes){
					if(!dati.IsCondition())
						cnt++;
				}
				
				bool ret = cnt > 1;
				return ret;
			}

			// the internal list is returned, not a copy
			public ExpressionList<IColumnNode> GetNodes(){
				ExpressionList<IColumnNode> _ret = nodes;
				return _ret;
			}

	}
	}


	/// <summary>
	/// Columns of one table as handed to the planner; the ordinal stays -1 until SetOrdinal is
	/// called, and GetItems returns the group itself.
	/// </summary>
	public sealed class ColumnGroup : ExpressionList<IColumnNode>, ITableBinding{
		private int ordinal;
		public ColumnGroup(){ ordinal = -1; }
		public int GetOrdinal(){ 
			int ret = ordinal;
			return ret; 
			}    

      	public void SetOrdinal(int b){
			ordinal = b; 
		}

		public ExpressionList<IColumnNode> GetItems(){
			ExpressionList<IColumnNode> ret = this;
			return ret;
		}
	  
	  public void AddItem(IColumnNode v){
		  Add(v);
	  }
	}
	}

}
