/*
 * Base for the SQL aggregate functions: subclasses supply only a name and, optionally, an argument
 * count, and local evaluation is replaced by server-side evaluation.
 */
using EvdeFen.Sql;

namespace DataProvider
{
    class AggregateFunction : SqlFunction
    {
        protected AggregateFunction(string name, int argumentCount) :
            base(name, argumentCount, 1, 1)
        {
        }

        protected AggregateFunction(string name) :
            base(name, -1, 1, 1)
        {
        }

        /// <summary>
        /// Ignores args and returns null, as IsEvaluatedOnServer below reports true.
        /// </summary>
        public override object Evaluate(object[] args)
        {
            object value = null;
            return value;
        }

        public override bool IsEvaluatedOnServer()
        {
            bool onServer = true;
            return onServer;
        }
    }
}
