// The public command, its parameters and the provider factory.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using DataProvider;

namespace System.Data.CData.MySQL
{
	public sealed class MySQLCommand : QueryCommandBase, ICloneable
	{
		private string commandText = "";
		private int commandTimeout = 30;
		private CommandType commandType = CommandType.Text;
		private MySQLConnection connection;
		private MySQLTransaction transaction;
		private MySQLParameterCollection parameters = new MySQLParameterCollection();
		private UpdateRowSource updatedRowSource = UpdateRowSource.None;
		private bool designTimeVisible = true;
		private StatementBase prepared;

		public MySQLCommand() { }
		public MySQLCommand(string commandText) { this.commandText = commandText ?? ""; }
		public MySQLCommand(string commandText, MySQLConnection connection) : this(commandText) { this.connection = connection; }
		public MySQLCommand(string commandText, MySQLConnection connection, MySQLTransaction transaction) : this(commandText, connection) { this.transaction = transaction; }

		public override string CommandText
		{
			get { return commandText; }
			set { commandText = value ?? ""; prepared = null; }
		}

		public override int CommandTimeout
		{
			get { return commandTimeout; }
			set { commandTimeout = value; }
		}

		public override CommandType CommandType
		{
			get { return commandType; }
			set { commandType = value; prepared = null; }
		}

		public new MySQLConnection Connection
		{
			get { return connection; }
			set { connection = value; prepared = null; }
		}

		protected override DbConnection DbConnection
		{
			get { return connection; }
			set { Connection = (MySQLConnection)value; }
		}

		public new MySQLTransaction Transaction
		{
			get { return transaction; }
			set { transaction = value; }
		}

		protected override DbTransaction DbTransaction
		{
			get { return transaction; }
			set { transaction = (MySQLTransaction)value; }
		}

		public new MySQLParameterCollection Parameters
		{
			get { return parameters; }
		}

		protected override DbParameterCollection DbParameterCollection
		{
			get { return parameters; }
		}

		public override bool DesignTimeVisible
		{
			get { return designTimeVisible; }
			set { designTimeVisible = value; }
		}

		public override UpdateRowSource UpdatedRowSource
		{
			get { return updatedRowSource; }
			set { updatedRowSource = value; }
		}

		// Stops the running statement with KILL QUERY sent on a second connection.
		public override void Cancel()
		{
			if (connection == null || connection.State != ConnectionState.Open)
			{
				return;
			}
			string id = connection.GetProtocol().GetSession().GetVariable("pseudo_thread_id");
			using (MySQLConnection other = new MySQLConnection(connection.ConnectionString))
			{
				other.Open();
				new ProviderCommand("KILL QUERY " + id, 1, other.GetProtocol()).ExecuteNonQuery();
			}
		}

		public new MySQLParameter CreateParameter()
		{
			return new MySQLParameter();
		}

		protected override DbParameter CreateDbParameter()
		{
			return CreateParameter();
		}

		public object Clone()
		{
			MySQLCommand clone = new MySQLCommand(commandText, connection, transaction);
			clone.commandType = commandType;
			clone.commandTimeout = commandTimeout;
			foreach (MySQLParameter p in parameters)
			{
				clone.parameters.Add(p.Clone());
			}
			return clone;
		}

		private StatementBase CreateStatement()
		{
			if (connection == null)
			{
				throw new InvalidOperationException("The Connection property has not been set.");
			}
			BaseConnection conn = connection.GetOpenConnection();
			return conn.CreateDriver().CreateCommand(conn, commandType == CommandType.StoredProcedure ? 4 : 1, commandText);
		}

		public override void Prepare()
		{
			prepared = CreateStatement();
			prepared.PrepareStatement();
		}

		private EvdeFen.Sql.IResultSet Run()
		{
			StatementBase statement = prepared ?? CreateStatement();
			ProtocolConnection protocol = connection.GetProtocol();
			if (protocol != null)
			{
				protocol.GetSession().GetChannel().SetTimeout(commandTimeout);
			}
			return statement.ExecuteQuery2(ToQueryParameters());
		}

