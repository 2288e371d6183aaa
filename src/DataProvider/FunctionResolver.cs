/*
 * Maps function names to function objects for SQL evaluation, using tables keyed by the
 * upper-cased name: process-wide built-ins filled once in the static constructor, plus
 * per-instance session and registered functions. Lookups try session, then built-in, then
 * registered functions, the last only while allowed. ResolveWithFallback layers a configured mode
 * over that lookup, which can force fresh CAST and CASE objects or hand out a generic
 * server-evaluated function for names that are not known.
 */
using System;

namespace DataProvider {
	internal class FunctionResolver : EvdeFen.Sql.IFunctionResolver {
		private static TypedHashtable<string, EvdeFen.Sql.IFunction> builtinFunctions;
		private TypedHashtable<string, EvdeFen.Sql.IFunction> sessionFunctions;
		private TypedHashtable<string, EvdeFen.Sql.IFunction> registeredFunctions;

		static FunctionResolver() {
			InitializeBuiltinFunctions();
		}

		internal static void InitializeBuiltinFunctions() {
			builtinFunctions = new TypedHashtable<string, EvdeFen.Sql.IFunction>();
			// Configured server-side function names become built-ins only when no
			// function-resolution mode is set. SUM, AVG, MIN, MAX, COUNT and COUNT_DISTINCT get
			// fixed type codes and argument ranges; any other name takes 0 to 255 arguments. Names
			// are upper-cased, so sum and SUM are one entry, and the first occurrence wins.
			if (ValueHelper.IsNullOrEmpty(MySqlProviderOptions.OptionBuilder.GetConfigAsString(EvdeFen.Sql.DbOptions.SourceResolvesFunctions, ""))) {
				String[] names = MySqlProviderOptions.OptionBuilder.GetConfigAsStringArray(EvdeFen.Sql.DbOptions.ServerSideFunctions, null);
				for (int index = 0; names != null && index < names.Length; ++index) {
					string name = names[index].ToUpper();
					BaseDialect.GenericFunction function;
					if (name.Equals("SUM")) {
						function = new BaseDialect.GenericFunction("SUM", 8, 1, 1);
					} else if (name.Equals("AVG")) {
						function = new BaseDialect.GenericFunction("AVG", -1, 1, 1);
					} else if (name.Equals("MIN")) {
						function = new BaseDialect.GenericFunction("MIN", -1, 1, 1);
					} else if (name.Equals("MAX")) {
						function = new BaseDialect.GenericFunction("MAX", -1, 1, 1);
					} else if (name.Equals("COUNT")) {
						function = new BaseDialect.GenericFunction("COUNT", 11, 0, 1);
					} else if (name.Equals("COUNT_DISTINCT")) {
						function = new BaseDialect.GenericFunction("COUNT_DISTINCT", 11, 1, 1);
					}
					else
					{
						function = new BaseDialect.GenericFunction(name, -1, 0, 255);
					}
					if (!builtinFunctions.ContainsKey(name)) {
						builtinFunctions.Put(name, function);
					}
				}
			}
			// CASE, CAST, SCOPE_IDENTITY and EXPR are added in every case, unless a configured
			// name already took the slot.
			if (!builtinFunctions.ContainsKey("CASE")) {
				builtinFunctions.Put("CASE", new CaseFunction());
			}
			if (!builtinFunctions.ContainsKey("CAST")) {
				builtinFunctions.Put("CAST", new CastFunction());
			}
			if (!builtinFunctions.ContainsKey("SCOPE_IDENTITY")) {
				builtinFunctions.Put("SCOPE_IDENTITY", new ScopeIdentityFunction());
			}
			if (!builtinFunctions.ContainsKey("EXPR")) {
				builtinFunctions.Put("EXPR", new ExprFormatterFunction().GetFunction());
			}
			return;
		}

		public static void RegisterBuiltinFunction(EvdeFen.Sql.IFunction function) {
			string name = function == null ? null : function.GetName();
			if (ValueHelper.IsNullOrEmpty(name)) {
				return;
			}
			string key = name.ToUpper();
			if (builtinFunctions == null) {
				builtinFunctions = new TypedHashtable<string, EvdeFen.Sql.IFunction>();
			}
			// Unlike startup loading, this replaces any existing built-in of the same name.
			builtinFunctions.Put(key, function);
		}

		public void RegisterSessionFunction(EvdeFen.Sql.IFunction function) {
			string name = function == null ? null : function.GetName();
			if (ValueHelper.IsNullOrEmpty(name)) {
				return;
			}
			string key = name.ToUpper();
			if (sessionFunctions == null) {
				sessionFunctions = new TypedHashtable<string, EvdeFen.Sql.IFunction>();
			}
			// Session functions are checked first in lookups, so one registered here shadows a
			// built-in of the same name.
			sessionFunctions.Put(key, function);
		}

