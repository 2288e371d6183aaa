using System;
using System.Data;

using EvdeFen.Sql;

using DataProvider;

namespace DataProvider
{
	/// <summary>
	/// A class that facilitates interaction with Sqlite databases via
	/// the Community.CsharpSqlite ADO.NET provider.
	/// </summary>
	internal class SqliteDialect : DbProvider
	{		

		#region Public Members

		public SqliteDialect()
		{
		}

		public override String GetAssemblyName()
		{
			return "Community.CsharpSqlite.SQLiteClient.SqliteConnection";
		}

		public override Object ConvertParameterValue(Object value, DbType type)
		{
			return (value == null ? null : type == System.Data.DbType.Time ? value.ToString() : value);
		}

		public override String TimeTypeName()
		{
			return "datetime";
		}

		public override String DateTimeTypeName()
		{
			return "datetime";
		}

		public override String FloatTypeName()
		{
			return "double";
		}

		public override bool SupportsTruncate()
		{
			return false;
		}

		public override String GetDecimalTypeName(int precision, int scale)
		{
			return "decimal";
		}

		#pragma warning disable 1591
		protected internal override int GetMaxPrecision()
		{
			return 31;
		}
		#pragma warning restore 1591

		public override String BigIntTypeName()
		{
			return "bigint";
		}

		public override String IntTypeName()
		{
			return "integer";
		}

		public override String TinyIntTypeName()
		{
			return "tinyint";
		}

		public override String BitTypeName()
		{
			return "tinyint";
		}

		public override String GetStringType(int length)
		{
			return "nvarchar(" + length + ")";
		}

		public override String IdentifierFormat()
		{
			return "[{0}]";
		}

		#pragma warning disable 1591
		protected internal override DbProvider CloneProvider()
		{
			return new SqliteDialect();
		}
		#pragma warning restore 1591

		protected internal string BuildSelect(SqlParser parser, bool createTable)
		{
			/** SQLiteではINT型のPRIMARY KEYのみauto_incrementが設定できる **/
			parser = SqlParser.Parse(parser.GetOriginal());

			SqlCollection<SqlColumn> value = null;

			if (createTable && parser.GetSelect() != null)
			{
			    value = new SqlCollection<SqlColumn>();
				foreach(SqlColumn column in parser.GetSelect().GetColumns())
				{
					if (column is SqlFormulaColumn)
						value.Add((SqlColumn)ConvertFormulaColumn((SqlFormulaColumn)column));
					else
						value.Add(column);
				}
			}

			if (parser.GetCreateTable() != null)
			{
				SqlColumnDefinition def = null;
				int keyCount = 0;

				foreach (SqlColumnDefinition column in parser.GetCreateTable().GetColumnDefinitions())
				{
					if (column.AutoIncrement != null && column.AutoIncrement.Length > 0)
					{
						if (!column.IsKey) {
							throw ErrorFactory.Create(406);
						}
						if (def != null) {
							throw ErrorFactory.Create(407);
						}

						string dtype = column.DataType;
						if (!StringHelper.EqualsIgnoreCase(dtype, "INTEGER")) {
							throw ErrorFactory.Create(408);
						}
						def = column;
					}
					if (column.IsKey)
						keyCount++;
				}
				if (def != null)
				{
					if (keyCount > 1)
					{
						throw ErrorFactory.Create(409);
					}
					def.IsKey = false;
					def.AutoIncrement = "PRIMARY KEY AUTOINCREMENT";
				}
			}
			SqlBuilder sqbl = SqlBuilder.CreateBuilder();
			sqbl.SetBuildOptions(GetRebuildOptions());
			sqbl.SetStatement(parser.GetStatement());
			if (value != null)
				sqbl.SetColumns(value);
			string ret = sqbl.Build();
			return ret;
		}

		public override String BuildSelectSql(SqlParser parser)
		{
			return BuildSelect(parser, false);
		}

