/*
 * Computes SQL aggregate functions (COUNT, AVG, MIN, MAX, SUM) over a single argument expression
 * as rows stream through a query. ReplaceChild sets the argument and notes a "*" column, and
 * BindParameter then binds the argument and picks an aggregator strategy from the function's
 * display name. SetAccumulator attaches a RowCounter, either a new one or one already held in a
 * value set, and records its slot. Each ResolveValue call folds one row's value into that counter.
 * ResolveSource later reads the counter back from the same slot in a result row and lets the
 * aggregator finish it, which only changes anything for AVG.
 */
using DataProvider;
using System;

namespace DataProvider
{
    internal sealed class AggregateColumn : ExpressionBase, IAggregate, IStatementNode, IExprNode, IListItem
    {
        private AggregateColumn.Aggregator aggregator;
        private EvdeFen.Sql.SqlFormulaColumn formulaColumn;
        private IStatementNode argument;
        private RowCounter accumulator;
        private int slot;
        private int rowIndex;
        private EvdeFen.Sql.ColumnInfo aggregateColumnInfo;
        private bool hasStar = false;

        public AggregateColumn(EvdeFen.Sql.SqlFormulaColumn column, IExprNode parent)
            : base(column.GetColumnName(), parent)
        {
            this.formulaColumn = column;
        }
        /// <summary>
        /// Reuses the RowCounter already stored at index when the set holds one, so rows from the
        /// same group keep adding to one running value; otherwise it starts a fresh counter. The
        /// index is kept in slot so ResolveSource can find the counter again.
        /// </summary>
        public void SetAccumulator(ValueSet values, int index)
        {
            if (values.GetCount() <= index)
            {
                accumulator = new RowCounter();
            }
            else
            {
                accumulator = (RowCounter)values.GetItem(index);
            }
            slot = index;
        }
        /// <summary>
        /// Must run before ResolveValue and CreateColumnInfo, since both use the aggregator chosen
        /// here. The name match ignores case, and any unrecognised name gets a NullAggregator,
        /// which never changes its counter.
        /// </summary>
        public override void BindParameter(IQueryContext context)
        {
            Assertion.Assert(this.argument != null);
            ((IExprNode)this.argument).BindParameter(context);
            if (StringUtil.EqualsIgnoreCase(GetDisplayName(), "COUNT"))
            {
                aggregator = new AggregateColumn.CountAggregator(hasStar);
            }
            else
            {
                // Only COUNT may take "*"; every other function rejects it here, before any
                // aggregator is built.
                if (hasStar)
                {
                    throw new System.Exception("Aggregate function " + GetDisplayName().ToUpper() + " cannot contain '*' argument");
                }
                if (StringUtil.EqualsIgnoreCase(GetDisplayName(), "AVG"))
                {
                    aggregator = new AggregateColumn.AverageAggregator(((IExprNode)this.argument).GetColumnInfoAt(-1));
                }
                else if (StringUtil.EqualsIgnoreCase(GetDisplayName(), "MIN"))
                {
                    aggregator = new AggregateColumn.MinAggregator(((IExprNode)this.argument).GetColumnInfoAt(-1));
                }
                else if (StringUtil.EqualsIgnoreCase(GetDisplayName(), "MAX"))
                {
                    aggregator = new AggregateColumn.MaxAggregator(((IExprNode)this.argument).GetColumnInfoAt(-1));
                }
                else if (StringUtil.EqualsIgnoreCase(GetDisplayName(), "SUM"))
                {
                    aggregator = new AggregateColumn.SumAggregator(((IExprNode)this.argument).GetColumnInfoAt(-1));
                }
                else
                {
                    aggregator = new AggregateColumn.NullAggregator(((IExprNode)this.argument).GetColumnInfoAt(-1));
                }
            }
        }
        /// <summary>
        /// A "*" argument turns every row into the constant One, so COUNT(*) counts rows whether or
        /// not their columns hold nulls. A null result from the argument is skipped entirely, and
        /// the running counter is returned either way.
        /// </summary>
        public override IListItem ResolveValue(IExprList row)
        {
            Assertion.Assert(accumulator != null);
            IListItem value = hasStar ? ScalarValue.One : ((IExprNode)this.argument).ResolveValue(row);
            if (value != null)
            {
                aggregator.Accumulate(accumulator, value);
            }
            return accumulator;
        }
        /// <summary>
        /// Reads the counter from the slot recorded by SetAccumulator, so the row must carry
        /// counters in the same positions used when accumulating.
        /// </summary>
        public override IListItem ResolveSource(IExprList row)
        {
            RowCounter counter;
            counter = (RowCounter)row.GetItem(slot);
            aggregator.Finish(counter);
            return counter;
        }
        /// <summary>
        /// After a "*" argument has been seen, later replacements are ignored and the star argument
        /// stays in place. A column child whose name is "*" switches on star mode.
        /// </summary>
        public override void ReplaceChild(IStatementNode oldChild, IStatementNode newChild)
        {
            if (hasStar)
            {
                return;
            }
            if (newChild != null && newChild is IColumnNode && StringUtil.EqualsIgnoreCase(((IColumnNode)newChild).GetName2(), "*"))
            {
                hasStar = true;
            }
            this.argument = newChild;
        }
        /// <summary>
        /// Returns null rather than an empty list when no argument has been set.
        /// </summary>
        public override ExpressionList<IStatementNode> GetChildren()
        {
            ExpressionList<IStatementNode> result;
            if (this.argument == null)
            {
                result = null;
            }
            else
            {
                result = new ExpressionList<IStatementNode>();
                result.Add(this.argument);
            }
            return result;
        }
        public override int GetHashCode()
        {
            int result;
            result = base.GetHashCode();
            return result;
        }