		internal override List<EvdeFen.Sql.QueryParameter> DeriveParameters()
		{
			List<EvdeFen.Sql.QueryParameter> list = new List<EvdeFen.Sql.QueryParameter>();
			foreach (MySQLParameter p in parameters)
			{
				list.Add(p.ToQueryParameter());
			}
			return list;
		}

		private ExpressionList<EvdeFen.Sql.QueryParameter> ToQueryParameters()
		{
			ExpressionList<EvdeFen.Sql.QueryParameter> list = new ExpressionList<EvdeFen.Sql.QueryParameter>();
			foreach (EvdeFen.Sql.QueryParameter p in DeriveParameters())
			{
				list.Add(p);
			}
			return list;
		}

		// Copies the values of the output result of a stored procedure call into the output parameters.
		private bool ReadOutputs(EvdeFen.Sql.IResultSet rs)
		{
			EvdeFen.Sql.IMultipleResultSet multi = rs as EvdeFen.Sql.IMultipleResultSet;
			if (multi == null || !multi.IsSPOutputResult() || !rs.Next())
			{
				return false;
			}
			EvdeFen.Sql.ColumnInfo[] columns = rs.GetMetadata();
			for (int i = 0; i < columns.Length; i++)
			{
				int index = parameters.IndexOf(columns[i].GetColumnAlias());
				if (index >= 0 && parameters[index].Direction != ParameterDirection.Input)
				{
					parameters[index].SetOutput(rs.GetValue(i));
				}
			}
			return true;
		}

		public override int ExecuteNonQuery()
		{
			EvdeFen.Sql.IResultSet rs = Run();
			try
			{
				int affected = -1;
				do
				{
					if (!ReadOutputs(rs) && rs.GetRowsAffected() >= 0)
					{
						affected = Math.Max(affected, 0) + rs.GetRowsAffected();
					}
				}
				while (rs is EvdeFen.Sql.IMultipleResultSet && ((EvdeFen.Sql.IMultipleResultSet)rs).NextResult());
				return affected;
			}
			finally
			{
				rs.Close();
			}
		}

		public override object ExecuteScalar()
		{
			using (DbDataReader reader = ExecuteDbDataReader(CommandBehavior.Default))
			{
				return reader.Read() && reader.FieldCount > 0 ? reader.GetValue(0) : null;
			}
		}

		public new MySQLDataReader ExecuteReader()
		{
			return (MySQLDataReader)ExecuteDbDataReader(CommandBehavior.Default);
		}

		public new MySQLDataReader ExecuteReader(CommandBehavior behavior)
		{
			return (MySQLDataReader)ExecuteDbDataReader(behavior);
		}

		protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
		{
			EvdeFen.Sql.IResultSet rs = Run();
			bool outputs = commandType == CommandType.StoredProcedure && rs is EvdeFen.Sql.IMultipleResultSet && !ReadOutputs(rs);
			MySQLDataReader reader = new MySQLDataReader(rs, SchemaDefinitions.SchemaTableName);
			reader.AdvanceResult();
			if (outputs)
			{
				// Output parameters that follow result sets get their values when the reader is closed.
				reader.AddClosed(delegate { while (!ReadOutputs(rs) && ((EvdeFen.Sql.IMultipleResultSet)rs).NextResult()) { } });
			}
			if ((behavior & CommandBehavior.CloseConnection) != 0)
			{
				MySQLConnection conn = connection;
				reader.AddClosed(delegate { conn.Close(); });
			}
			return reader;
		}
	}

	public sealed class MySQLParameter : ProviderParameter, ICloneable
	{
		private string name = "";
		private object value;
		private DbType dbType = DbType.String;
		private bool dbTypeSet;
		private ParameterDirection direction = ParameterDirection.Input;
		private bool isNullable;
		private int size;
		private string sourceColumn = "";
		private bool sourceColumnNullMapping;
		private DataRowVersion sourceVersion = DataRowVersion.Current;

