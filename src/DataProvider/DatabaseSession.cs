using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;

using EvdeFen.Sql;

namespace DataProvider
{
	/// <summary>
	/// A class that wraps an ADO.NET connection and is used to prepare and
	/// execute SQL statements and stored procedures, manage transactions
	/// and read the returned results.
	/// </summary>
	internal class DatabaseSession  
	{
		#region Public Members
		
		#region DbType constants

		/// <summary>
		/// The generic DbType constant for the SQL string data type.
		/// </summary>
		public static DbType StringType = DbType.String;
		/// <summary>
		/// The generic DbType constant for the SQL integer data type.
		/// </summary>
		public static DbType IntType = DbType.Int32;
		/// <summary>
		/// The generic DbType constant for the SQL double data type.
		/// </summary>
		public static DbType DoubleType = DbType.Double;
		/// <summary>
		/// The generic DbType constant for the SQL long data type.
		/// </summary>
		public static DbType LongType = DbType.Int64;
		/// <summary>
		/// The generic DbType constant for the SQL datetime data type.
		/// </summary>
		public static DbType DateTimeType = DbType.DateTime;
		/// <summary>
		/// The generic DbType constant for the SQL decimal data type.
		/// </summary>
		public static DbType DecimalType = DbType.Decimal;
		/// <summary>
		/// The generic DbType constant for the SQL time data type.
		/// </summary>
		public static DbType TimeType = DbType.Time;

		#endregion

		private DbConnection connection;
		private DbDataReader reader;
		private int affectedCount;
		private DbCommand command;
		private ProviderOptions2 providerOptions;
		private DbProvider provider;
		private string connectionString;
		private string clientName;
		private CommandBehavior commandBehavior;
	  
		public DatabaseSession(String clientName, String connectString, ProviderOptions2 m) 
			: this(clientName, connectString, CacheDbType.DataIntegrity, m)
		{ 
		}

		private ExpressionList<QueryParameter2> parameters = new ExpressionList<QueryParameter2>();
		private bool externalCommand = false;
		private DbTransaction transaction = null;

		/// <summary>
		/// A constructor that facilitates the connection to the database
		/// determined by a client provider clientName and a connection string.
		/// </summary>
		/// <param name="clientName">A string containing the ADO.NET provider clientName.</param>
		/// <param name="connectString">A string containing the connection string used by the ADO.NET provider to connect with a database.</param>
		public DatabaseSession(String clientName, String connectString, CacheDbType options, ProviderOptions2 conn)
		{
			if (connectString == null)
			{
				throw new System.InvalidOperationException(ErrorFactory3.Format("Connection string cannot be null.", new object[]{}));
			}
			this.connectionString = connectString;
			this.clientName = clientName;
			if (clientName == null || clientName.Length < 1) 
			{
				clientName = "Community.CsharpSqlite.SQLiteClient.SqliteConnection";
			}
			provider = DbProvider.FindProvider(clientName);
			if (provider == null) 
			{
				provider = DbProvider.FromProviderKind(options);
				provider.SetProviderName(clientName);
			}
			providerOptions = conn;
		}

		/// <summary>
		/// A method that returns the connection string used by the ADO.NET provider 
		/// to connect with the currently connected database, or the one to which no 
		/// connection was made.
		/// </summary>
		public string ConnectionString2()
		{
			return this.connectionString;
		}

		/// <summary>
		/// A method that checks the state of the ADO.NET provider against a closed
		/// state.
		/// </summary>
		public bool IsClosed()
		{
			return this.connection == null || this.connection.State == ConnectionState.Closed;					
		}
		
		/// <summary>
		/// A method that facilitates the connection the database, and sets
		/// any default command behavior that is appropriate for the database. </summary>
		public void Open()
		{		
			if (!IsClosed())
			{
				return;
			}			
			
			this.connection = provider.CreateConnection2(this.connectionString);			
			if (this.connection.State == ConnectionState.Closed)
			{
				this.connection.Open();
			}

			ApplySqlitePragmas();
		}

