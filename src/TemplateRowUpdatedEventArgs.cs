/*
 * Row-updated event arguments for the MySQL adapter, which pass every constructor argument
 * unchanged to the ADO.NET base class.
 */
using System.Data;
using System.Data.Common;

namespace System.Data.CData.MySQL
{
	internal sealed class TemplateRowUpdatedEventArgs : RowUpdatedEventArgs
	{
		public TemplateRowUpdatedEventArgs(DataRow row, IDbCommand command, StatementType statementType,
			DataTableMapping tableMapping)
			: base(row, command, statementType, tableMapping)
		{
		}
	}
}