		private SqlFormulaColumn ConvertFormulaColumn(SqlFormulaColumn column)
		{
			if (column.GetColumnName().ToUpper().Equals("DATEPART"))
				return ConvertDatePart(column);
			else
				return column;
		}

		private SqlFormulaColumn ConvertDatePart(SqlFormulaColumn column)
		{
			if (column.GetParameters().Size() != 2)
				return column;

			string format = column.GetParameters().Get(0).ToString().ToLower();
			SqlExpression exp = column.GetParameters().Get(1);

			String ret = "";
			if (format.Equals("year") || format.Equals("yy") || format.Equals("yyyy"))
				ret = "%Y";
			else if (format.Equals("month") || format.Equals("mm") || format.Equals("m"))
				ret = "%m";
			else if (format.Equals("day") || format.Equals("dd") || format.Equals("d"))
				ret = "%d";
			else if (format.Equals("hour") || format.Equals("hh"))
				ret = "%H";
			else if (format.Equals("minute") || format.Equals("mi") || format.Equals("n"))
				ret = "%M";
			else if (format.Equals("second") || format.Equals("ss") || format.Equals("s"))
				ret = "%S";
			else if (format.Equals("week") || format.Equals("wk") || format.Equals("ww"))
				ret = "%W";
			else if (format.Equals("weekday") || format.Equals("dw"))
				ret = "%w";

			if (ret.Equals(""))
				return column;

			SqlCollection<SqlExpression> arg = new SqlCollection<SqlExpression>();

			arg.Add(new SqlValueExpression(SqlValueType.STRING, ret));
			arg.Add(exp);

			return new SqlFormulaColumn("strftime", column.GetAlias(), arg);

		}

		public override bool UsesBacktickQuotes()
		{
			return true;
		}

		public override bool SupportsNVarChar()
		{
			return false;
		}

		public override bool SupportsUnsignedTypes()
		{
			return true;
		}

		public override bool UsesTypedParameters()
		{
			return false;
		}

		public override bool SupportsIdentity()
		{
			return true;
		}

		public override String GetRenameSql(String origTableName, String newTableName)
		{
			SqlTextBuilder sb = new SqlTextBuilder();
			sb.Append("ALTER TABLE ");
			sb.Append(GetRebuildOptions().QuoteIdentifier(origTableName));
			sb.Append(" RENAME TO ");
			sb.Append(GetRebuildOptions().QuoteIdentifier(newTableName));
			string ret = sb.ToString();
			return ret;
		}

		#endregion
	}

	/// <summary>
	/// A class representing the Sqlite type provider used via System.Data.SQLite.
	/// </summary>
	internal sealed class SqliteAdoDialect : SqliteDialect {

		#region Public Members

		public SqliteAdoDialect()
		{
		}

		public override String GetAssemblyName()
		{
			return "System.Data.SQLite";
		}

		#pragma warning disable 1591
		protected internal override DbProvider CloneProvider()
		{
			return new SqliteAdoDialect();
		}
		#pragma warning restore 1591

		#endregion
	}

	/// <summary>
	/// A class that facilitates interaction with Jet databases via
	/// the OleDb ADO.NET provider.
	/// 
	/// Reference:
	/// http://www.codeproject.com/csharp/jetcsharptutorial.asp
	/// http://support.microsoft.com/kb/311239/en-us
	/// 
	/// Jet SQL version:
	/// http://msdn.microsoft.com/library/default.asp?url=/library/en-us/jetsql/html/jetsqlchapter01.asp
	/// </summary>
	internal class OleDbDialect : DbProvider
	{
		#region Public Members

		public override String BigIntTypeName()
		{
			return "DOUBLE";
		}

		public override String DateTimeTypeName()
		{
			return "DATETIME";
		}

		/// <summary>
		/// A method that returns the type name corresponding to
		/// an ADO.NET DbType.Currency.
		/// </summary>

		public override String GetDecimalTypeName(int precision, int scale)
		{
			return "CURRENCY";
		}

