/*
 * Plans the expression nodes of a query: GetOrderedNodes gathers the root of every item bound to
 * the alias tables, sorts the non-inverted roots by row index and caches them, and keeps an
 * inverted root apart as pending nodes. ApplyColumnMappings then resolves column references
 * against a table's column info, expanding '*' into one column per column info. RefreshColumns
 * passes the resulting columns to a shared ParameterCollector, which GetWriter returns. After
 * InitSqlBuilder, WHERE text, parameters and column groups per table come from a
 * WhereClauseBuilder built over the ordered nodes.
 */
using System;
using System.Collections.Generic;
using EvdeFen.Sql;

namespace DataProvider
{
    internal class SqlQueryBuilder : IQueryPlanner
    {
        /// <summary>
        /// Alias-to-binding map; it must be set before the first GetOrderedNodes call, which reads
        /// its values.
        /// </summary>
        private KeyedSortedList<string, ITableBinding> aliasTables;
        /// <summary>
        /// Built lazily and cached by GetOrderedNodes; ApplyColumnMappings edits it in place.
        /// </summary>
        private ExpressionList<IExprNode> orderedNodes;
        /// <summary>
        /// Created once by InitSqlBuilder; GetJoinSql, GetParameters and GetColumnMap delegate to
        /// it and so need that call first.
        /// </summary>
        private WhereClauseBuilder whereBuilder;
        /// <summary>
        /// Gives the collector every column node from the ordered nodes' subtrees, duplicates
        /// included, then appends pending-subtree columns not already present by Equals.
        /// </summary>
        private void RefreshColumns()
        {
            ExpressionList<IColumnNode> list = new ExpressionList<IColumnNode>();
            using (var enumerator = orderedNodes.GetEnumerator2())
            {
                while (enumerator.MoveNext())
                {
                    list.AddRange((ICollection<IColumnNode>)CollectColumnNodes(enumerator.Current));
                }
            }
            ExpressionList<IColumnNode> list2 = new ExpressionList<IColumnNode>();
            using (var enumerator = pendingNodes.GetEnumerator2())
            {
                // Only the first pending node is walked; GetOrderedNodes puts the inverted root
                // there, and CollectColumnNodes recurses through its whole subtree.
                if (enumerator.MoveNext())
                {
                    list2.AddRange((ICollection<IColumnNode>)CollectColumnNodes(enumerator.Current));
                }
            }
            using (var enumerator = list2.GetEnumerator2())
            {
                while (enumerator.MoveNext())
                {
                    IColumnNode n = enumerator.Current;
                    bool flag = false;
                    using (var enumerator2 = list.GetEnumerator2())
                    {
                        while (enumerator2.MoveNext())
                        {
                            if (enumerator2.Current.Equals(n))
                            {
                                flag = true;
                                break;
                            }
                        }
                    }
                    if (!flag)
                    {
                        list.Add(n);
                    }
                }
            }
            parameterCollector.SetColumns(list);
        }
        /// <summary>
        /// Example: for children [f(a, b), SUM(c), d], where f is not an aggregate, the result is
        /// [a, b, SUM(c), d]: aggregates stay whole, other nodes with children give way to their
        /// leaves, and leaves pass through.
        /// </summary>
        private ExpressionList<IExprNode> FlattenNodes(ExpressionList<IStatementNode> list)
        {
            ExpressionList<IExprNode> list2 = new ExpressionList<IExprNode>();
            using (var enumerator = list.GetEnumerator2())
            {
                while (enumerator.MoveNext())
                {
                    IExprNode node = enumerator.Current;
                    if (node is IAggregate)
                    {
                        list2.Add(node);
                    }
                    else
                    {
                        ExpressionList<IStatementNode> children = node.GetChildren();
                        if (children != null && children.GetCount() != 0)
                        {
                            list2.AddRange((ICollection<IExprNode>)FlattenNodes(children));
                        }
                        else
                        {
                            list2.Add(node);
                        }
                    }
                }
            }
            return list2;
        }
        /// <summary>
        /// Resolves the column nodes of one table in the subtree, depth first. Returns null unless
        /// the node itself is a '*' column of this table, in which case it returns one derived
        /// column per column info.
        /// </summary>
        private ExpressionList<IColumnNode> ResolveColumns(ColumnInfo[] list, IExprNode node, SqlTable sqlTable, int num)
        {
            ExpressionList<IStatementNode> children = node.GetChildren();
            ExpressionList<IColumnNode> result = null;
            if (children != null)
            {
                using (var enumerator = children.GetEnumerator2())
                {
                    while (enumerator.MoveNext())
                    {
                        IStatementNode item = enumerator.Current;
                        result = ResolveColumns(list, item, sqlTable, num);
                        // A child that expanded from '*' is passed to ReplaceChild once per
                        // derived column, and result is cleared so it is not taken as this node's
                        // own result.
                        if (result != null)
                        {
                            using (var enumerator2 = result.GetEnumerator2())
                            {
                                while (enumerator2.MoveNext())
                                {
                                    node.ReplaceChild(item, enumerator2.Current);
                                }
                            }
                            result = null;
                        }
                    }
                }
            }
            if (node is IColumnNode)
            {
                IColumnNode column = (IColumnNode)node;
                // Columns of other tables are left for a call made with their own table.
                if (!StringUtil.EqualsIgnoreCase(column.GetTable().GetAlias(), sqlTable.GetAlias()))
                {
                    return null;
                }
                bool found = false;
                if (StringUtil.EqualsIgnoreCase(column.GetName2(), "*"))
                {
                    result = new ExpressionList<IColumnNode>();
                    found = true;
                }
                // A table backed by a subquery is matched on column aliases, a base table on
                // column names, both ignoring case.
                bool hasQuery = sqlTable.GetQuery() != null;
                foreach (ColumnInfo columnInfo in list)
                {
                    // num offsets the table's ordinals; num 5 and ordinal 2 give 7.
                    int ordinal = num + columnInfo.GetOrdinal();
                    if (result != null)
                    {
                        IColumnNode derived = column.Derive(column.GetColumnIndex(), column.GetSourceRef());
                        result.Add(derived);
                        derived.ApplyColumnInfo(ordinal, columnInfo);
                    }
                    else if (StringUtil.EqualsIgnoreCase(column.GetName2(), hasQuery ? columnInfo.GetColumnAlias() : columnInfo.GetColumnName()))
                    {
                        column.ApplyColumnInfo(ordinal, columnInfo);
                        found = true;
                        break;
                    }
                }
                // A name that matched nothing throws unless the column is a pseudo-column.
                if (!found && !column.IsPseudoColumn())
                {
                    throw new Exception(string.Concat("Column '", node.GetDisplayName(), "' is not recognized"));
                }
            }
            return result;
        }
        public void SetFlagged(bool value)
        {
            flagged = value;
        }

