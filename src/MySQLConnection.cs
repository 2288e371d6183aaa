// The public connection of the provider over a ConnectionInfo.
using System;
using System.ComponentModel;
using System.Data;
using System.Data.Common;
using System.Drawing.Design;
using System.Windows.Forms;
using DataProvider;

namespace DataProvider
{
	public abstract class ProviderConnection : DbConnection
	{
		internal abstract BaseConnection t();
	}

	public class AboutMySQLConnectionTypeEditor : UITypeEditor
	{
		public override UITypeEditorEditStyle GetEditStyle(ITypeDescriptorContext context)
		{
			return UITypeEditorEditStyle.Modal;
		}

		public override object EditValue(ITypeDescriptorContext context, IServiceProvider provider, object value)
		{
			string url = "http://www.provider.example";
			if (Environment.OSVersion.Platform == PlatformID.Unix) global::System.Diagnostics.Process.Start("xdg-open", url); else global::System.Diagnostics.Process.Start(url);
			return value;
		}
	}
}

namespace System.Data.CData.MySQL
{
	public sealed class MySQLConnection : ProviderConnection, ICloneable
	{
		private static readonly string[][] SchemaQueries = {
			new[] { "Tables", "SELECT TABLE_CATALOG, TABLE_SCHEMA, TABLE_NAME, TABLE_TYPE FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_TYPE <> 'VIEW'", "TABLE_CATALOG", "TABLE_SCHEMA", "TABLE_NAME", "TABLE_TYPE" },
			new[] { "Columns", "SELECT TABLE_CATALOG, TABLE_SCHEMA, TABLE_NAME, COLUMN_NAME, ORDINAL_POSITION, COLUMN_DEFAULT, IS_NULLABLE, DATA_TYPE, CHARACTER_MAXIMUM_LENGTH, NUMERIC_PRECISION, NUMERIC_SCALE, DATETIME_PRECISION, CHARACTER_SET_NAME, COLUMN_TYPE, COLUMN_KEY, EXTRA, COLUMN_COMMENT FROM INFORMATION_SCHEMA.COLUMNS WHERE 1=1", "TABLE_CATALOG", "TABLE_SCHEMA", "TABLE_NAME", "COLUMN_NAME" },
			new[] { "Views", "SELECT TABLE_CATALOG, TABLE_SCHEMA, TABLE_NAME, CHECK_OPTION, IS_UPDATABLE, VIEW_DEFINITION FROM INFORMATION_SCHEMA.VIEWS WHERE 1=1", "TABLE_CATALOG", "TABLE_SCHEMA", "TABLE_NAME" },
			new[] { "ViewColumns", "SELECT c.TABLE_CATALOG, c.TABLE_SCHEMA, c.TABLE_NAME, c.TABLE_NAME AS VIEW_NAME, c.COLUMN_NAME, c.ORDINAL_POSITION, c.IS_NULLABLE, c.DATA_TYPE, c.CHARACTER_MAXIMUM_LENGTH, c.NUMERIC_PRECISION, c.NUMERIC_SCALE FROM INFORMATION_SCHEMA.COLUMNS c JOIN INFORMATION_SCHEMA.VIEWS v ON v.TABLE_SCHEMA = c.TABLE_SCHEMA AND v.TABLE_NAME = c.TABLE_NAME WHERE 1=1", "c.TABLE_CATALOG", "c.TABLE_SCHEMA", "c.TABLE_NAME", "c.COLUMN_NAME" },
			new[] { "Procedures", "SELECT SPECIFIC_NAME, ROUTINE_CATALOG, ROUTINE_SCHEMA, ROUTINE_NAME, ROUTINE_TYPE, DTD_IDENTIFIER, ROUTINE_DEFINITION, CREATED, LAST_ALTERED FROM INFORMATION_SCHEMA.ROUTINES WHERE 1=1", "ROUTINE_CATALOG", "ROUTINE_SCHEMA", "ROUTINE_NAME", "ROUTINE_TYPE" },
			new[] { "ProcedureParameters", "SELECT SPECIFIC_CATALOG, SPECIFIC_SCHEMA, SPECIFIC_NAME, ORDINAL_POSITION, PARAMETER_MODE, PARAMETER_NAME, DATA_TYPE, CHARACTER_MAXIMUM_LENGTH, NUMERIC_PRECISION, NUMERIC_SCALE, DTD_IDENTIFIER FROM INFORMATION_SCHEMA.PARAMETERS WHERE 1=1", "SPECIFIC_CATALOG", "SPECIFIC_SCHEMA", "SPECIFIC_NAME", "PARAMETER_NAME" },
			new[] { "Indexes", "SELECT DISTINCT TABLE_CATALOG, TABLE_SCHEMA, TABLE_NAME, INDEX_NAME, NON_UNIQUE = 0 AS IS_UNIQUE, INDEX_NAME = 'PRIMARY' AS IS_PRIMARY, INDEX_TYPE FROM INFORMATION_SCHEMA.STATISTICS WHERE 1=1", "TABLE_CATALOG", "TABLE_SCHEMA", "TABLE_NAME", "INDEX_NAME" },
			new[] { "IndexColumns", "SELECT TABLE_CATALOG, TABLE_SCHEMA, TABLE_NAME, INDEX_NAME, COLUMN_NAME, SEQ_IN_INDEX AS ORDINAL_POSITION, COLLATION AS SORT_ORDER FROM INFORMATION_SCHEMA.STATISTICS WHERE 1=1", "TABLE_CATALOG", "TABLE_SCHEMA", "TABLE_NAME", "INDEX_NAME", "COLUMN_NAME" },
			new[] { "ForeignKeys", "SELECT CONSTRAINT_CATALOG, CONSTRAINT_SCHEMA, CONSTRAINT_NAME, TABLE_CATALOG, TABLE_SCHEMA, TABLE_NAME, COLUMN_NAME, ORDINAL_POSITION, REFERENCED_TABLE_SCHEMA, REFERENCED_TABLE_NAME, REFERENCED_COLUMN_NAME FROM INFORMATION_SCHEMA.KEY_COLUMN_USAGE WHERE REFERENCED_TABLE_NAME IS NOT NULL", "TABLE_CATALOG", "TABLE_SCHEMA", "TABLE_NAME", "CONSTRAINT_NAME" }
		};

