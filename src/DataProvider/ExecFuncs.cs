/*
 * Supplies the keyed structures and wrapper node used by the query engine. ExpressionSortedMap
 * orders CompositeExpression keys through CompareToGroup, and stores a null key under one shared
 * sentinel node. JoinIndex files lists under an integer key and a slot number computed from each
 * list's size and dimension, keeping the first list per slot. WrappedNodeBase has a single child:
 * it forwards binding to it and passes the child's resolved values through subclass transforms.
 * NotConditionNode uses that to flip boolean results.
 */
using System;
using System.Collections.Generic;
using EvdeFen.Sql;

namespace DataProvider
{
	internal class ExpressionSortedMap : KeyedSortedList<CompositeExpression, ValueSet>
	{
		public ExpressionSortedMap() : base(new NodeComparer())
		{
		}
		/// <summary>
		/// A null key is stored under the shared NullKey sentinel. An existing key keeps its first
		/// value set.
		/// </summary>
		public void AddIfAbsent(CompositeExpression key, ValueSet values)
		{
			if (key == null)
			{
				key = NullKey;
			}
			if (!ContainsKey(key))
			{
				Put(key, values);
			}
		}
		/// <summary>
		/// Asserts that the key, or NullKey for null, is present before reading it.
		/// </summary>
		public ValueSet GetRequired(CompositeExpression key)
		{
			ValueSet d;
			if (key == null)
			{
				key = NullKey;
			}
			Assertion.Assert(ContainsKey(key));
			d = Get(key);
			return d;
		}
		private static CompositeExpression NullKey = new NullKeyNode();
		private sealed class NullKeyNode : CompositeExpression
		{
			public NullKeyNode() : base("pseudonull", null)
			{
			}
			public override int GetHashCode()
			{
				var cb = 0;
				return cb;
			}

		}
		public sealed class NodeComparer : IComparer<CompositeExpression>
		{
			/// <summary>
			/// A null first argument sorts before any key. A non-null first argument always goes to
			/// CompareToGroup, even when the second is null.
			/// </summary>
			public int Compare(CompositeExpression y, CompositeExpression y2)
			{
				int result = y == null ? (y2 == null ? 0 : -Int32.MaxValue) : y.CompareToGroup(y2);
				return result;
			}
		}
	}
	internal class CaseInsensitiveComparer : IComparer<string>
	{
		public int Compare(string x, string y)
		{
			// Ordinal-free comparison: with ignoreCase true, String.Compare uses the current
			// culture.
			var ab = String.Compare(x, y, true);
			return ab;
		}
	}
	/// <summary>
	/// Maps an integer key to slots of expression lists, where each slot number is derived from a
	/// list's size and dimension.
	/// </summary>
	internal class JoinIndex : Dictionary<int, Dictionary<int, IExprList>>
	{
		public void AddEntry(int key, IExprList list)
		{
			Dictionary<int, IExprList> slots;
			// For example, size 5 and dimension 2 give slot 20000005. Lists with the same size and
			// dimension under one key share a slot, and only the first is kept. Int arithmetic
			// exceeds Int32.MaxValue once dimension reaches 215.
			var slot = list.GetSize() + list.GetDimension()  * 10000000;
			bool xna = !ContainsKey(key);
			if (!xna)
			{
				slots = this[key];
				xna = !slots.ContainsKey(slot);
			}
			else
			{
				slots = new Dictionary<int, IExprList>();
				Add(key, slots);
			}
			if (xna)
			{
				slots.Add(slot, list);
			}
		}
		/// <summary>
		/// Flattens all slots into one list, in dictionary enumeration order.
		/// </summary>
		public ExpressionList<IExprList> GetAllItems()
		{
			var al = new ExpressionList<IExprList>();
			var it = Values.GetEnumerator();
			while (it.MoveNext())
			{
				var slots = it.Current;
				var it1 = slots.Values.GetEnumerator();
				while (it1.MoveNext())
				{
					var list = it1.Current;
					al.Add(list);
				}
			}
			ExpressionList<IExprList> res = al;
			return res;
		}
	}

