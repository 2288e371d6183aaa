using DataProvider;

namespace EvdeFen.Sql {
    /// <summary>
    /// Function interface.<br/>
    /// <br/>
    /// Must have a constructor that takes the dataType as an argument.
    /// ex) public UpperFunction(int dataType)
    /// </summary>
    public interface IFunction {
        /// <summary>
        /// Arguments arrive as object[]; the array length is not checked by this type.
        /// </summary>
        object Evaluate(object[] parameters);
        string GetName();
        int GetReturnDataType();
        int GetMaxArgs();
        int GetMinArgs();
        bool IsEvaluatedOnServer();
    }
}