		private static readonly string[] ReservedWordList = ("ADD ALL ALTER ANALYZE AND AS ASC BETWEEN BIGINT BINARY BLOB BOTH BY CALL CASCADE CASE CHANGE CHAR CHARACTER CHECK COLLATE COLUMN CONDITION CONSTRAINT CONTINUE CONVERT CREATE CROSS CURRENT_DATE CURRENT_TIME CURRENT_TIMESTAMP CURRENT_USER CURSOR DATABASE DATABASES DECIMAL DECLARE DEFAULT DELETE DESC DESCRIBE DISTINCT DIV DOUBLE DROP ELSE ELSEIF EXISTS EXIT EXPLAIN FALSE FETCH FLOAT FOR FOREIGN FROM FULLTEXT GRANT GROUP HAVING IF IGNORE IN INDEX INNER INSERT INT INTEGER INTERVAL INTO IS JOIN KEY KEYS KILL LEADING LEAVE LEFT LIKE LIMIT LOCK LONG LOOP MATCH MOD NATURAL NOT NULL NUMERIC ON OPTION OR ORDER OUT OUTER PRECISION PRIMARY PROCEDURE READ REAL REFERENCES RENAME REPEAT REPLACE REQUIRE RESTRICT RETURN REVOKE RIGHT SCHEMA SELECT SET SHOW SMALLINT SQL TABLE THEN TO TRAILING TRIGGER TRUE UNION UNIQUE UNLOCK UNSIGNED UPDATE USAGE USE USING VALUES VARCHAR WHEN WHERE WHILE WITH WRITE XOR").Split(' ');

