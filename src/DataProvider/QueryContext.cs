/*
 * Bundles seven values passed to a single constructor and hands each one back through its own
 * getter. Only the constructor assigns the fields, so a context returns the same values for its
 * whole lifetime. No argument is validated, so a null passed in comes back as null from the
 * matching getter.
 */
using EvdeFen.Sql;
namespace DataProvider
{
    internal class QueryContext
    {
        private IDataAccess dataAccess;
        private SqlParser parser;
        private ExpressionList<QueryParameter> parameters;
        private string queryText;
        private HeaderCollection paging;
        private string sourceName;
        private long position;
        /// <summary>
        /// Stores every argument exactly as given, with no null, empty-string or range checks, so
        /// callers must validate before constructing.
        /// </summary>
        public QueryContext(IDataAccess dataAccess, SqlParser parser, ExpressionList<QueryParameter> parameters, string queryText, HeaderCollection paging, string sourceName, long position)
        {
            this.dataAccess = dataAccess;
            this.parser = parser;
            this.parameters = parameters;
            this.queryText = queryText;
            this.paging = paging;
            this.sourceName = sourceName;
            this.position = position;
        }
        public IDataAccess GetDataAccess()
        {
            IDataAccess result = this.dataAccess;
            return result;
        }
        public SqlParser GetParser()
        {
            SqlParser result = this.parser;
            return result;
        }
        public ExpressionList<QueryParameter> GetParameters()
        {
            ExpressionList<QueryParameter> result = this.parameters;
            return result;
        }
        public string GetQueryText()
        {
            string result = this.queryText;
            return result;
        }
        public HeaderCollection GetPaging()
        {
            HeaderCollection result = this.paging;
            return result;
        }
        public string GetSourceName()
        {
            string result = this.sourceName;
            return result;
        }
        /// <summary>
        /// Returns the position exactly as it was passed in; zero and negative values are kept,
        /// since nothing checks its range.
        /// </summary>
        public long GetPosition()
        {
            long result = this.position;
            return result;
        }
    }
}