		/// <summary>
		/// A method that sets connection parameters for SQLite that increase
		/// execution speed.
		/// </summary>
		private void ApplySqlitePragmas()
		{		
			if (provider != null && provider is SqliteDialect)
			{
				try
				{
					ExecutePragma("PRAGMA journal_mode = OFF;");
					ExecutePragma("PRAGMA synchronous = OFF;");
					ExecutePragma("PRAGMA auto_vacuum = 1;");
					ExecutePragma("PRAGMA count_changes = 0;");
				}
				catch (Exception)
				{
				}
			}
		}

		private void ExecutePragma(String s)
		{
			this.Prepare(s, false);
			this.ExecuteNonQuery();
		}
		
		/// <summary>
		/// A method that set whether a transaction should be automatically committed
		/// after each query.</summary>
		/// <param name="a">A boolean indicating whether a transaction should be
		/// automatically committed after each query.</param>
		public void SetAutoCommit(bool a)
		{
			if (!a)
			{
				BeginTransaction();
			}
		}
		
		/// <summary>
		/// A method used to commit the current transaction.
		/// </summary>
		public void Commit()
		{		
			CloseReader();		
			if (transaction != null) 
			{
				transaction.Commit();
				transaction = null;
			}
		}
		
		/// <summary>
		/// A method used to roll back the current transaction.
		/// </summary>
		public void Rollback()
		{		
			CloseReader();		
			if (transaction != null)
			{
				transaction.Rollback();
				transaction = null;
			}
		}

		/// <summary>
		/// A method that facilitates starting a new transaction.
		/// </summary>
		private void BeginTransaction()
		{
			this.EnsureOpen();
			transaction = this.connection.BeginTransaction();
		}

		/// <summary>
		/// A method that sets the command behavior to use during SQL execution.
		/// </summary>
		/// <param name="a">A CommandBehavior value that can be defined
		/// to direct the execution of  a Transact-SQL statement.</param>
		public void SetCommandBehavior(CommandBehavior a)
		{
			this.commandBehavior = a;
		}

		/// <summary>
		/// A method used to close the curent database.
		/// </summary>
		public void Close()
		{		
			CloseReader();		
			try
			{
				if (command != null)
				{
					command.Dispose();
					command = null;
				}
			}
			catch (Exception)
			{
			}
			
			try
			{
				if (this.connection != null)
				{
					this.connection.Close();
					this.connection.Dispose();
					this.connection = null;
				}
			}
			catch (Exception)
			{
			}
			
			try
			{
				if (transaction != null)
				{
					transaction.Dispose();
				}
			}
			catch (Exception)
			{
			}
			transaction = null;
		}
		
		/// <summary>
		/// A method used to reset member fields.
		/// </summary>
		private void Reset()
		{		
			this.EnsureOpen();			
			CloseReader();
			parameters.Clear();
			affectedCount = -1;
			this.commandBehavior = CommandBehavior.Default;			
			if (command != null && !externalCommand)
			{
				try
				{
					command.Dispose();
				}
				catch (Exception)
				{
				}
			}
		}

		/// <summary>
		/// A method used to clear/free the current statement and
		/// prepare a new one.
		/// </summary>
		/// <param name="sql">A text statement.</param>
		/// <param name="a">A boolean determining whether to prepare
		/// the statement.</param>
		public void Prepare(String sql, bool a)
		{
			Reset();
			command = this.CreateCommand(sql, a);
			externalCommand = false;
		}

		/// <summary>
		/// A method used to clear/free the current statement and
		/// prepare a stored procedure.
		/// </summary>
		/// <param name="a">A text representation of a procedure.</param>
		public void PrepareStoredProcedure(String a)
		{
			Reset();
			command = this.CreateCommand(a, false);
			command.CommandType = CommandType.StoredProcedure;
			externalCommand = false;
		}
		
		/// <summary>
		/// A method used to clear/free the current statement and
		/// prepare an IDbCommand object.
		/// </summary>
		/// <param name="a">An IDbCommand.</param>
		public void SetCommand(DbCommand a)
		{
			Reset();
			command = a;
			externalCommand = true;
		}

