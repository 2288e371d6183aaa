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
	/// <summary>
	/// Abstract base that adds t(), which returns the BaseConnection behind a public connection;
	/// MySQLConnection implements it by building that object lazily.
	/// </summary>
	public abstract class ProviderConnection : DbConnection
	{
		internal abstract BaseConnection t();
	}

	/// <summary>
	/// Design-time editor: GetEditStyle reports Modal, so a property grid shows a button, and
	/// EditValue opens a link instead of editing the value.
	/// </summary>
	public class AboutMySQLConnectionTypeEditor : UITypeEditor
	{
		public override UITypeEditorEditStyle GetEditStyle(ITypeDescriptorContext context)
		{
			return UITypeEditorEditStyle.Modal;
		}

		/// <summary>
		/// The incoming value is returned unchanged, so the edited property never changes; on Unix
		/// the link is handed to xdg-open, elsewhere straight to Process.Start.
		/// </summary>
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
	/// <summary>
	/// Holds the connection string, a lazily built BaseConnection and its own state flag; commands,
	/// transactions and schema reads all pass through GetOpenConnection, so Open must come first.
	/// </summary>
	public sealed class MySQLConnection : ProviderConnection, ICloneable
	{
		// Each collection answered by a sys_* table: name, sys_* table, its ColumnDescriptors, the sys_* filter, the restriction columns.
		private static readonly object[][] SchemaCollections = {
			new object[] { "Tables", "sys_tables", SchemaDefinitions.tableSchemaColumns, null, "TABLE_CAT", "TABLE_SCHEM", "TABLE_NAME" },
			new object[] { "Columns", "sys_tablecolumns", SchemaDefinitions.columnSchemaMappedColumns, null, "TABLE_CAT", "TABLE_SCHEM", "TABLE_NAME", "COLUMN_NAME" },
			new object[] { "Views", "sys_views", SchemaDefinitions.viewSchemaColumns, null, "TABLE_CAT", "TABLE_SCHEM", "TABLE_NAME" },
			new object[] { "ViewColumns", "sys_viewcolumns", SchemaDefinitions.viewColumnSchemaColumns, null, "TABLE_CAT", "TABLE_SCHEM", "TABLE_NAME", "COLUMN_NAME" },
			new object[] { "Procedures", "sys_procedures", SchemaDefinitions.procedureSchemaColumns, null, "PROCEDURE_CAT", "PROCEDURE_SCHEM", "PROCEDURE_NAME" },
			new object[] { "ProcedureParameters", "sys_procedureparameters", SchemaDefinitions.procedureParameterColumns, null, "PROCEDURE_CAT", "PROCEDURE_SCHEM", "PROCEDURE_NAME", "COLUMN_NAME" },
			new object[] { "Indexes", "sys_keycolumns", SchemaDefinitions.primaryKeyColumns, "IS_KEY = true", "TABLE_CAT", "TABLE_SCHEM", "TABLE_NAME" },
			new object[] { "IndexColumns", "sys_keycolumns", SchemaDefinitions.primaryKeyIndexColumns, "IS_KEY = true", "TABLE_CAT", "TABLE_SCHEM", "TABLE_NAME", "COLUMN_NAME" },
			new object[] { "ForeignKeys", "sys_keycolumns", SchemaDefinitions.foreignKeyColumns, "IS_FOREIGNKEY = true", "TABLE_CAT", "TABLE_SCHEM", "TABLE_NAME" }
		};

		/// <summary>
		/// Split on single spaces, giving one ReservedWords row per word; a new word only needs a
		/// space before it, and a double space would add an empty entry.
		/// </summary>
		private static readonly string[] ReservedWordList = ("ADD ALL ALTER ANALYZE AND AS ASC BETWEEN BIGINT BINARY BLOB BOTH BY CALL CASCADE CASE CHANGE CHAR CHARACTER CHECK COLLATE COLUMN CONDITION CONSTRAINT CONTINUE CONVERT CREATE CROSS CURRENT_DATE CURRENT_TIME CURRENT_TIMESTAMP CURRENT_USER CURSOR DATABASE DATABASES DECIMAL DECLARE DEFAULT DELETE DESC DESCRIBE DISTINCT DIV DOUBLE DROP ELSE ELSEIF EXISTS EXIT EXPLAIN FALSE FETCH FLOAT FOR FOREIGN FROM FULLTEXT GRANT GROUP HAVING IF IGNORE IN INDEX INNER INSERT INT INTEGER INTERVAL INTO IS JOIN KEY KEYS KILL LEADING LEAVE LEFT LIKE LIMIT LOCK LONG LOOP MATCH MOD NATURAL NOT NULL NUMERIC ON OPTION OR ORDER OUT OUTER PRECISION PRIMARY PROCEDURE READ REAL REFERENCES RENAME REPEAT REPLACE REQUIRE RESTRICT RETURN REVOKE RIGHT SCHEMA SELECT SET SHOW SMALLINT SQL TABLE THEN TO TRAILING TRIGGER TRUE UNION UNIQUE UNLOCK UNSIGNED UPDATE USAGE USE USING VALUES VARCHAR WHEN WHERE WHILE WITH WRITE XOR").Split(' ');

		/// <summary>
		/// Never null, because the setter turns null into "", so t() always passes a string to
		/// BuildConnectionProperties.
		/// </summary>
		private string connectionString = "";
		/// <summary>
		/// Built on demand by t() and set back to null when the string changes, on Open and on
		/// Close, so each Open starts from a freshly parsed BaseConnection.
		/// </summary>
		private BaseConnection connection;
		/// <summary>
		/// Kept here rather than read from BaseConnection; only Open and Close change it, and each
		/// raises StateChange.
		/// </summary>
		private ConnectionState state = ConnectionState.Closed;

		public MySQLConnection()
		{
		}

		/// <summary>
		/// Goes through the ConnectionString setter, so a null argument becomes "".
		/// </summary>
		public MySQLConnection(string connectionString)
		{
			ConnectionString = connectionString;
		}

		/// <summary>
		/// While closed, property reads such as Database build a BaseConnection from the string
		/// without opening it; later calls reuse it until the field is reset.
		/// </summary>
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
				// Changing the string while open would leave the open session out of step with
				// connectionString.
				if (state != ConnectionState.Closed)
				{
					throw new InvalidOperationException("The connection string cannot be changed while the connection is open.");
				}
				connectionString = value ?? "";
				// Dropping the parsed object makes the next t() parse the new string.
				connection = null;
			}
		}

		public override string Database
		{
			// While closed this reads the parsed string; after ChangeDatabase it reads the stored
			// new name.
			get { return Property("database"); }
		}

		public override string DataSource
		{
			get { return Property("server"); }
		}

		public override string ServerVersion
		{
			// Needs an open connection, because GetProtocol throws InvalidOperationException when
			// closed; the result is the server's "version" session variable.
			get { return GetProtocol().GetSession().GetVariable("version"); }
		}

		public override ConnectionState State
		{
			get { return state; }
		}

		/// <summary>
		/// A missing property comes back as "" rather than null.
		/// </summary>
		private string Property(string name)
		{
			string value = t().GetConnectionProperty(name);
			return value ?? "";
		}

		public override void Open()
		{
			// A second Open throws instead of reopening, but a closed connection may be opened
			// again.
			if (state == ConnectionState.Open)
			{
				throw new InvalidOperationException("The connection is already open.");
			}
			// Discards any BaseConnection built while closed so the current string is parsed
			// again; if t().Open() throws, state stays Closed and no event fires.
			connection = null;
			t().Open();
			state = ConnectionState.Open;
			OnStateChange(new StateChangeEventArgs(ConnectionState.Closed, ConnectionState.Open));
		}

		public override void Close()
		{
			// Closing twice, or closing a connection that was never opened, does nothing.
			if (state == ConnectionState.Closed)
			{
				return;
			}
			try
			{
				// Through finally the object ends Closed with no BaseConnection and the event
				// fires even when Close throws; the exception still propagates afterwards.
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
			// Close runs only on an explicit Dispose, not on the finalizer path.
			if (disposing)
			{
				Close();
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// Common gate for commands, transactions and schema reads; it returns the BaseConnection
		/// that Open created.
		/// </summary>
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
			// Access layers wrap one another; the loop unwraps DataAccessNode and
			// SqlDataAccessBase through InnerAccess until neither matches, and the innermost is
			// cast to MySqlDataContext, which throws InvalidCastException for any other type.
			global::EvdeFen.Sql.IDataAccess access = GetOpenConnection().GetDataAccess();
			while (access is SqlDataAccessBase || access is DataAccessNode) // script, OAuth and enhanced-SQL layers
				access = access is DataAccessNode ? ((DataAccessNode)access).InnerAccess : ((SqlDataAccessBase)access).InnerAccess;
			return ((MySqlDataContext)access).GetProtocol();
		}

		public override void ChangeDatabase(string databaseName)
		{
			ProtocolConnection protocol = GetProtocol();
			// Backticks are doubled so the name stays one quoted identifier, e.g. a`b becomes
			// `a``b`.
			new ProviderCommand("USE `" + databaseName.Replace("`", "``") + "`", 1, protocol).ExecuteNonQuery();
			// Only after USE succeeds are the protocol option and the stored property updated, so
			// Database then reports the new name; if USE throws, neither changes.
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
			// Unspecified keeps the session's current level; any other value is passed as its
			// IsolationLevel integer before the transaction begins.
			if (isolationLevel != IsolationLevel.Unspecified)
			{
				conn.SetIsolationLevel((int)isolationLevel);
			}
			conn.BeginTransaction();
			// The transaction keeps this connection and calls back into CommitTransaction or
			// RollbackTransaction, which both require it to still be open.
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

		/// <summary>
		/// Only the connection string is copied; the clone starts Closed with its own
		/// BaseConnection and shares no session or transaction.
		/// </summary>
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
			DataTable table;
			// Names are matched case-insensitively; built-in collections are checked first, then
			// SchemaCollections, and an unknown name throws ArgumentException.
			if (Is(collectionName, MetaDataCollectionNames.MetaDataCollections))
			{
				table = NewTable(collectionName, SchemaDefinitions.dataSourceInfoColumns);
				// Built-in collections take no restrictions, hence 0 in both count columns.
				foreach (string name in new[] { "MetaDataCollections", "DataSourceInformation", "DataTypes", "ReservedWords", "Restrictions", "ConnectionProperties" })
				{
					table.Rows.Add(name, 0, 0);
				}
				foreach (object[] q in SchemaCollections)
				{
					// The count is the entry length minus its four fixed fields, e.g. Tables has 7
					// entries, giving 3 restrictions.
					table.Rows.Add(q[0], q.Length - 4, q.Length - 4);
				}
				return table;
			}
			if (Is(collectionName, MetaDataCollectionNames.Restrictions))
			{
				table = NewTable(collectionName, SchemaDefinitions.restrictionColumns);
				foreach (object[] q in SchemaCollections)
				{
					// Each restriction alias must match the Alias of a descriptor in that
					// collection, whose Name is reported; i - 3 gives the 1-based position.
					for (int i = 4; i < q.Length; i++)
					{
						string name = Array.Find((ColumnDescriptor[])q[2], d => d.Alias == (string)q[i]).Name;
						table.Rows.Add(q[0], name, name, i - 3);
					}
				}
				return table;
			}
			if (Is(collectionName, MetaDataCollectionNames.ConnectionProperties))
			{
				// Same four-field shape as a SchemaCollections entry but with no alias columns, so
				// QuerySchema adds no filter.
				return QuerySchema(new object[] { collectionName, "sys_connection_props", SchemaDefinitions.metaCollectionColumns, null }, null);
			}
			if (Is(collectionName, MetaDataCollectionNames.ReservedWords))
			{
				table = NewTable(collectionName, SchemaDefinitions.reservedWordColumns);
				foreach (string word in ReservedWordList)
				{
					table.Rows.Add(word);
				}
				return table;
			}
			if (Is(collectionName, MetaDataCollectionNames.DataSourceInformation))
			{
				table = new DataTable(collectionName);
				string[] names = { "CompositeIdentifierSeparatorPattern", "DataSourceProductName", "DataSourceProductVersion", "DataSourceProductVersionNormalized", "GroupByBehavior", "IdentifierPattern", "IdentifierCase", "OrderByColumnsInSelect", "ParameterMarkerFormat", "ParameterMarkerPattern", "ParameterNameMaxLength", "ParameterNamePattern", "QuotedIdentifierPattern", "QuotedIdentifierCase", "StatementSeparatorPattern", "StringLiteralPattern", "SupportedJoinOperators", "IdentifierOpenQuote", "IdentifierCloseQuote" };
				// Values pair with names by index, so both arrays must keep the same length and
				// order; each column's type comes from its value, and ServerVersion needs an open
				// connection.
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
				table = NewTable(collectionName, SchemaDefinitions.dataTypeColumns);
				// Each code gives one row: 2, 10, 11 and 12 are marked integer; 1 and 16 format as
				// name({0}) with a length; 7 formats as name({0},{1}) with precision and scale; 5,
				// 6, 16 and 17 get quote marks.
				foreach (int code in new[] { 1, 2, 3, 5, 6, 7, 8, 10, 11, 12, 15, 16, 17 })
				{
					int[] size = SchemaDefinitions.GetColumnDimensions(code, null, null);
					string name = SchemaDefinitions.GetSqlTypeName(code, "");
					bool integer = code == 2 || code == 10 || code == 11 || code == 12;
					bool sized = code == 16 || code == 1;
					bool quoted = code == 16 || code == 5 || code == 6 || code == 17;
					// Argument order must follow SchemaDefinitions.dataTypeColumns column by
					// column.
					table.Rows.Add(name, code, size[0], sized ? name + "({0})" : code == 7 ? name + "({0},{1})" : name, sized ? "length" : code == 7 ? "precision,scale" : null, SchemaDefinitions.GetClrType(code).FullName,
						integer, true, false, false, !sized, false, true, false, true, true, code == 16, code == 2, quoted ? "'" : null, quoted ? "'" : null, code == 7 ? (object)size[0] : null, code == 7 ? (object)0 : null);
				}
				return table;
			}
			// Any other name is looked up in SchemaCollections and answered by QuerySchema with
			// the caller's restrictions.
			foreach (object[] q in SchemaCollections)
			{
				if (Is(collectionName, (string)q[0]))
				{
					return QuerySchema(q, restrictions);
				}
			}
			throw new ArgumentException("The requested collection (" + collectionName + ") is not defined.");
		}

		private static bool Is(string a, string b)
		{
			// Ordinal and case-insensitive; two nulls compare equal.
			return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
		}

		private static DataTable NewTable(string name, ColumnDescriptor[] columns)
		{
			DataTable table = new DataTable(name);
			foreach (ColumnDescriptor d in columns)
			{
				// The column type comes from the descriptor's Precision through GetClrType.
				table.Columns.Add(d.Name, SchemaDefinitions.GetClrType(d.Precision));
			}
			return table;
		}

		// Reads the collection's sys_* table through the engine (server, scripts, Cache Metadata, Offline) and maps its rows by the ColumnDescriptors.
		private DataTable QuerySchema(object[] q, string[] restrictions)
		{
			ColumnDescriptor[] columns = (ColumnDescriptor[])q[2];
			// Starts from the entry's fixed filter; a null filter leaves the builder empty.
			System.Text.StringBuilder where = new System.Text.StringBuilder((string)q[3]);
			for (int i = 4; i < q.Length; i++)
			{
				// Restrictions match the alias fields by position from entry 4 on, and null or
				// missing ones add no filter while extra ones are ignored; quotes are doubled,
				// e.g. Indexes with {null, null, "o'k"} gives IS_KEY = true AND TABLE_NAME =
				// 'o''k'.
				string value = restrictions != null && restrictions.Length > i - 4 ? restrictions[i - 4] : null;
				if (value != null)
				{
					where.Append(where.Length == 0 ? "" : " AND ").Append(q[i]).Append(" = '").Append(value.Replace("'", "''")).Append("'");
				}
			}
			// sys_* column names are quoted (sys_connection_props has VALUES and DEFAULT); constants and formulas stay as written
			string[] select = Array.ConvertAll(columns, d => Text.RegularExpressions.Regex.IsMatch(d.Alias, "^[A-Za-z_]\\w*$") && !Is(d.Alias, "TRUE") && !Is(d.Alias, "FALSE") ? "`" + d.Alias + "`" : d.Alias);
			// Throws unless the connection is open.
			BaseConnection conn = GetOpenConnection();
			// Rows come from the filtered SELECT *; the separately parsed SELECT over the
			// descriptor aliases is visited by ColumnMetadataVisitor, then paired with those rows
			// by ResultSetWrapper for ReadDataTable.
			global::EvdeFen.Sql.IResultSet rs = ProviderHelpers.ExecuteQuery(conn, "SELECT * FROM " + q[1] + (where.Length == 0 ? "" : " WHERE " + where), new ExpressionList<global::EvdeFen.Sql.QueryParameter>(), 1);
			global::EvdeFen.Sql.SqlParser parser = global::EvdeFen.Sql.SqlParser.Parse("SELECT " + string.Join(", ", select) + " FROM " + q[1]);
			parser.GetStatement().Accept(new ColumnMetadataVisitor(conn, columns));
			DataTable table = SchemaDefinitions.ReadDataTable(new ResultSetWrapper(rs, parser.GetStatement(), conn), (string)q[0]);
			// sys_keycolumns has a row per key column: Indexes lists each index once
			return Is((string)q[0], "Indexes") ? table.DefaultView.ToTable(true, Array.ConvertAll(columns, d => d.Name)) : table;
		}
	}
}