        public bool IsFlagged()
        {
            return flagged;
        }

        public void SetAliasTables(KeyedSortedList<string, ITableBinding> map)
        {
            aliasTables = map;
        }

        public void ApplyColumnMappings(SqlTable table, ColumnInfo[] array, int num)
        {
            // Iterates a copy so orderedNodes can be changed during the walk. Example:
            // orderedNodes [x, *, y] with three column infos: at index 1 the star is removed and
            // three columns are inserted at 1 to 3, num2 rises by 2 and then by 1 to 4, which is
            // y's new index, and matchCount grows by 2.
            ExpressionList<IExprNode> list = new ExpressionList<IExprNode>();
            list.AddRange((ICollection<IExprNode>)GetOrderedNodes());
            ExpressionList<IColumnNode> result = null;
            int num2 = 0;
            using (var enumerator = list.GetEnumerator2())
            {
                while (enumerator.MoveNext())
                {
                    result = ResolveColumns(array, enumerator.Current, table, num);
                    if (result != null && result.GetCount() > 0)
                    {
                        orderedNodes.RemoveAt(num2);
                        int num3 = num2;
                        using (var enumerator2 = result.GetEnumerator2())
                        {
                            while (enumerator2.MoveNext())
                            {
                                orderedNodes.InsertItem(num3++, (IExprNode)enumerator2.Current);
                            }
                        }
                        int num4 = -1 + result.GetCount();
                        num2 += num4;
                        matchCount += num4;
                    }
                    num2++;
                }
            }
            // The pending subtree is resolved too, but its return value is not spliced anywhere.
            using (var enumerator3 = pendingNodes.GetEnumerator2())
            {
                if (enumerator3.MoveNext())
                {
                    ResolveColumns(array, enumerator3.Current, table, num);
                }
            }
            // Columns are collected again because resolving changed the nodes.
            RefreshColumns();
        }

        public void AddParameters(ExpressionList<QueryParameter> list)
        {
            parameterCollector.SetParameters(list);
        }

        public IQueryContext GetWriter()
        {
            // Building the ordered nodes first ensures the collector has its columns before it is
            // returned.
            GetOrderedNodes();
            return parameterCollector;
        }

        private ExpressionList<IColumnNode> CollectColumnNodes(IExprNode node)
        {
            ExpressionList<IColumnNode> list = new ExpressionList<IColumnNode>();
            ExpressionList<IStatementNode> children = node.GetChildren();
            if (children != null)
            {
                using (var enumerator = children.GetEnumerator2())
                {
                    while (enumerator.MoveNext())
                    {
                        list.AddRange((ICollection<IColumnNode>)CollectColumnNodes(enumerator.Current));
                    }
                }
            }
            if (node is IColumnNode)
            {
                list.Add((IColumnNode)node);
            }
            return list;
        }

