/*
 * Lists the tables of a data source as a named operation; Execute passes this instance, the writer
 * and the connection string to TableListReader.GetTables.
 */
using System.Text;

namespace DataProvider
{
	class TablesCommand : SessionInitializer, INamedNode
	{
		public string GetDescription()
		{
			// Per this descriptor, tableorview defaults to ALL and takes ALL, TABLES or VIEWS.
			string info = @"<mirorel:info desc='Gets the tables available in the provider.'><input name='connection' desc='The connection string to connect to the data source. This syntax of the connection string is same as the SQL syntax.' req='true' source='provider_conn'/><input name='tableorview' desc='The types (tables or views) that should be listed.' def='ALL' values='ALL, TABLES, VIEWS'/><output name='*:*' desc='The table listing.'/></mirorel:info>";
				return info;
		}

		public void Execute(ISchemaWriter writer)
		{
			TableListReader.GetTables(this, writer, writer.GetString("connection"));
		}
	}
}
