/*
 * Resolves or fetches registered functions by name, registers new ones and tests server-side
 * evaluation per table.
 */
using DataProvider;

namespace EvdeFen.Sql {
    public interface IFunctionResolver {
        IFunction ResolveFunction(string name);
        IFunction GetRegisteredFunction(string name);
        void Register(IFunction function);
        bool IsServerSideFunction(string tableName, string functionName);
    }    
}
