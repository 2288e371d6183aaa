/*
 * Builds the executable nodes for a SELECT's column and constant references, a node for GROUP BY
 * and ORDER BY, and a sorted list that replaces on put. ColumnNodeBase keeps a column's
 * expression, name, table and aliases. BindParameter works out a parameter or expression value
 * once and caches it with its metadata. ResolveValue returns that cached value, or reads the row
 * item at the node's position when the node has no expression. Condition, inverted, grouped,
 * ordered, scoped and table-reference flags are not stored on a column node but read from its
 * parent chain, so a node acts according to where it sits in the tree. GroupByNode hands its work
 * to a CompositeExpression that only its first ReplaceChild call creates.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using EvdeFen.Sql;

namespace DataProvider
{
	/// <summary>
	/// Leaf node for one column or value. Its cached value (res) is filled by BindParameter for
	/// expression nodes, or by ResolveValue from the current row for plain columns.
	/// </summary>
	internal abstract class ColumnNodeBase : IColumnNode, IStatementNode, IExprNode, IListItem
	{
		/// <summary>
		/// Used by ConstantNode as both the table name and the table alias, which marks a node as a
		/// constant rather than a real table column.
		/// </summary>
		public static string ConstantMarker = "@Const@";
		private IExprNode parent;
		/// <summary>
		/// Last bound or resolved value. GetValue, IsNull, GetKindOrdinal and CompareTo2 all read
		/// it.
		/// </summary>
		private IListItem res;
		private SqlExpression expr;
		private string name;
		private string alias;
		/// <summary>
		/// Set once at construction from the given table alias, or else from the table's own alias.
		/// Later SetTable calls do not change it.
		/// </summary>
		private string origAlias;
		private SqlTable ttable;
		private ColumnInfo metadata;
		public abstract int GetColumnIndex();
		public abstract void CopyFrom(IColumnNode f);
		public abstract SelectResolver.ColumnIndex.ColumnEntry GetSourceRef();
		public abstract string ToSqlText();
		protected abstract ColumnNodeBase CreateCopy(int n, SelectResolver.ColumnIndex.ColumnEntry e);
		/// <summary>
		/// Index of this column in the row list that ResolveValue reads. -1 means unset, and a
		/// pseudo-column with -1 resolves to Null.
		/// </summary>
		private int position = -1;
		/// <summary>
		/// Index used by ResolveSource. -1 makes ResolveSource return null.
		/// </summary>
		private int rowIndex = -1;
		/// <summary>
		/// Makes BindParameter do its work only once. Later calls keep the first cached value even
		/// if they pass other parameters.
		/// </summary>
		private bool extraInfoChecked = false;
		private bool isPseudoColumn = false;
		protected ColumnNodeBase(SqlExpression expr, string name, SqlTable ttable, string columnAlias, string tableAlias, IExprNode parent)
		{
			this.expr = expr;
			this.name = name;
			this.ttable = ttable;
			this.alias = columnAlias;
			this.origAlias = tableAlias != null ? tableAlias : (ttable != null ? ttable.GetAlias() : null);
			this.parent = parent;
		}
		/// <summary>
		/// The subclass builds the copy, then the cached value, row index and position are carried
		/// over so the copy resolves like this node. The row index is assigned directly, overriding
		/// anything SetRowIndex did inside the copy's constructor.
		/// </summary>
		public IColumnNode Derive(int n, SelectResolver.ColumnIndex.ColumnEntry f)
		{
			var copy = this.CreateCopy(n, f);
			copy.res = this.res;
			copy.rowIndex = this.rowIndex;
			copy.position = this.position;
			IColumnNode ycopy = copy;
			return ycopy;
		}
		/// <summary>
		/// True when ExpressionEvaluator treats the expression as a parameter. BindParameter relies
		/// on this to cast the expression to SqlValueExpression.
		/// </summary>
		public bool IsConstantExpression()
		{
			bool result = ExpressionEvaluator.IsParameter(expr);
			return result;
		}
		protected void SetName(string name)
		{
			this.name = name;
		}
		public void SetTable(SqlTable ttable)
		{
			this.ttable = ttable;
		}
		public string GetName2()
		{
			string name = this.name;
			return name;
		}
		public SqlTable GetTable()
		{
			SqlTable ttable = this.ttable;
			return ttable;
		}
		public string GetColumnAlias()
		{
			string result = this.alias;
			return result;
		}
		public string GetTableAlias()
		{
			string result = this.origAlias;
			return result;
		}
		public bool IsCondition()
		{
			// This and the flag methods below have no state of their own: a node without a parent
			// reports false, and otherwise it reports whatever its parent reports.
			bool result = GetParentNode() != null && GetParentNode().IsCondition();
			return result;
		}
		public bool IsInverted()
		{
			bool result = GetParentNode() != null && GetParentNode().IsInverted();
			return result;
		}
		public bool HasTableReference()
		{
			bool f = GetParentNode() != null && GetParentNode().HasTableReference();
			return f;
		}
		public virtual bool HasExpression()
		{
			bool result = !(expr == null);
			return result;
		}
		public bool IsGrouped()
		{
			bool result = GetParentNode() != null && GetParentNode().IsGrouped();
			return result;
		}
		public bool IsOrdered()
		{
			bool result = GetParentNode() != null && GetParentNode().IsOrdered();
			return result;
		}
		public bool IsScoped()
		{
			bool j = GetParentNode() != null && GetParentNode().IsScoped();
			return j;
		}
		public IExprNode GetParentNode()
		{
			IExprNode j = this.parent;
			return j;
		}
		/// <summary>
		/// Needs res to have been set by BindParameter or ResolveValue first.
		/// </summary>
		public object GetValue()
		{
			object value = this.res.GetValue();
			return value;
		}
		/// <summary>
		/// This and UpdateValue do nothing, so res changes only through BindParameter, ResolveValue
		/// and Derive.
		/// </summary>
		public void SetValue(object obj)
		{
		}
		/// <summary>
		/// Throws when the context has no parameters or none matches. The first parameter whose
		/// name matches, ignoring case and one leading marker, is returned.
		/// </summary>
		private QueryParameter GetQueryParameterIgnoreCase(string name, IQueryContext vars)
		{
			IList<QueryParameter> pars = vars.GetParameters();
			if (pars == null || pars.Count == 0)
			{
				throw new Exception("Parameters not assigned");
			}
			// Strips a leading '@' always, and a leading '?' only when more follows. So "@Id"
			// becomes "Id", "?1" becomes "1", and a lone "?" stays "?".
			if (!(name[0] != '@' && (name[0] != '?' || !(name.Length > 1))))
			{
				name = StringHelper.Substring(name, 1);
			}
			using (var parss = pars.GetEnumerator())
			{
				while (parss.MoveNext())
				{
					var p = parss.Current;
					string pn = p.GetName();
					if (!(pn[0] != '@' && (pn[0] != '?' || !(pn.Length > 1))))
					{
						pn = StringHelper.Substring(pn, 1);
					}
					// Example: the requested name "@Id" and a parameter named "?id" both reduce to
					// "id" ignoring case, so they match.
					if (StringUtil.EqualsIgnoreCase(name, pn))
					{
						return p;
					}
				}
			}
			throw new Exception("Parameter '" + name + "' not found");
		}
		public void UpdateValue(object obj)
		{
		}
		public virtual void BindParameter(IQueryContext aa)
		{
			string parameterName;
			QueryParameter parameter;
			ScalarValue result;
			string resultAsString;
			SqlValue parameterValue;
			string expressionString;
			if (!extraInfoChecked)
			{
				if (this.HasExpression())
				{
					if (this.IsConstantExpression())
					{
						// Parameter branch: the value and its display string come from the
						// matching query parameter, and the metadata's size is the display
						// string's length.
						var valueExpr = (SqlValueExpression) this.expr;
						parameterName = valueExpr.GetParameterName();
						parameter = GetQueryParameterIgnoreCase(parameterName, aa);
						result = new ScalarValue(parameter.GetOriginalValue(), parameter.GetValueAsString());
						res = result;
						resultAsString = result.ToString();
						metadata = new ColumnInfo(parameter.GetName(), parameter.GetDataType(), resultAsString.Length);
					}
					else
					{
						// Any other expression is evaluated here, once. Its original value is
						// converted according to its SQL type, and a null original value keeps
						// null while still storing the display string.
						parameterValue = expr.Evaluate();
						// A null value displays as "<null>". The metadata built below then takes
						// that text as its column name and 6 as its size.
						expressionString = parameterValue.GetValueAsString("<null>");
						if (parameterValue.GetValueType() == SqlValueType.BOOLEAN)
						{
							res = new ScalarValue(parameterValue.GetOriginalValue() == null ? null : (object) parameterValue.GetValueAsBool(false), expressionString);
						}
						else
						{
							if (parameterValue.GetValueType() == SqlValueType.DATETIME)
							{
								res = new ScalarValue(parameterValue.GetOriginalValue() == null ? null : parameterValue.GetValueAsDate(null), expressionString);
							}
							else
							{
								if (parameterValue.GetValueType() == SqlValueType.NUMBER)
								{
									res = new ScalarValue(parameterValue.GetOriginalValue() == null ? null : (object) parameterValue.GetValueAsDouble(Double.NaN), expressionString);
								}
								else
								{
									if (parameterValue.GetValueType() == SqlValueType.NULL)
									{
										// A NULL-typed result shares the single ScalarValue.Null
										// instance.
										res = ScalarValue.Null;
									}
									else
									{
										if (parameterValue.GetValueType() == SqlValueType.STRING)
										{
											res = new ScalarValue(parameterValue.GetValueAsString(null), expressionString);
										}
										else
										{
											res = new ScalarValue(parameterValue.GetOriginalValue(), expressionString);
										}
									}
								}
							}
						}
						resultAsString = parameterValue.GetValueAsString("<null>");
						metadata = new ColumnInfo(expressionString, parameterValue.GetDataType(), resultAsString.Length);
					}
				}
				// The flag is read only from metadata. A plain column gets it only if
				// ApplyColumnInfo set metadata before this first BindParameter call.
				isPseudoColumn = metadata != null && StringUtil.EqualsIgnoreCase(metadata.GetExtraInfo("ISPSEUDOCOLUMN"), "true");
				extraInfoChecked = true;
			}
		}
		/// <summary>
		/// A pseudo-column with no position resolves to Null. A plain column reads the row item at
		/// its position and caches it. An expression node returns its bound value.
		/// </summary>
		public virtual IListItem ResolveValue(IExprList coln)
		{
			IListItem result;
			if (!(!IsPseudoColumn() || !(this.position < 0)))
			{
				result = ScalarValue.Null;
			}
			else
			{
				if (!HasExpression())
				{
					res = coln.GetItem(this.position);
				}
				result = res;
			}
			return result;
		}
		public virtual IListItem ResolveSource(IExprList coln)
		{
			// Returns null when the row index is unset, the list is null, or the list is too
			// short. For example, rowIndex 3 on a list of Count 3 gives null.
			var value = rowIndex < 0 || coln == null || coln.Count <= rowIndex ? null : coln.GetItem(rowIndex);
			return value;
		}
		public int CompareTo2(IListItem obj)
		{
			// A missing value on either side sorts first: -Int32.MaxValue when only this node's
			// value is missing, Int32.MaxValue when only obj is null. Two missing values compare
			// as 0.
			int a = res == null ? (obj == null ? 0 : -Int32.MaxValue) : (obj == null ? Int32.MaxValue : res.CompareTo2(obj));
			return a;
		}
		public void SetPosition(int c)
		{
			this.position = c;
		}
		public int GetPosition()
		{
			int position = this.position;
			return position;
		}
		/// <summary>
		/// Under an inverted parent, the index is stored here. Otherwise it is forwarded to the
		/// parent, or stored here when there is no parent. If the parent is a condition, grouped or
		/// ordered node and not inverted, the index is dropped.
		/// </summary>
		public void SetRowIndex(int n)
		{
			bool a = !this.IsInverted();
			if (!a)
			{
				rowIndex = n;
			}
			else
			{
				a = !(this.IsCondition()) && !(this.IsGrouped()) && !(this.IsOrdered());
				if (a)
				{
					a = GetParentNode() != null;
					if (!a)
					{
						rowIndex = n;
					}
					else
					{
						GetParentNode().SetRowIndex(n);
					}
				}
			}
		}
		public int GetRowIndex()
		{
			int rowIndex = this.rowIndex;
			return rowIndex;
		}
		public bool IsNull()
		{
			var result = res == null || res.IsNull();
			return result;
		}
		public int GetKindOrdinal()
		{
			// With no value yet, this reports the Null kind.
			var result = this.res == null ? ValueBase.TypeKind.Null.GetOrdinal() : this.res.GetKindOrdinal();
			return result;
		}
		public virtual void ReplaceChild(IStatementNode f1, IStatementNode f2)
		{
		}
		public virtual ExpressionList<IStatementNode> GetChildren()
		{
			ExpressionList<IStatementNode> sa = null;
			return sa;
		}
		public virtual bool Equals(IColumnNode that)
		{
			// Compares the name and the table alias, ignoring case. Both nodes must have a table.
			bool a = StringUtil.EqualsIgnoreCase(GetName2(), that.GetName2()) && StringUtil.EqualsIgnoreCase(GetTable().GetAlias(), that.GetTable().GetAlias());
			return a;
		}
		public string GetDisplayName()
		{
			string name = this.GetName2();
			return name;
		}
		public SqlExpression GetExpression()
		{
			SqlExpression result = expr;
			return result;
		}
		public IExprNode[] GetNodesAsArray()
		{
			IExprNode[] result;
			IExprNode[] nodes = new IExprNode[1];
			nodes[0] = this;
			result = nodes;
			return result;
		}
		public virtual ColumnInfo GetColumnInfoAt(int ordinal)
		{
			ColumnInfo result = new ColumnInfo(ordinal, metadata);
			return result;
		}
		/// <summary>
		/// Name, alias and position are assigned first, so the rebuilt metadata takes this node's
		/// table name, table alias, display name and column alias in place of columnInfo's. All
		/// other attributes are copied from columnInfo. Needs a non-null table.
		/// </summary>
		public void ApplyColumnInfo(int ordinal, ColumnInfo columnInfo)
		{
			name = columnInfo.GetColumnName();
			alias = columnInfo.GetColumnAlias();
			position = ordinal;
			metadata = new ColumnInfo(columnInfo.GetOrdinal(), columnInfo.GetId(), columnInfo.GetCatalogName(), columnInfo.GetSchemaName(), GetTable().GetName(), GetTableAlias(), GetDisplayName(), GetColumnAlias(), columnInfo.GetDataType(), columnInfo.GetColumnSize(), columnInfo.GetPrecision(), columnInfo.GetScale(), columnInfo.GetDataTypeName(), columnInfo.GetIsDbGenerated(), columnInfo.GetIsOwnedByDB(), columnInfo.GetIsHidden(), columnInfo.GetIsNullable(), columnInfo.GetIsReadonly(), columnInfo.GetIsKey(), columnInfo.GetIsAutoIncrement(), columnInfo.GetDescription(), columnInfo.GetReference(), columnInfo.GetExtraInfo());
		}
		public virtual bool IsPseudoColumn()
		{
			bool result = isPseudoColumn;
			return result;
		}
	}
	/// <summary>
	/// Column node that also keeps a source entry and a column ordinal. CopyFrom uses the ordinal
	/// to detect duplicates.
	/// </summary>
	internal class ColumnNode : ColumnNodeBase
	{
		private SelectResolver.ColumnIndex.ColumnEntry function;
		private int ordinal = -1;
		private bool pseudocolumn = false;
		/// <summary>
		/// Used by CreateCopy. SetRowIndex goes through the parent flags, and the pseudo-column
		/// flag is taken from the node being copied.
		/// </summary>
		public ColumnNode(SelectResolver.ColumnIndex.ColumnEntry function, IColumnNode a, int pos, int index) : base(a.GetExpression(), a.GetName2(), a.GetTable(), a.GetColumnAlias(), a.GetTableAlias(), ((IExprNode) a).GetParentNode())
		{
			SetRowIndex(index);
			this.function = function;
			this.ordinal = pos;
			this.pseudocolumn = a.IsPseudoColumn();
		}
		/// <summary>
		/// The pseudo-column flag here comes from the column metadata's ISPSEUDOCOLUMN extra info,
		/// compared with "true" ignoring case.
		/// </summary>
		public ColumnNode(SqlColumn a, IExprNode parent) : this(a.GetValueExpr(), a.GetColumnName(), a.GetTable(), a.GetAlias(), null, parent)
		{
			var metadata = a.GetMetadata();
			if (metadata != null)
			{
				var mi = metadata.GetInfo();
				if (mi != null)
				{
					this.pseudocolumn = StringUtil.EqualsIgnoreCase(mi.GetExtraInfo("ISPSEUDOCOLUMN"), "true");
				}
			}
		}
		protected ColumnNode(SqlExpression expr, string name, SqlTable ttable, string columnAlias, string tableAlias, IExprNode parent) : base(expr, name, ttable, columnAlias, tableAlias, parent)
		{
		}
		/// <summary>
		/// True if either the constructor flag or the flag bound from metadata is set.
		/// </summary>
		public override bool IsPseudoColumn()
		{
			bool result = pseudocolumn || base.IsPseudoColumn();
			return result;
		}
		/// <summary>
		/// Condition nodes are ignored. When f's index equals this node's current ordinal,
		/// SelectResolver.ThrowDuplicateColumn is called. Otherwise this node takes f's index, name
		/// and table.
		/// </summary>
		public override void CopyFrom(IColumnNode f)
		{
			if (!f.IsCondition())
			{
				if (this.ordinal == f.GetColumnIndex())
				{
					SelectResolver.ThrowDuplicateColumn(this.GetName2(), this.GetTable());
				}
				this.ordinal = f.GetColumnIndex();
				this.SetName(f.GetName2());
				this.SetTable(f.GetTable());
			}
		}
		protected override ColumnNodeBase CreateCopy(int n, SelectResolver.ColumnIndex.ColumnEntry e)
		{
			ColumnNodeBase result = new ColumnNode(e, this, n, GetRowIndex());
			return result;
		}
		public override int GetColumnIndex()
		{
			int result = this.ordinal;
			return result;
		}
		/// <summary>
		/// Produces "&lt;name:table:alias&gt;" for diagnostics.
		/// </summary>
		public override String ToString()
		{
			string result;
			object[] parts = new object[7];
			parts[0] = "<";
			parts[1] = this.GetName2();
			parts[2] = ":";
			parts[3] = this.GetTable();
			parts[4] = ":";
			parts[5] = this.GetTableAlias();
			parts[6] = ">";
			result = String.Concat(parts);
			return result;
		}
		public override SelectResolver.ColumnIndex.ColumnEntry GetSourceRef()
		{
			SelectResolver.ColumnIndex.ColumnEntry result = function;
			return result;
		}
		/// <summary>
		/// Produces "[name]", or for example "[Price] AS [P]" when an alias is set.
		/// </summary>
		public override string ToSqlText()
		{
			var sb = new SqlTextBuilder();
			sb.Append("[").Append(this.GetName2()).Append("]");
			string result;
			if (!StringUtil.IsNullOrEmpty(this.GetColumnAlias()))
			{
				sb.Append(" AS [").Append(this.GetColumnAlias()).Append("]");
			}
			result = sb.ToString();
			return result;
		}
	}
	/// <summary>
	/// Literal or parameter node with an empty name and alias. It is bound to one shared table
	/// named by ConstantMarker, and uses that marker as its table alias.
	/// </summary>
	internal class ConstantNode : ColumnNode
	{
		internal ConstantNode(SqlValueExpression expr, IExprNode parent) : this((SqlExpression) expr, parent)
		{
		}
		protected ConstantNode(SqlExpression expr, IExprNode parent) : base(expr, "", ConstantTable, "", ConstantMarker, parent)
		{
		}
		private static SqlTable ConstantTable = new SqlTable(ConstantMarker);
	}
	/// <summary>
	/// Node for the GROUP BY and ORDER BY lists. The grouping and order flags are set from the
	/// clause sizes, and all expression work is handed to P.
	/// </summary>
	internal sealed class GroupByNode : ExpressionBase, IExprNode
	{
		/// <summary>
		/// Created by the first ReplaceChild call. GetChildren, BindParameter, ResolveValue,
		/// ResolveSource, HasExpression and GetNodesAsArray all dereference it, so that call must
		/// come first.
		/// </summary>
		private CompositeExpression P;
		/// <summary>
		/// One entry per ORDER BY item: -1 for DESC and 1 otherwise. It stays null when there is no
		/// ORDER BY.
		/// </summary>
		private int[] columnSortOrder;
		private bool isGrouping;
		private bool isOrderBy;
		private SqlCollection<SqlOrderSpec> orderByFields;
		/// <summary>
		/// Here field holds the GROUP BY expressions and position holds the ORDER BY specs. For
		/// example, ORDER BY a DESC, b gives the sort order {-1, 1}.
		/// </summary>
		public GroupByNode(SqlCollection<SqlExpression> field, SqlCollection<SqlOrderSpec> position) : base("GROUP", null)
		{
			isGrouping = field != null && field.Size() > 0;
			isOrderBy = position != null && position.Size() > 0;
			orderByFields = position;
			if (!(position == null || !(position.Size() > 0)))
			{
				this.columnSortOrder = new int[position.Size()];
				int pos = 0;
				using (var positions = position.GetEnumerator())
				{
					while (positions.MoveNext())
					{
						var p = positions.Current;
						this.columnSortOrder[pos++] = p.GetOrder().Equals(SortOrder.Desc) ? -1 : 1;
					}
				}
			}
		}
		public SqlCollection<SqlOrderSpec> GetOrderSpecs()
		{
			SqlCollection<SqlOrderSpec> result = orderByFields;
			return result;
		}
		public override ExpressionList<IStatementNode> GetChildren()
		{
			ExpressionList<IStatementNode> result = P.GetChildren();
			return result;
		}
		protected override ColumnInfo CreateColumnInfo()
		{
			ColumnInfo result = null;
			return result;
		}
		public override void ReplaceChild(IStatementNode f1, IStatementNode f2)
		{
			if (P == null)
			{
				P = new CompositeExpression(GetDisplayName(), (IExprNode) this, isGrouping, this.columnSortOrder);
			}
			P.ReplaceChild(f1, f2);
		}
		public override void BindParameter(IQueryContext vars)
		{
			P.BindParameter(vars);
		}
		public override IListItem ResolveValue(IExprList coln)
		{
			var res = P.ResolveValue(coln);
			return res;
		}
		public override IListItem ResolveSource(IExprList coln)
		{
			var res = P.ResolveSource(coln);
			return res;
		}
		public override bool HasExpression()
		{
			bool result = P.HasExpression();
			return result;
		}
		public override bool IsGrouped()
		{
			bool result = isGrouping;
			return result;
		}
		public override bool IsOrdered()
		{
			bool result = isOrderBy;
			return result;
		}
		public override string GetColumnAlias()
		{
			string result = null;
			return result;
		}
		public override string GetTableAlias()
		{
			string result = null;
			return result;
		}
		/// <summary>
		/// Always Int32.MaxValue, whatever row index is set.
		/// </summary>
		public override int GetRowIndex()
		{
			int t = Int32.MaxValue;
			return t;
		}
		/// <summary>
		/// Finds f by reference identity and moves the first match to index 0. Nothing happens if P
		/// is not yet created or f is absent.
		/// </summary>
		internal void MoveChildToFront(IColumnNode f)
		{
			bool results = !(P == null);
			if (results)
			{
				int o = 0;
				for (;o < P.GetCount();)
				{
					IListItem a = P.GetItem(o);
					results = !((object) a == (object) f);
					if (!results)
					{
						IListItem x = P.GetItem(o);
						P.RemoveAt(o);
						P.InsertItem(0, x);
						break;
					}
					o++;
				}
			}
		}
		public override IExprNode[] GetNodesAsArray()
		{
			IExprNode[] result = P.GetNodesAsArray();
			return result;
		}
	}
	/// <summary>
	/// SortedList whose Put replaces an existing key instead of throwing as Add does. Get uses the
	/// indexer, which throws KeyNotFoundException for a missing key.
	/// </summary>
	internal class KeyedSortedList<TKey, TValue> : SortedList<TKey, TValue>
	{
		public KeyedSortedList()
		{
		}
		public KeyedSortedList(IComparer<TKey> comparer) : base(comparer)
		{
		}
		public void Put(TKey key, TValue value)
		{
			if (base.IndexOfKey(key) >= 0)
			{
				base.Remove(key);
			}
			base.Add(key, value);
		}
		public TValue Get(TKey key)
		{
			var f = base[key];
			return f;
		}
		public int CountKeys()
		{
			var f = Keys.Count;
			return f;
		}
	}
}