        public override bool HasExpression()
        {
            bool result;
            result = this.argument != null && this.argument.HasExpression();
            return result;
        }

        public override bool IsCondition()
        {
            bool result;
            result = false;
            return result;
        }

        public override bool IsScoped()
        {
            bool result;
            result = true;
            return result;
        }

        public override String GetTableAlias()
        {
            String result;
            result = this.argument.GetTableAlias();
            return result;
        }

        /// <summary>
        /// Stays false until BindParameter has chosen an aggregator.
        /// </summary>
        public bool IsAverage()
        {
            bool result;
            result = aggregator != null && aggregator is AggregateColumn.AverageAggregator;
            return result;
        }

        public bool IsCountFunction()
        {
            bool result;
            result = StringUtil.EqualsIgnoreCase(GetDisplayName(), "COUNT");
            return result;
        }

        /// <summary>
        /// An explicit alias from the formula column wins; an empty or missing one falls back to a
        /// name built from the formula itself.
        /// </summary>
        public override String GetColumnAlias()
        {
            String result;
            String alias;
            alias = this.formulaColumn.GetAlias();
            result = StringUtil.IsNullOrEmpty(alias) ? SqlUtilities.BuildFormulaAlias(this.formulaColumn) : alias;
            return result;
        }

        public override int GetRowIndex()
        {
            int result;
            result = rowIndex;
            return result;
        }

        public override void SetRowIndex(int index)
        {
            rowIndex = index;
        }

        public override IExprNode[] GetNodesAsArray()
        {
            IExprNode[] result;
            result = new IExprNode[] { this };
            return result;
        }

        /// <summary>
        /// Builds the column description once and caches it; its data type and type name come from
        /// the aggregator, so BindParameter must already have run.
        /// </summary>
        protected override EvdeFen.Sql.ColumnInfo CreateColumnInfo()
        {
            EvdeFen.Sql.ColumnInfo result;
            if (aggregateColumnInfo != null)
            {
                result = aggregateColumnInfo;
            }
            else
            {
                aggregateColumnInfo = new EvdeFen.Sql.ColumnInfo(-1, "", "", "", "", "", GetDisplayName(), GetColumnAlias(), aggregator.GetDataTypeCode(), 0, 0, 0, aggregator.GetTypeName(), false, false, false, true, true, false, false, (String)null, (String)null, (HeaderCollection)null);
                result = aggregateColumnInfo;
            }
            return result;
        }

        public bool IsPseudoColumn()
        {
            bool result;
            result = false;
            return result;
        }

        /// <summary>
        /// Base strategy: takes its result type from the argument's column info, reporting -1 and
        /// an empty name when there is none.
        /// </summary>
        private abstract class Aggregator
        {
            private EvdeFen.Sql.ColumnInfo columnInfo;
            protected Aggregator(EvdeFen.Sql.ColumnInfo columnInfo)
            {
                this.columnInfo = columnInfo;
            }
            public virtual void Finish(RowCounter counter)
            {
            }
            public virtual int GetDataTypeCode()
            {
                int result;
                result = columnInfo == null ? -1 : columnInfo.GetDataType();
                return result;
            }

