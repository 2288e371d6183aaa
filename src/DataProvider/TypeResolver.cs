/*
 * Resolves a type by name, first from the configured type aliases and otherwise through the
 * function formatter registry, under a lock on the shared singleton.
 */
using System;

namespace DataProvider {
	internal sealed class TypeResolver : ITypeResolver {
		private static ITypeResolver instance = null;
		/// <summary>
		/// The singleton is created lazily on the first call.
		/// </summary>
		public static ITypeResolver GetInstance() {
			if (instance == null) {
				instance = new TypeResolver();
			}
			ITypeResolver result = instance;
			return result;
		}

		public System.Type GetTypeByName(string name) {
			ITypeResolver lockTarget = null;
			bool lockTaken = false;
			Type type;
			try
			{
				System.Threading.Monitor.Enter(lockTarget = instance, ref lockTaken);
				if (MySqlProviderOptions.TypeAliases.ContainsKey(name)) {
					type = MySqlProviderOptions.TypeAliases.Get(name);
				} else {
					type = FunctionFormatterRegistry.ResolveFormatterType(name);
				}
			} finally {
				if (lockTaken) {
					System.Threading.Monitor.Exit(lockTarget);
				}
			}
			return type;
		}
	}
}
