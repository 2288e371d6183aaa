/*
 * Wraps SELECT execution as a named operation whose descriptor requires a connection and a query
 * and allows parameters, and whose Execute delegates to SelectRunner.SelectFromSource.
 */
using System.Text;

namespace DataProvider
{
	class QueryCommand : SessionInitializer, INamedNode
	{
		public string GetDescription()
		{
			// The output name *:* is the same one that ColumnsCommand and TablesCommand declare
			// for their listings.
			string info = @"<mirorel:info desc='Executes a SELECT query.'><input name='connection' desc='The connection string to connect to the data source. This syntax of the connection string is same as the SQL syntax.' req='true' source='provider_conn'/><input name='query' desc='The query to be executed.' req='true'/><input name='param:*' desc='The parameters for the Query. It is not recommended to use this style of input for Java editions.'/> 
<input name='paramname#'  desc='The name of the parameter.'/> 
<input name='paramvalue#' desc='The value of the parameter.'/> 
<input name='paramtype#'  desc='The type of the parameter.'/><output name='*:*' desc='The results of the query.'/></mirorel:info>";
				return info;
		}

		public void Execute(ISchemaWriter writer)
		{
			// Only the connection string is read here; the query text is not read by this method.
			SelectRunner.SelectFromSource(this, writer, writer.GetString("connection"));
		}
	}
}
