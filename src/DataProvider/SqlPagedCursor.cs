/*
 * Supplies result handling for a data connection and its result set. Opening either runs the
 * table's own SELECT statement through a data-access node, or builds a SELECT over the columns the
 * query context needs for the table's alias. Rows are then served from an in-memory copy of the
 * result. RewindResult must run before ReadNextRow returns anything, because reading depends on
 * the copy and the position it sets.
 */
using EvdeFen.Sql;

namespace DataProvider
{
    class SqlPagedCursor : PagedCursor<IDataConnection, IResultSet>
    {
        private IDataAccess dataAccess;
        private IDataAccess parentAccess;
        /// <summary>
        /// This is set by RewindResult and cleared when reading passes the last row. After that,
        /// reads return null until the next rewind.
        /// </summary>
        private bool positioned = false;
        /// <summary>
        /// OpenResult clears this, so a newly opened result is copied afresh on its first rewind.
        /// </summary>
        private ExpressionList<object[]> buffered;
        /// <summary>
        /// This is the index of the next buffered row to return.
        /// </summary>
        private int next;

        internal SqlPagedCursor(IDataConnection connection, IDataAccess parentAccess, IDataAccess dataAccess, bool cached, int batchSize, int pageSize, int limit, int offset, SqlTable table, int ordinal, JoinType joinType) : base(connection, cached, batchSize, pageSize, limit, offset, table, ordinal, joinType)
        {
            this.dataAccess = dataAccess;
            this.parentAccess = parentAccess;
        }

        protected override ColumnInfo[] ReadColumnMetadata(IResultSet resultSet, IQueryContext context)
        {
            ColumnInfo[] metadata = resultSet.GetMetadata();
            return metadata;
        }

        protected override void CloseResult(IResultSet resultSet)
        {
            if (resultSet != null)
            {
                resultSet.Close();
            }
        }

        protected override IResultSet OpenResult(IDataConnection connection, IQueryPlanner planner, SqlTable table, bool joined)
        {
            int flags = joined ? 16 : 0;
            IResultSet resultSet;
            buffered = null;
            // A table backed by a SELECT statement runs that statement, with each of its
            // parameters copied as name, data type and value.
            if (table.GetQuery() != null && table.GetQuery() is SqlSelectStatement)
            {
                var statement = (SqlSelectStatement)table.GetQuery();
                var node = new DataAccessNode(dataAccess);
                node.SetParent(this.parentAccess);
                node.SetConnection(connection);
                var parameters = new ExpressionList<QueryParameter>();
                using (SqlCollectionEnum<SqlValueExpression> enumerator = statement.GetParameterList().GetEnumerator())
                {
                    while (enumerator.MoveNext())
                    {
                        var expression = enumerator.Current;
                        var parameter = new QueryParameter(expression.GetParameterName(), expression.GetParameterDataType(), expression.GetParameterValue());
                        parameters.Add(parameter);
                    }
                }
                resultSet = node.ExecuteStatement(statement, parameters, flags);
            }
            else
            {
                IQueryContext context = planner.GetWriter();
                SqlTextBuilder sql = new SqlTextBuilder();
                sql.Append("SELECT ");
                ExpressionList<IColumnNode> columns = context.GetColumnsForAlias(table.GetAlias());
                // With no requested columns, or any column aliased "*", the query selects every
                // column.
                bool selectAll = columns.GetCount() == 0;
                bool hasPseudoColumns = false;
                using (var enumerator = columns.GetEnumerator2())
                {
                    while (enumerator.MoveNext())
                    {
                        IColumnNode column = enumerator.Current;
                        selectAll = selectAll || StringUtil.EqualsIgnoreCase(column.GetColumnAlias(), "*");
                        hasPseudoColumns = hasPseudoColumns || column.IsPseudoColumn();
                    }
                }
                bool written = false;
                if (selectAll)
                {
                    sql.Append("*");
                    written = true;
                }
                // Listed columns are written when not selecting all. Pseudo columns are written
                // even after "*". For example, "*" plus pseudo column p gives "SELECT *, p".
                if (!selectAll || hasPseudoColumns)
                {
                    using (var enumerator = columns.GetEnumerator2())
                    {
                        while (enumerator.MoveNext())
                        {
                            IColumnNode column = enumerator.Current;
                            if (selectAll && !column.IsPseudoColumn())
                            {
                                continue;
                            }
                            if (written)
                            {
                                sql.Append(", ");
                            }
                            sql.Append(column.ToSqlText());
                            written = true;
                        }
                    }
                }
                // The table name is written with bracket quoting, followed by its alias when there
                // is one.
                sql.Append(" FROM ").Append(table.GetFullName('[', ']'));
                if (!StringUtil.IsNullOrEmpty(table.GetAlias()))
                {
                    sql.Append(" AS [").Append(table.GetAlias()).Append("]");
                }
                string joins = planner.GetJoinSql(table);
                sql.Append(" ").Append(joins);
                ExpressionList<QueryParameter> queryParameters = planner.GetParameters(table);
                SqlBuilder rebuilt = SqlBuilder.CreateBuilder("MySQL");  // the [quoted] text in the server's dialect
                // The bracketed text is parsed and rebuilt by the builder before it runs with the
                // table's parameters from the planner.
                rebuilt.SetStatement(SqlParser.Parse(sql.ToString()).GetStatement());
                resultSet = dataAccess.ExecuteQuery(new SQLQuery(SqlParser.Parse(rebuilt.Build()), 1), queryParameters, flags);
            }
            return resultSet;
        }

        protected override void RewindResult(IResultSet resultSet)
        {
            // the server's cursor is forward-only: the table is read once into memory and rewound there
            if (buffered == null)
            {
                buffered = new ExpressionList<object[]>();
                resultSet.GetMetadata();
                int count = resultSet.GetColumnCount();
                while (resultSet.Next())
                {
                    object[] values = new object[count];
                    for (int i = 0; i < count; i++) values[i] = resultSet.GetValue(i);
                    buffered.Add(values);
                }
            }
            // Every rewind after the first replays the same copy from its first row without
            // querying again.
            next = 0;
            positioned = true;
        }

        protected override IExprList ReadNextRow(IResultSet resultSet, IExprList row)
        {
            IExprList filled;
            // At the end of the copy, or before any rewind, the method returns null and leaves the
            // cursor unpositioned.
            if (resultSet == null || !positioned || buffered == null || next >= buffered.GetCount())
            {
                positioned = false;
                filled = null;
            }
            else
            {
                foreach (object value in buffered.GetItem(next++))
                {
                    // Each stored value is wrapped in a DataValue and appended to the row the base
                    // class passed in.
                    row.AddFlattened(new DataValue(value));
                }
                filled = row;
            }
            return filled;
        }

        protected override void AttachPageWatcher(IResultSet resultSet, INextPageWatcher watcher)
        {
            resultSet.AddNextPageWatcher(watcher);
        }
    }
}