		#pragma warning disable 1591
		protected internal override int GetMaxPrecision()
		{
			return 31;
		}
		#pragma warning restore 1591

		/// <summary>
		/// A method that returns the type name corresponding to
		/// an ADO.NET DbType.Double.
		/// </summary>

		public override String FloatTypeName()
		{
			return "DOUBLE";
		}

		/// <summary>
		/// A method that returns the type name corresponding to
		/// an ADO.NET DbType.Int32.
		/// </summary>

		public override String IntTypeName()
		{
			return "LONG";
		}

		/// <summary>
		/// A method that returns the type name corresponding to
		/// an ADO.NET DbType.Byte.
		/// </summary>

		public override String TinyIntTypeName()
		{
			return "LONG";
		}

		/// <summary>
		/// A method that returns the type name corresponding to
		/// an ADO.NET DbType.Boolean.
		/// </summary>

		public override String BitTypeName()
		{
			return "BIT";
		}

		/// <summary>
		/// A method that returns the appropriate type given a specified length.
		/// </summary>
		/// <param name="length">The length of the column, in characters.</param>
		public override String GetStringType(int length)
		{
			return (length <= 255) ? "VARCHAR(" + (length) + ")" : "LONGTEXT";
		}

		public override String TimeTypeName()
		{
			return "DATETIME";
		}

		/// <summary>
		/// The ADO.NET connection provider for OleDb connections.
		/// </summary>
		public override String GetAssemblyName()
		{
			return "System.Data.OleDb";
		}

		public override String IdentifierFormat()
		{
			return "[{0}]";
		}

		#pragma warning disable 1591
		protected internal override DbProvider CloneProvider()
		{
			return new OleDbDialect();
		}
		#pragma warning restore 1591

		public override Object ConvertParameterValue(Object value, DbType type)
		{						
			if (value is System.DateTime)
			{
				if (((System.DateTime) value).Year < 1753)
				{
					if (IsPreserveCase())
					{
						return null;
					}
					else
					{
						throw ErrorFactory3.Create("SQLException", "Value [{0}] does not fall within the expected range,", new Object[]{value.ToString()});
					}
				}
			}

			return value;
		}

		public override bool UsesBacktickQuotes()
		{
			return false;
		}

		public override bool SupportsNVarChar()
		{
			return true;
		}

		public override bool SupportsUnsignedTypes()
		{
			return false;
		}

		public override String GetRenameSql(String origTableName, String newTableName)
		{
			throw ErrorFactory.Create(404);
		}

		public override String BuildSelectSql(SqlParser parser)
		{
			return SqlServerProvider.BuildTopPagedSelect(parser, GetRebuildOptions());
		}

		#endregion
	}
	
	/// <summary>
	/// A class that facilitates interaction with Jet databases via
	/// the Jet OLE DB provider.
	/// </summary>
	internal sealed class JetDialect : OleDbDialect {
		#region Public Members

		/// <summary>
		/// The OLE DB provider for Jet connections.
		/// </summary>
		public override String GetAssemblyName()
		{
			return "Microsoft.Jet.OLEDB.4.0";
		}

		#pragma warning disable 1591
		protected internal override DbProvider CloneProvider()
		{
			return new JetDialect();
		}
		#pragma warning restore 1591

		#endregion
	}
	
	/// <summary>
	/// A class that facilitates interaction with PostgreSql databases via
	/// the Npgsql ADO.NET provider.
	/// </summary>
	internal sealed class PostgresDialect : DbProvider {
		#region Public Members

		public PostgresDialect()
		{
			SetProviderName("");
		}

		/// <summary>
		/// A method that returns the connection provider clientName.
		/// </summary>
		public override String GetAssemblyName()
		{
			return "Npgsql";
		}

		public override String ParameterPrefix()
		{
			return "@";
		}

		/// <summary>
		/// A method that returns the type name corresponding to
		/// an ADO.NET DbType.DateTime.
		/// </summary>