		public void SetAllowRegisteredFunctions(bool allow) {
			allowRegisteredFunctions = allow;
		}

		private bool allowRegisteredFunctions = true;

		public EvdeFen.Sql.IFunction GetRegisteredFunction(String name) {
			EvdeFen.Sql.IFunction function = FindFunction(name);
			if (function == null) {
				throw new ProviderException("Functions", ErrorFactory3.Format("Unknown function: {0}", new object[]{ name }));
			}
			return function;
		}

		public EvdeFen.Sql.IFunction ResolveFunction(string name) {
			// The fixed non-empty table name means the no-table restriction never blocks the
			// fallback modes on this path.
			return ResolveWithFallback(this, "DummyTableName", name, MySqlProviderOptions.OptionBuilder.GetConfigAsString(EvdeFen.Sql.DbOptions.SourceResolvesFunctions, null));
		}

		public void Register(EvdeFen.Sql.IFunction function) {
			string name = function == null ? null : function.GetName();
			if (ValueHelper.IsNullOrEmpty(name)) {
				return;
			}
			string key = name.ToUpper();
			// Registration fails if the name already resolves through any table FindFunction
			// currently sees, including session and built-in entries.
			if (FindFunction(name) != null) {
				throw new ProviderException("Functions", ErrorFactory3.Format("The function '{0}' already exists.", new object[]{ name }));
			}
			if (registeredFunctions == null) {
				registeredFunctions = new TypedHashtable<string, EvdeFen.Sql.IFunction>();
			}
			registeredFunctions.Put(key, function);
		}

		public static EvdeFen.Sql.IFunction ResolveWithFallback(EvdeFen.Sql.IFunctionResolver resolver, String tableName, String functionName, String mode) {
			bool supportNoTableQuery = MySqlProviderOptions.OptionBuilder.GetConfigAsBoolean(EvdeFen.Sql.DbOptions.SupportNoTableQuery, false);
			bool noTable = ValueHelper.IsNullOrEmpty(tableName);
			// Disable mode returns fresh CAST or CASE objects and otherwise requires a known
			// function, throwing for unknown names. FullFunction mode skips lookup and returns a
			// generic function taking 0 to 1000 arguments, provided a table name is given or
			// no-table queries are allowed. Other modes look the name up, and UnregisteredFunction
			// mode falls back to the generic function when lookup throws, under the same table
			// condition.
			if (mode != null && StringHelper.EqualsIgnoreCase(mode, "Disable")) {
				if (StringHelper.EqualsIgnoreCase(functionName, "CAST")) {
					return new CastFunction();
				} else if (StringHelper.EqualsIgnoreCase(functionName, "CASE")) {
					return new CaseFunction();
				}
				return resolver.GetRegisteredFunction(functionName);
			} else if (mode != null && StringHelper.EqualsIgnoreCase(mode, "FullFunction") && (!noTable||supportNoTableQuery)) {
				return new BaseDialect.GenericFunction(functionName.ToUpper(), -1, 0, 1000);
			}
			try {
				return resolver.GetRegisteredFunction(functionName);
			} catch (System.Exception e) {
				if (mode != null && StringHelper.EqualsIgnoreCase(mode, "UnregisteredFunction") && (!noTable||supportNoTableQuery)) {
					return new BaseDialect.GenericFunction(functionName.ToUpper(), -1, 0, 1000);
				}
				throw e;
			}
		}

		public bool IsServerSideFunction(String tableName, String functionName) {
			try
			{
				string mode = MySqlProviderOptions.OptionBuilder.GetConfigAsString(EvdeFen.Sql.DbOptions.SourceResolvesFunctions, "");
				EvdeFen.Sql.IFunction function = ResolveWithFallback(this, tableName, functionName, mode);
				// Any resolution error, such as an unknown function, answers false instead of
				// propagating.
				return function != null && function.IsEvaluatedOnServer();
			} catch (System.Exception) {
				return false;
			}
		}

		private EvdeFen.Sql.IFunction FindFunction(string name) {
			if (ValueHelper.IsNullOrEmpty(name)) {
				// Empty names throw here, while null comes back only for a non-empty name found in
				// no table.
				throw new ProviderException("Functions", ErrorFactory3.Format("Unknown function: {0}", new object[]{ "" }));
			}
			string key = name.ToUpper();
			if (sessionFunctions != null && sessionFunctions.ContainsKey(key)) {
				return sessionFunctions.Get(key);
			}
			if (builtinFunctions != null && builtinFunctions.ContainsKey(key)) {
				return builtinFunctions.Get(key);
			}
			if (allowRegisteredFunctions && registeredFunctions != null && registeredFunctions.ContainsKey(key)) {
				return registeredFunctions.Get(key);
			}
			return null;
		}
	}
}
