/*
 * Builds per-table SQL WHERE, ORDER BY and LIMIT text from a query's condition nodes, and groups
 * join conditions by column so rows of one table can be looked up by values from the tables before
 * it. The WhereClauseBuilder constructor runs CollectGroups and then BuildClauses over the same
 * nodes; afterwards BuildWhere, GetParameters and GetGroup only read the stored results. Groups
 * live in a TableGroupMap keyed by table and then by column position. GetGroup hands a clone of a
 * group to RowCursor, whose SortedRowIndex keeps inserted rows sorted and chained so each outer
 * row can walk just its matching range.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using EvdeFen.Sql;

namespace DataProvider {
	internal class WhereClauseBuilder {
		/// <summary>
		/// Tables of the query keyed by nesting level; CollectGroups and BuildClauses only read
		/// level 0.
		/// </summary>
		private TypedHashtable<int, ExpressionList<SqlTable>> tablesByLevel;
		/// <summary>
		/// BuildClauses sets limit and offset to -1 when the limit cannot go into the SQL, and
		/// BuildWhere treats a negative limit as no LIMIT.
		/// </summary>
		private int limit;
		private int offset;
		/// <summary>
		/// Join groups per table; CollectGroups empties it entirely if any condition cannot be
		/// grouped.
		/// </summary>
		private IColumnResolver resolver = new TableGroupMap();
		private TypedHashtable<SqlTable, string> whereClauses = new TypedHashtable<SqlTable, string>();
		private TypedHashtable<SqlTable, string> orderClauses = new TypedHashtable<SqlTable, string>();
		private bool groupsCollected = false;
		private bool clausesBuilt = false;
		/// <summary>
		/// Set by BuildCriteria when an AND lost one side, so the SQL text is a weaker filter than
		/// the node; BuildClauses resets it for each table.
		/// </summary>
		private bool criteriaPartial = false;
		/// <summary>
		/// Parameters from constant column expressions met while checking bindings, keyed by
		/// upper-cased table alias so lookups ignore case.
		/// </summary>
		private TypedHashtable<string, ExpressionList<QueryParameter>> parametersByTable = new TypedHashtable<string, ExpressionList<QueryParameter>>();
		public WhereClauseBuilder( TypedHashtable<int, ExpressionList<SqlTable>> tables, ExpressionList<IExprNode> nodes, int limit, int offset ) {
			tablesByLevel = tables;
			this.limit = limit;
			this.offset = offset;
			// Groups are collected before clauses are built; each step checks a flag so it runs
			// only once.
			CollectGroups( nodes );
			BuildClauses( nodes );
		}
		private bool IsEqualComparison( ComparisonType type ) {
			bool result = type.Equals( (ComparisonType.EQUAL) );
			return result;
		}
		private bool IsAndOperator( SqlLogicalOperator op ) {
			bool result = op.Equals( (SqlLogicalOperator.And) );
			return result;
		}
		/// <summary>
		/// Walks the top-level nodes once, storing WHERE and ORDER BY text per level-0 table, and
		/// decides whether LIMIT and OFFSET may stay in the SQL. That needs exactly one table and
		/// every node fully expressed in SQL; a node that is scoped, grouped, references a table or
		/// is inverted, or whose criteria is missing or partial, turns it off.
		/// </summary>
		private void BuildClauses( ExpressionList<IExprNode> nodes ) {
			if( clausesBuilt ) {
				return;
			}
			SqlBuilder builder = SqlBuilder.CreateBuilder();
			ExpressionList<SqlTable> tables = tablesByLevel.Get( 0 );
			bool canPushLimit = tables.GetCount() == 1;
			Enumerator<IExprNode> nodeEnum = nodes.GetEnumerator2();
			try {
				while( nodeEnum.MoveNext() ) {
					IExprNode node = nodeEnum.get_Current();
					if( node.IsScoped() || node.IsGrouped() || node.HasTableReference() || node.IsInverted() ) {
						canPushLimit = false;
					} else if( node.IsOrdered() ) {
						// The first table's ORDER BY must exist for the limit to stay; the loop
						// below then stores ORDER BY text for every table the node binds to.
						canPushLimit = canPushLimit && BuildOrderBy( node, tables.GetItem( 0 ), builder ) != null;
						Enumerator<SqlTable> tableEnum = tables.GetEnumerator2();
						try {
							while( tableEnum.MoveNext() ) {
								SqlTable table = tableEnum.get_Current();
								string orderBy = BuildOrderBy( node, table, builder );
								if( orderBy != null ) {
									orderClauses.Put( table, orderBy );
								}
							}
						}
						finally {
							if( tableEnum != null ) {
								((IDisposable)tableEnum).Dispose();
							}
						}
					} else if( node.IsCondition() ) {
						Enumerator<SqlTable> tableEnum = tables.GetEnumerator2();
						try {
							while( tableEnum.MoveNext() ) {
								SqlTable table = tableEnum.get_Current();
								// Cleared per table so a partial result from the previous table
								// does not carry over to this one.
								criteriaPartial = false;
								string criteria = BuildCriteria( node, table, builder );
								if( criteria != null ) {
									whereClauses.Put( table, criteria );
								}
								// A missing or partial criteria lets the server return rows the
								// node rejects, so N server rows may hold fewer than N matching
								// ones.
								if( criteria == null || criteriaPartial ) {
									canPushLimit = false;
								}
							}
						}
						finally {
							if( tableEnum != null ) {
								((IDisposable)tableEnum).Dispose();
							}
						}
					}
				}
			}
			finally {
				if( nodeEnum != null ) {
					((IDisposable)nodeEnum).Dispose();
				}
			}
			if( !canPushLimit ) {
				limit = -1;
				offset = -1;
			}
			clausesBuilt = true;
		}
		/// <summary>
		/// Registers join groups from plain condition nodes, skipping grouped, ordered,
		/// non-condition and inverted nodes. The first condition CollectConditionGroups cannot
		/// handle clears every group gathered so far and stops the walk, so grouping is all or
		/// nothing.
		/// </summary>
		private void CollectGroups( ExpressionList<IExprNode> nodes ) {
			if( groupsCollected ) {
				return;
			}
			Enumerator<IExprNode> nodeEnum = nodes.GetEnumerator2();
			try {
				while( nodeEnum.MoveNext() ) {
					IExprNode node = nodeEnum.get_Current();
					if( node.IsGrouped() || node.IsOrdered() ) {
						continue;
					}
					if( !node.IsCondition() || node.IsInverted() ) {
						continue;
					}
					if( !CollectConditionGroups( node, 0, false ) ) {
						resolver.Clear();
						break;
					}
				}
			}
			finally {
				if( nodeEnum != null ) {
					((IDisposable)nodeEnum).Dispose();
				}
			}
			groupsCollected = true;
		}
		/// <summary>
		/// Returns ORDER BY text only for a GroupByNode whose column leaves are all pseudo columns
		/// of this table (or expressions), else null. Example: specs x ascending and y descending
		/// give " ORDER BY x,y DESC", each expression rendered by builder.BuildExpr; the leading
		/// space lets it follow a WHERE clause directly.
		/// </summary>
		private string BuildOrderBy( IExprNode node, SqlTable table, SqlBuilder builder ) {
			if( !(node is GroupByNode) || !IsBoundToTable( node, table, true ) ) {
				return null;
			}
			SqlTextBuilder text = new SqlTextBuilder();
			SqlCollection<SqlOrderSpec> specs = ((GroupByNode)node).GetOrderSpecs();
			if( specs == null || specs.Size() == 0 ) {
				return null;
			}
			text.Append( " ORDER BY " );
			bool hasPrevious = false;
			SqlCollectionEnum<SqlOrderSpec> specEnum = specs.GetEnumerator();
			try {
				while( specEnum.MoveNext() ) {
					SqlOrderSpec spec = specEnum.Current;
					if( hasPrevious ) {
						text.Append( "," );
					}
					text.Append( builder.BuildExpr( spec.GetExpr() ) );
					// Ascending is the SQL default, so only DESC is written.
					if( spec.GetOrder().Equals( (SortOrder.Desc) ) ) {
						text.Append( " DESC" );
					}
					hasPrevious = true;
				}
			}
			finally {
				if( specEnum != null ) {
					((IDisposable)specEnum).Dispose();
				}
			}
			return text.ToString();
		}
		/// <summary>
		/// Turns a condition tree into SQL text for one table, returning null when no part applies.
		/// Under AND, a side that cannot be expressed is dropped and criteriaPartial is set, since
		/// the other side still keeps every matching row; under OR, dropping a side would lose
		/// rows, so the whole node gives null. Example: a.x = 1 AND f(b.y) for table a gives the
		/// text of a.x = 1 with criteriaPartial true.
		/// </summary>
		private string BuildCriteria( IExprNode node, SqlTable table, SqlBuilder builder ) {
			string result;
			if( node is CriteriaConditionNode ) {
				result = IsBoundToTable( node, table, false ) ? builder.BuildCriteria( ((CriteriaConditionNode)node).GetConditionNode() ) : null;
			} else if( node is LogicalConditionNode ) {
				LogicalConditionNode logical = (LogicalConditionNode)node;
				IExprNode left = logical.GetLeft();
				IExprNode right = logical.GetRight();
				string leftCriteria = BuildCriteria( left, table, builder );
				string rightCriteria = BuildCriteria( right, table, builder );
				if( leftCriteria == null && rightCriteria == null ) {
					result = null;
				} else if( leftCriteria != null && rightCriteria != null ) {
					// Each side is parenthesised so the grouping inside it survives the join.
					result = "(" + leftCriteria + ")" + (IsAndOperator( logical.GetLogicOperator() ) ? " AND " : " OR ") + "(" + rightCriteria + ")";
				} else if( !logical.GetLogicOperator().Equals( (SqlLogicalOperator.And) ) ) {
					result = null;
				} else {
					criteriaPartial = true;
					result = leftCriteria != null ? leftCriteria : rightCriteria;
				}
			} else if( node is NotConditionNode ) {
				NotConditionNode negation = (NotConditionNode)node;
				// The child is checked with a fresh flag so only its own partiality counts; the
				// outer flag is merged back afterwards.
				bool outerPartial = criteriaPartial;
				criteriaPartial = false;
				string inner = BuildCriteria( negation.GetChildren().GetItem( 0 ), table, builder );
				// NOT of a weakened filter would reject rows that should match, so a missing or
				// partial child gives null; otherwise the negation is rendered from its own
				// condition node.
				result = inner == null || criteriaPartial ? null : builder.BuildCriteria( negation.GetConditionNode() );
				criteriaPartial = outerPartial || criteriaPartial;
			} else {
				result = null;
			}
			return result;
		}
		/// <summary>
		/// Reports whether a node can be evaluated from this table alone. A node with a child list
		/// needs every child bound, and an empty list counts as bound. A leaf must carry an
		/// expression, or be a column of this table (alias compared ignoring case) that is also a
		/// pseudo column when requirePseudoColumn is set. Constant column expressions met on the
		/// way are added to parametersByTable on every call.
		/// </summary>
		private bool IsBoundToTable( IExprNode node, SqlTable table, bool requirePseudoColumn ) {
			if( node is ServerFunctionNode && !((ServerFunctionNode)node).IsPseudoColumn() ) return false; // evaluated in memory
			ExpressionList<IStatementNode> children = node.GetChildren();
			if( children != null ) {
				Enumerator<IStatementNode> childEnum = children.GetEnumerator2();
				try {
					while( childEnum.MoveNext() ) {
						IStatementNode child = childEnum.get_Current();
						if( !IsBoundToTable( child, table, requirePseudoColumn ) ) {
							return false;
						}
					}
				}
				finally {
					if( childEnum != null ) {
						((IDisposable)childEnum).Dispose();
					}
				}
				return true;
			}
			if( node is IColumnNode && ((IColumnNode)node).IsConstantExpression() ) {
				SqlValueExpression value = (SqlValueExpression)((IColumnNode)node).GetExpression();
				// Recorded whether or not the node turns out bound; the list for an alias is
				// created on first use.
				QueryParameter parameter = new QueryParameter( value.GetParameterName(), value.GetParameterDataType(), value.GetParameterValue() );
				string key = table.GetAlias().ToUpper();
				ExpressionList<QueryParameter> list;
				if( parametersByTable.ContainsKey( key ) ) {
					list = parametersByTable.Get( key );
				} else {
					list = new ExpressionList<QueryParameter>();
					parametersByTable.Put( key, list );
				}
				list.Add( parameter );
			}
			return node.HasExpression() || node is IColumnNode && StringUtil.EqualsIgnoreCase( ((IColumnNode)node).GetTable().GetAlias(), table.GetAlias() ) && (!requirePseudoColumn || ((IColumnNode)node).IsPseudoColumn());
		}
		/// <summary>
		/// Walks a condition tree at one table level, returning false for any node that is neither
		/// a criteria nor a logical node. notExact turns true once an OR or a non-equal comparison
		/// appears on the path and is passed down. Example: under a.x = b.y AND a.z &gt; 3, the
		/// first comparison stays exact and the second is marked not exact.
		/// </summary>
		private bool CollectConditionGroups( IExprNode node, int level, bool notExact ) {
			if( node is CriteriaConditionNode ) {
				notExact = notExact || !IsEqualComparison( ((CriteriaConditionNode)node).GetComparisonType() );
				ExpressionList<SqlTable> tables = tablesByLevel.Get( level );
				ExpressionList<SqlTable> previousTables = new ExpressionList<SqlTable>();
				Enumerator<SqlTable> tableEnum = tables.GetEnumerator2();
				try {
					while( tableEnum.MoveNext() ) {
						SqlTable table = tableEnum.get_Current();
						// Each table may only match values from tables visited before it, which
						// previousTables accumulates in level order.
						AddCondition( (CriteriaConditionNode)node, table, previousTables, notExact );
						previousTables.Add( table );
					}
				}
				finally {
					if( tableEnum != null ) {
						((IDisposable)tableEnum).Dispose();
					}
				}
				return true;
			}
			if( node is LogicalConditionNode ) {
				notExact = notExact || !IsAndOperator( ((LogicalConditionNode)node).GetLogicOperator() );
				Enumerator<IStatementNode> childEnum = node.GetChildren().GetEnumerator2();
				try {
					while( childEnum.MoveNext() ) {
						IStatementNode child = childEnum.get_Current();
						if( !CollectConditionGroups( child, level, notExact ) ) {
							return false;
						}
					}
				}
				finally {
					if( childEnum != null ) {
						((IDisposable)childEnum).Dispose();
					}
				}
				return true;
			}
			return false;
		}
		/// <summary>
		/// Adds a condition to the table's group when one child is a column of this table and every
		/// other child reads only from earlier tables or is an expression. Those other children
		/// become the values, to be resolved later from an outer row. If any child references
		/// another table, nothing is added. With several columns of this table, the last one seen
		/// becomes the key.
		/// </summary>
		private void AddCondition( CriteriaConditionNode condition, SqlTable table, ExpressionList<SqlTable> previousTables, bool notExact ) {
			// The flag passed is true only for exact conditions; TableGroupMap deactivates a
			// merged list once an inexact one joins it.
			ActiveFlagList values = new ActiveFlagList( !notExact );
			IColumnNode column = null;
			Enumerator<IStatementNode> childEnum = condition.GetChildren().GetEnumerator2();
			try {
				while( childEnum.MoveNext() ) {
					IStatementNode child = childEnum.get_Current();
					if( child is IColumnNode && StringUtil.EqualsIgnoreCase( ((ColumnNodeBase)child).GetTable().GetAlias(), table.GetAlias() ) ) {
						column = (IColumnNode)child;
						continue;
					}
					if( !ReferencesTables( child, previousTables ) ) {
						return;
					}
					values.Add( child );
				}
			}
			finally {
				if( childEnum != null ) {
					((IDisposable)childEnum).Dispose();
				}
			}
			if( column != null ) {
				resolver.AddToGroup( table, column, values );
			}
		}
		/// <summary>
		/// True when every leaf under the node is an expression or a column whose table alias,
		/// ignoring case, appears in tables; any other leaf gives false. With an empty tables list,
		/// as for the first table, only expression leaves pass.
		/// </summary>
		private bool ReferencesTables( IExprNode node, ExpressionList<SqlTable> tables ) {
			ExpressionList<IStatementNode> children = node.GetChildren();
			if( children != null && children.GetCount() != 0 ) {
				Enumerator<IStatementNode> childEnum = children.GetEnumerator2();
				try {
					while( childEnum.MoveNext() ) {
						IStatementNode child = childEnum.get_Current();
						if( !ReferencesTables( child, tables ) ) {
							return false;
						}
					}
				}
				finally {
					if( childEnum != null ) {
						((IDisposable)childEnum).Dispose();
					}
				}
				return true;
			}
			if( node.HasExpression() ) {
				return true;
			}
			if( !(node is ColumnNodeBase) ) {
				return false;
			}
			SqlTable nodeTable = ((ColumnNodeBase)node).GetTable();
			Enumerator<SqlTable> tableEnum = tables.GetEnumerator2();
			try {
				while( tableEnum.MoveNext() ) {
					SqlTable table = tableEnum.get_Current();
					if( StringUtil.EqualsIgnoreCase( nodeTable.GetAlias(), table.GetAlias() ) ) {
						return true;
					}
				}
			}
			finally {
				if( tableEnum != null ) {
					((IDisposable)tableEnum).Dispose();
				}
			}
			return false;
		}
		/// <summary>
		/// The offset parameter hides the field of the same name; it lowers each cloned column's
		/// position, and the result is null when the table has no active group.
		/// </summary>
		public KeyedSortedList<IColumnNode, ActiveFlagList> GetGroup( SqlTable table, int offset ) {
			KeyedSortedList<IColumnNode, ActiveFlagList> group = resolver.CloneWithOffset( table, false, offset );
			return group;
		}
		/// <summary>
		/// Joins the stored parts for one table into WHERE criteria, ORDER BY and LIMIT, leaving
		/// out empty ones; an empty string means no clause at all.
		/// </summary>
		public string BuildWhere( SqlTable table ) {
			SqlTextBuilder text = new SqlTextBuilder();
			string where = whereClauses.ContainsKey( table ) ? whereClauses.Get( table ) : "";
			if( where.Length > 0 ) {
				text.Append( "WHERE " ).Append( where );
			}
			string orderBy = orderClauses.ContainsKey( table ) ? orderClauses.Get( table ) : "";
			if( orderBy.Length > 0 ) {
				text.Append( orderBy );
			}
			if( limit >= 0 ) {
				// LIMIT includes the skipped rows: limit 10 with offset 20 asks for 30 rows, while
				// offset 0 leaves 10.
				text.Append( " LIMIT " ).Append( (offset > 0 ? limit + offset : limit).ToString() );
			}
			return text.ToString();
		}
		/// <summary>
		/// Returns null, not an empty list, when no parameter was recorded for the alias.
		/// </summary>
		public ExpressionList<QueryParameter> GetParameters( SqlTable table ) {
			string key = table.GetAlias().ToUpper();
			ExpressionList<QueryParameter> list = parametersByTable.ContainsKey( key ) ? parametersByTable.Get( key ) : null;
			return list;
		}
	}
	/// <summary>
	/// Typed wrapper over the non-generic Hashtable: values are cast on the way out, so Get on an
	/// absent key gives null for reference types. Put returns the replaced value, or default when
	/// the key was new.
	/// </summary>
	public class TypedHashtable<TKey, TValue> : Hashtable {
		public TValue Get( TKey key ) {
			TValue value = (TValue)base[(object)key];
			return value;
		}
		public TValue Put( TKey key, TValue value ) {
			object previous = base[(object)key];
			base[(object)key] = (object)value;
			TValue result;
			if( previous != null ) {
				result = (TValue)previous;
			} else {
				result = default(TValue);
			}
			return result;
		}
		public TValue Remove( TKey key ) {
			TValue value = (TValue)base[(object)key];
			base.Remove( (object)key );
			return value;
		}
		public int GetCount() {
			int count = base.Count;
			return count;
		}
		/// <summary>
		/// The keys are copied into a new ArrayList, so later changes to the table do not touch the
		/// returned enumerator.
		/// </summary>
		public NodeEnumerator GetKeys() {
			NodeEnumerator keys = new NodeEnumerator( new ArrayList( base.Keys ) );
			return keys;
		}
		/// <summary>
		/// Copies the keys into a new list; the order follows Hashtable enumeration, not insertion
		/// order.
		/// </summary>
		public ICollection<TKey> GetKeyList() {
			List<TKey> list = new List<TKey>();
			IEnumerator keyEnum = base.Keys.GetEnumerator();
			try {
				while( keyEnum.MoveNext() ) {
					list.Add( (TKey)keyEnum.Current );
				}
			}
			finally {
				IDisposable disposable = keyEnum as IDisposable;
				if( disposable != null ) {
					disposable.Dispose();
				}
			}
			return list;
		}
		public ICollection<TValue> GetValueList() {
			List<TValue> list = new List<TValue>();
			IEnumerator valueEnum = base.Values.GetEnumerator();
			try {
				while( valueEnum.MoveNext() ) {
					list.Add( (TValue)valueEnum.Current );
				}
			}
			finally {
				IDisposable disposable = valueEnum as IDisposable;
				if( disposable != null ) {
					disposable.Dispose();
				}
			}
			return list;
		}
	}
	/// <summary>
	/// Maps each table to its join group: columns sorted by position, each holding the value
	/// expressions it must match. AddToGroup merges repeated columns; CloneWithOffset hands out a
	/// position-shifted copy holding only active columns.
	/// </summary>
	internal class TableGroupMap : TypedHashtable<SqlTable, KeyedSortedList<IColumnNode, ActiveFlagList>>, IColumnResolver {
		public void AddToGroup( SqlTable table, IColumnNode column, ActiveFlagList values ) {
			KeyedSortedList<IColumnNode, ActiveFlagList> group;
			if( ContainsKey( table ) ) {
				group = Get( table );
				// The first condition on a column stores the given list itself, not a copy.
				if( !group.ContainsKey( column ) ) {
					group.Put( column, values );
				} else {
					ActiveFlagList existing = group.Get( column );
					Enumerator<IExprNode> valueEnum = values.GetEnumerator2();
					try {
						while( valueEnum.MoveNext() ) {
							IExprNode value = valueEnum.get_Current();
							existing.Add( value );
						}
					}
					finally {
						if( valueEnum != null ) {
							((IDisposable)valueEnum).Dispose();
						}
					}
					// Once any merged condition is inexact the column stays inactive, and
					// CloneWithOffset then leaves it out.
					if( !values.IsActive() ) {
						existing.Deactivate();
					}
				}
			} else {
				group = new KeyedSortedList<IColumnNode, ActiveFlagList>( new ColumnComparer() );
				group.Put( column, values );
				Put( table, group );
			}
		}
		/// <summary>
		/// With keepOriginal the stored group itself is returned. Otherwise each active column is
		/// derived anew with its position lowered by offset, e.g. position 7 with offset 5 becomes
		/// 2, while the value lists stay shared with the stored group. Null is returned when no
		/// column is active.
		/// </summary>
		public KeyedSortedList<IColumnNode, ActiveFlagList> CloneWithOffset( SqlTable table, bool keepOriginal, int offset ) {
			KeyedSortedList<IColumnNode, ActiveFlagList> group = ContainsKey( table ) ? Get( table ) : null;
			if( group == null || keepOriginal ) {
				return group;
			}
			KeyedSortedList<IColumnNode, ActiveFlagList> clone = new KeyedSortedList<IColumnNode, ActiveFlagList>( new ColumnComparer() );
			IEnumerator<IColumnNode> keyEnum = group.Keys.GetEnumerator();
			try {
				while( keyEnum.MoveNext() ) {
					IColumnNode column = keyEnum.Current;
					ActiveFlagList values = group.Get( column );
					if( values.IsActive() ) {
						IColumnNode copy = column.Derive( column.GetColumnIndex(), column.GetSourceRef() );
						copy.SetPosition( copy.GetPosition() - offset );
						clone.Put( copy, values );
					}
				}
			}
			finally {
				if( keyEnum != null ) {
					keyEnum.Dispose();
				}
			}
			return clone.CountKeys() > 0 ? clone : null;
		}
		/// <summary>
		/// Orders columns by ascending position; two columns at the same position compare equal.
		/// </summary>
		private sealed class ColumnComparer : IComparer<IColumnNode> {
			public int Compare( IColumnNode x, IColumnNode y ) {
				int result = x.GetPosition() - y.GetPosition();
				return result;
			}
		}
	}
	/// <summary>
	/// Function call node whose evaluation site is fixed at construction. When the function is
	/// evaluated on the server, the node reports itself as a pseudo column, which lets
	/// IsBoundToTable accept it for SQL, and ResolveValue gives a null value. Otherwise it
	/// evaluates the function in memory from its children's values.
	/// </summary>
	internal class ServerFunctionNode : LiteralBase {
		private ExpressionList<IStatementNode> children;
		private IFunction function;
		private IListItem lastValue;
		private bool evaluatedOnServer;
		private string alias;
		internal ServerFunctionNode( string name, IExprNode parent, IFunction function, string alias = null ) : base( name, parent ) {
			this.function = function;
			this.alias = alias;
			evaluatedOnServer = function.IsEvaluatedOnServer();
		}
		protected override ColumnInfo CreateColumnInfo() {
			// Length 255 is passed for every function result, whatever its return type.
			ColumnInfo info = new ColumnInfo( GetDisplayName(), GetColumnAlias(), function.GetReturnDataType(), 255 );
			return info;
		}
		/// <summary>
		/// A null oldChild appends newChild; otherwise the first child equal by reference is
		/// replaced, and nothing changes if none matches.
		/// </summary>
		public override void ReplaceChild( IStatementNode oldChild, IStatementNode newChild ) {
			ExpressionList<IStatementNode> list = GetChildren();
			if( oldChild == null ) {
				list.Add( newChild );
			} else {
				for( int index = 0; index < list.GetCount(); index++ ) {
					IStatementNode child = list.GetItem( index );
					if( (object)child == (object)oldChild ) {
						list.SetItem( index, newChild );
						break;
					}
				}
			}
		}
		public override ExpressionList<IStatementNode> GetChildren() {
			if( children == null ) {
				children = new ExpressionList<IStatementNode>();
			}
			return children;
		}
		/// <summary>
		/// True only when every child has an expression; a function with no children counts as
		/// true.
		/// </summary>
		public override bool HasExpression() {
			Enumerator<IStatementNode> childEnum = GetChildren().GetEnumerator2();
			try {
				while( childEnum.MoveNext() ) {
					IExprNode child = childEnum.get_Current();
					if( !child.HasExpression() ) {
						return false;
					}
				}
			}
			finally {
				if( childEnum != null ) {
					((IDisposable)childEnum).Dispose();
				}
			}
			return true;
		}
		public override void BindParameter( IQueryContext context ) {
			Enumerator<IStatementNode> childEnum = GetChildren().GetEnumerator2();
			try {
				while( childEnum.MoveNext() ) {
					IStatementNode child = childEnum.get_Current();
					((IExprNode)child).BindParameter( context );
				}
			}
			finally {
				if( childEnum != null ) {
					((IDisposable)childEnum).Dispose();
				}
			}
		}
		public override IListItem ResolveValue( IExprList row ) {
			if( evaluatedOnServer ) {
				lastValue = ScalarValue.Null;
				return lastValue;
			}
			ExpressionList<object> arguments = new ExpressionList<object>();
			Enumerator<IStatementNode> childEnum = GetChildren().GetEnumerator2();
			try {
				while( childEnum.MoveNext() ) {
					IStatementNode child = childEnum.get_Current();
					object argument = ((IExprNode)child).ResolveValue( row ).GetValue();
					// DateTime arguments are wrapped in DateTimeValue before reaching the
					// function; other values pass as they are.
					if( argument is DateTime ) {
						argument = new DateTimeValue( (DateTime)argument );
					}
					arguments.Add( argument );
				}
			}
			finally {
				if( childEnum != null ) {
					((IDisposable)childEnum).Dispose();
				}
			}
			// The result is kept so ResolveSource can return it; ResolveSource gives null before
			// the first ResolveValue call.
			lastValue = new DataValue( function.Evaluate( arguments.ToTypedArray( typeof( object ) ) ) );
			return lastValue;
		}
		public override IListItem ResolveSource( IExprList row ) {
			return lastValue;
		}
		public override bool IsPseudoColumn() {
			return evaluatedOnServer;
		}
		// in the select list: placed where its argument columns are (as AggregateColumn)
		private int rowIndex = int.MaxValue;
		public override int GetRowIndex() { return rowIndex; }
		/// <summary>
		/// Setting the index also sets it on the parent node, so the parent moves with this node.
		/// </summary>
		public override void SetRowIndex( int index ) { rowIndex = index; if( GetParentNode() != null ) GetParentNode().SetRowIndex( index ); }
		public override string GetColumnAlias() { return alias ?? base.GetColumnAlias(); }
	}
	/// <summary>
	/// Query context that only holds a parameter list and a column list given by the caller;
	/// SetColumns must run before GetColumnsForAlias.
	/// </summary>
	internal class ParameterCollector : IQueryContext {
		private ExpressionList<QueryParameter> parameters;
		private ExpressionList<IColumnNode> columns;
		public ParameterCollector() {}
		public void SetParameters( ExpressionList<QueryParameter> parameters ) {
			this.parameters = parameters;
		}
		public ExpressionList<QueryParameter> GetParameters() {
			return parameters;
		}
		/// <summary>
		/// Picks the columns of one table alias, ignoring case, keeping only the first column for
		/// each upper-cased name. The result follows Hashtable enumeration order, not the input
		/// order.
		/// </summary>
		public ExpressionList<IColumnNode> GetColumnsForAlias( string alias ) {
			TypedHashtable<string, IColumnNode> byName = new TypedHashtable<string, IColumnNode>();
			Enumerator<IColumnNode> columnEnum = columns.GetEnumerator2();
			try {
				while( columnEnum.MoveNext() ) {
					IColumnNode column = columnEnum.get_Current();
					if( StringUtil.EqualsIgnoreCase( column.GetTable().GetAlias(), alias ) ) {
						string name = column.GetName2();
						if( name != null ) {
							name = name.ToUpper();
						}
						if( !byName.ContainsKey( name ) ) {
							byName.Put( name, column );
						}
					}
				}
			}
			finally {
				if( columnEnum != null ) {
					((IDisposable)columnEnum).Dispose();
				}
			}
			ExpressionList<IColumnNode> result = new ExpressionList<IColumnNode>();
			IEnumerator valueEnum = byName.Values.GetEnumerator();
			try {
				while( valueEnum.MoveNext() ) {
					result.Add( (IColumnNode)valueEnum.Current );
				}
			}
			finally {
				IDisposable disposable = valueEnum as IDisposable;
				if( disposable != null ) {
					disposable.Dispose();
				}
			}
			return result;
		}
		public void SetColumns( ExpressionList<IColumnNode> columns ) {
			this.columns = columns;
		}
	}
	/// <summary>
	/// Row buffer for one table with two modes. Without join groups it is a plain list read in
	/// order. With groups, each added row goes into a SortedRowIndex, and Next returns only rows
	/// whose keys fall in the range ResetCursor sets from the current outer row.
	/// </summary>
	internal class RowCursor : ExpressionList<IExprList> {
		private int maxRows;
		private int position = 0;
		private SortedRowIndex index = null;
		public RowCursor( int maxRows, KeyedSortedList<IColumnNode, ActiveFlagList> groups ) {
			// A maxRows below 1 is raised to 1, so TryAddRow then returns false after the first
			// row.
			this.maxRows = maxRows < 1 ? 1 : maxRows;
			if( groups != null && groups.CountKeys() > 0 ) {
				index = new SortedRowIndex( groups );
			}
		}
		public void ResetCursor( IExprList row ) {
			if( index != null ) {
				index.Prepare( row );
			}
			position = 0;
		}
		public IExprList Next() {
			if( index != null ) {
				return index.NextRow();
			}
			if( position + 1 <= GetCount() ) {
				return GetItem( position++ );
			}
			return null;
		}
		/// <summary>
		/// Returns false for a null row or once the buffer reaches maxRows; in the second case the
		/// row has still been stored.
		/// </summary>
		public bool TryAddRow( IExprList row ) {
			if( row == null ) {
				return false;
			}
			if( index != null ) {
				index.FindLowerKey( row );
				return index.Count < maxRows;
			}
			Add( row );
			return GetCount() < maxRows;
		}
		/// <summary>
		/// Counts whichever store is in use; in index mode the base list stays empty, so GetCount
		/// would report 0.
		/// </summary>
		public int GetCount2() {
			int count = index != null ? index.Count : GetCount();
			return count;
		}
		public override void Clear() {
			if( index != null ) {
				index.ClearAll();
			}
			base.Clear();
		}
		private sealed class SortKeyComparer : IComparer<IExpressionList> {
			public int Compare( IExpressionList x, IExpressionList y ) {
				int result = x.CompareKeys( y );
				return result;
			}
		}
		/// <summary>
		/// Key of one indexed row, also a link in a chain kept in ascending order through GetParent
		/// and SetParent. The id comes from a shared atomic counter and breaks ties, so two rows
		/// with equal values never compare equal, as SortedList rejects duplicate keys.
		/// </summary>
		private sealed class SortKey : ValueSet, IExpressionList, IExprList, IList<IListItem>, ICollection<IListItem>, IEnumerable<IListItem>, IEnumerable {
			private IExpressionList next;
			private static int nextId;
			private readonly int id = System.Threading.Interlocked.Increment( ref nextId );
			public SortKey( int size ) : base( size ) {}
			/// <summary>
			/// Compares item by item, then by GetSize, then by id when both are SortKeys. A null
			/// other gives int.MaxValue, so null sorts before this key.
			/// </summary>
			public int CompareKeys( IExpressionList other ) {
				if( other == null ) {
					return int.MaxValue;
				}
				if( (object)this == (object)other ) {
					return 0;
				}
				int position = 0;
				Enumerator<IListItem> itemEnum = GetEnumerator2();
				try {
					while( itemEnum.MoveNext() ) {
						IListItem item = itemEnum.get_Current();
						IListItem otherItem = other.GetItem( position );
						int comparison = item.CompareTo2( otherItem );
						if( comparison != 0 ) {
							return comparison;
						}
						position++;
					}
				}
				finally {
					if( itemEnum != null ) {
						((IDisposable)itemEnum).Dispose();
					}
				}
				int sizeComparison = GetSize() - other.GetSize();
				SortKey otherKey = other as SortKey;
				return sizeComparison != 0 || otherKey == null ? sizeComparison : id.CompareTo( otherKey.id );
			}
			public IExpressionList GetParent() {
				return next;
			}
			public void SetParent( IExpressionList parent ) {
				next = parent;
			}
		}
		/// <summary>
		/// Sorted map from row keys to rows whose keys are also chained in ascending order, so a
		/// range walk follows next links instead of indexes. Keys are built from the group's
		/// columns in the group's key order.
		/// </summary>
		private sealed class SortedRowIndex : SortedIndex<IExpressionList, IExprList> {
			private IExpressionList lowerBound;
			private IExpressionList upperBound;
			private IExpressionList current;
			private ExpressionList<IColumnNode> columns;
			private KeyedSortedList<IColumnNode, ActiveFlagList> groups;
			public SortedRowIndex( KeyedSortedList<IColumnNode, ActiveFlagList> groups ) : base( new SortKeyComparer() ) {
				ExpressionList<IColumnNode> keys = new ExpressionList<IColumnNode>();
				IEnumerator<IColumnNode> keyEnum = groups.Keys.GetEnumerator();
				try {
					while( keyEnum.MoveNext() ) {
						keys.Add( keyEnum.Current );
					}
				}
				finally {
					if( keyEnum != null ) {
						keyEnum.Dispose();
					}
				}
				columns = keys;
				this.groups = groups;
			}
			/// <summary>
			/// Both bounds get the same value per column: the first expression in its list,
			/// resolved against the outer row. A column with an empty list contributes null. The
			/// bounds differ only in the size given to SortKey.
			/// </summary>
			private void BuildBounds( IExprList row ) {
				IExpressionList lower = new SortKey( 0 );
				IExpressionList upper = new SortKey( int.MaxValue );
				Enumerator<IColumnNode> columnEnum = columns.GetEnumerator2();
				try {
					while( columnEnum.MoveNext() ) {
						IColumnNode column = columnEnum.get_Current();
						ExpressionList<IExprNode> values = groups.Get( column );
						IListItem lowValue = null;
						IListItem highValue = null;
						Enumerator<IExprNode> valueEnum = values.GetEnumerator2();
						try {
							while( valueEnum.MoveNext() ) {
								IExprNode value = valueEnum.get_Current();
								lowValue = value.ResolveValue( row );
								highValue = value.ResolveValue( row );
								break;
							}
						}
						finally {
							if( valueEnum != null ) {
								((IDisposable)valueEnum).Dispose();
							}
						}
						lower.AddFlattened( lowValue );
						upper.AddFlattened( highValue );
					}
				}
				finally {
					if( columnEnum != null ) {
						((IDisposable)columnEnum).Dispose();
					}
				}
				lowerBound = lower;
				upperBound = upper;
			}
			private IExpressionList BuildKey( IExprList row ) {
				// The key holds one resolved value per group column, in column order.
				IExpressionList key = new SortKey( row.GetSize() );
				Enumerator<IColumnNode> columnEnum = columns.GetEnumerator2();
				try {
					while( columnEnum.MoveNext() ) {
						IExprNode column = columnEnum.get_Current();
						key.AddFlattened( column.ResolveValue( row ) );
					}
				}
				finally {
					if( columnEnum != null ) {
						((IDisposable)columnEnum).Dispose();
					}
				}
				return key;
			}
			/// <summary>
			/// Inserts a row while keeping the chain sorted. The new key is linked after the
			/// greatest smaller key and takes over that key's next link; when no smaller key
			/// exists, it points at the smallest greater key instead. Example: chain 3 to 7, adding
			/// 5 finds 3, giving 3 to 5 to 7.
			/// </summary>
			public void FindLowerKey( IExprList row ) {
				IExpressionList key = BuildKey( row );
				IExpressionList previous = base.FindLowerKey( key );
				if( previous != null ) {
					IExpressionList following = previous.GetParent();
					previous.SetParent( key );
					key.SetParent( following );
				} else {
					key.SetParent( FindUpperKey( key ) );
				}
				Add( key, row );
			}
			/// <summary>
			/// Uses the lower bound as a head whose next link is the first key not below it, and
			/// clears the upper bound's link. An empty index leaves current unchanged.
			/// </summary>
			public void Prepare( IExprList row ) {
				if( Count != 0 ) {
					BuildBounds( row );
					IExpressionList first = FindCeilingKey( lowerBound );
					lowerBound.SetParent( first );
					upperBound.SetParent( null );
					current = lowerBound;
				}
			}
			/// <summary>
			/// Steps along next links and stops, clearing current, at the end of the chain or at
			/// the first key not below the upper bound.
			/// </summary>
			public IExprList NextRow() {
				if( current == null ) {
					return null;
				}
				current = current.GetParent();
				if( current == null ) {
					return null;
				}
				if( current.CompareKeys( upperBound ) >= 0 ) {
					current = null;
					return null;
				}
				return base[current];
			}
			/// <summary>
			/// Clears every next link before emptying the list, so no key keeps pointing at
			/// another.
			/// </summary>
			public void ClearAll() {
				IEnumerator<IExpressionList> keyEnum = Keys.GetEnumerator();
				try {
					while( keyEnum.MoveNext() ) {
						IExpressionList key = keyEnum.Current;
						key.SetParent( null );
					}
				}
				finally {
					if( keyEnum != null ) {
						keyEnum.Dispose();
					}
				}
				Clear();
			}
		}
	}
	/// <summary>
	/// SortedList with neighbour searches by its comparer: FindIndex gives a starting position, and
	/// each public method moves it one step, returning default when no key fits.
	/// </summary>
	internal class SortedIndex<TKey, TValue> : SortedList<TKey, TValue> {
		public SortedIndex( IComparer<TKey> comparer ) : base( comparer ) {}
		/// <summary>
		/// Binary search that narrows while low is below high and returns low. Example: keys 1, 3,
		/// 5, 7 and key 4: middle 1 holds 3 &lt; 4 so low becomes 2, then middle 2 holds 5 &gt;= 4
		/// so high becomes 1, and 2 is returned.
		/// </summary>
		private int FindIndex( TKey key ) {
			IList<TKey> keys = Keys;
			IComparer<TKey> comparer = Comparer;
			int low = 0;
			int high = keys.Count - 1;
			while( low < high ) {
				int middle = (high + low) / 2;
				if( comparer.Compare( keys[middle], key ) >= 0 ) {
					high = middle - 1;
				} else {
					low = middle + 1;
				}
			}
			return low;
		}
		/// <summary>
		/// Looks for the smallest key greater than key, stepping forward once when the found key is
		/// not greater; an empty index gives default.
		/// </summary>
		public TKey FindUpperKey( TKey key ) {
			if( Count == 0 ) {
				return default(TKey);
			}
			int position = FindIndex( key );
			if( !(Comparer.Compare( Keys[position], key ) > 0) ) {
				position++;
			}
			return position < Count ? Keys[position] : default(TKey);
		}
		/// <summary>
		/// Looks for the smallest key not below key. With keys 1, 3, 5, 7 and key 4, position 2
		/// holds 5 &gt;= 4, so 5 is returned.
		/// </summary>
		public TKey FindCeilingKey( TKey key ) {
			if( Count == 0 ) {
				return default(TKey);
			}
			int position = FindIndex( key );
			if( !(Comparer.Compare( Keys[position], key ) >= 0) ) {
				position++;
			}
			return position < Count ? Keys[position] : default(TKey);
		}
		/// <summary>
		/// Looks for the greatest key below key, stepping back once when the found key is not
		/// smaller and giving default if that leaves the range. With keys 1, 3, 5, 7 and key 4,
		/// position 2 holds 5, so it steps back to 3.
		/// </summary>
		public TKey FindLowerKey( TKey key ) {
			if( Count == 0 ) {
				return default(TKey);
			}
			int position = FindIndex( key );
			if( !(Comparer.Compare( Keys[position], key ) < 0) ) {
				position--;
			}
			return position >= 0 && position < Count ? Keys[position] : default(TKey);
		}
	}
}
