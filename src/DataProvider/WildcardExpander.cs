/*
 * Rewrites SELECT statements so that each `*` or `table.*` column becomes an explicit list of
 * column references, and then reparses the rebuilt SQL. The column lists come from a map keyed by
 * lowercased table name. That map is either built from a result set's metadata or taken from an
 * owning statement. `RewriteStatement` first asks the `RequiresExpansion` family whether any
 * wildcard is present in the query, in nested FROM subqueries, in joins, or in an EXISTS/IN
 * subquery criterion. If one is, `ExpandQuery` and `ExpandTable` rebuild the statement tree
 * bottom-up. All members are static and share no state.
 */
using System;

namespace DataProvider
{
    /// <summary>
    /// Stateless helper; the statement tree objects are never modified in place, and expansion
    /// always builds new SqlTable, SqlJoin and SqlSelectStatement instances.
    /// </summary>
    internal sealed class WildcardExpander
    {
        /// <summary>
        /// Expands using the column maps of the given owner statement, since no map is passed and
        /// the deeper methods fall back to `owner.GetColumnMaps()`.
        /// </summary>
        public static EvdeFen.Sql.SqlParser ExpandParser(EvdeFen.Sql.SqlParser parser, StatementBase statement)
        {
            EvdeFen.Sql.SqlParser result;
            result = RewriteStatement(parser, null, statement);
            return result;
        }

        /// <summary>
        /// Expands using column lists derived from the metadata of an already executed result set,
        /// with no owner fallback.
        /// </summary>
        public static EvdeFen.Sql.SqlParser ExpandWithResult(EvdeFen.Sql.SqlParser parser, EvdeFen.Sql.IResultSet resultSet)
        {
            TypedHashtable<string, ColumnInfoCollection> columnMap;
            EvdeFen.Sql.SqlParser result;
            // Only SELECT statements are mapped; any other statement type is returned as the same
            // parser instance.
            if (parser.GetSelect() is EvdeFen.Sql.SqlSelectStatement)
            {
                columnMap = BuildColumnMap((EvdeFen.Sql.SqlSelectStatement)parser.GetSelect(), resultSet);
                result = RewriteStatement(parser, columnMap, null);
            }
            else
            {
                result = parser;
            }
            return result;
        }

        /// <summary>
        /// Returns the input parser unchanged when there is nothing to expand; otherwise returns a
        /// new parser over regenerated SQL text. Callers can compare references to tell whether a
        /// rewrite happened.
        /// </summary>
        public static EvdeFen.Sql.SqlParser RewriteStatement(EvdeFen.Sql.SqlParser parser, TypedHashtable<string, ColumnInfoCollection> columnMap, StatementBase owner)
        {
            EvdeFen.Sql.SqlQueryStatement statement;
            EvdeFen.Sql.SqlBuilder builder;
            EvdeFen.Sql.SqlParser result;
            // A null select counts as unchanged, so non-query statements pass through without
            // touching the builder.
            bool unchanged = (parser.GetSelect() == null || !RequiresExpansion(parser.GetSelect()));
            if (!unchanged)
            {
                statement = ExpandQuery(parser.GetSelect(), columnMap, owner);
                builder = StatementBase.CreateSqlBuilder();
                builder.SetStatement(statement);
                // The expanded tree is turned back into SQL text and parsed again, so the result
                // is a fresh parser rather than a patched tree.
                result = EvdeFen.Sql.SqlParser.Parse(builder.Build());
            }
            else
            {
                result = parser;
            }
            return result;
        }

        /// <summary>
        /// True when this query has an asterisk column; otherwise it looks for a wildcard in nested
        /// FROM queries, joined tables, or the top-level criteria subquery.
        /// </summary>
        private static bool RequiresExpansion(EvdeFen.Sql.SqlQueryStatement query)
        {
            bool result;
            if (query.IsAsteriskQuery())
            {
                result = true;
            }
            else
            {
                result = TableRequiresExpansion(query.GetTable());
                if (!result)
                {
                    result = ConditionRequiresExpansion(query.GetCriteria());
                }
            }
            return result;
        }

