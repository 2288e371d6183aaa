/*
 * Forms the base for nodes of a statement tree that also sit in a chain of inner acceptors.
 * Visitors reach every child before the node itself receives Execute222 with its node value.
 * ProcessChildren likewise descends first, adding one to depth per level, before ProcessNode runs.
 * DescribeTables hands the planner the node's tables together with the length of its inner chain.
 */
using System;
using EvdeFen.Sql;

namespace DataProvider
{
    internal abstract class StatementNode<T> : DelegatingVisitor<T>
    {
        private ExpressionList<IAcceptor<T>> children;
        private SqlStatement statement;
        private T nodeValue;

        protected abstract ExpressionList<SqlTable> GetTables(IQueryPlanner planner);

        protected abstract void ProcessNode(int depth, IQueryPlanner planner);

        protected StatementNode(T nodeValue, SqlStatement statement, IAcceptor<T> inner) : base(inner)
        {
            children = new ExpressionList<IAcceptor<T>>();
            this.statement = statement;
            this.nodeValue = nodeValue;
        }

        protected T GetNodeValue()
        {
            return nodeValue;
        }

        public ExpressionList<IAcceptor<T>> GetChildren()
        {
            return children;
        }

        public SqlStatement GetStatement()
        {
            return statement;
        }

        protected int CountChain()
        {
            // Counts inner links, not this node: for this → A → B with B's inner null, the loop
            // runs twice and returns 2.
            int count = 0;
            IAcceptor<T> node = GetInner();
            while (node != null)
            {
                node = node.GetInner();
                count++;
            }
            return count;
        }

        protected void TryClearChildren()
        {
            try
            {
                // Any exception from an override of ClearChildren is swallowed, so callers get no
                // signal when clearing fails.
                ClearChildren(children);
            }
            catch (Exception)
            {
            }
        }

        protected virtual void ClearChildren(ExpressionList<IAcceptor<T>> list)
        {
            list.Clear();
        }

        protected override void ApplyVisitor<TResult>(IMapper<TResult, T> visitor)
        {
            ItemEnumerator<IAcceptor<T>> enumerator = GetChildren().GetEnumerator2();
            try
            {
                while (enumerator.MoveNext())
                {
                    IAcceptor<T> child = enumerator.Current;
                    child.Accept<TResult>(visitor);
                }
            }
            finally
            {
                if (enumerator != null)
                {
                    ((IDisposable)enumerator).Dispose();
                }
            }
            // Runs after the loop, so the visitor sees all children before their parent, a
            // post-order walk.
            visitor.Execute222(this, GetNodeValue());
        }

        public void DescribeTables(IQueryPlanner planner)
        {
            ExpressionList<SqlTable> tables = GetTables(planner);
            // The planner receives the inner-chain length, not the tree depth, alongside the
            // tables.
            planner.SetTables(CountChain(), tables);
        }

        public void ProcessChildren(int depth, IQueryPlanner planner)
        {
            ItemEnumerator<IAcceptor<T>> enumerator = GetChildren().GetEnumerator2();
            try
            {
                while (enumerator.MoveNext())
                {
                    IAcceptor<T> child = enumerator.Current;
                    // Children that are not StatementNode are skipped, so only nested statement
                    // nodes get ProcessNode calls, each one level deeper.
                    if ((object)child is StatementNode<T>)
                    {
                        ((StatementNode<T>)(object)child).ProcessChildren(depth + 1, planner);
                    }
                }
            }
            finally
            {
                if (enumerator != null)
                {
                    ((IDisposable)enumerator).Dispose();
                }
            }
            ProcessNode(depth, planner);
        }
    }
}
