/*
 * Batches INSERT, UPDATE and DELETE commands. Each command's values are written at once as a row
 * of a temporary table named after the target table and command type. Commands that share a
 * temporary table are grouped in one ModificationChannel, keyed in names. ExecuteBatch runs one
 * set-based statement per channel, inserts first, then updates, then deletes. It then copies the
 * per-row outcomes from the "LastResultInfo" bulk rows into each BatchEntry, which queries keeps
 * in submission order. After ExecuteBatch, the next added command calls Reset, which drops the
 * temporary tables and starts a new batch.
 */
using System;

using EvdeFen.Sql;

namespace DataProvider
{
    /// <summary>
    /// Executes modification commands in batches through temporary tables.
    /// </summary>
    internal class StandardBatchWriter: IQueryExecutor
    {
        // Connection used to execute the commands.
        private BaseConnection connection;

        // Channelmap of current commands.
        protected internal TypedHashtable<string,ModificationChannel> names;

        // Command ModQueries collection.
        private ExpressionList<BatchEntry> queries;

        // Whether the batch has already been executed.
        private bool added;


        /// <summary>
        /// Creates a new StandardBatchWriter instance.
        /// </summary>
        public StandardBatchWriter(BaseConnection conn)
        {
            // The connection runs the temporary-table inserts and channel statements, and supplies
            // the bulk-row store read in Reset and SyncChannels.
            connection = conn;

            names = new TypedHashtable<string,ModificationChannel>();
            queries = new ExpressionList<BatchEntry>();

            // Set to true only at the end of ExecuteBatch and back to false by Reset.
            added = false;
        }

        /// <summary>
        /// Executes an INSERT, UPDATE or DELETE operation.
        /// </summary>
        public void AddCommand(SqlParser sql)
        {
            // Same path as a parameterized command, with null parameters.
            AddParameterizedCommand(sql, null);
        }

        /// <summary>
        /// Executes an INSERT, UPDATE or DELETE operation.
        /// </summary>
        public void AddParameterizedCommand(SqlParser sql, ExpressionList<QueryParameter> parameters)
        {
            if (added)
            {
                // A command added after ExecuteBatch starts a new batch. The old batch's temporary
                // tables are dropped and its results are discarded.
                Reset();
            }

            SqlStatement stmt = sql.GetStatement();

            int type;

            if (stmt is SqlInsertStatement)
            {
                // The type numbers match ModificationChannel's query types and decide the order in
                // which ExecuteBatch runs the channels.
                type = 1;
            }
            else if (stmt is SqlUpdateStatement)
            {
                type = 2;
            }
            else if (stmt is SqlDeleteStatement)
            {
                type = 3;
            }
            else
            {
                // Any other statement, such as a SELECT, is rejected before anything is written.
                throw new Exception(ErrorFactory3.Format("The query cannot be executed: {0} is not supported.", sql.GetOriginal()));
            }

            string tablename = sql.GetStatement().GetTableName();

            string temptable;
            SqlParser insert;

            try
            {
                // The name of the Temp table is the current table name appended by '_' and the query type.
                // e.g. Update table1 - Orders_2#Temp
                temptable = tablename + "_" + type + "#Temp";

                // Build a SQL INSERT query for this SQL command.
                SqlTextBuilder cols = new SqlTextBuilder();
                SqlTextBuilder pars = new SqlTextBuilder();

                // SET or VALUES columns come first, then WHERE criteria, in one list. UPDATE
                // orders SET status = 'x' WHERE id = @p gives cols "[status], [id]" and pars "'x',
                // " followed by the parameter name.
                BuildColumns(sql, cols, pars);

                SqlTextBuilder temp_query = new SqlTextBuilder();

                temp_query.Append("INSERT INTO [").Append(temptable).Append("] (").Append(cols.ToString()).Append(") VALUES (").Append(pars.ToString()).Append(")");

                insert = SqlParser.Parse(temp_query.ToString());
            }
            catch (Exception ex)
            {
                // Any failure while building or parsing the insert is rethrown as a plain
                // Exception carrying only the formatted message.
                throw new Exception(ExceptionFormatter.GetMessage(ex));
            }

            // Check whether we already have a command channel for this modification query, for example:
            // UPDATE orders SET status = 'delivered', date = '18/12/2007' and UPDATE orders SET status = 'canceled', date = '2/1/2008'
            ModificationChannel modificationChannel = new ModificationChannel(tablename, temptable, type);

            // The key is the upper-cased temporary table name. UPDATE on "orders" and on "ORDERS"
            // therefore share one channel, and the new channel object is dropped in favour of the
            // stored one.
            string channel = modificationChannel.GetKey();

            if (names.ContainsKey(channel))
            {
                modificationChannel = names.Get(channel);
            }
            else
            {
                names.Put(channel, modificationChannel);
            }

            // The same entry goes into the channel and into queries. Results SyncChannels sets
            // through the channel are therefore read by ExecuteBatch in submission order.
            BatchEntry query = new BatchEntry(insert, parameters);

            modificationChannel.AddQuery(query);

            // Stores this query in the queries collection.
            queries.Add(query);

            // Executes each modification command.
            StatementBase assigner = new TableMetadataQuery();
            assigner.Context = connection;
            assigner.Behavior = 0;
            assigner.CommandType = 1;
            // The temporary-table insert runs immediately with the caller's parameters; only the
            // transfer to the real table waits for ExecuteBatch.
            assigner.Query = insert;

            try
            {
                assigner.ExecuteQuery2(parameters);
            }
            catch (Exception e)
            {
                throw new Exception(ExceptionFormatter.GetMessage(e));
            }
            finally
            {
                // Results are closed whether the insert succeeded or threw.
                assigner.CloseResults();
            }

            // Updates the channel info for this query based on the insert command.
            modificationChannel.IncrementQueryCount();

            foreach (SqlColumn col in insert.GetInsert().GetColumns())
            {
                // AddColumn ignores names it already holds, case-insensitively. The channel's
                // column list becomes the union of its commands' columns in first-seen order.
                modificationChannel.AddColumn(col.GetColumnName());
            }
        }

