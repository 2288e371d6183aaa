/*
 * Serves query rows from cached pages of value bags and fetches more pages on demand. The rows
 * field holds the current page, and mappings tie each statement column to a position or a column
 * info in that page's rows. Next walks the current page, then any kept page snapshots, then
 * fetches the next page through the QueryContext that SetConverterState supplies and FetchNextPage
 * replaces or clears. The absolute position is offset plus rowIndex, and ConvertValue reads one
 * column of the current row as the requested type.
 */
using EvdeFen.Sql;
using System;
using System.Collections;
namespace DataProvider
{
    internal sealed class QueryResultSet : CacheResultSetBase
    {
        /// <summary>
        /// Per statement column: sourceIndex is a position in the row's value list, or -1 when the
        /// value is read through columnInfo instead.
        /// </summary>
        internal sealed class ColumnMapping
        {
            public int sourceIndex;
            public ColumnInfo2 columnInfo;
        }
        /// <summary>
        /// One page of rows together with the mappings built for it, so returning to the page
        /// restores both.
        /// </summary>
        internal sealed class PageSnapshot
        {
            public QueryResultSet.ColumnMapping[] mappings;
            public ExpressionList<IValueBag> rows;
            public PageSnapshot(QueryResultSet.ColumnMapping[] mappings, ExpressionList<IValueBag> rows)
            {
                this.mappings = mappings;
                this.rows = rows;
            }
        }
        protected internal ExpressionList<IValueBag> rows;
        /// <summary>
        /// Same length as the statement's column list and indexed by column number; rebuilt for
        /// every fetched page.
        /// </summary>
        private QueryResultSet.ColumnMapping[] mappings;
        /// <summary>
        /// Non-null only when keepPages was set with a connection. Index 0 holds the first page,
        /// and each fetched page is appended at the index pageIndex has reached.
        /// </summary>
        private ExpressionList<QueryResultSet.PageSnapshot> pages;
        /// <summary>
        /// Null means no further page can be fetched.
        /// </summary>
        private QueryContext context;
        private int rowsAffected = -1;
        /// <summary>
        /// Number of rows in the pages before the current one.
        /// </summary>
        private int offset = 0;
        /// <summary>
        /// -1 means before the first row of the page, and ConvertValue refuses to read there.
        /// </summary>
        protected internal int rowIndex = -1;
        private int pageIndex = 0;
        protected internal ExpressionList<INextPageWatcher> nextPageWatchers = new ExpressionList<INextPageWatcher>();
        public QueryResultSet()
        {
        }
        public QueryResultSet(ExpressionList<IValueBag> rows, SqlStatement statement, BaseConnection connection, StatementBase owner) : this(rows, statement, connection, owner, -1, false)
        {
        }
        /// <summary>
        /// Mappings are built before the first snapshot is taken, so page 0 keeps them.
        /// </summary>
        public QueryResultSet(ExpressionList<IValueBag> rows, SqlStatement statement, BaseConnection connection, StatementBase owner, int rowsAffected, bool keepPages) : base(statement, connection, owner)
        {
            this.rows = rows;
            this.rowsAffected = rowsAffected;
            this.BuildColumnMappings();
            bool flag = connection == null;
            if (!flag)
            {
                flag = !keepPages;
                if (!flag)
                {
                    this.pages = new ExpressionList<QueryResultSet.PageSnapshot>();
                    this.pages.Add(new QueryResultSet.PageSnapshot(this.mappings, this.rows));
                }
            }
        }
        /// <summary>
        /// Null or already registered watchers are ignored; each registered watcher is called
        /// before every page fetch.
        /// </summary>
        public override void AddNextPageWatcher(INextPageWatcher iNextPageWatcher)
        {
            bool flag = iNextPageWatcher == null;
            if (!flag)
            {
                bool flag2 = !this.nextPageWatchers.Contains(iNextPageWatcher);
                if (flag2)
                {
                    this.nextPageWatchers.Add(iNextPageWatcher);
                }
            }
        }
        /// <summary>
        /// Moves back only within the current page, so at row 0 it returns false even when earlier
        /// pages exist.
        /// </summary>
        public override bool Previous()
        {
            bool flag = this.rows == null;
            bool result;
            if (flag)
            {
                result = false;
            }
            else
            {
                flag = (this.rowIndex <= 0);
                if (flag)
                {
                    result = false;
                }
                else
                {
                    this.rowIndex--;
                    result = true;
                }
            }
            return result;
        }
        /// <summary>
        /// Example with a first page of 2 rows: two calls move rowIndex from -1 to 0 and then 1.
        /// The third call bumps pageIndex to 1 and, with only one snapshot, fetches a page. offset
        /// becomes 2, and a non-empty page sets rowIndex 0, so GetPosition is 2.
        /// </summary>
        public override bool Next()
        {
            bool flag = this.rows == null;
            bool result;
            if (flag)
            {
                result = false;
            }
            else
            {
                flag = (this.rowIndex < this.rows.GetCount() - 1);
                if (flag)
                {
                    this.rowIndex++;
                    result = true;
                }
                else
                {
                    // pageIndex advances even when a fetch follows, which keeps it equal to the
                    // index at which the fetched page is appended to pages.
                    this.pageIndex++;
                    flag = (this.pages != null && this.pageIndex < this.pages.GetCount());
                    if (flag)
                    {
                        this.offset += this.rows.GetCount();
                        this.mappings = this.pages.GetItem(this.pageIndex).mappings;
                        this.rows = this.pages.GetItem(this.pageIndex).rows;
                        this.rowIndex = 0;
                        result = true;
                    }
                    else
                    {
                        flag = (this.context != null && base.Connection != null);
                        if (flag)
                        {
                            SqlParser parser = this.context.GetParser();
                            long position = this.context.GetPosition();
                            this.offset += ((this.rows != null) ? this.rows.GetCount() : 0);
                            long startTime = SystemUtil.UnixTimeMillis();
                            ExpressionList<IValueBag> nextRows = this.FetchNextPage();
                            SqlUtilities.LogPageResult(base.Connection, parser, 0, this.context, (long)nextRows.GetCount(), startTime, (long)this.offset, position);
                            // An empty page ends iteration. FetchNextPage has already cleared the
                            // context, and rows becomes the empty list, so later calls also return
                            // false.
                            flag = (nextRows.GetCount() == 0);
                            if (flag)
                            {
                                this.rows = nextRows;
                                this.rowIndex = 0;
                                result = false;
                            }
                            else
                            {
                                this.rows = nextRows;
                                // Each page's first row can yield a different position table, so
                                // mappings are rebuilt before they are stored with the page.
                                this.BuildColumnMappings();
                                this.rowIndex = 0;
                                flag = (this.pages != null);
                                if (flag)
                                {
                                    this.pages.Add(new QueryResultSet.PageSnapshot(this.mappings, this.rows));
                                }
                                result = true;
                            }
                        }
                        else
                        {
                            result = false;
                        }
                    }
                }
            }
            return result;
        }
        /// <summary>
        /// row is absolute. Subtracting offset turns it into an index in the current page, which
        /// must land in -1..count-1. With offset 50 and 25 rows, Absolute(60) selects index 10 and
        /// Absolute(40) throws.
        /// </summary>
        public override bool Absolute(int row)
        {
            // Absolute(-1) with kept pages rewinds to page 0, before its first row. Without kept
            // pages the offset still applies, so -1 past the first page is out of range.
            bool flag = this.pages != null && row == -1 && this.pages.GetCount() > 0;
            if (flag)
            {
                this.mappings = this.pages.GetItem(0).mappings;
                this.rows = this.pages.GetItem(0).rows;
                this.pageIndex = 0;
                this.offset = 0;
                this.rowIndex = -1;
            }
            int num = row - this.offset;
            bool result;
            if (num >= -1 && num < this.rows.GetCount())
            {
                this.rowIndex = num;
                result = true;
            }
            else
            {
                throw new ProviderException("QueryResultSet", ErrorFactory3.Format("Index out of range: The index must be between 1 and {0}.", new object[]
                {
                    0,
                    this.rows.GetCount()
                }));
            }
            return result;
        }
        public override void Close()
        {
            this.mappings = null;
            this.rows = null;
            this.rowIndex = -1;
            this.offset = 0;
            this.pages = null;
            this.pageIndex = 0;
            base.Close();
        }
        /// <summary>
        /// For example, offset 50 and rowIndex 3 give 53; before the first row of the first page
        /// the result is -1.
        /// </summary>
        public override int GetPosition()
        {
            int result = this.offset + this.rowIndex;
            return result;
        }
        /// <summary>
        /// The copy is handed this set's rows, pages, mappings and context and starts at the same
        /// position. Its watcher list is a new, empty one.
        /// </summary>
        public override CacheResultSetBase Clone()
        {
            QueryResultSet copy = new QueryResultSet();
            this.CopyTo(copy);
            CacheResultSetBase result = copy;
            return result;
        }
        public override int GetRowsAffected()
        {
            int result = this.rowsAffected;
            return result;
        }
        protected internal override void CopyTo(CacheResultSetBase target)
        {
            QueryResultSet copy = (QueryResultSet)target;
            copy.rowsAffected = this.rowsAffected;
            copy.rows = this.rows;
            copy.context = this.context;
            copy.mappings = this.mappings;
            copy.rowIndex = this.rowIndex;
            copy.offset = this.offset;
            copy.pages = this.pages;
            copy.pageIndex = this.pageIndex;
            base.CopyTo(target);
        }
        /// <summary>
        /// column indexes both the statement's columns and mappings, so the two must stay in step.
        /// </summary>
        protected internal override object ConvertValue(int column, int dataType, int options)
        {
            bool flag = this.rowIndex == -1;
            if (flag)
            {
                throw new ProviderException("CBaseResultSet", ErrorFactory3.Format("You must iterate through the result set and check for the next row before reading from it.", new object[0]));
            }
            SqlColumn sqlColumn = base.Statement.GetColumns().Get(column);
            SqlColumnMeta metadata = sqlColumn.GetMetadata();
            object result;
            // Missing column metadata, a closed set or a null row yield null without any
            // conversion.
            bool flag2 = metadata == null || this.rows == null || this.rows.GetItem(this.rowIndex) == null;
            if (flag2)
            {
                result = null;
            }
            else
            {
                QueryResultSet.ColumnMapping mapping = this.mappings[column];
                int num = mapping.sourceIndex;
                string text = null;
                IValueBag row = this.rows.GetItem(this.rowIndex);
                // A known source position reads the row's value list. A position past that list's
                // end leaves text null, and the null is still passed to ConvertTo.
                bool flag3 = num > -1;
                if (flag3)
                {
                    ArrayList arrayList = ((CacheRowWriter)row).kl();
                    flag3 = (arrayList.Count > num);
                    if (flag3)
                    {
                        text = (string)arrayList[num];
                    }
                }
                else
                {
                    flag3 = !row.kC();
                    if (flag3)
                    {
                        text = ((CacheRowWriter)row).o().XO(mapping.columnInfo, true);
                    }
                }
                // An evaluable formula replaces the stored text. If the function's return type
                // equals the requested type, the raw result is returned unconverted. Otherwise the
                // result is turned into text and converted like a stored value.
                flag3 = (metadata.Formula != null && metadata.EvaluateFormula);
                if (flag3)
                {
                    try
                    {
                        int num2 = -1;
                        IFunction function = metadata.Formula.GetFunction();
                        flag3 = (function != null);
                        if (flag3)
                        {
                            num2 = metadata.Formula.GetFunction().GetReturnDataType();
                        }
                        object obj = metadata.Formula.Evaluate(row);
                        flag3 = (num2 == dataType);
                        if (flag3)
                        {
                            result = obj;
                            return result;
                        }
                        text = base.Converter.ToText(obj);
                    }
                    catch (System.Exception ex)
                    {
                        throw new ProviderException("", ExceptionFormatter.GetMessage(ex));
                    }
                }
                else
                {
                    // Without a formula, an evaluable constant's string replaces the stored text.
                    flag3 = (metadata.SqlConstant != null && metadata.EvaluateConstant);
                    if (flag3)
                    {
                        text = metadata.SqlConstant.GetValueAsString(null);
                    }
                }
                result = base.Converter.ConvertTo(text, dataType, options);
            }
            return result;
        }
        internal ExpressionList<IValueBag> GetRows()
        {
            ExpressionList<IValueBag> result = this.rows;
            return result;
        }
        /// <summary>
        /// Number of rows in the current page, or 0 once the set is closed.
        /// </summary>
        internal override int GetCursorState()
        {
            int result = (this.rows == null) ? 0 : this.rows.GetCount();
            return result;
        }
        internal override QueryContext GetConverterState()
        {
            QueryContext result = this.context;
            return result;
        }
        /// <summary>
        /// Supplies the paging context; without it, Next stops at the end of the kept pages.
        /// </summary>
        internal override void SetConverterState(QueryContext context)
        {
            this.context = context;
        }
        /// <summary>
        /// Fills mappings for every statement column. When the first row passes the kC check,
        /// columns are matched by name in the hashtable taken from that row. The key is the
        /// lower-cased original name, prefixed with the table alias and a dot for join queries
        /// unless the full-column-name option is true. For a join with alias "o" and name "Id", it
        /// tries "o.id" and then "Id".
        /// </summary>
        protected internal void BuildColumnMappings()
        {
            Hashtable hashtable = null;
            bool flag = this.rows != null && this.rows.GetCount() > 0 && ((CacheRowWriter)this.rows.GetItem(0)).kC();
            if (flag)
            {
                hashtable = ((CacheRowWriter)this.rows.GetItem(0)).kM();
            }
            this.mappings = new QueryResultSet.ColumnMapping[base.Statement.GetColumns().Size()];
            bool flag2 = base.Statement.IsJoinQuery();
            bool booleanAsBoolean = MySqlProviderOptions.OptionBuilder.GetConfigAsBoolean(EvdeFen.Sql.DbOptions.ADOOpsFullColumnNameForJoins, false);
            for (int i = 0; i < base.Statement.GetColumns().Size(); i++)
            {
                QueryResultSet.ColumnMapping mapping = new QueryResultSet.ColumnMapping();
                SqlColumnMeta metadata = base.Statement.GetColumns().Get(i).GetMetadata();
                flag = (hashtable != null && metadata.OriginalName != null);
                if (flag)
                {
                    string key;
                    flag = (!booleanAsBoolean && flag2);
                    if (flag)
                    {
                        key = (metadata.GetInfo().GetTableAlias() + "." + metadata.OriginalName).ToLower();
                    }
                    else
                    {
                        key = metadata.OriginalName.ToLower();
                    }
                    object obj = null;
                    flag = hashtable.ContainsKey(key);
                    if (flag)
                    {
                        obj = hashtable[key];
                    }
                    else
                    {
                        flag = hashtable.ContainsKey(metadata.OriginalName);
                        if (flag)
                        {
                            obj = hashtable[metadata.OriginalName];
                        }
                    }
                    flag = (obj != null);
                    if (flag)
                    {
                        // The stored value must be a boxed int, or the cast throws
                        // InvalidCastException.
                        mapping.sourceIndex = (int)obj;
                    }
                    else
                    {
                        mapping.sourceIndex = -1;
                    }
                }
                else
                {
                    // Without a usable hashtable, the column is resolved by name through
                    // Helpers.XK. For joins the name is the table name, a dot and the original
                    // name, and a missing table name is taken from the statement's table.
                    mapping.sourceIndex = -1;
                    flag = flag2;
                    string text;
                    if (flag)
                    {
                        string text2 = metadata.GetInfo().GetTableName();
                        flag = (text2 == null);
                        if (flag)
                        {
                            SqlTable table = base.Statement.GetTable();
                            flag = (table != null);
                            if (flag)
                            {
                                text2 = table.GetName();
                            }
                        }
                        text = text2 + "." + metadata.OriginalName;
                    }
                    else
                    {
                        text = metadata.OriginalName;
                    }
                    flag = (text != null);
                    if (flag)
                    {
                        text = ValueHelper.Nb(text, true);
                        flag = (metadata != null && (mapping.columnInfo = Helpers.XK(text)) == null);
                        if (flag)
                        {
                            // When the first lookup gives null, OriginalName in the column
                            // metadata is overwritten with ValueHelper.AT's result and tried
                            // again, so the new name persists for later rebuilds.
                            metadata.OriginalName = ValueHelper.AT(metadata.OriginalName);
                            mapping.columnInfo = Helpers.XK(metadata.OriginalName);
                        }
                    }
                }
                this.mappings[i] = mapping;
            }
        }
        /// <summary>
        /// Returns an empty list when there is no context, which makes Next report the end.
        /// </summary>
        private ExpressionList<IValueBag> FetchNextPage()
        {
            bool flag = this.context == null;
            ExpressionList<IValueBag> result;
            if (flag)
            {
                result = new ExpressionList<IValueBag>();
            }
            else
            {
                SqlDataAccessBase dataAccess = (SqlDataAccessBase)this.context.GetDataAccess();
                SqlParser parser = this.context.GetParser();
                SQLQuery sQLQuery = new SQLQuery(parser, 1);
                try
                {
                    int num = 0;
                    flag = (parser != null && parser.GetGetDeleted() != null);
                    if (flag)
                    {
                        // Passes 4 instead of 0 when the parser's GetGetDeleted is non-null.
                        num = 4;
                    }
                    // Watchers are called in registration order, before the request is sent.
                    for (int i = 0; i < this.nextPageWatchers.GetCount(); i++)
                    {
                        this.nextPageWatchers.GetItem(i).OnNextPage();
                    }
                    ExpressionList<IValueBag> page = dataAccess.RunRequest(sQLQuery, this.context.GetParameters(), 0, this.context.GetQueryText(), this.context.GetPaging(), num, AuthTrigger.NextPage);
                    flag = (page.GetCount() > 0);
                    if (flag)
                    {
                        // The cursor for the following page is built from the last row of this
                        // page and replaces the context.
                        IValueBag last = page.GetItem(page.GetCount() - 1);
                        this.context = dataAccess.GetNextRowsCursor(last, this.context.GetPaging(), this.context.GetQueryText(), sQLQuery, this.context.GetParameters(), this.context.GetPosition());
                    }
                    else
                    {
                        // An empty page resets the paging state and clears the context, so no
                        // further fetch is attempted.
                        dataAccess.ResetPagingState();
                        this.context = null;
                    }
                    result = page;
                }
                catch (System.Exception ex)
                {
                    // Logged on the connection before it is rewrapped.
                    base.Connection.WriteLog("Error: " + ValueHelper.GetErrorMessage(ex), 0);
                    throw new ProviderException("", ExceptionFormatter.GetMessage(ex));
                }
            }
            return result;
        }
    }
}
