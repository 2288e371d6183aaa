/*
 * Adds one row through the supplied ISchemaWriter.
 */
namespace DataProvider {
	internal interface ICommandSink {
		void AddRow(ISchemaWriter writer);
	}
}