        /// <summary>
        /// Recursive check for a table reference; a null table means no FROM clause and yields
        /// false.
        /// </summary>
        private static bool TableRequiresExpansion(EvdeFen.Sql.SqlTable table)
        {
            bool result = false;
            EvdeFen.Sql.SqlTable joined;
            if (table != null)
            {
                if (table.IsNestedQueryTable())
                {
                    result = RequiresExpansion(table.GetQuery());
                }
                // Follows the join chain one link at a time and stops at the first joined table
                // whose nested query needs expansion.
                while (!result && table.HasJoin())
                {
                    joined = table.GetJoin().GetTable();
                    result = TableRequiresExpansion(joined);
                    table = joined;
                }
            }
            return result;
        }

        /// <summary>
        /// Only looks at the criteria node itself when it is an EXISTS or IN (SELECT ...)
        /// condition; any other node type yields false without inspecting its children.
        /// </summary>
        private static bool ConditionRequiresExpansion(EvdeFen.Sql.SqlConditionNode condition)
        {
            bool result = false;
            EvdeFen.Sql.SqlConditionExists exists;
            EvdeFen.Sql.SqlConditionInSelect inSelect;
            if (condition is EvdeFen.Sql.SqlConditionExists)
            {
                exists = (EvdeFen.Sql.SqlConditionExists)condition;
                result = RequiresExpansion(exists.GetSubQuery());
            }
            else if (condition is EvdeFen.Sql.SqlConditionInSelect)
            {
                inSelect = (EvdeFen.Sql.SqlConditionInSelect)condition;
                result = RequiresExpansion(inSelect.GetRightQuery());
            }
            return result;
        }

