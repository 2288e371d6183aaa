/*
 * Abstract acceptor that wraps another acceptor and hands each mapper given to Accept to the
 * subclass's ApplyVisitor.
 */
using EvdeFen.Sql;
using System;

namespace DataProvider
{
    abstract class DelegatingVisitor<T> : IAcceptor<T>
    {
        private IAcceptor<T> inner;

        public DelegatingVisitor(IAcceptor<T> inner)
        {
            // Stored without a null check; GetInner returns exactly this value.
            this.inner = inner;
        }

        public void Accept<TResult>(IMapper<TResult, T> mapper)
        {
            try
            {
                // A null mapper makes Accept a no-op and never reaches ApplyVisitor.
                if (mapper != null)
                {
                    this.ApplyVisitor<TResult>(mapper);
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public IAcceptor<T> GetInner()
        {
            IAcceptor<T> current = this.inner;
            return current;
        }

        protected abstract void ApplyVisitor<TResult>(IMapper<TResult, T> mapper);
    }
}
