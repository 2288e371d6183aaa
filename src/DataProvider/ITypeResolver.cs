/*
 * Resolves a CLR Type from its name.
 */
using System;
namespace DataProvider {
	internal interface ITypeResolver {
		Type GetTypeByName(string name);
	}
}
