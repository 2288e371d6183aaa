/*
 * Abstract DbCommand base whose subclasses must report their parameters as a QueryParameter list.
 */
using EvdeFen.Sql;
using System.Collections.Generic;
using System.Data.Common;

namespace DataProvider
{
    public abstract class QueryCommandBase : DbCommand
    {
        /// <summary>
        /// Internal, so only code in this assembly can call it.
        /// </summary>
        internal abstract List<QueryParameter> DeriveParameters();

        protected QueryCommandBase()
        {
        }
    }
}
