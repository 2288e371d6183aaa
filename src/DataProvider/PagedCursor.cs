/*
 * Reads the rows of one table's result and passes them along a chain of join stages. On the stage
 * whose join type is NONE, it then applies projection, filters, grouping, aggregates, HAVING,
 * DISTINCT, OFFSET and LIMIT. Open must run first: it opens the result, records where this table's
 * columns start and how many there are, opens the next stage at the following position and, on the
 * NONE stage, binds the planner's nodes. HasRowsAfter resets the limit, skip and distinct state
 * and calls FetchAll. FetchAll pulls rows through NextRow, JoinRows and the next stage's FetchAll,
 * then projects them into the shared rows list. Outer join stages record matches by row hash so
 * CollectAllRows can add the unmatched rows padded with nulls, and paging stages read from a
 * RowCursor page buffer instead of the result.
 */
using EvdeFen.Sql;
using System;
using System.Collections.Generic;

namespace DataProvider
{
    /// <summary>
    /// Subclasses supply how the TResult is opened, read, rewound and closed over a TConnection.
    /// Each stage is reached by the previous one through IQueryState.
    /// </summary>
    abstract class PagedCursor<TConnection, TResult> : IOrderingSource, IQueryState
    {
        private SqlTable table;
        private TResult result;
        private JoinType joinType;
        /// <summary>
        /// This is the first planner node with a table reference whose alias matches this table.
        /// When it is null, every pair of rows is joined.
        /// </summary>
        private IExprNode joinCondition;
        private int ordinal;
        private TConnection connection;
        /// <summary>
        /// All three are created only by InitOuterJoinTracking. They key rows by GetHashCode and
        /// use the dictionaries as sets with Marker as the value.
        /// </summary>
        private Dictionary<int, object> matchedOuterRows;
        private Dictionary<int, object> matchedRows;
        private JoinIndex unmatchedOuterRows;
        /// <summary>
        /// The constructor asserts this is at least 10. A non-grouping fetch that is not paging
        /// stops once rows holds this many entries.
        /// </summary>
        private int batchSize;
        /// <summary>
        /// Paging is offered only when this is above zero. It sets the capacity of each RowCursor
        /// page.
        /// </summary>
        private int pageSize;
        /// <summary>
        /// This is set when any projection node is an aggregate or a grouped or ordered node. It
        /// makes IsBufferFull never true, so the whole input is read before groups are flushed.
        /// </summary>
        private bool grouping;
        /// <summary>
        /// This is the reset flag from the last HasRowsAfter call. It decides whether the first
        /// batch of the next FetchAll rewinds the result.
        /// </summary>
        private bool rewind;
        /// <summary>
        /// When set, FlushGroups resolves every output aggregate against its group instead of
        /// emitting the groups as stored.
        /// </summary>
        private bool hasAverage;
        private KeyedSortedList<IColumnNode, ActiveFlagList> columnMap;
        /// <summary>
        /// The first projectionCount nodes are output columns. The trailing nodes are evaluated per
        /// row only, as join conditions, filters or group keys.
        /// </summary>
        private ExpressionList<IExprNode> projection;
        private IExprNode havingCondition;
        /// <summary>
        /// These are the pending nodes after the first one. Their values are appended after the
        /// output columns, at indexes projectionCount and up.
        /// </summary>
        private ExpressionList<IExprNode> pendingNodes;
        /// <summary>
        /// This stays -1 until Open reads the planner's match count.
        /// </summary>
        private int projectionCount;
        private int columnCount;
        /// <summary>
        /// This is the index of this table's first column in a combined row. The next stage is
        /// opened at columnOffset + columnCount.
        /// </summary>
        private int columnOffset;
        /// <summary>
        /// This same list instance is cleared and refilled by each FetchAll and handed out by
        /// GetRows.
        /// </summary>
        private ExpressionList<IExprList> rows;
        private IQueryState nextStage;
        /// <summary>
        /// This maps each group key to the ValueSet holding that group's values. It is non-null
        /// only when grouping.
        /// </summary>
        private ExpressionSortedMap groups;
        private ColumnInfo[] columnInfos;
        /// <summary>
        /// When this is non-null, NextRow and Rewind use it instead of the result.
        /// </summary>
        private RowCursor pageBuffer;
        private bool nextCanPage;
        /// <summary>
        /// This counts the rows LIMIT still allows. It stays at int.MaxValue unless a reset runs
        /// with limit &gt;= 0, so IsLimitReached is then never true.
        /// </summary>
        private int remaining;
        private int limit;
        private int offset;
        /// <summary>
        /// This counts the OFFSET rows still to drop. Emit decrements it.
        /// </summary>
        private int skip;
        private bool distinct;
        /// <summary>
        /// This holds the text keys of rows already emitted. It is null when DISTINCT is off.
        /// </summary>
        private HashSet<string> seen;
        /// <summary>
        /// This is true only until the first FlushGroups after a reset, so the empty aggregate row
        /// is added at most once per reset.
        /// </summary>
        private bool firstFetch;

