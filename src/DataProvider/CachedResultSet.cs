/*
 * Wraps a SELECT query as a forward-only result set whose rows come from an IQueryState cursor.
 * SetQuery records whether the query object changed, and ExecuteSelect checks the statement type.
 * OpenResult builds the cursor only when that record says a run is needed. Next walks the buffered
 * rows by index and asks the state for more when the buffer is spent, and Close releases the
 * state.
 */
using System;
using EvdeFen.Sql;

namespace DataProvider
{
    internal class CachedResultSet : IResultSet
    {
        private SQLQuery query;
        private IQueryState state;
        private IDataConnection connection;
        private IDataAccessNode dataAccessNode;
        private IDataAccess dataAccess;
        private bool needsExecute;
        private ExpressionList<QueryParameter> parameters;
        private int fetchSize;
        private int optCache;
        /// <summary>
        /// Index into the cursor's buffered rows; BuildCursor sets it to BeforeFirstRow, so Next
        /// must run before the first value is read.
        /// </summary>
        private int currentRow = 0;

        public static int BeforeFirstRow = -1;
        private static int DefaultFetchSize = 10;
        private static int DefaultOptCache = 10000;
        private static string FetchSizeProperty = "FETCHSIZE";
        private static string OptCacheProperty = "OPTCACHE";

        internal CachedResultSet(IDataConnection connection, IDataAccessNode dataAccessNode, IDataAccess dataAccess, ExpressionList<QueryParameter> parameters)
        {
            this.connection = connection;
            this.dataAccessNode = dataAccessNode;
            needsExecute = true;
            this.parameters = parameters;
            this.dataAccess = dataAccess;
            fetchSize = DefaultFetchSize;
            optCache = DefaultOptCache;

            // An unset property keeps its default, and a value int.Parse rejects is dropped by the
            // empty catch, so FETCHSIZE "25" gives 25 while "abc" leaves 10.
            string value = this.connection.GetConnectionProperty(FetchSizeProperty);
            if (value != null)
            {
                try
                {
                    fetchSize = int.Parse(value);
                }
                catch (Exception)
                {
                }
            }

            value = this.connection.GetConnectionProperty(OptCacheProperty);
            if (value != null)
            {
                try
                {
                    optCache = int.Parse(value);
                }
                catch (Exception)
                {
                }
            }
        }

        private RootQueryExecutor CreateRootExecutor()
        {
            return new RootQueryExecutor(connection);
        }

        private JoinChainExecutor CreateJoinExecutor(IQueryPlanner planner)
        {
            return new JoinChainExecutor(connection, dataAccessNode, planner, fetchSize, optCache);
        }

        private SelectResolver CreateSelectResolver(SqlQueryStatement statement)
        {
            return new SelectResolver(connection, dataAccess, (SqlSelectStatement)(object)statement, null);
        }

        private object GetCurrentValue(int column)
        {
            // Returns null when there is no cursor; otherwise reads the given column of the
            // buffered row at currentRow.
            return state == null ? null : state.AsCursor().GetRows()[currentRow].GetItem(column).GetValue();
        }

        private void Connect()
        {
            // the shared data access is opened and closed by the connection (BaseConnection.Connect/Disconnect)
        }

        private void Disconnect()
        {
            if (state != null)
            {
                state.Release();
            }
            state = null;
        }

        internal void ExecuteSelect()
        {
            if (query == null)
            {
                state = null;
                return;
            }

            SqlParser parser = query.GetQuery();
            if (parser.GetStatementType() != StatementType.SELECT)
            {
                throw new Exception("Only SELECT is supported.");
            }

            SqlQueryStatement statement = parser.GetSelect();
            OpenResult(statement);
        }

        internal void OpenResult(SqlQueryStatement statement)
        {
            // Opening the same query object again without SetQuery marking it for execution clears
            // the state instead of rebuilding it, leaving the set empty.
            if (!needsExecute)
            {
                state = null;
                return;
            }

            state = BuildCursor(statement, parameters);
            state.HasRowsAfter(true);
        }