            public virtual String GetTypeName()
            {
                String result;
                result = columnInfo == null ? "" : columnInfo.GetDataTypeName();
                return result;
            }

            public abstract void Accumulate(RowCounter counter, IListItem value);
        }
        private sealed class NullAggregator : AggregateColumn.Aggregator
        {
            public NullAggregator(EvdeFen.Sql.ColumnInfo columnInfo)
                : base(columnInfo)
            {
            }

            public override void Accumulate(RowCounter counter, IListItem value)
            {
            }
        }

        /// <summary>
        /// Skips nulls; the first non-null value becomes the sum and later ones are added to it.
        /// Increment counts only the values actually added, which AverageAggregator relies on. For
        /// example, 4, null, 8 gives a sum of 12 and a count of 2.
        /// </summary>
        private class SumAggregator : AggregateColumn.Aggregator
        {
            public SumAggregator(EvdeFen.Sql.ColumnInfo columnInfo)
                : base(columnInfo)
            {
            }

            public override void Accumulate(RowCounter counter, IListItem value)
            {
                if (value.IsNull())
                {
                    return;
                }
                counter.SetValue(counter.IsNull() ? value.GetValue() : ValueBase.Add(counter, value).GetValue());
                counter.Increment();
            }
        }

        private sealed class AverageAggregator : AggregateColumn.SumAggregator
        {

            public AverageAggregator(EvdeFen.Sql.ColumnInfo columnInfo)
                : base(columnInfo)
            {
            }
            /// <summary>
            /// Divides the summed value by the number of non-null values, so 12 with a count of 2
            /// becomes 6. When no non-null value arrived, the counter stays null and the average is
            /// null.
            /// </summary>
            public override void Finish(RowCounter counter)
            {
                IListItem average;
                if (counter != null && !counter.IsNull())
                {
                    average = ValueBase.Divide(counter, counter.GetCount());
                    counter.SetValue(average.GetValue());
                }
            }
        }
        private sealed class CountAggregator : AggregateColumn.Aggregator
        {
            public CountAggregator(bool countAll)
                : base(null)
            {
            }

            /// <summary>
            /// The count grows only for non-null values, but the value is rewritten on every call,
            /// so a group seeing only nulls still reports 0 rather than null.
            /// </summary>
            public override void Accumulate(RowCounter counter, IListItem value)
            {
                if (value != null && !value.IsNull())
                {
                    counter.Increment();
                }
                counter.SetValue(counter.GetCount());
            }
            /// <summary>
            /// COUNT reports a fixed type code and the name "integer" instead of the argument's
            /// type, because its result is a count whatever the argument holds.
            /// </summary>
            public override int GetDataTypeCode()
            {
                int result;
                result = 11;
                return result;
            }

            public override String GetTypeName()
            {
                String result;
                result = "integer";
                return result;
            }
        }

        private sealed class MinAggregator : AggregateColumn.Aggregator
        {
            public MinAggregator(EvdeFen.Sql.ColumnInfo columnInfo)
                : base(columnInfo)
            {
            }
            /// <summary>
            /// Takes the first non-null value as is, then replaces it only when the stored value
            /// compares greater. For example, stored 5 and incoming 3 leaves 3, while on a tie the
            /// stored value stays.
            /// </summary>
            public override void Accumulate(RowCounter counter, IListItem value)
            {
                IListItem smallest;
                if (value.IsNull())
                {
                    return;
                }
                smallest = counter.IsNull() ? value : counter.CompareTo2(value) > 0 ? value : counter;
                counter.SetValue(smallest.GetValue());
            }
        }

        private sealed class MaxAggregator : AggregateColumn.Aggregator
        {
            public MaxAggregator(EvdeFen.Sql.ColumnInfo columnInfo)
                : base(columnInfo)
            {
            }

            /// <summary>
            /// Mirror of MinAggregator: the incoming value replaces the stored one only when the
            /// stored value compares less. For example, stored 5 and incoming 9 leaves 9, and nulls
            /// are skipped.
            /// </summary>
            public override void Accumulate(RowCounter counter, IListItem value)
            {
                IListItem largest;
                if (value.IsNull())
                {
                    return;
                }
                largest = counter.IsNull() ? value : counter.CompareTo2(value) < 0 ? value : counter;
                counter.SetValue(largest.GetValue());
            }
        }
    }


}
