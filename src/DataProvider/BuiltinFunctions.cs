// The built-in functions FunctionResolver registers: CASE, CAST, SCOPE_IDENTITY, and the base of functions that see the row.
using System;
using System.Globalization;

namespace DataProvider {
	// Evaluate receives (FormulaEvaluator, row data, arguments...) from FormulaEvaluator.
	internal abstract class ScalarFunction : SqlFunction {
		protected ScalarFunction(string name, int dataType, int minArgs, int maxArgs) : base(name, dataType, minArgs, maxArgs) { }

		public override object Evaluate(object[] args) {
			object[] rest = new object[Math.Max(0, args.Length - 2)];
			Array.Copy(args, args.Length - rest.Length, rest, 0, rest.Length);
			return Evaluate(args.Length > 0 ? args[0] as FormulaEvaluator : null, args.Length > 1 ? args[1] : null, rest);
		}

		protected abstract object Evaluate(FormulaEvaluator formula, object data, object[] args);
	}

	// SCOPE_IDENTITY(): the identity of the last inserted row (the key column of the last INSERT result).
	internal sealed class ScopeIdentityFunction : ScalarFunction {
		public ScopeIdentityFunction() : base("SCOPE_IDENTITY", 12, 0, 0) { }

		protected override object Evaluate(FormulaEvaluator formula, object data, object[] args) {
			if (data is IValueBag) {
				string[] names = ((IValueBag)data).GetNames();
				return names == null || names.Length == 0 ? null : ((IValueBag)data).GetValue(names[0]);
			}
			if (data is EvdeFen.Sql.IResultSet && ((EvdeFen.Sql.IResultSet)data).GetColumnCount() > 0) {
				return ((EvdeFen.Sql.IResultSet)data).GetValue(0);
			}
			return null;
		}
	}

	// CASE: arguments are (condition, result) pairs, then an optional ELSE result.
	internal sealed class CaseFunction : SqlFunction {
		public CaseFunction() : base("CASE", -1, 2, 255) { }

		public override object Evaluate(object[] args) {
			int i = 0;
			for (; i + 1 < args.Length; i += 2) {
				object condition = args[i];
				if (condition != null && (condition is bool ? (bool)condition : ValueHelper.ToBoolean(condition.ToString(), false))) return args[i + 1];
			}
			return i < args.Length ? args[i] : null;
		}
	}

	// CAST(value, type[, precision[, scale]]).
	internal sealed class CastFunction : SqlFunction {
		private static readonly int[] TypeCodes = { 12, 1, 3, 2, 5, 7, 8, 11, 15, 10, 17, 6, 16 };

		public CastFunction() : base("CAST", -1, 2, 4) { }

		public static int GetDataType(object[] args) {
			string name = args.Length > 1 && args[1] != null ? args[1].ToString().Trim().ToLower() : "";
			int paren = name.IndexOf('(');
			if (paren >= 0) name = name.Substring(0, paren).Trim();
			foreach (int code in TypeCodes) {
				if (name == SchemaDefinitions.GetSqlTypeName(code, null)) return code;
			}
			switch (name) {
				case "boolean": case "bit": return 3;
				case "numeric": return 7;
				case "double": return 8;
				case "integer": case "signed": return 11;
				case "timestamp": return 6;
				default: return 16;
			}
		}

		public static int GetPrecision(object[] args) { return ArgAsInt(args, 2); }

		public static int GetScale(object[] args) { return ArgAsInt(args, 3); }

		private static int ArgAsInt(object[] args, int index) {
			return args.Length > index && args[index] != null ? Convert.ToInt32(args[index], CultureInfo.InvariantCulture) : -1;
		}


		public override object Evaluate(object[] args) {
			if (args.Length == 0 || args[0] == null) return null;
			object value = args[0] is DateTimeValue ? ((DateTimeValue)args[0]).V() : args[0];
			string text = value is DateTime ? ((DateTime)value).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) : Convert.ToString(value, CultureInfo.InvariantCulture);
			return ValueConverter.Instance.ConvertTo(text, GetDataType(args), GetScale(args));
		}
	}
}