        protected virtual IQueryState BuildCursor(SqlQueryStatement statement, ExpressionList<QueryParameter> queryParameters)
        {
            Connect();
            SelectResolver resolver = CreateSelectResolver(statement);
            RootQueryExecutor rootExecutor = CreateRootExecutor();
            // The resolver is walked twice: the root pass yields the planner, which takes the
            // parameters before the join pass uses it to build the state.
            resolver.Accept<IQueryPlanner>(rootExecutor);
            rootExecutor.GetResult().AddParameters(queryParameters);
            JoinChainExecutor joinExecutor = CreateJoinExecutor(rootExecutor.GetResult());
            resolver.Accept<IQueryState>(joinExecutor);
            IQueryState result = joinExecutor.GetResult();
            // Resetting to BeforeFirstRow makes the first Next land on row 0; reopening needs a
            // different query object passed to SetQuery.
            needsExecute = false;
            currentRow = BeforeFirstRow;
            return result;
        }

        private bool HasRows()
        {
            if (state == null)
            {
                return false;
            }

            bool hasRows = state.AsCursor().GetRows().Count > 0;
            currentRow = BeforeFirstRow;
            return hasRows;
        }

        internal void SetQuery(SQLQuery newQuery)
        {
            // Compares by reference: the same SQLQuery instance again leaves needsExecute false,
            // while the first query or any other instance sets it true.
            needsExecute = query == null || !((object)query == (object)newQuery);
            query = newQuery;
        }

        public bool Next()
        {
            if (state == null)
            {
                return false;
            }

            // With three buffered rows and currentRow at -1, three calls return true for indexes
            // 0, 1 and 2; the fourth finds 3 not below 3.
            currentRow++;
            if (currentRow < state.AsCursor().GetRows().Count)
            {
                return true;
            }

            // The index goes to 0, not -1, so when HasRowsAfter(false) returns true the next
            // GetValue reads buffered row 0 directly.
            currentRow = BeforeFirstRow + 1;
            return state.HasRowsAfter(false);
        }

        public object GetValue(int column)
        {
            return GetCurrentValue(column);
        }

        public bool Previous()
        {
            return false;
        }

        public ColumnInfo[] GetMetadata()
        {
            return state.GetColumnInfos();
        }

        public void Close()
        {
            Disconnect();
        }

        public int GetRowsAffected()
        {
            return state.GetRowCount();
        }

        public bool Absolute(int row)
        {
            // Only a rewind to BeforeFirstRow is handled: it calls HasRowsAfter(true), then
            // reports whether rows are buffered and leaves the position before the first row.
            if (row == BeforeFirstRow)
            {
                state.HasRowsAfter(true);
                return HasRows();
            }
            return false;
        }

        public int GetColumnCount()
        {
            return state.GetColumnCount();
        }

        public object GetValue(int column, int dataType)
        {
            object value = GetCurrentValue(column);
            if (value == null)
            {
                return value;
            }

            if (dataType == -1)
            {
                return value;
            }

            ColumnInfo[] metadata = GetMetadata();
            if (dataType == metadata[column].GetDataType())
            {
                // When the requested type matches the column's declared type, a DateTime is still
                // wrapped in DateTimeValue; other values pass through unchanged.
                if (value is DateTime)
                {
                    return new DateTimeValue((DateTime)value);
                }
                return value;
            }

            // Otherwise the value goes through its current-culture string form, so a decimal 3.50
            // becomes "3.50" and is converted to dataType with the column's scale.
            int scale = metadata[column].GetScale();
            string text = Convert.ToString(value);
            return ValueConverter.Instance.ConvertTo(text, dataType, scale);
        }

        public void AddNextPageWatcher(INextPageWatcher watcher)
        {
            state.RegisterWatcher(watcher);
        }
    }
}