		public MySQLParameter() { }
		public MySQLParameter(string name, object value) { this.name = name ?? ""; Value = value; }
		public MySQLParameter(string name, DbType dbType) { this.name = name ?? ""; DbType = dbType; }
		public MySQLParameter(string name, DbType dbType, int size) : this(name, dbType) { this.size = size; }
		public MySQLParameter(string name, DbType dbType, int size, string sourceColumn) : this(name, dbType, size) { this.sourceColumn = sourceColumn ?? ""; }

		public override DbType DbType
		{
			get { return dbTypeSet || value == null || value is DBNull ? dbType : InferType(value); }
			set { dbType = value; dbTypeSet = true; }
		}

		public override ParameterDirection Direction { get { return direction; } set { direction = value; } }
		public override bool IsNullable { get { return isNullable; } set { isNullable = value; } }
		public override string ParameterName { get { return name; } set { name = value ?? ""; } }
		public override int Size { get { return size; } set { size = value; } }
		public override string SourceColumn { get { return sourceColumn; } set { sourceColumn = value ?? ""; } }
		public override bool SourceColumnNullMapping { get { return sourceColumnNullMapping; } set { sourceColumnNullMapping = value; } }
		public override DataRowVersion SourceVersion { get { return sourceVersion; } set { sourceVersion = value; } }
		public override object Value { get { return value; } set { this.value = value; } }

		public override void ResetDbType()
		{
			dbType = DbType.String;
			dbTypeSet = false;
		}

		public MySQLParameter Clone()
		{
			return (MySQLParameter)MemberwiseClone();
		}

		object ICloneable.Clone()
		{
			return Clone();
		}

		private static DbType InferType(object v)
		{
			switch (Type.GetTypeCode(v.GetType()))
			{
				case TypeCode.Boolean: return DbType.Boolean;
				case TypeCode.Byte: return DbType.Byte;
				case TypeCode.SByte: return DbType.SByte;
				case TypeCode.Int16: return DbType.Int16;
				case TypeCode.UInt16: case TypeCode.Int32: return DbType.Int32;
				case TypeCode.UInt32: case TypeCode.Int64: return DbType.Int64;
				case TypeCode.UInt64: case TypeCode.Decimal: return DbType.Decimal;
				case TypeCode.Single: return DbType.Single;
				case TypeCode.Double: return DbType.Double;
				case TypeCode.DateTime: return DbType.DateTime;
				default: return v is byte[] ? DbType.Binary : v is TimeSpan ? DbType.Time : DbType.String;
			}
		}

		// The provider's data type code of a DbType.
		private static int ToDataType(DbType t)
		{
			switch (t)
			{
				case DbType.Binary: return 1;
				case DbType.Byte: case DbType.SByte: return 2;
				case DbType.Boolean: return 3;
				case DbType.Date: return 5;
				case DbType.DateTime: case DbType.DateTime2: case DbType.DateTimeOffset: return 6;
				case DbType.Decimal: case DbType.Currency: case DbType.VarNumeric: case DbType.UInt64: return 7;
				case DbType.Double: return 8;
				case DbType.Int16: return 10;
				case DbType.Int32: case DbType.UInt16: return 11;
				case DbType.Int64: case DbType.UInt32: return 12;
				case DbType.Single: return 15;
				case DbType.Time: return 17;
				default: return 16;
			}
		}

		// Stores an output value converted to the parameter's type.
		internal void SetOutput(object v)
		{
			Type type = dbTypeSet ? SchemaDefinitions.GetClrType(ToDataType(dbType)) : typeof(object);
			bool convert = (type.IsPrimitive || type == typeof(decimal) || type == typeof(string)) && v is IConvertible;
			value = v == null ? DBNull.Value : convert ? Convert.ChangeType(v, type, System.Globalization.CultureInfo.InvariantCulture) : v;
		}

