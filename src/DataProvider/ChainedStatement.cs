/*
 * Runs an array of statements in order over one connection and presents their results as one
 * MultipleResultSet. ExecuteQuery2 runs the statement at index 0 and wraps its result, and the
 * wrapper's NextResult then calls AdvanceStatement and PrepareStatement to run each later
 * statement. The index field is the shared cursor: 0 after construction, one step forward per
 * advance, and -2 once the array is used up.
 */
using EvdeFen.Sql;
namespace DataProvider
{
    internal class ChainedStatement : StatementBase
    {
        private StatementBase[] statements;
        private MultipleResultSet results = null;
        private int index = -1;
        public ChainedStatement(BaseConnection connection, StatementBase[] statements)
        {
            base.Context = connection;
            this.statements = statements;
            this.results = null;
            this.index = 0;
        }
        public override IResultSet ExecuteQuery2(ExpressionList<QueryParameter> commandParams)
        {
            base.Parameters = commandParams;
            StatementBase current = this.PrepareStatement();
            bool flag = current == null;
            if (flag)
            {
                // Reached when the array is null or the index lies outside it, for example with an
                // empty array.
                throw new ProviderException("EvdeFenStatement", ErrorFactory3.Format("No statement to execute.", new object[0]));
            }
            IResultSet resultSet = current.ExecuteQuery2(base.Parameters);
            this.results = new MultipleResultSet(this, resultSet);
            IResultSet result = this.results;
            return result;
        }
        protected internal override IResultSet Execute()
        {
            IResultSet result = null;
            return result;
        }
        /// <summary>
        /// Moves to the next statement and copies its query, command type and behavior onto this
        /// chain. With three statements the index goes from 0 to 1 and then 2, returning true each
        /// time. The next call reaches 3, fails the range check, returns false and sets -2. A
        /// further call gives -1, which fails the range check as well.
        /// </summary>
        protected internal bool AdvanceStatement()
        {
            this.index += 1;
            bool flag = this.index > -1 && this.index < this.statements.Length;
            bool result;
            if (flag)
            {
                StatementBase current = this.PrepareStatement();
                base.Query = current.GetQuery();
                base.CommandType = current.GetCommandType();
                base.Behavior = current.GetBehavior();
                result = true;
            }
            else
            {
                base.Query = null;
                this.index = -2;
                result = false;
            }
            return result;
        }
        /// <summary>
        /// Yields null for a null array or an index outside 0..Length-1, and callers treat null as
        /// nothing left to execute.
        /// </summary>
        public StatementBase PrepareStatement()
        {
            bool flag = this.statements == null;
            StatementBase result;
            if (flag)
            {
                result = null;
            }
            else
            {
                flag = (this.index >= this.statements.Length || this.index < 0);
                if (flag)
                {
                    result = null;
                }
                else
                {
                    result = this.statements[this.index];
                }
            }
            return result;
        }
    }
}
