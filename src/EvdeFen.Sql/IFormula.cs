using DataProvider;

namespace EvdeFen.Sql {
    /// <summary>Individual formula should implement this interface</summary>
    public interface IFormula {
        /// <summary>Returns a formula column which should be created based on this formula.</summary>
        SqlFormulaColumn GetColumn();
        /// <summary>
        /// Returns a function which should be embedded into SqlGateway engine for
        /// <p> processing a function ex) UPPER("USA") </p>
        /// </summary>
        IFunction GetFunction();
        /// <summary>
        /// Takes and returns object, so types are unchecked at compile time.
        /// </summary>
        object Evaluate(object data);
    }
}