		/// <summary>
		/// A method that creates a new IDbCommand based on the connection.
		/// </summary>
		/// <param name="sql">A text statement.</param>
		/// <param name="a">A boolean value indicating whether to prepare the text.</param>
		/// <returns>A reference to IDbCommand.</returns>
		public DbCommand CreateCommand(String sql, bool a)
		{
			DbCommand ret = null;
			ret = this.connection.CreateCommand();
			ret.CommandTimeout = providerOptions.GetTimeout();
			ret.CommandText = sql;
			return ret;
		}
		
		/// <summary>
		/// A method that closes the current result set.
		/// </summary>
		public void CloseReader()
		{
			try
			{
				if (reader != null)
				{
					reader.Close();
				}
			}
			catch (System.Exception)
			{
			}
			finally
			{
				reader = null;
			}
		}

		/// <summary>
		/// A method used to execute a query that returns no values.
		/// </summary>
		public void ExecuteNonQuery()
		{
			Execute(false);
		}

		/// <summary>
		/// A method used to execute a query that returns a resultset.
		/// </summary>
		public void ExecuteQuery()
		{
			Execute(true);
		}

		/// <summary>
		/// A method that adds a prepared statement object's parameter 
		/// collection a collection value type.
		/// </summary>
		/// <param name="type">The column data type, if it has been declared.</param>
		/// <param name="value">The value for an input parameter.</param>
		public void AddParameter(DbType type, Object value)
		{
			parameters.Add(new QueryParameter2(type, value));
		}

		/// <summary>
		/// A method that adds a prepared statement object's parameter 
		/// collection a collection value type.
		/// </summary>
		/// <param name="a">A reference to SQLCollectionValue.</param>
		public void AddParameterObject(QueryParameter2 a)
		{
			parameters.Add(a);
		}

		/// <summary>
		/// A method that returns the results of an executed SqlCommand
		/// object.
		/// </summary>
		/// <returns>A reference to IDataReader.</returns>
		public IDataReader GetReader()
		{
			EnsureReader();
			IDataReader ret = reader;
			return ret;
		}

		#endregion

		#region Private Members

		internal DbProvider GetDialect()
		{
			return provider;
		}

		public string GetParameterPrefix()
		{
			return provider.ParameterPrefix();
		}

		public bool SupportsAlterTable()
		{
			return provider.SupportsIdentity();
		}

		/// <summary>
		/// A method used to execute SQL statements, either scalar valued queries,
		/// procedures or catalogue methods.
		/// </summary>
		/// <param name="a">a value indicating whether the execution should return a resultset or not.</param>
		private void Execute(bool a)
		{		
			if (command == null)
			{
				throw new System.InvalidOperationException(ErrorFactory3.Format("No prepared statement to execute.", new object[]{}));
			}

			String name = GetParameterPrefix();

			command.Parameters.Clear();

			if (transaction != null) 
			{
				command.Transaction = transaction;
			}
		  
			CloseReader();
		  
			affectedCount = -1;

			int pCount = 0;
			for (int i=0; i < parameters.GetCount(); i++) 
			{
				QueryParameter2 acv = parameters.GetItem(i);
				DbType type = provider.MapDbType(acv.GetParameterType());

				Object value = provider.ConvertParameterValue(acv.GetParameterValue(), type);

				DbParameter dp = command.CreateParameter();

				if(acv.HasParameterName()){
					dp.ParameterName = name + acv.GetParameterName();
				} else {
					dp.ParameterName = name + "p" + pCount++;
				}
				dp.DbType = type;
				dp.Value = value == null ? System.DBNull.Value : value;
				command.Parameters.Add(dp);
			}
			
			try
			{
				if (a)
				{
					reader = command.ExecuteReader(this.commandBehavior);
				}
				else
				{
					affectedCount = command.ExecuteNonQuery();
				}
			}
			catch (Exception e)
			{
				throw new System.Exception(GetErrorMessage(e));
			}

			parameters.Clear();
		}