		private string connectionString = "";
		private BaseConnection connection;
		private ConnectionState state = ConnectionState.Closed;

		public MySQLConnection()
		{
		}

		public MySQLConnection(string connectionString)
		{
			ConnectionString = connectionString;
		}

		internal override BaseConnection t()
		{
			if (connection == null)
			{
				connection = ProviderHelpers.BuildConnectionProperties(connectionString);
			}
			return connection;
		}

		public override string ConnectionString
		{
			get { return connectionString; }
			set
			{
				if (state != ConnectionState.Closed)
				{
					throw new InvalidOperationException("The connection string cannot be changed while the connection is open.");
				}
				connectionString = value ?? "";
				connection = null;
			}
		}

		public override string Database
		{
			get { return Property("database"); }
		}

		public override string DataSource
		{
			get { return Property("server"); }
		}

		public override string ServerVersion
		{
			get { return GetProtocol().GetSession().GetVariable("version"); }
		}

		public override ConnectionState State
		{
			get { return state; }
		}

		private string Property(string name)
		{
			string value = t().GetConnectionProperty(name);
			return value ?? "";
		}

		public override void Open()
		{
			if (state == ConnectionState.Open)
			{
				throw new InvalidOperationException("The connection is already open.");
			}
			connection = null;
			t().Open();
			state = ConnectionState.Open;
			OnStateChange(new StateChangeEventArgs(ConnectionState.Closed, ConnectionState.Open));
		}

		public override void Close()
		{
			if (state == ConnectionState.Closed)
			{
				return;
			}
			try
			{
				connection.Close();
			}
			finally
			{
				connection = null;
				state = ConnectionState.Closed;
				OnStateChange(new StateChangeEventArgs(ConnectionState.Open, ConnectionState.Closed));
			}
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				Close();
			}
			base.Dispose(disposing);
		}

		internal BaseConnection GetOpenConnection()
		{
			if (state != ConnectionState.Open)
			{
				throw new InvalidOperationException("The connection is not open.");
			}
			return connection;
		}

		internal ProtocolConnection GetProtocol()
		{
			global::EvdeFen.Sql.IDataAccess access = GetOpenConnection().GetDataAccess();
			while (access is SqlDataAccessBase || access is DataAccessNode) // script, OAuth and enhanced-SQL layers
				access = access is DataAccessNode ? ((DataAccessNode)access).InnerAccess : ((SqlDataAccessBase)access).InnerAccess;
			return ((MySqlDataContext)access).GetProtocol();
		}

		public override void ChangeDatabase(string databaseName)
		{
			ProtocolConnection protocol = GetProtocol();
			new ProviderCommand("USE `" + databaseName.Replace("`", "``") + "`", 1, protocol).ExecuteNonQuery();
			protocol.ApplyOption("database", databaseName);
			connection.StoreConnectionProperty("database", databaseName);
		}

		public new MySQLTransaction BeginTransaction()
		{
			return (MySQLTransaction)BeginDbTransaction(IsolationLevel.Unspecified);
		}

		public new MySQLTransaction BeginTransaction(IsolationLevel isolationLevel)
		{
			return (MySQLTransaction)BeginDbTransaction(isolationLevel);
		}

		protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel)
		{
			BaseConnection conn = GetOpenConnection();
			if (isolationLevel != IsolationLevel.Unspecified)
			{
				conn.SetIsolationLevel((int)isolationLevel);
			}
			conn.BeginTransaction();
			return new MySQLTransaction(this, isolationLevel);
		}

		internal void CommitTransaction()
		{
			GetOpenConnection().CommitTransaction();
		}

		internal void RollbackTransaction()
		{
			GetOpenConnection().RollbackTransaction();
		}

		public new MySQLCommand CreateCommand()
		{
			return new MySQLCommand("", this);
		}

		protected override DbCommand CreateDbCommand()
		{
			return CreateCommand();
		}

		protected override DbProviderFactory DbProviderFactory
		{
			get { return MySQLProviderFactory.Instance; }
		}

		public object Clone()
		{
			return new MySQLConnection(connectionString);
		}

		public override DataTable GetSchema()
		{
			return GetSchema(MetaDataCollectionNames.MetaDataCollections, null);
		}

		public override DataTable GetSchema(string collectionName)
		{
			return GetSchema(collectionName, null);
		}

		public override DataTable GetSchema(string collectionName, string[] restrictions)
		{
			DataTable table = new DataTable(collectionName);
			if (Is(collectionName, MetaDataCollectionNames.MetaDataCollections))
			{
				table.Columns.Add("CollectionName", typeof(string));
				table.Columns.Add("NumberOfRestrictions", typeof(int));
				table.Columns.Add("NumberOfIdentifierParts", typeof(int));
				foreach (string name in new[] { "MetaDataCollections", "DataSourceInformation", "DataTypes", "ReservedWords", "Restrictions", "ConnectionProperties" })
				{
					table.Rows.Add(name, 0, 0);
				}
				foreach (string[] q in SchemaQueries)
				{
					table.Rows.Add(q[0], q.Length - 2, q.Length - 2);
				}
				return table;
			}
			if (Is(collectionName, MetaDataCollectionNames.Restrictions))
			{
				table.Columns.Add("CollectionName", typeof(string));
				table.Columns.Add("RestrictionName", typeof(string));
				table.Columns.Add("RestrictionDefault", typeof(string));
				table.Columns.Add("RestrictionNumber", typeof(int));
				foreach (string[] q in SchemaQueries)
				{
					for (int i = 2; i < q.Length; i++)
					{
						string name = q[i].Substring(q[i].IndexOf('.') + 1);
						table.Rows.Add(q[0], name, name, i - 1);
					}
				}
				return table;
			}
			if (Is(collectionName, MetaDataCollectionNames.ConnectionProperties))
			{
				table.Columns.Add("Name", typeof(string));
				table.Columns.Add("Value", typeof(string));
				foreach (string name in t().ListConnectionPropertyNames())
				{
					table.Rows.Add(name, Is(name, "password") ? "" : t().GetConnectionProperty(name));
				}
				return table;
			}
			if (Is(collectionName, MetaDataCollectionNames.ReservedWords))
			{
				table.Columns.Add("ReservedWord", typeof(string));
				foreach (string word in ReservedWordList)
				{
					table.Rows.Add(word);
				}
				return table;
			}
			if (Is(collectionName, MetaDataCollectionNames.DataSourceInformation))
			{
				string[] names = { "CompositeIdentifierSeparatorPattern", "DataSourceProductName", "DataSourceProductVersion", "DataSourceProductVersionNormalized", "GroupByBehavior", "IdentifierPattern", "IdentifierCase", "OrderByColumnsInSelect", "ParameterMarkerFormat", "ParameterMarkerPattern", "ParameterNameMaxLength", "ParameterNamePattern", "QuotedIdentifierPattern", "QuotedIdentifierCase", "StatementSeparatorPattern", "StringLiteralPattern", "SupportedJoinOperators", "IdentifierOpenQuote", "IdentifierCloseQuote" };
				object[] values = { "\\.", "MySQL", ServerVersion, ServerVersion, GroupByBehavior.Unrelated, "(^\\[\\p{Lo}\\p{Lu}\\p{Ll}_@#][\\p{Lo}\\p{Lu}\\p{Ll}\\p{Nd}@$#_]*$)|(^\\[[^\\]\\0]|\\]\\]+\\]$)|(^\\\"[^\\\"\\0]|\\\"\\\"+\\\"$)", IdentifierCase.Insensitive, false, "{0}", "@[\\p{Lo}\\p{Lu}\\p{Ll}\\p{Lm}_@#][\\p{Lo}\\p{Lu}\\p{Ll}\\p{Lm}\\p{Nd}\\uff3f_@#\\$]*(?=\\s+|$)", 128, "^[\\p{Lo}\\p{Lu}\\p{Ll}\\p{Lm}_@#][\\p{Lo}\\p{Lu}\\p{Ll}\\p{Lm}\\p{Nd}\\uff3f_@#\\$]*(?=\\s+|$)", "(([^`]|``)*)", IdentifierCase.Insensitive, ";", "'(([^']|'')*)'", (int)(SupportedJoinOperators.Inner | SupportedJoinOperators.LeftOuter | SupportedJoinOperators.RightOuter), "`", "`" };
				for (int i = 0; i < names.Length; i++)
				{
					table.Columns.Add(names[i], values[i] == null ? typeof(string) : values[i].GetType());
				}
				table.Rows.Add(values);
				return table;
			}
			if (Is(collectionName, MetaDataCollectionNames.DataTypes))
			{
				table.Columns.Add("TypeName", typeof(string));
				table.Columns.Add("ProviderDbType", typeof(int));
				table.Columns.Add("ColumnSize", typeof(long));
				table.Columns.Add("DataType", typeof(string));
				table.Columns.Add("IsAutoIncrementable", typeof(bool));
				table.Columns.Add("IsFixedLength", typeof(bool));
				table.Columns.Add("IsNullable", typeof(bool));
				table.Columns.Add("IsUnsigned", typeof(bool));
				foreach (int code in new[] { 1, 2, 3, 5, 6, 7, 8, 10, 11, 12, 15, 16, 17 })
				{
					int[] size = SchemaDefinitions.GetColumnDimensions(code, "0", "0");
					bool integer = code == 2 || code == 10 || code == 11 || code == 12;
					table.Rows.Add(SchemaDefinitions.GetSqlTypeName(code, ""), code, (long)size[0], SchemaDefinitions.GetClrType(code).FullName, integer, code != 16 && code != 1, true, code == 2);
				}
				return table;
			}
			if (Is(collectionName, "Tables") && (t().GetBooleanProperty("cachemetadata", false) || !string.IsNullOrEmpty(t().GetConnectionProperty("location"))))
			{
				// Cache Metadata / Location: the table list comes from sys_tables
				string name = restrictions != null && restrictions.Length > 2 ? restrictions[2] : null;
				using (MySQLCommand cmd = new MySQLCommand("SELECT TABLE_CAT, TABLE_SCHEM, TABLE_NAME, TABLE_TYPE FROM sys_tables" + (name == null ? "" : " WHERE TABLE_NAME = '" + name.Replace("'", "''") + "'"), this))
				using (DbDataReader reader = cmd.ExecuteReader())
				{
					table.Load(reader);
				}
				table.Columns[0].ColumnName = "TABLE_CATALOG";
				table.Columns[1].ColumnName = "TABLE_SCHEMA";
				return table;
			}
			foreach (string[] q in SchemaQueries)
			{
				if (Is(collectionName, q[0]))
				{
					return QuerySchema(q, restrictions);
				}
			}
			throw new ArgumentException("The requested collection (" + collectionName + ") is not defined.");
		}

		private static bool Is(string a, string b)
		{
			return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
		}

		private DataTable QuerySchema(string[] q, string[] restrictions)
		{
			System.Text.StringBuilder sql = new System.Text.StringBuilder(q[1]);
			bool schemaGiven = false;
			for (int i = 2; i < q.Length; i++)
			{
				string value = restrictions != null && restrictions.Length > i - 2 ? restrictions[i - 2] : null;
				if (value != null)
				{
					sql.Append(" AND ").Append(q[i]).Append(" = '").Append(value.Replace("\\", "\\\\").Replace("'", "''")).Append("'");
					schemaGiven |= i == 3;
				}
			}
			if (!schemaGiven)
			{
				sql.Append(" AND ").Append(q[3]).Append(" = COALESCE(DATABASE(), ").Append(q[3]).Append(")");
			}
			MySqlResultSet rs = new ProviderCommand(sql.ToString(), 1, GetProtocol()).ExecuteReader();
			return SchemaDefinitions.ReadDataTable(rs, q[0]);
		}
	}
}
