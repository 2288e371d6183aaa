// Base of the functions that SQL statements and scripts call (see Function.cs).
using EvdeFen.Sql;

namespace DataProvider {
    public class SqlFunction : IFunction {
        private readonly string name;
        private readonly int returnType, minArgs, maxArgs;

        public SqlFunction(string name, int returnType, int minArgs, int maxArgs) {
            this.name = name; this.returnType = returnType; this.minArgs = minArgs; this.maxArgs = maxArgs;
        }

        public string GetName() { return name; }
        public int GetReturnDataType() { return returnType; }
        public int GetMinArgs() { return minArgs; }
        public int GetMaxArgs() { return maxArgs; }
        public virtual bool IsEvaluatedOnServer() { return false; }

        public virtual object Evaluate(object[] args) {
            throw new ProviderException("Function", "The function '" + name + "' can only be evaluated by the server.");
        }

        protected void ValidateArguments(object[] args) {
            int n = args == null ? 0 : args.Length;
            if (n < minArgs) throw new ProviderException("sql:function", "Function '" + name + "' accepts at least " + minArgs + " arguments.");
            if (n > maxArgs) throw new ProviderException("sql:function", "Function '" + name + "' accepts at most " + maxArgs + " arguments.");
        }
    }
}