        /// <summary>
        /// Expands one FROM-clause table and, recursively, its join chain. It returns the rebuilt
        /// table and records in `expanded` the explicit column list each table contributes to a
        /// bare `*`. Entries are keyed by alias for plain tables and by the lowercased inner table
        /// name for nested queries.
        /// </summary>
        private static EvdeFen.Sql.SqlTable ExpandTable(EvdeFen.Sql.SqlTable table, TypedHashtable<string, ColumnInfoCollection> columnMap, StatementBase owner, TypedHashtable<string, EvdeFen.Sql.SqlCollection<EvdeFen.Sql.SqlColumn>> expanded)
        {
            EvdeFen.Sql.SqlTable result = table;
            if (table.IsNestedQueryTable())
            {
                EvdeFen.Sql.SqlQueryStatement query = table.GetQuery();
                query = ExpandQuery(query, columnMap, owner);
                // The inner query is expanded first, so its column list is already explicit when
                // read below.
                string key = ValueHelper.ToLower(query.GetTableName());
                EvdeFen.Sql.SqlCollection<EvdeFen.Sql.SqlColumn> columns = new EvdeFen.Sql.SqlCollection<EvdeFen.Sql.SqlColumn>();
                foreach (EvdeFen.Sql.SqlColumn column in query.GetColumns())
                {
                    // Inner general columns are re-pointed at the derived table's alias by their
                    // alias, so the outer query references `alias.columnAlias` instead of the
                    // inner table's column.
                    if (column is EvdeFen.Sql.SqlGeneralColumn)
                    {
                        EvdeFen.Sql.SqlTable aliasTable = new EvdeFen.Sql.SqlTable(result.GetAlias());
                        columns.Add(new EvdeFen.Sql.SqlGeneralColumn(aliasTable, column.GetAlias()));
                    }
                    else
                    {
                        columns.Add(column);
                    }
                }
                expanded.Put(key, columns);
                // The table is rebuilt around the expanded inner query, keeping the catalog,
                // schema, name, alias, joins and table-valued function.
                result = new EvdeFen.Sql.SqlTable(table.GetCatalog(), table.GetSchema(), table.GetName(), table.GetAlias(), table.GetJoin(), table.GetNestedJoin(), query, table.GetTableValueFunction());
            }
            else
            {
                string key = ValueHelper.ToLower(table.GetName());
                // With no explicit map, the owner's column maps are used; with neither, a plain
                // table contributes no columns.
                if (columnMap == null && owner != null)
                {
                    columnMap = owner.GetColumnMaps();
                }
                if (columnMap != null && columnMap.ContainsKey(key))
                {
                    ColumnInfoCollection info = columnMap.Get(key);
                    EvdeFen.Sql.SqlCollection<EvdeFen.Sql.SqlColumn> columns = new EvdeFen.Sql.SqlCollection<EvdeFen.Sql.SqlColumn>();
                    for (int i = 0; i < info.Count(); i++)
                    {
                        // Pseudo-columns are left out of the expansion; a missing or unparsable
                        // flag defaults to false, so the column is kept.
                        if (!ValueHelper.ToBoolean(info.GetExtraInfo3(i, "IsPseudoColumn"), false))
                        {
                            // Qualifier priority: InternalTableName from the metadata, then
                            // `info.Add(i)`, then the table's own name; an alias overrides all of
                            // them.
                            string tableName = info.GetExtraInfo3(i, "InternalTableName");
                            if (ValueHelper.IsNullOrEmpty(tableName))
                            {
                                tableName = info.Add(i) ?? table.GetName();
                            }
                            if (table.HasAlias())
                            {
                                tableName = table.GetAlias();
                            }
                            EvdeFen.Sql.SqlGeneralColumn column = new EvdeFen.Sql.SqlGeneralColumn(new EvdeFen.Sql.SqlTable(tableName), info.GetColumnName3(i));
                            columns.Add(column);
                        }
                    }
                    // Stored under the alias as returned, not lowercased, unlike the lookup key
                    // used above.
                    expanded.Put(table.GetAlias(), columns);
                }
            }
            // The joined table is expanded recursively and the join and this table are rebuilt
            // around it.
            if (table.HasJoin())
            {
                EvdeFen.Sql.SqlJoin join = table.GetJoin();
                EvdeFen.Sql.SqlTable joinedTable = join.GetTable();
                // A separate map collects the joined side's entries so they can be merged without
                // overwriting ones already recorded here.
                TypedHashtable<string, EvdeFen.Sql.SqlCollection<EvdeFen.Sql.SqlColumn>> joinedColumns = new TypedHashtable<string, EvdeFen.Sql.SqlCollection<EvdeFen.Sql.SqlColumn>>();
                EvdeFen.Sql.SqlTable expandedJoin = ExpandTable(joinedTable, columnMap, owner, joinedColumns);
                join = new EvdeFen.Sql.SqlJoin(join.GetJoinType(), expandedJoin, join.GetCondition(), join.IsEach(), join.HasOuter());
                result = new EvdeFen.Sql.SqlTable(result.GetCatalog(), result.GetSchema(), result.GetName(), result.GetAlias(), join, result.GetNestedJoin(), result.GetQuery(), result.GetTableValueFunction());
                if (joinedColumns.GetCount() > 0)
                {
                    NodeEnumerator keys = joinedColumns.GetKeys();
                    while (keys.MoveNext())
                    {
                        string joinedKey = (string)keys.GetCurrent();
                        EvdeFen.Sql.SqlCollection<EvdeFen.Sql.SqlColumn> columns = joinedColumns.Get(joinedKey);
                        // On key collisions the entry recorded first, the left-hand table, wins.
                        if (!expanded.ContainsKey(joinedKey))
                        {
                            expanded.Put(joinedKey, columns);
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Rebuilds a SELECT with every wildcard replaced by explicit columns and expands EXISTS/IN
        /// subqueries in its criteria. Non-SELECT queries, queries without wildcards, and cases
        /// with no usable column map come back as the same instance.
        /// </summary>
        private static EvdeFen.Sql.SqlQueryStatement ExpandQuery(EvdeFen.Sql.SqlQueryStatement query, TypedHashtable<string, ColumnInfoCollection> columnMap, StatementBase owner)
        {
            EvdeFen.Sql.SqlQueryStatement result = query;
            if (query is EvdeFen.Sql.SqlSelectStatement && RequiresExpansion(query))
            {
                EvdeFen.Sql.SqlSelectStatement select = (EvdeFen.Sql.SqlSelectStatement)query;
                EvdeFen.Sql.SqlCollection<EvdeFen.Sql.SqlColumn> columns = select.GetColumns();
                EvdeFen.Sql.SqlConditionNode having = select.GetHavingClause();
                EvdeFen.Sql.SqlConditionNode criteria = select.GetCriteria();
                EvdeFen.Sql.SqlCollection<EvdeFen.Sql.SqlOrderSpec> orderBy = select.GetOrderBy();
                EvdeFen.Sql.SqlCollection<EvdeFen.Sql.SqlExpression> groupBy = select.GetGroupBy();
                EvdeFen.Sql.SqlCollection<EvdeFen.Sql.SqlTable> tables = select.GetTables();
                EvdeFen.Sql.SqlCollection<EvdeFen.Sql.SqlValueExpression> parameters = select.GetParameterList();
                bool fromLast = select.GetFromLast();
                EvdeFen.Sql.SqlExpression limit = select.GetLimitExpr();
                EvdeFen.Sql.SqlExpression offset = select.GetOffsetExpr();
                EvdeFen.Sql.SqlCollection<EvdeFen.Sql.SqlColumn> newColumns = new EvdeFen.Sql.SqlCollection<EvdeFen.Sql.SqlColumn>();
                EvdeFen.Sql.SqlCollection<EvdeFen.Sql.SqlTable> newTables = new EvdeFen.Sql.SqlCollection<EvdeFen.Sql.SqlTable>();
                TypedHashtable<string, EvdeFen.Sql.SqlCollection<EvdeFen.Sql.SqlColumn>> expanded = new TypedHashtable<string, EvdeFen.Sql.SqlCollection<EvdeFen.Sql.SqlColumn>>();
                // Same owner fallback as in ExpandTable; the resolved map is then passed down
                // explicitly to every recursive call.
                if (columnMap == null && owner != null)
                {
                    columnMap = owner.GetColumnMaps();
                }
                // An empty map makes the whole query stay unchanged, including its tables and
                // criteria.
                if (columnMap != null && columnMap.GetCount() > 0)
                {
                    // Tables are expanded before the columns are processed, because a bare `*`
                    // below draws on the `expanded` entries filled here.
                    foreach (EvdeFen.Sql.SqlTable table in tables)
                    {
                        newTables.Add(ExpandTable(table, columnMap, owner, expanded));
                    }
                    for (int i = 0; i < columns.Size(); i++)
                    {
                        EvdeFen.Sql.SqlColumn column = columns.Get(i);
                        if (column is EvdeFen.Sql.SqlWildcardColumn)
                        {
                            // A qualified wildcard such as `t.*` is looked up first by the name as
                            // written. If that misses, for example when `t` is an alias, it is
                            // looked up again by the name the query resolves it to.
                            if (column.GetTableName() != null)
                            {
                                string tableName = column.GetTableName();
                                if (!columnMap.ContainsKey(tableName.ToLower()))
                                {
                                    tableName = query.GetResolvedTableName(tableName);
                                }
                                if (columnMap.ContainsKey(tableName.ToLower()))
                                {
                                    ColumnInfoCollection info = columnMap.Get(tableName.ToLower());
                                    for (int j = 0; j < info.Count(); j++)
                                    {
                                        if (!ValueHelper.ToBoolean(info.GetExtraInfo3(j, "IsPseudoColumn"), false))
                                        {
                                            // Each generated column reuses the wildcard's own
                                            // table reference, so `t.*` over columns `id, name`
                                            // yields `t.id, t.name`.
                                            EvdeFen.Sql.SqlGeneralColumn generalColumn = new EvdeFen.Sql.SqlGeneralColumn(column.GetTable(), info.GetColumnName3(j));
                                            newColumns.Add(generalColumn);
                                        }
                                    }
                                }
                            }
                            else if (expanded.GetCount() > 0)
                            {
                                // A bare `*` takes every column list collected from the FROM
                                // tables and joins, concatenated in the key enumeration order of
                                // the map.
                                NodeEnumerator keys = expanded.GetKeys();
                                while (keys.MoveNext())
                                {
                                    string key = (string)keys.GetCurrent();
                                    EvdeFen.Sql.SqlCollection<EvdeFen.Sql.SqlColumn> expandedColumns = expanded.Get(key);
                                    foreach (EvdeFen.Sql.SqlColumn expandedColumn in expandedColumns)
                                    {
                                        newColumns.Add(expandedColumn);
                                    }
                                }
                            }
                        }
                        else
                        {
                            // Non-wildcard columns are copied through in their original position.
                            newColumns.Add(column);
                        }
                    }
                    // Only a top-level EXISTS or IN-select criterion gets its subquery expanded,
                    // which matches what ConditionRequiresExpansion checks.
                    if (criteria is EvdeFen.Sql.SqlConditionExists)
                    {
                        EvdeFen.Sql.SqlConditionExists exists = (EvdeFen.Sql.SqlConditionExists)criteria;
                        criteria = new EvdeFen.Sql.SqlConditionExists(ExpandQuery(exists.GetSubQuery(), columnMap, owner));
                    }
                    else if (criteria is EvdeFen.Sql.SqlConditionInSelect)
                    {
                        EvdeFen.Sql.SqlConditionInSelect inSelect = (EvdeFen.Sql.SqlConditionInSelect)criteria;
                        criteria = new EvdeFen.Sql.SqlConditionInSelect(inSelect.GetLeft(), ExpandQuery(inSelect.GetRightQuery(), columnMap, owner), inSelect.IsAll(), inSelect.GetOperator());
                    }
                    // Everything apart from the columns, tables and criteria is carried over from
                    // the original select.
                    result = new EvdeFen.Sql.SqlSelectStatement(newColumns, having, criteria, orderBy, groupBy, newTables, parameters, fromLast, limit, offset, query.IsDistinct(), query.GetDialectProcessor());
                }
            }
            return result;
        }

        /// <summary>
        /// Maps each table of a wildcard query to the consecutive run of result-set metadata
        /// columns it produced, keyed by lowercased table name. Non-asterisk or null selects yield
        /// an empty map.
        /// </summary>
        private static TypedHashtable<string, ColumnInfoCollection> BuildColumnMap(EvdeFen.Sql.SqlSelectStatement select, EvdeFen.Sql.IResultSet resultSet)
        {
            TypedHashtable<string, ColumnInfoCollection> map = new TypedHashtable<string, ColumnInfoCollection>();
            if (select == null || !select.IsAsteriskQuery())
            {
                return map;
            }
            int start = 0;
            EvdeFen.Sql.ColumnInfo[] metadata = resultSet.GetMetadata();
            ExpressionList<EvdeFen.Sql.SqlColumn> columns = new ExpressionList<EvdeFen.Sql.SqlColumn>();
            // A bare `*` is replaced by one table-qualified wildcard for the main table and one
            // for each join. This lets every wildcard be matched against its own slice of the
            // metadata.
            foreach (EvdeFen.Sql.SqlColumn column in select.GetColumns())
            {
                if (column is EvdeFen.Sql.SqlWildcardColumn && ((EvdeFen.Sql.SqlWildcardColumn)column).GetTable() == null)
                {
                    columns.Add(new EvdeFen.Sql.SqlWildcardColumn((EvdeFen.Sql.SqlTable)select.GetTable().Clone()));
                    if (select.IsJoinQuery())
                    {
                        foreach (EvdeFen.Sql.SqlJoin join in select.GetJoins())
                        {
                            columns.Add(new EvdeFen.Sql.SqlWildcardColumn((EvdeFen.Sql.SqlTable)join.GetTable().Clone()));
                        }
                    }
                }
                else
                {
                    columns.Add(column);
                }
            }
            // `start` is a cursor into the metadata array that advances in step with the select
            // list; each non-wildcard column is assumed to occupy exactly one metadata column.
            Enumerator<EvdeFen.Sql.SqlColumn> items = columns.GetEnumerator2();
            try
            {
                while (items.MoveNext())
                {
                    EvdeFen.Sql.SqlColumn column = items.Current;
                    if (column is EvdeFen.Sql.SqlWildcardColumn)
                    {
                        ColumnInfoCollection tableColumns = new ColumnInfoCollection();
                        string tableName = null;
                        // The run for a wildcard starts at the cursor and extends while the
                        // columns belong to the same table.
                        int index = start;
                        while (index < metadata.Length)
                        {
                            EvdeFen.Sql.ColumnInfo info = metadata[index];
                            string columnTable = info.GetTableName();
                            // A non-empty InternalTableName replaces the reported table name for
                            // matching.
                            string internalName = info.GetExtraInfo("InternalTableName");
                            if (!ValueHelper.IsNullOrEmpty(internalName))
                            {
                                columnTable = internalName;
                            }
                            // The first column of a run must belong to the wildcard's table. If it
                            // does not, the run is empty, the cursor does not move, and no map
                            // entry is added.
                            if (index == start)
                            {
                                if (column.GetTable() != null && !ValueHelper.EqualsIgnoreCase(column.GetTable().GetName(), columnTable))
                                {
                                    break;
                                }
                                tableName = columnTable;
                            }
                            else
                            {
                                // A change of table ends the run; the comparison ignores case and
                                // treats two nulls as a match.
                                if (!TableNamesMatch(tableName, columnTable))
                                {
                                    break;
                                }
                                tableColumns.ClearIndex();
                                // A repeated column name also ends the run, which separates
                                // self-joins. With metadata `a.id, a.name, a.id, a.name`, the
                                // first `a.*` stops at index 2 and the second starts there.
                                if (tableColumns.ContainsName(info.GetColumnName()))
                                {
                                    break;
                                }
                            }
                            tableColumns.Add(info);
                            index++;
                        }
                        // The name gathered from metadata may be an alias, so it is swapped for
                        // the resolved table's real name when the select can resolve it.
                        EvdeFen.Sql.SqlTable resolved = select.GetResolvedTable(tableName);
                        if (resolved != null)
                        {
                            tableName = resolved.GetName();
                        }
                        if (!ValueHelper.IsNullOrEmpty(tableName))
                        {
                            string key = tableName.ToLower();
                            // The first run recorded for a table wins; for example, in a self-join
                            // only the first wildcard's columns are kept.
                            if (!map.ContainsKey(key))
                            {
                                map.Put(key, tableColumns);
                            }
                        }
                        // Example: for `a.*, b.*, x` with metadata `a.id, a.name, b.id, b.v, x`,
                        // the cursor moves 0→2 for `a`, then 2→4 for `b`, then to 5 for `x`. This
                        // holds as long as `x` reports a different table than `b`.
                        start = index;
                    }
                    else
                    {
                        start++;
                    }
                }
            }
            finally
            {
                // The enumerator from GetEnumerator2 is disposed even if matching throws.
                if (items != null)
                {
                    ((IDisposable)items).Dispose();
                }
            }
            return map;
        }

        /// <summary>
        /// Null-tolerant, case-insensitive table name equality: a null first name matches only a
        /// null second name.
        /// </summary>
        private static bool TableNamesMatch(string first, string second)
        {
            bool result;
            if (first == null)
            {
                result = (second == first);
            }
            else
            {
                result = StringHelper.EqualsIgnoreCase(first, second);
            }
            return result;
        }
    }
}