        protected PagedCursor(TConnection connection, bool cached, int batchSize, int pageSize, int limit, int offset, SqlTable table, int ordinal, JoinType joinType)
        {
            hasAverage = false;
            pendingNodes = new ExpressionList<IExprNode>();
            projectionCount = -1;
            rows = new ExpressionList<IExprList>();
            nextCanPage = false;
            remaining = int.MaxValue;
            this.connection = connection;
            this.batchSize = batchSize;
            grouping = false;
            this.ordinal = ordinal;
            this.table = table;
            this.joinType = joinType;
            this.pageSize = pageSize;
            this.limit = limit;
            this.offset = offset;
            // The cached argument turns on DISTINCT handling.
            distinct = cached;
            Assertion.Assert(this.batchSize >= 10);
        }

        protected abstract ColumnInfo[] ReadColumnMetadata(TResult result, IQueryContext context);

        protected abstract void CloseResult(TResult result);

        /// <summary>
        /// joined is the value of IsPartOfJoin: true when there is a next stage or this stage has a
        /// join type.
        /// </summary>
        protected abstract TResult OpenResult(TConnection connection, IQueryPlanner planner, SqlTable table, bool joined);

        protected abstract void RewindResult(TResult result);

        /// <summary>
        /// The implementation fills the empty row it is given and returns it. It returns null once
        /// no rows are left, and that null ends the read loops.
        /// </summary>
        protected abstract IExprList ReadNextRow(TResult result, IExprList row);

        /// <summary>
        /// The watcher is attached to the open result. RegisterWatcher then forwards it down the
        /// chain.
        /// </summary>
        protected abstract void AttachPageWatcher(TResult result, EvdeFen.Sql.INextPageWatcher watcher);

        // DISTINCT keeps the first of equal rows; OFFSET skips rows (the server got LIMIT offset+limit, see WhereClauseBuilder)
        // aggregates without GROUP BY over no rows still give one row: COUNT 0, the others NULL
        private void AddEmptyAggregateRow()
        {
            bool aggregate = false;
            // Any grouped node means a GROUP BY, where empty input yields no rows. Only nodes
            // below projectionCount count as output aggregates.
            for (int i = 0; i < projection.Count; i++)
            {
                if (projection[i].IsGrouped()) return;
                aggregate = aggregate || (i < projectionCount && projection[i].IsScoped());
            }
            // With a HAVING condition, no placeholder row is added either.
            if (!aggregate || havingCondition != null) return;
            ValueSet row = new ValueSet(projectionCount);
            for (int i = 0; i < projectionCount; i++)
            {
                IExprNode node = projection[i];
                row.AddFlattened(node.IsScoped() && ((IAggregate)node).IsCountFunction() ? (IListItem)new DataValue(0) : ScalarValue.Null);
            }
            // The row goes straight into rows without Emit or DecrementLimit, so OFFSET, DISTINCT
            // and LIMIT are not applied to it.
            this.GetRows().Add(row);
        }

        private bool Emit(IExprList row)
        {
            // The key is built from the first projectionCount values in invariant-culture text.
            // Null becomes one control character and each value is followed by another.
            if (seen != null)
            {
                System.Text.StringBuilder key = new System.Text.StringBuilder();
                for (int i = 0; i < projectionCount && i < row.GetSize(); i++)
                {
                    IListItem value = row.GetItem(i);
                    key.Append(value == null || value.IsNull() ? "\u0000" : Convert.ToString(value.GetValue(), System.Globalization.CultureInfo.InvariantCulture)).Append('\u0001');
                }
                // The distinct check runs before the offset skip, so duplicates do not use up
                // OFFSET. Example: rows A, A, B with offset 1 give this sequence: the first A is
                // recorded and skipped, the second A is refused as seen, and B is emitted.
                if (!seen.Add(key.ToString())) return false;
            }
            if (skip > 0)
            {
                skip--;
                return false;
            }
            return true;
        }

