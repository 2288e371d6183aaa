/*
 * Wraps INSERT, UPDATE and DELETE execution as a named operation: GetDescription returns its
 * descriptor, and Execute hands this instance, the writer and the connection string to
 * StatementExecutor.ExecuteQuery.
 */
using System.Text;

namespace DataProvider
{
	class StatementCommand : SessionInitializer, INamedNode
	{
		public string GetDescription()
		{
			// Unlike the SELECT descriptor, this one declares a rows output for the affected-row
			// count, plus a * output for other returned values such as an inserted Id.
			string info = @"<mirorel:info desc='Execute a statement - INSERT, UPDATE or DELETE.'><input name='connection' desc='The connection string to connect to the data source. This syntax of the connection string is same as the SQL syntax.' req='true' source='provider_conn'/><input name='query' desc='The statement to be executed.' req='true'/><input name='param:*' desc='The parameters for the Query. It is not recommended to use this style of input for Java editions.'/> 
<input name='paramname#'  desc='The name of the parameter.'/> 
<input name='paramvalue#' desc='The value of the parameter.'/> 
<input name='paramtype#'  desc='The type of the parameter.'/><output name='rows' desc='The number of rows affected by the statement.'/><output name='*' desc='The other values returned by the statement. E.g. the Id in case of an insert.'/></mirorel:info>";
				return info;
		}

		public void Execute(ISchemaWriter writer)
		{
			StatementExecutor.ExecuteQuery(this, writer, writer.GetString("connection"));
		}
	}
}
