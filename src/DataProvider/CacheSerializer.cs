// Creates the in-memory schema node registered for a script file (MySqlProviderOptions.TypeNames).
using System;

namespace DataProvider {
	internal static class CacheSerializer {
		public static object c(Type type) { return type == null ? null : Activator.CreateInstance(type, true); }
	}
}