		internal EvdeFen.Sql.QueryParameter ToQueryParameter()
		{
			string n = name.StartsWith("@") ? name.Substring(1) : name;
			int dir = direction == ParameterDirection.Input ? EvdeFen.Sql.QueryParameter.DIR_IN : direction == ParameterDirection.InputOutput ? EvdeFen.Sql.QueryParameter.DIR_INOUT : EvdeFen.Sql.QueryParameter.DIR_OUT;
			object v = value is DBNull ? null : value;
			return new EvdeFen.Sql.QueryParameter(n, ToDataType(DbType), dir, v);
		}
	}

	public sealed class MySQLParameterCollection : ProviderParameterCollection
	{
		private List<MySQLParameter> items = new List<MySQLParameter>();
		private object syncRoot = new object();

		public new MySQLParameter this[int index]
		{
			get { return items[index]; }
			set { items[index] = value; }
		}

		public new MySQLParameter this[string name]
		{
			get { return items[Find(name)]; }
			set { items[Find(name)] = value; }
		}

		public override int Count { get { return items.Count; } }
		public override object SyncRoot { get { return syncRoot; } }
		public override bool IsFixedSize { get { return false; } }
		public override bool IsReadOnly { get { return false; } }
		public override bool IsSynchronized { get { return false; } }

		public MySQLParameter Add(MySQLParameter parameter)
		{
			items.Add(parameter);
			return parameter;
		}

		public MySQLParameter Add(string name, object value)
		{
			return Add(new MySQLParameter(name, value));
		}

		public MySQLParameter Add(string name, DbType dbType)
		{
			return Add(new MySQLParameter(name, dbType));
		}

		public override int Add(object value)
		{
			Add((MySQLParameter)value);
			return items.Count - 1;
		}

		public override void AddRange(Array values)
		{
			foreach (object v in values)
			{
				Add(v);
			}
		}

		public override void Clear() { items.Clear(); }
		public override bool Contains(object value) { return items.Contains(value as MySQLParameter); }
		public override bool Contains(string value) { return IndexOf(value) >= 0; }
		public override void CopyTo(Array array, int index) { ((ICollection)items).CopyTo(array, index); }
		public override IEnumerator GetEnumerator() { return items.GetEnumerator(); }
		protected override DbParameter GetParameter(int index) { return items[index]; }
		protected override DbParameter GetParameter(string name) { return items[Find(name)]; }
		public override int IndexOf(object value) { return items.IndexOf(value as MySQLParameter); }

		public override int IndexOf(string name)
		{
			string n = Strip(name);
			return items.FindIndex(p => string.Equals(Strip(p.ParameterName), n, StringComparison.OrdinalIgnoreCase));
		}

		public override void Insert(int index, object value) { items.Insert(index, (MySQLParameter)value); }
		public override void Remove(object value) { items.Remove((MySQLParameter)value); }
		public override void RemoveAt(int index) { items.RemoveAt(index); }
		public override void RemoveAt(string name) { items.RemoveAt(Find(name)); }
		protected override void SetParameter(int index, DbParameter value) { items[index] = (MySQLParameter)value; }
		protected override void SetParameter(string name, DbParameter value) { items[Find(name)] = (MySQLParameter)value; }

		private static string Strip(string name)
		{
			return name != null && name.StartsWith("@") ? name.Substring(1) : name;
		}

		private int Find(string name)
		{
			int i = IndexOf(name);
			if (i < 0)
			{
				throw new IndexOutOfRangeException("The parameter '" + name + "' could not be found.");
			}
			return i;
		}
	}

	public sealed class MySQLProviderFactory : ProviderFactory
	{
		public static readonly MySQLProviderFactory Instance = new MySQLProviderFactory();

		public override DbCommand CreateCommand() { return new MySQLCommand(); }
		public override DbConnection CreateConnection() { return new MySQLConnection(); }
		public override DbParameter CreateParameter() { return new MySQLParameter(); }
		public override DbDataAdapter CreateDataAdapter() { return new MySQLDataAdapter(); }
		public override DbConnectionStringBuilder CreateConnectionStringBuilder() { return new MySQLConnectionStringBuilder(); }
	}
}