		public override String DateTimeTypeName()
		{
			return "timestamp";
		}

		/// <summary>
		/// A method that returns the type name corresponding to
		/// an ADO.NET DbType.Time.
		/// </summary>

		public override String TimeTypeName()
		{
			return "time";
		}

		public override String FloatTypeName()
		{
			return "numeric";
		}

		#pragma warning disable 1591
		protected internal override int GetMaxPrecision()
		{
			return 31;
		}
		#pragma warning restore 1591

		/// <summary>
		/// A method that returns the type name corresponding to
		/// an ADO.NET DbType.Int64.
		/// </summary>

		public override String BigIntTypeName()
		{
			return "bigint";
		}

		/// <summary>
		/// A method that returns the type name corresponding to
		/// an ADO.NET DbType.Int32.
		/// </summary>
		/// <returns>integer</returns>
		public override String IntTypeName()
		{
			return "integer";
		}

		/// <summary>
		/// A method that returns the type name corresponding to
		/// an ADO.NET DbType.Byte.
		/// </summary>
		public override String TinyIntTypeName()
		{
			return "smallint";
		}

		/// <summary>
		/// A method that returns the datatype name corresponding to
		/// an ADO.NET DbType.Boolean.
		/// </summary>
		public override String BitTypeName()
		{
			return "boolean";
		}

		/// <summary>
		/// A method that returns the type name corresponding to
		/// an ADO.NET DbType.String and an specified length.
		/// </summary>
		public override String GetStringType(int length)
		{
			return "varchar(" + length + ")";
		}

		/// <summary>
		/// A method that returns any data that should be appended to a column
		/// definition to create an auto-incrementing column.
		/// </summary>
		public override String IdentityColumnDefinition()
		{
			return " SERIAL Primary Key";
		}

		public override String IdentifierFormat()
		{
			return "\"{0}\"";
		}

		public override String GetRenameSql(String origTableName, String newTableName)
		{
			SqlTextBuilder sb = new SqlTextBuilder();
			RebuildOptions opt = GetRebuildOptions();
			sb.Append("ALTER TABLE ");
			sb.Append(opt.QuoteIdentifier(origTableName));
			sb.Append(" RENAME TO ");
			sb.Append(opt.QuoteIdentifier(newTableName));
			string ret = sb.ToString();
			return ret;
		}

		public override bool SupportsRowLimit()
		{
			return true;
		}

		#pragma warning disable 1591
		protected internal override DbProvider CloneProvider()
		{
			return new PostgresDialect();
		}
		#pragma warning restore 1591

		public override Object ConvertParameterValue(Object value, DbType type)
		{
			return (value == null) ? null : (type == DbType.Boolean) ? ((value is bool) ? value : value.Equals(1)) : base.ConvertParameterValue(value, type);
		}

		public override string BuildSelectSql(SqlParser parser)
		{
		  SqlQueryStatement query = parser.GetSelect();
		  RebuildOptions opt = this.GetRebuildOptions();
		  SqlBuilder sqb = SqlBuilder.CreateBuilder("Sqlite");
		  sqb.SetBuildOptions(opt);

		  if (query != null && (query.GetLimit() > 0 || query.GetOffset() > 0))
		  {
			  string ret = "";

			  ret += sqb.Build(parser.GetStatement());

			  if (query.GetLimit() > 0)
			  {
				  ret += " LIMIT " + query.GetLimit() + " ";
			  }
			  if (query.GetOffset() > 0)
			  {
				  ret += " OFFSET " + query.GetOffset() + " ";
			  }
			  return ret;
		  }
		  else
		  {
			  string ret = sqb.Build(parser.GetStatement());
			  return ret;
		  }
		}

		public override bool UsesBacktickQuotes()
		{
			return false;
		}

		public override bool SupportsNVarChar()
		{
			return false;
		}

		public override bool SupportsUnsignedTypes()
		{
			return false;
		}

		#endregion
	}
}
