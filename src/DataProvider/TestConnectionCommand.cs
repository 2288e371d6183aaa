/*
 * Tests a connection string as a named operation; Execute delegates to
 * TestConnectionCommand2.TestConnection with this instance, the writer and the string.
 */
using System.Text;

namespace DataProvider
{
	class TestConnectionCommand : SessionInitializer, INamedNode
	{
		public string GetDescription()
		{
			// failwitherror defaults to true, so per the descriptor a failed attempt throws unless
			// the caller sets it otherwise, and result reports whether the attempt succeeded.
			string info = @"<mirorel:info desc='Tests the connection string parameter by attempting to establish a connection.'><input name='connection' desc='The connection string to connect to the data source. This syntax of the connection string is same as the SQL syntax.' req='true' source='provider_conn'/><input name=failwitherror desc='Whether or not the operation should throw an exception if attempt to connect fails.' def='true'/><output name='result' desc='True or False to indicate if the connection attempt succeded or failed.'/></mirorel:info>";
				return info;
		}

		public void Execute(ISchemaWriter writer)
		{
			TestConnectionCommand2.TestConnection(this, writer, writer.GetString("connection"));
		}
	}
}
