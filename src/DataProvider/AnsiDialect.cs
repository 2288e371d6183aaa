using System;
using System.Data.SqlClient;

using EvdeFen.Sql;

namespace DataProvider
{
	/// <summary>
	/// A class representing the ODBC type provider.
	/// </summary>
	internal sealed class AnsiDialect : MySqlProvider {
		#region Public Members

		/// <summary>
		/// A method that returns the connection provider clientName.
		/// </summary>
		public override String GetAssemblyName()
		{
			return "System.Data.Odbc";
		}

		public override String GetStringType(int length)
		{
			return "varchar(" + length + ")";
		}

		public override String IdentifierFormat()
		{
			return "\"{0}\"";
		}

		public override String GetRenameSql(String origTableName, String newTableName)
		{
			return OracleProvider.BuildRenameSql(origTableName, newTableName, GetRebuildOptions());
		}

		#pragma warning disable 1591
		protected internal override DbProvider CloneProvider()
		{
			return new AnsiDialect();
		}
		#pragma warning restore 1591

		#endregion
	}
}
