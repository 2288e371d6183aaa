using DataProvider;

namespace EvdeFen.Sql {
    public interface IDataStatement 
        : IDataNode {
        SqlParser GetQuery();
        /// <summary>Returns the type of statement being run.</summary>
        int GetCommandType();
        /// <summary>
        /// Returns the behavior of the statement being run. 
        /// @see CommandBehavior
        /// </summary>
        int GetBehavior();
        /// <summary>
        /// Parameters are kept as a list separate from the parsed query.
        /// </summary>
        ExpressionList<QueryParameter> GetCommandParameters();
    }    
}
