/*
 * Presents the results of a ChainedStatement's statements as one result set. Cursor and read calls
 * forward to the result set of the statement now being read. NextResult drops that set, advances
 * the chain and runs the next statement with the chain's command parameters. Failures from the
 * inner sets are rewrapped as ProviderException. While no set is current, cursor moves return
 * false, metadata is null, the column count is 0 and rows affected is -1.
 */
using System;
using EvdeFen.Sql;
namespace DataProvider
{
    internal class MultipleResultSet : IResultSet, IMultipleResultSet
    {
        /// <summary>
        /// The owning chain, which NextResult asks to advance and to hand out the next statement.
        /// </summary>
        private ChainedStatement statement;
        /// <summary>
        /// Null after the chain is used up, after a failed advance, or when the next statement
        /// returned no result set.
        /// </summary>
        private IResultSet current;
        public MultipleResultSet(ChainedStatement statement, IResultSet resultSet)
        {
            this.statement = statement;
            this.current = resultSet;
        }
        /// <summary>
        /// Clears current before advancing. If the advance or the next execution fails, cursor
        /// calls find no set and return false instead of reading the previous statement's rows.
        /// </summary>
        public bool NextResult()
        {
            try
            {
                this.current = null;
                bool flag2 = this.statement.AdvanceStatement();
                bool result;
                if (!flag2)
                {
                    // The chain has no statement left, so there is no further result.
                    result = false;
                }
                else
                {
                    StatementBase next = this.statement.PrepareStatement();
                    flag2 = (next == null);
                    if (flag2)
                    {
                        throw new ProviderException("EvdeFenStatement", ErrorFactory3.Format("No statement to execute.", new object[0]));
                    }
                    // A null result from the next statement ends the sequence, in the same way as
                    // running out of statements.
                    IResultSet resultSet = next.ExecuteQuery2(this.statement.GetCommandParameters());
                    flag2 = (resultSet == null);
                    if (flag2)
                    {
                        result = false;
                    }
                    else
                    {
                        this.current = resultSet;
                        result = true;
                    }
                }
                return result;
            }
            catch (System.Exception ex)
            {
                // Every failure is rewrapped with its message under this class's tag, including
                // the ProviderException thrown above for a missing statement.
                throw new ProviderException("MultipleResultSet", ExceptionFormatter.GetMessage(ex));
            }
        }
        /// <summary>
        /// Always false.
        /// </summary>
        public bool IsSPOutputResult()
        {
            bool result = false;
            return result;
        }
        public bool Previous()
        {
            try
            {
                bool flag = this.current != null;
                if (flag)
                {
                    return this.current.Previous();
                }
            }
            catch (System.Exception ex)
            {
                throw new ProviderException("MultipleResultSet", ExceptionFormatter.GetMessage(ex));
            }
            // With no current result set there is no row to move to.
            return false;
        }
        public bool Next()
        {
            try
            {
                bool flag = this.current != null;
                if (flag)
                {
                    return this.current.Next();
                }
            }
            catch (System.Exception ex)
            {
                throw new ProviderException("MultipleResultSet", ExceptionFormatter.GetMessage(ex));
            }
            return false;
        }
        public bool Absolute(int row)
        {
            try
            {
                bool flag = this.current != null;
                if (flag)
                {
                    return this.current.Absolute(row);
                }
            }
            catch (System.Exception ex)
            {
                throw new ProviderException("MultipleResultSet", ExceptionFormatter.GetMessage(ex));
            }
            return false;
        }
        public void Close()
        {
            try
            {
                bool flag = this.current != null;
                if (flag)
                {
                    this.current.Close();
                }
            }
            catch (System.Exception ex)
            {
                throw new ProviderException("MultipleResultSet", ExceptionFormatter.GetMessage(ex));
            }
        }
        public ColumnInfo[] GetMetadata()
        {
            try
            {
                bool flag = this.current != null;
                if (flag)
                {
                    return this.current.GetMetadata();
                }
            }
            catch (System.Exception ex)
            {
                throw new ProviderException("MultipleResultSet", ExceptionFormatter.GetMessage(ex));
            }
            return null;
        }
        public object GetValue(int column)
        {
            try
            {
                return this.current.GetValue(column);
            }
            catch (System.Exception ex)
            {
                throw new ProviderException("MultipleResultSet", ExceptionFormatter.GetMessage(ex));
            }
        }
        public object GetValue(int column, int dataType)
        {
            try
            {
                return this.current.GetValue(column, dataType);
            }
            catch (System.Exception ex)
            {
                throw new ProviderException("MultipleResultSet", ExceptionFormatter.GetMessage(ex));
            }
        }
        public int GetColumnCount()
        {
            bool flag = this.current != null;
            int result;
            if (flag)
            {
                result = this.current.GetColumnCount();
            }
            else
            {
                result = 0;
            }
            return result;
        }
        public int GetRowsAffected()
        {
            bool flag = this.current != null;
            int result;
            if (flag)
            {
                result = this.current.GetRowsAffected();
            }
            else
            {
                result = -1;
            }
            return result;
        }
        public void AddNextPageWatcher(INextPageWatcher iNextPageWatcher)
        {
            this.current.AddNextPageWatcher(iNextPageWatcher);
        }
    }
}
