/*
 * A node with a description that executes against an ISchemaWriter.
 */
namespace DataProvider {
	internal interface INamedNode {
		string GetDescription();
		void Execute(ISchemaWriter writer);
	}
}