        public ExpressionList<IExprNode> GetOrderedNodes()
        {
            ExpressionList<IExprNode> result;
            // Built once; later calls return the cached list, including any edits made by
            // ApplyColumnMappings.
            if (orderedNodes != null)
            {
                result = orderedNodes;
            }
            else
            {
                IExprNode invertedRoot = null;
                Dictionary<IExprNode, object> dictionary = new Dictionary<IExprNode, object>();
                foreach (ITableBinding binding in aliasTables.Values)
                {
                    using (var enumerator = binding.GetItems().GetEnumerator2())
                    {
                        while (enumerator.MoveNext())
                        {
                            IExprNode node = enumerator.Current;
                            // Each bound item is climbed to its root, so items sharing one tree
                            // yield a single entry.
                            while (node.GetParentNode() != null)
                            {
                                node = node.GetParentNode();
                            }
                            // If several roots are inverted, the last one seen is kept; inverted
                            // roots never enter the ordered list.
                            if (node.IsInverted())
                            {
                                invertedRoot = node;
                            }
                            else
                            {
                                if (dictionary.ContainsKey(node))
                                {
                                    continue;
                                }
                                // The dictionary serves only as a set; Marker is a shared
                                // placeholder value.
                                dictionary.Add(node, Marker);
                            }
                        }
                    }
                }
                if (invertedRoot != null)
                {
                    pendingNodes = FlattenNodes(invertedRoot.GetChildren());
                    // Pending nodes are the flattened children, with the inverted root itself at
                    // index 0.
                    pendingNodes.Insert(0, invertedRoot);
                }
                ExpressionList<IExprNode> list = new ExpressionList<IExprNode>();
                foreach (IExprNode item in dictionary.Keys)
                {
                    list.Add(item);
                }
                IExprNode[] array = list.ToTypedArray(typeof(IExprNode));
                Array.Sort(array, new NodeOrderComparer());
                // matchCount counts roots that are neither grouped, ordered nor conditions;
                // ApplyColumnMappings later adds the extra columns from '*' expansion.
                matchCount = 0;
                IExprNode[] array2 = array;
                foreach (IExprNode node2 in array2)
                {
                    if (!node2.IsGrouped() && !node2.IsOrdered() && !node2.IsCondition())
                    {
                        matchCount++;
                    }
                }
                list.Clear();
                list.AddRange(array);
                orderedNodes = list;
                RefreshColumns();
                result = list;
            }
            return result;
        }

        public int GetMatchCount()
        {
            return matchCount;
        }

        public ExpressionList<IExprNode> GetPendingNodes()
        {
            return pendingNodes;
        }

        public ExpressionList<SqlTable> GetTables(int num)
        {
            return tablesByLevel.Get(num);
        }

        public void SetTables(int num, ExpressionList<SqlTable> list)
        {
            if (tablesByLevel == null)
            {
                tablesByLevel = new TypedHashtable<int, ExpressionList<SqlTable>>();
            }
            tablesByLevel.Put(num, list);
        }

        public void InitSqlBuilder(int num, int num2)
        {
            // Later calls keep the first builder, so the tables and the two numbers passed the
            // first time stay in effect.
            if (whereBuilder == null)
            {
                whereBuilder = new WhereClauseBuilder(tablesByLevel, GetOrderedNodes(), num, num2);
            }
        }

        public string GetJoinSql(SqlTable table)
        {
            return whereBuilder.BuildWhere(table);
        }

        public ExpressionList<QueryParameter> GetParameters(SqlTable table)
        {
            return whereBuilder.GetParameters(table);
        }

        public KeyedSortedList<IColumnNode, ActiveFlagList> GetColumnMap(SqlTable table, int num)
        {
            return whereBuilder.GetGroup(table, num);
        }
        private bool flagged = false;
        private int matchCount = 0;
        /// <summary>
        /// Empty until GetOrderedNodes finds an inverted root.
        /// </summary>
        private ExpressionList<IExprNode> pendingNodes = new ExpressionList<IExprNode>();
        /// <summary>
        /// Receives columns and parameters; GetWriter hands it out as the query context.
        /// </summary>
        private ParameterCollector parameterCollector = new ParameterCollector();
        private TypedHashtable<int, ExpressionList<SqlTable>> tablesByLevel = new TypedHashtable<int, ExpressionList<SqlTable>>();
        private static object Marker = new object();

        /// <summary>
        /// Orders nodes by ascending GetRowIndex, using the difference of the two indexes.
        /// </summary>
        public sealed class NodeOrderComparer : IComparer<IExprNode>
        {
            public int Compare(IExprNode x, IExprNode y)
            {
                return x.GetRowIndex() - y.GetRowIndex();
            }
        }
    }
}