		/// <summary>
		/// A method used to interpret arguments from a ADOException.
		/// </summary>
		/// <param name="e">An ADOException object.</param>
		/// <returns>A string object containing ADOException information.</returns>
		private String GetErrorMessage(Exception e)
		{
			return (string.IsNullOrEmpty(e.Message)) ?
				(e is DatabaseLockedException) ? "The database file is locked." :
				(e is InternalErrorException) ? "Internal execution error occurred. Please check your log file." :
				ValueHelper.GetExceptionMessage(e) : ValueHelper.GetExceptionMessage(e);
		}

		/// <summary>
		/// A method that advances to the next row of an active result set.
		/// </summary>
		/// <returns>True if the read was successful, otherwise, false.</returns>
		public bool Read()
		{
			EnsureReader();
			bool ret = reader.Read();
			return ret;
		}

		/// <summary>
		/// A method that returns the row count for an executed SqlCommand.
		/// </summary>
		/// <returns>An integer representing the row count.</returns>
		public int GetAffectedCount()
		{
			int ret = affectedCount;
			return ret;
		}

		/// <summary>
		/// A method that returns a column value used on an executed SqlCommand.
		/// </summary>
		/// <param name="a">an integer value corresponding to the index 
		/// position of the column.</param>
		/// <returns>An object containing the value.</returns>
		public Object GetValue(int a)
		{
			EnsureReader();
			object ret = reader.GetValue(a);
			return ret;
		}


		/// <summary>
		/// A method that quotes SQL identifiers with the appropriate escaped
		/// quote style.
		/// </summary>
		/// <param name="a">A string identifier value.</param>
		public string QuoteIdentifier2(string a)
		{
			string ret = provider.GetRebuildOptions().QuoteIdentifier(a);
			return ret;
		}

		public string BuildSql(EvdeFen.Sql.SqlParser parser)
		{
			string ret = provider.BuildSelectSql(parser);
			return ret;
		}

		/// <summary>
		/// A method that returns the data type portion of a table column
		/// definition.
		/// </summary>
		/// <param name="data_type">The ADO.NET type clientName.</param>
		/// <param name="max_length">The maximum length of the column.</param>
		/// <returns>A string containing a portable data type.</returns>
		public string GetSqlType(string data_type, int max_length)
		{
			string ret = ResolveSqlType(data_type, max_length, 6);
			return ret;
		}

		/// <summary>
		/// A method that returns the data type portion of a table column
		/// definition.
		/// </summary>
		public string GetSqlTypeName(int data, int length, int precision, int scale)
		{
			string ret;
			switch (data)
			{
				case 2:
					ret = provider.TinyIntTypeName();
					break;
				case 3:
					ret = provider.BitTypeName();
					break;
				case 11:
					ret = provider.IntTypeName();
					break;
				case 12:
					ret = provider.BigIntTypeName();
					break;
				case 8:
					ret = provider.FloatTypeName();
					break;
				case 7:
					ret = provider.GetDecimalTypeName(precision, scale);
					break;
				case 5:
				case 6:
					ret = provider.DateTimeTypeName();
					break;
				case 17:
					ret = provider.TimeTypeName();
					break;
				default:
					ret = provider.GetStringType(length);
					break;
			}

			return ret;
		}

		/// <summary>
		/// A method that returns the data type portion of a table column
		/// definition.
		/// </summary>
		/// <param name="f_type">The type name.</param>
		/// <param name="length">The maximum length of the column in bytes.</param>
		/// <returns>A string containing a portable data type.</returns>
		public string ResolveSqlType(string f_type, int length, int defaultLength)
		{
			Type type;
			if (f_type == null || f_type.Length == 0)
			{
				f_type = "string";
			}

			type = SqlUtilities.GetTypeByName(f_type);
									
			if(type == typeof(byte))
			{
				return provider.TinyIntTypeName();
			}
			else if(type == typeof(bool))
			{
				return provider.BitTypeName();
			}
			else if(type == typeof(int))
			{
				return provider.IntTypeName();
			}
			else if(type == typeof(long))
			{
				return provider.BigIntTypeName();
			}
			else if(type == typeof(double))
			{
				return provider.FloatTypeName();
			}
			else if(type == typeof(DateTime))
			{
				return provider.DateTimeTypeName();
			}
			else if(type == typeof(decimal))
			{
				return provider.GetDecimalTypeName(length,defaultLength);
			}
			else if(type == typeof(TimeSpan))
			{
				return provider.TimeTypeName();
			}
			else
			{
				return provider.GetStringType(length);
			}
		}
			
