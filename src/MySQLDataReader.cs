/*
 * A data reader that hands a result set and a schema table name to the shared provider reader
 * base.
 */
using System;
using DataProvider;

namespace System.Data.CData.MySQL
{
	public class MySQLDataReader : ProviderDataReader
	{
		internal MySQLDataReader(global::EvdeFen.Sql.IResultSet results, String schemaTableName)
			: base (results, schemaTableName)
		{
		}

		/// <summary>
		/// The finalizer closes the reader if the caller never did.
		/// </summary>
		~MySQLDataReader()
		{
			this.Close();
		}
	}
}
