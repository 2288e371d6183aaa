/*
 * Describes and runs a column-listing operation: GetDescription returns a descriptor of its inputs
 * and output, and Execute reads the connection string from the writer and hands the rest of the
 * work to TableColumnsReader.
 */
using System.Text;

namespace DataProvider
{
	class ColumnsCommand : SessionInitializer, INamedNode
	{
		public string GetDescription()
		{
			string info = @"<mirorel:info desc='Gets the column descriptor for the table specified. Uses the internal cache if applicable.'><input name='connection' desc='The connection string to connect to the data source. This syntax of the connection string is same as the SQL syntax.' req='true' source='provider_conn'/><input name=table desc='The table for which to list the columns.' req='true'/><input name=listpseudocolumns desc='Should be listing pseudo column?' value='TRUE, FALSE' def='FALSE'/><output name='*:*' desc='The column listing.'/></mirorel:info>";
				return info;
		}

		public void Execute(ISchemaWriter writer)
		{
			// Only the connection is read here; the writer itself is also passed along, so the
			// table and listpseudocolumns inputs are not read in this method.
			TableColumnsReader.GetTableColumns(this, writer, writer.GetString("connection"));
		}
	}
}