		#endregion

		#region Database meta-data
		
		public String[] GetTableNames()
		{
			String[] ret = DbHelper.GetTableNames(this.connection);
			return ret;
		}

		public String RenameTable(String origTableName, String newTableName)
		{
			string ret = provider.GetRenameSql(origTableName, newTableName);
			return ret;
		}
		
		public void ExecuteReader() { ExecuteQuery(); }

		public bool SupportsNestedTransactions()
		{
			return provider.UsesTypedParameters();
		}
					
		#endregion
		
		#region Class methods

		/// <summary>
		/// A method used to verify that a successfull connection was made.
		/// </summary>
		private void EnsureOpen()
		{
			if (this.connection == null)
			{
				throw new System.InvalidOperationException(ErrorFactory3.Format("Commands could not be executed because the Java DB is not open.", new object[]{}));
			}
		}

		/// <summary>
		/// A method that verifies that execution has been made against a 
		/// SQL stored procedure / SqlCommand object prior to result 
		/// retrieval being attempted.
		/// </summary>
		private void EnsureReader()
		{
			if (reader == null)
			{
				throw new System.InvalidOperationException(ErrorFactory3.Format("No result set is currently available.", new object[]{}));
			}
		}

		#endregion

	}

	/// <summary>
	/// A class that represents a statement parameter: its data type,
	/// its value and its name.
	/// </summary>
	internal class QueryParameter2 {
		/// <summary>
		/// A constructor that a stores the specified data type, value,
		/// and converts the the value to that data type, if possible.
		/// </summary>
		/// <param name="type">The DbType of the value to convert to.</param>
		/// <param name="value">The value to store in the collection.</param>
		public QueryParameter2(DbType type, Object value)
		{	
			this.parameterType = type;
			this.parameterValue = ConvertValue(type, value);
		}

		/// <summary>
		/// A method that DbType of the value stored in the collection.
		/// </summary>
		/// <returns>A DbType.</returns>
		public DbType GetParameterType()
		{
			DbType ret = parameterType;
			return ret;
		}
		
		/// <summary>
		/// A method that returns the value stored in the collection.
		/// </summary>
		/// <returns>An object containing the value.</returns>
		public Object GetParameterValue()
		{
			Object ret = parameterValue;
			return ret;
		}

		/// <summary>
		/// A method that returns the parameter name of the value
		/// stored in the collection.
		/// </summary>
		/// <returns>A string containing the name.</returns>
		public String GetParameterName()
		{
			String ret = parameterName;
			return ret;
		}
		
		/// <summary>
		/// A method that sets the parameter name of the value
		/// stored in the collection.
		/// </summary>
		/// <param name="a">A string containing the name.</param>
		public void SetParameterName(String a) {
			parameterName = a;
		}

		public bool HasParameterName()
		{
			bool ret = parameterName != null && parameterName.Length > 0;
			return ret;
		}

		#region Private Members