        private bool IsLimitReached()
        {
            // This can become true only after HasRowsAfter has set remaining from a non-negative
            // limit.
            bool reached = remaining == 0;
            return reached;
        }

        private void DecrementLimit(bool force)
        {
            // While grouping, projected rows are only per-row contributions to groups. Only
            // FlushGroups, which passes force, counts the groups it emits.
            if ((groups == null || force) && remaining > 0)
            {
                remaining--;
            }
        }

        private bool IsBufferFull()
        {
            // Grouping never fills the buffer, so all input is read before FlushGroups runs.
            bool full = this.GetRows().GetCount() >= (grouping ? int.MaxValue : batchSize);
            return full;
        }

        private ExpressionList<IExprList> JoinRows(IExprList outer, IExprList row)
        {
            // A join stage must always be given the outer row it is matched against.
            Assertion.Assert(joinType.Equals(JoinType.NONE) || outer != null);
            if (joinType.Equals(JoinType.NONE))
            {
                // At the end of data, a NONE stage returns null, which ends the batch loop in
                // FetchAll.
                if (row == null)
                {
                    return null;
                }
                ExpressionList<IExprList> single = new ExpressionList<IExprList>();
                single.Add(row);
                return single;
            }
            ExpressionList<IExprList> joined = new ExpressionList<IExprList>();
            // For a join, this one call reads every remaining row of the result or page for the
            // current outer row.
            while (row != null)
            {
                IExprList combined = CombineRow(outer, row);
                // Only an exact BoolValue.True keeps the pair. Any other result of the condition
                // drops it.
                if (joinCondition == null || joinCondition.ResolveValue(combined).Equals(BoolValue.True))
                {
                    joined.Add(combined);
                    MarkMatched(outer, row);
                }
                row = NextRow();
            }
            // An outer row with no match in this pass is recorded for LEFT and FULL padding.
            if (joined.GetCount() == 0)
            {
                MarkUnmatched(outer);
            }
            return joined;
        }

        private IExprList CombineRow(IExprList outer, IExprList row)
        {
            // This table's values are appended after the outer row's values. When there is no
            // inner row, columnCount nulls are appended, which produces the outer-join padding.
            outer = outer.Nest();
            if (row == null)
            {
                for (int i = 0; i < columnCount; i++)
                {
                    outer.AddFlattened(ScalarValue.Null);
                }
            }
            else
            {
                foreach (IListItem value in row)
                {
                    outer.AddFlattened(value);
                }
            }
            return outer;
        }