        /// <summary>
        /// Drops the temporary tables and clears the batch.
        /// </summary>
        public void Reset()
        {
            // Errors while dropping temporary tables are swallowed. The finally block always
            // clears the batch state anyway.
            try
            {
                if (names != null)
                {
                    NodeEnumerator em = names.GetKeys();

                    // Gets the table holding the temporary rows.
                    BulkRowsTable info = connection.GetSqlBuilder();

                    while (em.MoveNext())
                    {
                        string key = (string)em.GetCurrent();
                        ModificationChannel channel = names.Get(key);

                        if (channel != null)
                        {
                            // Drops the temporary table of each channel once.
                            info.DropBulkRows(channel.GetTempTableName());
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Do nothing.
            }
            finally
            {
                names = new TypedHashtable<string,ModificationChannel>();
                queries = new ExpressionList<BatchEntry>();
                added = false;
            }
        }

        /// <summary>
        /// Synchronize each channel updated.
        /// </summary>
        public int[] ExecuteBatch()
        {
            // If the batch has already been executed.
            if (added)
            {
                // A second call without new commands does nothing and returns an empty array.
                return new int[0];
            }

            // Updates each channel.
            SyncChannels(1);
            SyncChannels(2);
            SyncChannels(3);

            int length = 0;

            if (queries != null)
            {
                length = queries.GetCount();
            }

            // One count per added command, in the order the commands were added across all
            // channels.
            int[] results = new int[length];

            for (int i = 0;i < length;i++)
            {
                results[i] = queries.GetItem(i).GetRowsAffected();
            }

            // Marks the batch as executed.
            added = true;

            // A failed row fails the batch, as a failed command does; each row keeps its own error (GetError).
            for (int i = 0;i < length;i++)
            {
                // added is already true here. A batch that throws is not re-run on the next call,
                // and its counts and errors stay readable through GetRowsAffected and GetError.
                if (queries.GetItem(i).GetError() != null)
                {
                    throw queries.GetItem(i).GetError();
                }
            }

            return results;
        }

        /// <summary>
        /// Gets the result of the query given by the index.
        /// -1 - Error.
        /// 0 - Nothing was affected by the query.
        /// </summary>
        public int GetRowsAffected(int index)
        {
            // An out-of-range index returns 0. SyncChannels sets each entry to either 1 or 0.
            if (index > -1 && index < queries.GetCount())
            {
                return queries.GetItem(index).GetRowsAffected();
            }
            else
            {
                return 0;
            }
        }

        /// <summary>
        /// Returns the exception generated by the query, null if no problems occurred.
        /// </summary>
        public Exception GetError(int index)
        {
            // An out-of-range index returns null, the same as a command that succeeded.
            if (index > -1 && index < queries.GetCount())
            {
                return queries.GetItem(index).GetError();
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Gets the queryparameters of the query given by the index.
        /// </summary>
        public ExpressionList<QueryParameter> GetParameters(int index)
        {
            if (index > -1 && index < queries.GetCount())
            {
                // Returns the list passed to AddParameterizedCommand, which is null for commands
                // added through AddCommand.
                return queries.GetItem(index).GetParameters();
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Gets the number of queries.
        /// </summary>
        public int Count()
        {
            // Counts commands added since the last Reset, including those already executed.
            int length = queries.GetCount();
            return length;
        }

        /// <summary>
        /// Performs the synchronization of the channels.
        /// </summary>
        private void SyncChannels(int type)
        {
            // This local array shadows the names field within this method.
            ModificationChannel[] names = GetChannels(type);

            foreach (ModificationChannel channel in names)
            {
                string query = null;

                StatementBase assigner = null;

                Exception connerror = null;

                try
                {
                    query = channel.BuildQuery();

                    assigner = new StatementFactory().CreateCommand(connection, 1, query);
                    assigner.ExecuteQuery2(null);
                }
                catch (Exception e)
                {
                    // neglect this channel.
                    connection.WriteLog(ExceptionFormatter.GetMessage(e), 0);
                    // The channel's failure is kept so that every command in it reports this
                    // exception; the batch continues with the next channel.
                    connerror = e;
                }
                finally
                {
                    if (assigner != null)
                    {
                        assigner.CloseResults();
                    }
                }

                BulkRowsTable qm = connection.GetSqlBuilder();

                // Result rows are read only when the channel statement succeeded. After a failure,
                // the empty array leaves every command at 0 with the channel's exception.
                IValueBag[] results = connerror == null ? qm.ReadBulkRows("LastResultInfo") : new IValueBag[0];

                BatchEntry[] Queries = channel.GetQueries();

                for (int i = 0;i < Queries.Length;i++)
                {
                    BatchEntry Query = Queries[i];

                    int ret = 0;

                    Exception error = connerror;

                    // Result row i belongs to the channel's i-th command. With 3 commands and 2
                    // result rows, the third command gets 0 and the channel error, which is null
                    // on success.
                    if(i < results.Length)
                    {
                        IValueBag map = results[i];

                        if(map != null && ValueHelper.ToBool(map.GetValue("Success"), false))
                        {
                            // A Success value that cannot be read as a bool counts as false.
                            ret = 1;
                        }
                        else if(map != null && !ValueHelper.IsNullOrEmpty(map.GetValue("ErrorMessage")))
                        {
                            // the server's error on this row
                            error = new ProviderException("Statement", map.GetValue("ErrorMessage"));
                        }
                    }

                    // Every command in the channel is overwritten here, including any error left
                    // from an earlier run.
                    Query.SetRowsAffected(ret);
                    Query.SetError(error);
                }
            }
        }

        /// <summary>
        /// Gets the channels of the type given.
        /// </summary>
        private ModificationChannel[] GetChannels(int type)
        {
            ExpressionList<ModificationChannel> lst = new ExpressionList<ModificationChannel>();

            if (names != null)
            {
                NodeEnumerator em = names.GetKeys();

                while (em.MoveNext())
                {
                    string key = (string)em.GetCurrent();
                    ModificationChannel channel = names.Get(key);

                    // Only channels of the requested type are returned. Their order follows the
                    // map's key enumeration.
                    if (channel.GetQueryType() == type)
                    {
                        lst.Add(channel);
                    }
                }
            }

            ModificationChannel[] chans = lst.ToTypedArray(typeof(ModificationChannel));

            return chans;
        }


        /// <summary>
        /// Collects the columns and values of an INSERT, UPDATE or DELETE SQL query.
        /// </summary>
        private static void BuildColumns(SqlParser sql, SqlTextBuilder cols, SqlTextBuilder pars)
        {
            SqlStatement stmt = sql.GetStatement();

            // Values are taken from SET or VALUES and from WHERE criteria alike, so one
            // temporary-table row holds both the new values and the keys.
            AppendColumns(stmt.GetColumns(), cols, pars);
            AppendCriteria(stmt.GetCriteria(), cols, pars);
        }

        private static void AppendColumns(SqlCollection<SqlColumn> columns, SqlTextBuilder cols, SqlTextBuilder pars)
        {
            foreach (SqlColumn col in columns)
            {
                if (cols.GetLength() > 0)
                {
                    cols.Append(", ");
                    pars.Append(", ");
                }

                cols.Append("[").Append(col.GetColumnName()).Append("]");

                // A parameter is kept by name so the temporary-table insert binds it later;
                // literal values are inlined.
                if (col.IsValueParameter())
                {
                    pars.Append(col.GetValueParameterName());
                }
                else
                {
                    SqlValue val = col.EvaluateValue();

                    if (val.GetValueType() == SqlValueType.NULL)
                    {
                        pars.Append("NULL");
                    }
                    else
                    {
                        // Single quotes are doubled inside the literal, so O'Brien becomes
                        // 'O''Brien'.
                        pars.Append("'").Append(val.GetValueAsString("").Replace("'", "''")).Append("'");
                    }
                }
            }
        }

        private static void AppendCriteria(SqlConditionNode node, SqlTextBuilder cols, SqlTextBuilder pars)
        {
            if (node is SqlCriteria)
            {
                SqlCriteria criteria = (SqlCriteria)node;

                // We need to split the criteria.
                string name = null;
                // Only the column and the value are taken from a criterion. The comparison
                // operator plays no part, so id > 5 contributes [id] and '5' the same way id = 5
                // does.
                bool hasParam = false;
                string param = null;

                SqlValue hasVal = null;

                if (criteria.IsLeftParameter())
                {
                    hasParam = true;
                    param = ((SqlValueExpression)criteria.GetLeft()).GetParameterName();
                }
                else
                {
                    if (criteria.GetLeft() is SqlGeneralColumn)
                    {
                        name = ((SqlGeneralColumn)criteria.GetLeft()).GetColumnName();
                    }
                    else if (criteria.GetLeft() is SqlValueExpression)
                    {
                        hasVal = ((SqlValueExpression)criteria.GetLeft()).Evaluate();
                    }
                    else if (criteria.GetLeft() is SqlFormulaColumn)
                    {
                        hasVal = ((SqlFormulaColumn)criteria.GetLeft()).Evaluate();
                    }
                }

                if (criteria.IsRightParameter())
                {
                    hasParam = true;
                    param = ((SqlValueExpression)criteria.GetRight()).GetParameterName();
                }
                else
                {
                    if (criteria.GetRight() is SqlGeneralColumn)
                    {
                        // When both sides are columns, the right side's name replaces the left
                        // side's.
                        name = ((SqlGeneralColumn)criteria.GetRight()).GetColumnName();
                    }
                    else if (criteria.GetRight() is SqlValueExpression)
                    {
                        hasVal = ((SqlValueExpression)criteria.GetRight()).Evaluate();
                    }
                    else if (criteria.GetRight() is SqlFormulaColumn)
                    {
                        hasVal = ((SqlFormulaColumn)criteria.GetRight()).Evaluate();
                    }
                }

                if (!ValueHelper.IsNullOrEmpty(name))
                {
                    if (cols.GetLength() > 0)
                    {
                        cols.Append(", ");
                        pars.Append(", ");
                    }

                    cols.Append("[").Append(name).Append("]");
                }

                if (hasParam)
                {
                    pars.Append(param);
                }
                else
                {
                    // A NULL value is written as the bare keyword NULL, not as a quoted string.
                    if (hasVal.GetValueType() == SqlValueType.NULL)
                    {
                        pars.Append("NULL");
                    }
                    else
                    {
                        pars.Append("'").Append(hasVal.GetValueAsString("").Replace("'", "''")).Append("'");
                    }
                }
            }
            else if (node is SqlCondition)
            {
                SqlCondition condition = (SqlCondition)node;

                // AND and OR trees are walked left side first, then right side, so criteria keep
                // their written order.
                if (condition.GetLeft() is SqlConditionNode)
                {
                    AppendCriteria((SqlConditionNode)condition.GetLeft(), cols, pars);
                }

                if (condition.GetRight() is SqlConditionNode)
                {
                    AppendCriteria((SqlConditionNode)condition.GetRight(), cols, pars);
                }
            }
            else
            {
                // Do nothing.
            }
        }
    }
}
