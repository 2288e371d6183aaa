/*
 * A delegate that returns true or false from a ProviderException and a ScriptContext.
 */
using System;
namespace DataProvider {
	internal delegate Boolean ItemPredicate(ProviderException error, ScriptContext context);
}