	/// <summary>
	/// Unary node with one child. ResolveValue and ResolveSource pass the child's results through
	/// the two abstract transforms.
	/// </summary>
	internal abstract class WrappedNodeBase : LiteralBase
	{
		private IStatementNode child;
		private ExpressionList<IStatementNode> children;
		protected abstract IListItem InvertValue(IListItem val);
		protected abstract IListItem TransformResolvedValue(IListItem val);
		private int index = 0;
		protected WrappedNodeBase(string name, IExprNode value) : base(name, value)
		{
		}
		/// <summary>
		/// f1 is ignored: the single child is replaced, and the cached children list is cleared so
		/// it is rebuilt.
		/// </summary>
		public override void ReplaceChild(IStatementNode f1, IStatementNode f2)
		{
			this.child = f2;
			this.children = null;
		}
		/// <summary>
		/// Built lazily and cached. Returns null while there is no child.
		/// </summary>
		public override ExpressionList<IStatementNode> GetChildren()
		{
			ExpressionList<IStatementNode> result;
			bool xna = children == null;
			if (!xna)
			{
				result = children;
			}
			else
			{
				xna = this.child == null;
				if (!xna)
				{
					children = new ExpressionList<IStatementNode>();
					children.Add(this.child);
				}
				result = children;
			}
			return result;
		}
		public override bool HasExpression()
		{
			bool result = this.child.HasExpression();
			return result;
		}
		public override string GetTableAlias()
		{
			string result = this.child.GetTableAlias();
			return result;
		}
		public override void BindParameter(IQueryContext vars)
		{
			((IExprNode) this.child).BindParameter(vars);
		}
		public override IListItem ResolveValue(IExprList coln)
		{
			IListItem result = this.InvertValue(((IExprNode) this.child).ResolveValue(coln));
			return result;
		}
		public override IListItem ResolveSource(IExprList coln)
		{
			IListItem result = TransformResolvedValue(((IExprNode) this.child).ResolveSource(coln));
			return result;
		}
	}

	/// <summary>
	/// NOT condition. Its table alias comes from the join's table, and a correlated subquery makes
	/// it report itself as inverted.
	/// </summary>
	internal class NotConditionNode : WrappedNodeBase, IExprNode, IConditionHolder
	{
		private bool isCorrelatedSubquery;
		private SqlConditionNot condition;
		private string origTableAlias;
		public NotConditionNode(SqlConditionNot condition, IExprNode value, SqlJoin join, bool isCorrelatedSubquery) : base("NOT", value)
		{
			this.isCorrelatedSubquery = isCorrelatedSubquery;
			this.condition = condition;
			SqlTable ne = join == null ? null : join.GetTable();
			this.origTableAlias = ne == null ? null : ne.GetAlias();
		}
		/// <summary>
		/// Only a value equal to BoolValue.True becomes False. Anything else, False included,
		/// becomes True. val must not be null.
		/// </summary>
		protected override IListItem InvertValue(IListItem val)
		{
			IListItem result = val.Equals(BoolValue.True) ? BoolValue.False : BoolValue.True;
			return result;
		}
		public override bool IsCondition()
		{
			bool result = true;
			return result;
		}
		public override bool IsInverted()
		{
			// When this reports inverted, column children store their row index locally in
			// SetRowIndex instead of passing it up.
			bool result = base.IsInverted() || isCorrelatedSubquery;
			return result;
		}
		public override bool HasTableReference()
		{
			bool result = this.origTableAlias != null || base.HasTableReference();
			return result;
		}
		public override string GetTableAlias()
		{
			string result = this.origTableAlias;
			return result;
		}
		protected override IListItem TransformResolvedValue(IListItem val)
		{
			IListItem result = this.InvertValue(val);
			return result;
		}
		protected override ColumnInfo CreateColumnInfo()
		{
			ColumnInfo result = null;
			return result;
		}
		public SqlConditionNode GetConditionNode()
		{
			SqlConditionNode result = condition;
			return result;
		}
	}
}
