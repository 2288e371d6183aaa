/*
 * Four static string-to-int dictionaries for reserved words and for function, operator and type
 * names; each starts as null.
 */
using System;
using System.Collections.Generic;
namespace DataProvider {
	internal sealed class TypeKeywordTables {
		internal static Dictionary<String, int> ReservedKeywords;
		internal static Dictionary<String, int> FunctionNames;
		internal static Dictionary<String, int> OperatorNames;
		internal static Dictionary<String, int> TypeNames;
	}
}
