/*
 * Wraps a result set so that a row callback runs each time Next lands on a row. A finish callback
 * runs on Close with true, or with false after a row callback fails. Reads, metadata, counts and
 * page watchers pass straight through to the inner set, and Previous and Absolute always return
 * false.
 */
using System;
using EvdeFen.Sql;
namespace DataProvider
{
    internal sealed class ProxyResultSet : IResultSet
    {
        private IResultSet inner;
        private Action<IResultSet> onRow;
        private Action<bool> onClose;
        private Action<bool> onError;
        public ProxyResultSet(IResultSet inner, Action<IResultSet> onRow, Action<bool> onFinish)
        {
            this.inner = inner;
            this.onRow = onRow;
            // One callback serves both cases; its bool tells a close (true) from an error (false).
            this.onClose = (this.onError = onFinish);
        }
        private ProxyResultSet()
        {
        }
        public bool Previous()
        {
            bool result = false;
            return result;
        }
        public bool Next()
        {
            // Called outside the try, so a failure of the inner Next propagates unchanged and does
            // not trigger onError.
            bool flag = this.inner.Next();
            try
            {
                bool flag2 = flag && this.onRow != null;
                if (flag2)
                {
                    this.onRow(this.inner);
                }
            }
            catch (System.Exception ex)
            {
                try
                {
                    bool flag3 = this.onError != null;
                    if (flag3)
                    {
                        // Errors from the finish callback are swallowed, so the row callback's
                        // message is the one reported.
                        this.onError(false);
                    }
                }
                catch (System.Exception)
                {
                }
                throw new ProviderException("ProxyResultSet", ExceptionFormatter.GetMessage(ex));
            }
            return flag;
        }
        public bool Absolute(int row)
        {
            bool result = false;
            return result;
        }
        public void Close()
        {
            try
            {
                bool flag = this.onClose != null;
                if (flag)
                {
                    // Runs before the inner set is closed, and a failure in either step is
                    // rewrapped.
                    this.onClose(true);
                }
                this.inner.Close();
            }
            catch (System.Exception ex)
            {
                throw new ProviderException("ProxyResultSet", ExceptionFormatter.GetMessage(ex));
            }
        }
        public ColumnInfo[] GetMetadata()
        {
            ColumnInfo[] metadata = this.inner.GetMetadata();
            return metadata;
        }
        public object GetValue(int column)
        {
            object value = this.inner.GetValue(column);
            return value;
        }
        public object GetValue(int column, int dataType)
        {
            object value = this.inner.GetValue(column, dataType);
            return value;
        }
        public int GetColumnCount()
        {
            int columnCount = this.inner.GetColumnCount();
            return columnCount;
        }
        public int GetRowsAffected()
        {
            int rowsAffected = this.inner.GetRowsAffected();
            return rowsAffected;
        }
        public void AddNextPageWatcher(INextPageWatcher iNextPageWatcher)
        {
            this.inner.AddNextPageWatcher(iNextPageWatcher);
        }
    }
}