		/// <summary>
		/// A method that coerces a value into the specified DbType.
		/// </summary>
		/// <param name="type">The DbType of the value to convert to.</param>
		/// <param name="value">The value to coerce into the specified type.</param>
		private Object ConvertValue(DbType type, Object value)
		{	
			if (value == null)
			{
				return null;
			}

			try
			{
				switch(type)
				{
					case DbType.UInt16:
					case DbType.UInt32:
						if (!(value is uint || value is ushort))
							value = uint.Parse(value.ToString());
						break;

					case DbType.UInt64:
						if (!(value is ulong))
							value = ulong.Parse(value.ToString());
						break;

					case DbType.Boolean:
						if (!(value is bool))
							value = bool.Parse(value.ToString()) ? 1 : 0;
						break;

					case DbType.Byte:
					case DbType.Int16:
					case DbType.Int32:
					case DbType.SByte:
						if(!(value is sbyte || value is byte || value is short || value is int))
						{
							if (value is bool)
								value = ((bool)value) ? 1 : 0;
							else
								value = int.Parse(value.ToString());
						}
						break;

					case DbType.Int64:
						if(!(value is long))
							value = long.Parse(value.ToString());
						break;

					case DbType.Single:
						if (!(value is float))
							value = float.Parse(value.ToString());
						break;

					case DbType.Double:
						if (!(value is double))
							value = double.Parse(value.ToString());
						break;

					case DbType.Decimal:
						if (!(value is decimal))
							value = decimal.Parse(value.ToString());
						break;

					case DbType.DateTime:
						if (!(value is DateTime))
							value = DateTime.Parse(value.ToString());
						break;

					case DbType.Time:
						if (!(value is TimeSpan))
							value = TimeSpan.Parse(value.ToString());
						break;
				}
			}
			catch (Exception)
			{

			}

			 return value;
		}
		
		#endregion
		
		#region Class variables
		
		private DbType parameterType;
		private Object parameterValue;
		private String parameterName;

		#endregion
	}

	internal class DbHelper
	{
		private DbHelper()
		{
		}

		public static DatabaseSession CreateSession(string a, string b, ProviderOptions2 d)
		{
			DatabaseSession ret = new DatabaseSession(a, b, d);
			return ret;
		}

		/// <summary>
		/// A method that returns the names of all userdb tables.
		/// </summary>
		/// <param name="a">A reference to IDbConnection.</param>
		/// <returns>An string representation of a user schema table.</returns>
		public static String [] GetTableNames(DbConnection a)
		{
			List<String> alu = new List<String>();

			System.Data.DataTable table = a.GetSchema("Tables");
			String col = "TABLE_NAME";
			if (!table.Columns.Contains(col)) {
				col = "NAME";
			}
			if (table.Columns.Contains(col)) {
				foreach (System.Data.DataRow row in table.Rows)
				{
					alu.Add(row[col].ToString());
				}
			}

			return alu.ToArray();
		}

		/// <summary>
		/// A method that queries whether a table exists or not.
		/// </summary>
		/// <returns>True if found, false otherwise.</returns>
		public static bool TableExists(DatabaseSession u, String table)
		{
			if (u.IsClosed()) {
				u.Open();
			}
			String[] tables = u.GetTableNames();
			foreach (String alv in tables) 
			{
				if (StringHelper.EqualsIgnoreCase(alv, table))
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// A method that returns the statement used to select data from a table.
		/// </summary>
		/// <param name="tableName">The name of the table.</param>
		/// <param name="whereClause">Limits the returned rows.</param>
		/// <returns>A string representing the SQL query used to select data.</returns>
		public static String SelectAllSql(DatabaseSession u, String tableName, String whereClause) 
		{
			String sql = "SELECT * FROM " + u.QuoteIdentifier2(tableName);
			if (whereClause != null && !whereClause.Equals("")) 
			{
				sql += " WHERE " + whereClause;
			}
			return sql;
		}

		/// <summary>
		/// A method that drops a database table.
		/// </summary>
		/// <param name="table">The name of the table.</param>
		public static void DropTable(DatabaseSession u, string table)
		{
			if (u.IsClosed()) {
				u.Open();
			}
			if (!TableExists(u, table))
			{
				return;
			}
			string sql = "DROP TABLE " + u.QuoteIdentifier2(table);
			u.Prepare(sql, false);
			u.ExecuteNonQuery();
		}

		public static void ExecuteSql(DatabaseSession u, string a)
		{
			if (u.IsClosed()) {
				u.Open();
			}

			u.Prepare(a, false);
			u.ExecuteNonQuery();
		}


		public static void InsertValues(DatabaseSession u, String a, NodeList b)
		{
			if (u.IsClosed()) {
				u.Open();
			}
			u.Prepare(a, false);
			for (int n = 0; n < b.GetCount(); n++) 
			{
				u.AddParameter(DatabaseSession.StringType, b.GetItem(n));
			}
			u.ExecuteNonQuery();
		}
	}	
}