        private void Rewind(IExprList outer)
        {
            try
            {
                // With a page buffer, only the buffer's position is reset, and outer is passed to
                // it. The result itself is left where it is.
                if (pageBuffer != null)
                {
                    pageBuffer.ResetCursor(outer);
                    return;
                }
                RewindResult(result);
                // rowCounter is static, so it is shared by every cursor with the same type
                // arguments.
                PagedCursor<TConnection, TResult>.rowCounter = 0;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        private IExprList NextRow()
        {
            IExprList row;
            try
            {
                // Rows come from the page buffer whenever one exists, so joins see only the
                // current page.
                if (pageBuffer != null)
                {
                    row = pageBuffer.Next();
                }
                else
                {
                    // The counter is incremented before each read from the result, and its value
                    // is passed to the new ValueSet.
                    row = this.ReadNextRow(result, new ValueSet(++PagedCursor<TConnection, TResult>.rowCounter));
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return row;
        }

        private ExpressionList<IExprList> FetchBatch(IExprList outer, bool rewindFirst)
        {
            if (rewindFirst)
            {
                Rewind(outer);
            }
            // For a NONE stage this reads one row. For a join stage, JoinRows goes on to read the
            // rest of the table.
            IExprList row = NextRow();
            ExpressionList<IExprList> joined = this.JoinRows(outer, row);
            // A null result signals end of data for a NONE stage. An empty list means nothing
            // joined for this outer row.
            if (joined == null || joined.GetCount() == 0)
            {
                return joined;
            }
            ExpressionList<IExprList> batch = new ExpressionList<IExprList>();
            // Joined rows are handed to the next stage, which appends its own table's columns to
            // each of them.
            batch.AddRange(nextStage == null ? joined : nextStage.FetchAll(joined));
            return batch;
        }

        private ExpressionList<IExprList> ProjectRows(ExpressionList<IExprList> source)
        {
            // Without projection nodes, rows pass through unchanged, with no limit, offset or
            // DISTINCT applied.
            if (projection.Count == 0)
            {
                return source;
            }
            ExpressionList<IExprList> projected = new ExpressionList<IExprList>();
            using (var enumerator = source.GetEnumerator2())
            {
                while (enumerator.MoveNext())
                {
                    IExprList row = enumerator.Current;
                    if (IsLimitReached())
                    {
                        break;
                    }
                    CompositeExpression groupKey = null;
                    bool accepted = true;
                    // The trailing nodes are walked from the last one down to projectionCount.
                    // Evaluation stops at the first filter that is not True.
                    for (int i = projection.Count - 1; i >= projectionCount && accepted; i--)
                    {
                        IExprNode node = projection[i];
                        // Join conditions are skipped here because JoinRows has already applied
                        // them.
                        if (node.HasTableReference())
                        {
                            continue;
                        }
                        IListItem value = node.ResolveValue(row);
                        if (node.IsGrouped() || node.IsOrdered())
                        {
                            // A grouped or ordered node yields the key that selects this row's
                            // group.
                            groupKey = (CompositeExpression)value;
                        }
                        else
                        {
                            Assertion.Assert(value is BoolValue);
                            accepted = value.Equals(BoolValue.True);
                        }
                    }
                    if (accepted)
                    {
                        ValueSet values = new ValueSet(row.GetSize());
                        if (groups != null)
                        {
                            // The first row of a group becomes that group's stored entry. Later
                            // rows with the same key leave that entry in place.
                            groups.AddIfAbsent(groupKey, values);
                        }
                        AppendValues(row, values, projection, projectionCount, 0, groupKey);
                        // Pending values are placed after the output columns, with their
                        // accumulator slots offset by projectionCount.
                        AppendValues(row, values, pendingNodes, pendingNodes.GetCount(), projectionCount, groupKey);
                        // While grouping, DISTINCT and OFFSET are left to FlushGroups, which
                        // applies them to whole groups.
                        if (groups == null && !Emit(values)) continue;
                        projected.Add(values);
                        this.DecrementLimit(false);
                    }
                }
            }
            return projected;
        }

        private void AppendValues(IExprList row, ValueSet target, ExpressionList<IExprNode> nodes, int count, int indexOffset, CompositeExpression groupKey)
        {
            // An aggregate node is pointed at the stored group entry and at slot i + indexOffset
            // before the row is resolved. That lets each row add to the same group state.
            for (int i = 0; i < count; i++)
            {
                IExprNode node = nodes[i];
                if (node.IsScoped())
                {
                    ((IAggregate)node).SetAccumulator(groups.GetRequired(groupKey), i + indexOffset);
                }
                IListItem value = node.ResolveValue(row);
                target.AddFlattened(value);
            }
        }

        public ExpressionList<IExprList> FetchAll(ExpressionList<IExprList> outerRows)
        {
            // Previous contents are discarded. A caller that kept the list from GetRows sees it
            // change.
            rows.Clear();
            if (IsLimitReached())
            {
                return this.GetRows();
            }
            if (joinType.Equals(JoinType.NONE))
            {
                bool rewindFirst = rewind;
                // With paging, the first page is positioned first. Its result decides whether the
                // initial batch rewinds.
                if (nextCanPage)
                {
                    rewindFirst = MoveNextPage(rewind);
                }
                bool more;
                do
                {
                    ExpressionList<IExprList> batch = FetchBatch((IExprList)null, rewindFirst);
                    while (batch != null)
                    {
                        this.GetRows().AddRange(ProjectRows(batch));
                        // Reading stops at the limit. Without paging it also stops once batchSize
                        // rows are held, and the next HasRowsAfter(false) resumes from there.
                        if (IsLimitReached() || (!nextCanPage && IsBufferFull()))
                        {
                            break;
                        }
                        batch = FetchBatch((IExprList)null, false);
                    }
                    // Every later page starts from the beginning of the result.
                    rewindFirst = true;
                    // The next page is fetched only while there is room in the buffer and the
                    // limit is not yet reached.
                    more = nextCanPage && !IsBufferFull() && !IsLimitReached() && MoveNextPage(false);
                }
                while (more);
                // Unmatched outer-join rows from later stages are added once input is exhausted
                // (no rows) or when grouping, which always reads everything.
                if (this.GetRows().GetCount() == 0 || grouping)
                {
                    this.GetRows().AddRange(ProjectRows(this.CollectAllRows()));
                }
                FlushGroups();
            }
            else
            {
                // As a join stage, every outer row is matched against this whole table from the
                // start.
                using (var enumerator = outerRows.GetEnumerator2())
                {
                    while (enumerator.MoveNext())
                    {
                        IExprList outer = enumerator.Current;
                        this.GetRows().AddRange(FetchBatch(outer, true));
                    }
                }
            }
            return this.GetRows();
        }

        public ExpressionList<IExprList> CollectAllRows()
        {
            ExpressionList<IExprList> collected = new ExpressionList<IExprList>();
            // Each Collect method clears its tracking, so a second call returns nothing new.
            collected.AddRange(CollectUnmatchedOuterRows());
            collected.AddRange(CollectUnmatchedRows());
            if (nextStage != null)
            {
                ExpressionList<IExprList> staged = new ExpressionList<IExprList>();
                // When this stage is paged, the collected rows are run through the next stage once
                // per page of that stage.
                bool paging = IsJoined() && nextStage.MoveNextPage(true);
                do
                {
                    staged.AddRange(nextStage.FetchAll(collected));
                }
                while (paging && nextStage.MoveNextPage(false));
                // The next stage's own unmatched rows are added after the rows that passed through
                // it.
                staged.AddRange(nextStage.CollectAllRows());
                collected = staged;
            }
            return collected;
        }

        private void BindExpressions(IQueryContext context)
        {
            int aggregates = 0;
            int groupings = 0;
            using (var enumerator = projection.GetEnumerator2())
            {
                while (enumerator.MoveNext())
                {
                    IExprNode node = enumerator.Current;
                    node.BindParameter(context);
                    if (node.IsScoped())
                    {
                        // Any aggregate or grouping node switches this stage into grouping mode
                        // with a fresh group map.
                        aggregates++;
                        hasAverage = hasAverage || ((IAggregate)node).IsAverage();
                    }
                    if (node.IsGrouped() || node.IsOrdered())
                    {
                        groupings++;
                    }
                }
            }
            if (aggregates > 0 || groupings > 0)
            {
                grouping = true;
                groups = new ExpressionSortedMap();
            }
            // Pending nodes take row indexes right after the output columns, which is where
            // AppendValues writes them. For example, with projectionCount 2 and two pending nodes,
            // they get indexes 2 and 3.
            int index = projectionCount;
            using (var enumerator = pendingNodes.GetEnumerator2())
            {
                while (enumerator.MoveNext())
                {
                    IExprNode node = enumerator.Current;
                    node.SetRowIndex(index++);
                    node.BindParameter(context);
                }
            }
        }

        private void InitOuterJoinTracking()
        {
            // RIGHT tracks only inner matches, LEFT only outer rows, and FULL both. INNER tracks
            // nothing.
            if (joinType.Equals(JoinType.RIGHT) || joinType.Equals(JoinType.LEFT) || joinType.Equals(JoinType.FULL))
            {
                if (!joinType.Equals(JoinType.LEFT))
                {
                    matchedRows = new Dictionary<int, object>();
                }
                if (!joinType.Equals(JoinType.RIGHT))
                {
                    unmatchedOuterRows = new JoinIndex();
                    matchedOuterRows = new Dictionary<int, object>();
                }
            }
        }

        private void FlushGroups()
        {
            // A grouping query with no input gets its single aggregate row here. The return below
            // keeps it because groups is still empty.
            if (groups != null && groups.Count == 0 && firstFetch)
            {
                AddEmptyAggregateRow();
            }
            firstFetch = false;
            if (groups == null || groups.Count == 0)
            {
                return;
            }
            this.GetRows().Clear();
            try
            {
                // Without AVG or HAVING, the stored group entries are emitted as they are.
                if (!hasAverage && havingCondition == null)
                {
                    foreach (IExprList group in groups.Values)
                    {
                        if (IsLimitReached())
                        {
                            return;
                        }
                        if (!Emit(group)) continue;
                        this.GetRows().Add(group);
                        this.DecrementLimit(true);
                    }
                    return;
                }
                foreach (ValueSet group in groups.Values)
                {
                    if (IsLimitReached())
                    {
                        return;
                    }
                    for (int i = 0; i < projectionCount; i++)
                    {
                        IExprNode node = projection[i];
                        // Each output aggregate is resolved against the group before the group is
                        // emitted.
                        if (node.IsScoped())
                        {
                            node.ResolveSource(group);
                        }
                    }
                    if (havingCondition == null)
                    {
                        if (!Emit(group)) continue;
                        this.GetRows().Add(group);
                        this.DecrementLimit(true);
                    }
                    else if (havingCondition.ResolveSource(group).Equals(BoolValue.True))
                    {
                        // Groups that pass HAVING lose their trailing pendingNodes-count values.
                        // For example, 2 output values plus 2 pending values become the 2 output
                        // values.
                        int toRemove = pendingNodes.GetCount();
                        for (int i = group.GetCount() - 1; i >= 0 && toRemove > 0; i--, toRemove--)
                        {
                            group.RemoveAt(i);
                        }
                        if (!Emit(group)) continue;
                        this.GetRows().Add(group);
                        this.DecrementLimit(true);
                    }
                }
            }
            finally
            {
                // Clearing the groups means the next FetchAll starts grouping from empty.
                groups.Clear();
            }
        }

        private void MarkMatched(IExprList outer, IExprList row)
        {
            if (matchedRows != null)
            {
                int rowHash = row.GetHashCode();
                if (!matchedRows.ContainsKey(rowHash))
                {
                    matchedRows.Add(rowHash, PagedCursor<TConnection, TResult>.Marker);
                }
            }
            // With paging, one outer row is joined once per page. A row recorded as unmatched on
            // an earlier page is removed once a later page matches it.
            if (this.matchedOuterRows != null)
            {
                int outerHash = outer.GetHashCode();
                if (!this.matchedOuterRows.ContainsKey(outerHash))
                {
                    this.matchedOuterRows.Add(outerHash, PagedCursor<TConnection, TResult>.Marker);
                }
                if (unmatchedOuterRows != null)
                {
                    unmatchedOuterRows.Remove(outerHash);
                }
            }
        }

        private void MarkUnmatched(IExprList outer)
        {
            if (unmatchedOuterRows != null)
            {
                int outerHash = outer.GetHashCode();
                // An outer row that has already matched on any page is not recorded as unmatched.
                if (!this.matchedOuterRows.ContainsKey(outerHash))
                {
                    unmatchedOuterRows.AddEntry(outerHash, outer);
                }
            }
        }

        private ExpressionList<IExprList> CollectUnmatchedRows()
        {
            ExpressionList<IExprList> unmatched = new ExpressionList<IExprList>();
            if (matchedRows == null)
            {
                return unmatched;
            }
            // The page buffer is set aside so the rewind and reads cover the whole result. It is
            // restored afterwards, even if reading throws.
            RowCursor saved = pageBuffer;
            pageBuffer = null;
            try
            {
                Rewind((IExprList)null);
                for (IExprList row = NextRow(); row != null; row = NextRow())
                {
                    if (matchedRows.ContainsKey(row.GetHashCode()))
                    {
                        continue;
                    }
                    IExprList padded = new ValueSet(row.GetSize());
                    // columnOffset nulls are placed in front so the inner row's values line up
                    // with this table's columns in a combined row.
                    for (int i = 0; i < columnOffset; i++)
                    {
                        padded.AddFlattened(ScalarValue.Null);
                    }
                    foreach (IListItem value in row)
                    {
                        padded.AddFlattened(value);
                    }
                    unmatched.Add(padded);
                }
            }
            finally
            {
                pageBuffer = saved;
            }
            // Clearing matchedRows makes this method return an empty list on later calls.
            matchedRows = null;
            return unmatched;
        }

        private ExpressionList<IExprList> CollectUnmatchedOuterRows()
        {
            ExpressionList<IExprList> unmatched = new ExpressionList<IExprList>();
            if (unmatchedOuterRows == null)
            {
                return unmatched;
            }
            using (var enumerator = unmatchedOuterRows.GetAllItems().GetEnumerator2())
            {
                while (enumerator.MoveNext())
                {
                    IExprList outer = enumerator.Current;
                    // Each outer row is padded with columnCount nulls for this table.
                    unmatched.Add(CombineRow(outer, (IExprList)null));
                }
            }
            unmatchedOuterRows = null;
            matchedOuterRows = null;
            return unmatched;
        }

        public ExpressionList<IExprList> GetRows()
        {
            ExpressionList<IExprList> current = rows;
            return current;
        }

        public IOrderingSource AsCursor()
        {
            IOrderingSource cursor = this;
            return cursor;
        }

        public int GetRowCount()
        {
            int count = rows.GetCount();
            return count;
        }

        public void Open(IQueryPlanner planner, int startColumn)
        {
            // A previous result is closed before the new one is opened.
            Assertion.Assert(startColumn >= 0);
            if (result != null)
            {
                Release();
            }
            planner.InitSqlBuilder(limit, offset);
            result = OpenResult(connection, planner, table, IsPartOfJoin());
            Assertion.Assert(result != null);
            IQueryContext context = planner.GetWriter();
            ColumnInfo[] metadata = GetMetadata(result, context);
            columnOffset = startColumn;
            // columnCount comes from the result's metadata. It sizes null padding and sets where
            // the next stage starts. For example, 3 columns at offset 0 open the next stage at 3.
            columnCount = metadata.Length;
            planner.ApplyColumnMappings(table, metadata, columnOffset);
            if (nextStage != null)
            {
                // Later stages are opened before nextCanPage is computed below, which depends on
                // them.
                nextStage.Open(planner, columnOffset + columnCount);
            }
            if (joinType.Equals(JoinType.NONE))
            {
                projection = planner.GetOrderedNodes();
                projectionCount = planner.GetMatchCount();
                pendingNodes.Clear();
                havingCondition = null;
                ExpressionList<IExprNode> pending = planner.GetPendingNodes();
                if (pending.GetCount() > 0)
                {
                    // The first pending node is taken as the HAVING condition. The rest are
                    // appended per row.
                    havingCondition = pending.GetItem(0);
                    for (int i = 1; i < pending.GetCount(); i++)
                    {
                        pendingNodes.Add(pending.GetItem(i));
                    }
                }
                BindExpressions(context);
                nextCanPage = nextStage != null && nextStage.CanPage();
            }
            else
            {
                InitOuterJoinTracking();
            }
            using (var enumerator = planner.GetOrderedNodes().GetEnumerator2())
            {
                while (enumerator.MoveNext())
                {
                    IExprNode node = enumerator.Current;
                    // The join condition is the first planner node naming this table's alias,
                    // compared without regard to case.
                    if (node.HasTableReference() && StringUtil.CompareIgnoreCase(node.GetTableAlias(), table.GetAlias()) == 0)
                    {
                        joinCondition = node;
                        node.BindParameter(context);
                        break;
                    }
                }
            }
            // The column map is kept for building page buffers in BufferPage.
            columnMap = planner.GetColumnMap(table, columnOffset);
        }

        private bool IsPartOfJoin()
        {
            bool joined = nextStage != null || !joinType.Equals(JoinType.NONE);
            return joined;
        }

        private ColumnInfo[] GetMetadata(TResult source, IQueryContext context)
        {
            ColumnInfo[] metadata = ReadColumnMetadata(source, context);
            return metadata;
        }

        public void SetNextStage(IQueryState stage)
        {
            nextStage = stage;
        }

        public bool HasRowsAfter(bool reset)
        {
            rewind = reset;
            // remaining is reset only for a non-negative limit. Otherwise it keeps its earlier
            // value, which starts at int.MaxValue.
            if (reset && limit >= 0)
            {
                remaining = limit;
            }
            // A reset restarts OFFSET, the empty aggregate row and DISTINCT tracking. Without a
            // reset, fetching continues where the previous batch stopped.
            if (reset)
            {
                skip = offset > 0 ? offset : 0;
                firstFetch = true;
                seen = distinct ? new HashSet<string>() : null;
            }
            ExpressionList<IExprList> fetched = FetchAll((ExpressionList<IExprList>)null);
            bool hasRows = fetched != null && fetched.GetCount() > 0;
            return hasRows;
        }

        public bool CanPage()
        {
            // Paging needs a positive page size, a join type other than NONE, and every later
            // stage able to page.
            bool canPage = this.pageSize > 0 && IsJoined() && (nextStage == null || nextStage.CanPage());
            return canPage;
        }

        /// <summary>
        /// Stages advance like an odometer: the last stage moves through its pages first. When it
        /// runs out, this stage buffers its next page and resets the later stage to its first page.
        /// </summary>
        public bool MoveNextPage(bool reset)
        {
            bool nextMoved = false;
            if (nextStage != null)
            {
                nextMoved = nextStage.MoveNextPage(reset);
                if (!nextMoved)
                {
                    // On a reset, a later stage with no first page means there are no pages at
                    // all.
                    if (reset)
                    {
                        return false;
                    }
                    return IsJoined() && BufferPage(false) && nextStage.MoveNextPage(true);
                }
                if (!reset)
                {
                    return true;
                }
            }
            if (!IsJoined())
            {
                return nextMoved;
            }
            // After a reset this returns true even when the first page is empty.
            return BufferPage(reset) || reset;
        }

        private bool IsJoined()
        {
            bool joined = joinType.Equals(JoinType.INNER) || joinType.Equals(JoinType.RIGHT) || joinType.Equals(JoinType.LEFT) || joinType.Equals(JoinType.FULL);
            return joined;
        }

        private bool BufferPage(bool reset)
        {
            RowCursor buffer = pageBuffer;
            if (buffer != null)
            {
                buffer.Clear();
            }
            else
            {
                buffer = new RowCursor(this.pageSize, columnMap);
            }
            // The old buffer is detached while it is being filled, so NextRow reads from the
            // result itself.
            pageBuffer = null;
            if (reset)
            {
                Rewind((IExprList)null);
            }
            bool added;
            // Rows are added until the buffer refuses one, either because it is full or because
            // the row is null at the end of data.
            do
            {
                added = buffer.TryAddRow(NextRow());
            }
            while (added);
            pageBuffer = buffer;
            bool hasRows = buffer.GetCount2() > 0;
            return hasRows;
        }

        public void Release()
        {
            CloseResult(result);
            result = default(TResult);
        }

        public int GetColumnCount()
        {
            int count = GetColumnInfos().Length;
            return count;
        }

        public ColumnInfo[] GetColumnInfos()
        {
            // Column info is built once and reused on every later call.
            if (columnInfos != null)
            {
                return columnInfos;
            }
            ExpressionList<ColumnInfo> infos = new ExpressionList<ColumnInfo>();
            int position = 0;
            for (int i = 0; i < projectionCount; i++)
            {
                IExprNode node = projection.GetItem(i);
                // A node can expand to several columns, and each takes the next position. For
                // example, a node with three parts at position 2 fills positions 2, 3 and 4.
                IExprNode[] parts = node.GetNodesAsArray();
                for (int j = 0; j < parts.Length; j++)
                {
                    ColumnInfo info = parts[j].GetColumnInfoAt(position);
                    Assertion.Assert(info != null);
                    infos.Add(info);
                    position++;
                }
            }
            columnInfos = infos.ToTypedArray(typeof(ColumnInfo));
            return columnInfos;
        }

        public void RegisterWatcher(EvdeFen.Sql.INextPageWatcher watcher)
        {
            // A watcher is attached only while a result is open, and is then passed down to each
            // later stage.
            if (result != null)
            {
                this.AttachPageWatcher(result, watcher);
                if (nextStage != null)
                {
                    nextStage.RegisterWatcher(watcher);
                }
            }
        }

        /// <summary>
        /// This single object is the value stored in every match dictionary.
        /// </summary>
        private static object Marker = new object();
        private static int rowCounter = 0;
    }
}
