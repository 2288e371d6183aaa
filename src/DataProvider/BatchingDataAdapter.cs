using EvdeFen.Sql;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Text;
using System.Threading;

namespace DataProvider
{
	/// <summary>
	/// Event arguments carrying the index of a command in a batch and the command text.
	/// </summary>
	public class StatusEventArgs : EventArgs
	{
		private int index;
		private string command;

		/// <summary>
		/// Notifies the event arguments of the current batch index and command.
		/// </summary>
		/// <param name="index">The index of the current command in the batch.</param>
		/// <param name="command">The command being executed.</param>
		public StatusEventArgs(int index, string command)
		{
			this.index = index;
			this.command = command;
		}
	}

	/// <summary>
	/// Base data adapter that supports batched update operations.
	/// </summary>
	public abstract class BatchingDataAdapter : DbDataAdapter
	{
		private int batchSize;
		private IQueryExecutor batch;
		private IList<IDbCommand> batchCommands;

		/// <summary>
		/// Returns the command batch size in effect for the data adapter instance.
		/// Enabling and configuring batch update operations for the adapter is done
		/// by assigning an appropriate value to this property. 
		/// </summary>
		public override int UpdateBatchSize
		{
			get
			{
				int value = batchSize;
				return value;
			}
			set
			{
				if (!(0 <= value))
				{
					throw new ArgumentOutOfRangeException("value");
				}
				batchSize = value;
			}
		}

		/// <summary>
		/// Called at the beginning of the batch update operation.
		/// </summary>
		protected override void InitializeBatching()

		{
			// Create and initialize the required data structures.
			batchCommands = new List<IDbCommand>();

			String mode = MySqlProviderOptions.OptionBuilder.GetConfigAsString(EvdeFen.Sql.DbOptions.BatchOperationMode, null);
			ProviderConnection conn = GetConnection();
			if (conn != null)
			{
				if (mode == null || !mode.Equals("General", StringComparison.InvariantCultureIgnoreCase))
				{
					batch = new BatchExecutor(conn.t());
				}
				else
				{
					batch = new StandardBatchWriter(conn.t());
				}
			}
		}

		/// <summary>
		/// Returns the connection in use by the adapter.
		/// </summary>		
		protected abstract ProviderConnection GetConnection();

		/// <summary>
		/// Called to add a command to execute as part of the batch update. 
		/// </summary>
		/// <param name="command">The command to add to the batch.</param>
		/// <returns>The identifier to associate with the batched command.</returns>
		protected override int AddToBatch(IDbCommand command)
		{
			batchCommands.Add(command);
			List<QueryParameter> parameters = ((QueryCommandBase)command).DeriveParameters();
			batch.AddParameterizedCommand(SqlParser.Parse(command.CommandText), parameters);
			int res = batch.Count() - 1;
			return res;
		}

		/// <summary>
		/// Called at the start of the batch update process to clear 
		/// any existing batched commands.
		/// </summary>
		protected override void ClearBatch()
		{
			batchCommands.Clear();
			batch.Reset();
		}

		/// <summary>
		/// Executes the batched commands and returns the number of 
		/// affected rows.
		/// </summary>
		/// <returns>The number of rows affected by the batch.</returns>		
		protected override int ExecuteBatch()
		{
			int[] updates = batch.ExecuteBatch();
			int sum = 0;
			foreach (int update in updates)
			{
				sum += update;
			}
			int res = sum;
			return res;
		}

		/// <summary>
		/// Called at the end of the batch update process in order 
		/// to clean up any unnecessary state and prepare for another
		/// batch update process.
		/// </summary>
		protected override void TerminateBatching()
		{
			if (batch != null)
			{
				batch.Reset();
			}
			batch = null;
			batchCommands = null;
		}

		/// <summary>
		/// Returns a data parameter associated with one of the instructions 
		/// registered with the batch update operation.
		/// </summary>
		/// <param name="commandIdentifier">The identifier of a batched command for which to return the parameter.</param>
		/// <param name="parameterIndex">The index of the parameter in the command.</param>
		/// <returns>The data parameter in the batch update command.</returns>
		/// <exception cref="ArgumentOutOfRangeException">
		/// Occurs when the command identifier or the parameter index is invalid.
		/// </exception>
		protected override IDataParameter GetBatchedParameter(int commandIdentifier, int parameterIndex)
		{
			this.GetBatchedParameter_CheckIndex(commandIdentifier);
			IDbCommand command = batchCommands[commandIdentifier];
			int parameterCount = command.Parameters == null ? 0 : command.Parameters.Count;
			bool res1 = parameterIndex >= 0 && parameterIndex < parameterCount;
			if (!(res1))
			{
				throw new ArgumentOutOfRangeException("parameterIndex");
			}
			IDataParameter res = (IDataParameter)command.Parameters[parameterIndex];
			return res;
		}

		/// <summary>
		/// Returns the number of records changed by a statement in the batch. 
		/// </summary>
		/// <param name="commandIdentifier">The identifier of the command for which to return the records affected count.</param>
		/// <param name="recordsAffected">The number of records modified by the referenced command, or -1 if this value is unknown</param>
		/// <param name="error">An exception object that was raised as the result of the batch operation or null if there were no exceptions.</param>
		/// <returns>True if the data was retrieved, false if it was not available.</returns>
		protected override bool GetBatchedRecordsAffected(int commandIdentifier, out int recordsAffected, out Exception error)
		{
			recordsAffected = batch.GetRowsAffected(commandIdentifier);
			error = batch.GetError(commandIdentifier);
			bool res = true;
			return res;
		}

		private void GetBatchedParameter_CheckIndex(int commandIdentifier)
		{
			bool res = commandIdentifier >= 0 && commandIdentifier < batch.Count();
			if (!(res))
			{
				throw new ArgumentOutOfRangeException("commandIdentifier");
			}
		}

	}

	/// <summary>
	/// An ADO.NET data reader over a result set.
	/// Provides forward-only processing of the rows of a result set.
	/// </summary>
	public abstract class ProviderDataReader : DbDataReader
	{
		private IResultSet resultSet;
		private string schema;
		private int[] columnTypes;
		private Hashtable columnOrdinals;
		private EventHandler closedHandler;
		private EventHandler resultChangedHandler;
		private bool endOfData = false;
		private int recordsAffected = 0;
		private bool rowsAffectedUnknown = false;
		private bool hasRows = false;
		private bool firstRowPending = true;
		private DatabaseCache cache = null;

		internal ProviderDataReader(IResultSet resultSet, string schema)
		{
			this.resultSet = resultSet;
			this.schema = schema;
		}

		/// <summary>
		/// Adds an event handler that is raised when the data reader is closed.
		/// </summary>
		/// <param name="value">The event handler to add.</param> 
		[System.Runtime.CompilerServices.SpecialName]
		public void AddClosed(EventHandler value)
		{
			EventHandler comparand = this.closedHandler;
			EventHandler d;
			bool g1;
			do
			{
				d = comparand;
				EventHandler value2 = (EventHandler)Delegate.Combine(d, value);
				comparand = Interlocked.CompareExchange<EventHandler>(ref this.closedHandler, value2, d);
				g1 = !(comparand == d);
			}
			while (g1);
		}

		/// <summary>
		/// Retrieves a value from the specified column in the data reader. 
		/// An overloaded version of the data reader accessor which retrieves
		/// the referenced value using the column's name instead of index.
		/// </summary>
		/// <param name="name">The name of the column to retrieve.</param>
		/// <returns>The value from in the current column.</returns>
		public override object this[string name]
		{
			get
			{
				object res1 = this[this.GetOrdinal(name)];
				return res1;
			}
		}

		/// <summary>
		/// Retrieves a value from the specified column in the data reader.
		/// </summary>
		/// <param name="i">The index of the column to retrieve.</param>
		/// <returns>The value from in the current column.</returns>
		/// <exception cref="IndexOutOfRangeException">
		/// Occurs when the column index is out of range.
		/// </exception>
		public override object this[int i]
		{
			get
			{
				object res1 = this.GetValue(i);
				return res1;
			}
		}

		/// <summary>
		/// Retrieves the depth of the data reader instance.
		/// </summary>
		public override int Depth
		{
			get
			{
				int res = this.Depth_get();
				return res;
			}
		}

		/// <summary>
		/// Retrieves the number of columns in the data reader.
		/// </summary>
		public override int FieldCount
		{
			get
			{
				int res = this.FieldCount_get();
				return res;
			}
		}

		/// <summary>
		/// Retrieves a value indicating whether the data reader
		/// has any rows associated with it. 
		/// </summary>
		public override bool HasRows
		{
			get
			{
				bool res = this.HasRows_get();
				return res;
			}
		}

		/// <summary>
		/// Retrieves a value indicating whether the data reader
		/// has been closed or not. 
		/// </summary>
		public override bool IsClosed
		{
			get
			{
				bool res = this.IsClosed_get();
				return res;
			}
		}

		/// <summary>
		/// Retrieves the number of rows affected by the statement
		/// that produced the records in this data reader. 
		/// </summary>
		public override int RecordsAffected
		{
			get
			{
				int res = this.RecordsAffected_get();
				return res;
			}
		}

		/// <summary>
		/// Adds an event handler that is raised when the reader
		/// advances to a new result.
		/// </summary>
		/// <param name="value">The event handler to add.</param>
		[System.Runtime.CompilerServices.SpecialName]
		internal void AddResultChanged(EventHandler value)
		{
			EventHandler comparand = this.resultChangedHandler;
			EventHandler d;
			bool g1;
			do
			{
				d = comparand;
				EventHandler value2 = (EventHandler)Delegate.Combine(d, value);
				comparand = Interlocked.CompareExchange<EventHandler>(ref this.resultChangedHandler, value2, d);
				g1 = !(comparand == d);
			}
			while (g1);
		}

		/// <summary>
		/// Closes the data reader and any associated resources. 
		/// </summary>
		public override void Close()
		{
			bool res1 = this.closedHandler != null;
			if (res1)
			{
				this.closedHandler(this, EventArgs.Empty);

				this.closedHandler = null;
			}
			res1 = this.cache != null;
			if (res1)
			{
				this.cache.ReleaseConnection();
			}
			res1 = this.resultSet != null;
			if (res1)
			{
				this.resultSet.Close();

				this.resultSet = null;
			}
		}

		/// <summary>
		/// Called to advance the reader instance to the 
		/// next result of the result set.
		/// </summary>
		/// <returns>True if there is another result available, false otherwise.</returns>
		public override bool NextResult()
		{
			bool res;
			bool res1 = this.IsClosed_get();
			if (res1)
			{
				throw ErrorFactory.F(500, "Invalid attempt to call NextResult when reader is closed.", new object[0]);
			}
			res1 = this.resultSet is EvdeFen.Sql.IMultipleResultSet;
			if (res1)
			{
				EvdeFen.Sql.IMultipleResultSet multiResult = (EvdeFen.Sql.IMultipleResultSet)this.resultSet;
				res1 = multiResult.NextResult();
				if (res1)
				{
					this.AdvanceResult();
					res = true;
				}
				else
				{
					res = false;
				}
			}
			else
			{
				res = false;
			}
			return res;
		}

		/// <summary>
		/// Called to position the data reader one row forward. 
		/// </summary>
		/// <returns>True if the reader has been advanced to the next row correctly, false otherwise.</returns>
		public override bool Read()
		{
			bool res;
			bool res1 = !(this.resultSet != null);
			if (res1)
			{
				throw ErrorFactory.F(300, null, null);
			}
			res1 = this.endOfData;
			if (res1)
			{
				res = false;
			}
			else
			{
				res1 = this.hasRows && this.firstRowPending;
				if (res1)
				{
					this.firstRowPending = false;
					this.endOfData = false;
				}
				else
				{
					this.endOfData = !this.resultSet.Next();
				}
				res = !this.endOfData;
			}
			return res;
		}

		/// <summary>
		/// Returns an enumerator object against the data reader rows.
		/// </summary>
		/// <returns>An enumerator object over the data reader instance.</returns>
		public override IEnumerator GetEnumerator()
		{
			IEnumerator res = new DbEnumerator((DbDataReader)this);
			return res;
		}

		/// <summary>
		/// Returns the name of the column at the specified index in the reader.
		/// </summary>
		/// <param name="columnIndex">The ordinal of the column in the reader.</param>
		/// <returns>The name of the column in the data reader ordinal.</returns>
		public override string GetName(int columnIndex)
		{
			string res;
			bool res1 = !(this.resultSet.GetMetadata() == null);
			if (!(res1))
			{

				res = string.Empty;
			}
			else
			{
				res = this.resultSet.GetMetadata()[columnIndex].GetColumnAlias();
			}
			return res;
		}

		/// <summary>
		/// Returns the ordinal of a column in the data reader based on its name.
		/// </summary>
		/// <param name="columnName">The name of the column.</param>
		/// <returns>The ordinal of the column.</returns>
		public override int GetOrdinal(string columnName)
		{
			string columnName2 = columnName.ToLower();
			int res;
			bool res1 = this.columnOrdinals == null;
			if (res1)
			{
				res = -1;
			}
			else
			{
				res1 = !this.columnOrdinals.ContainsKey(columnName2);
				if (!(res1))
				{
					res = (int)this.columnOrdinals[columnName2];
				}
				else
				{


					throw ErrorFactory3.Create("DataException", "The column [{0}] does not exist", new object[]
					{
						columnName
					});
				}
			}
			return res;
		}

		/// <summary>
		/// Returns a DataTable object which is used to represent the schema of the data reader.
		/// </summary>
		/// <returns>The object representing the schema.</returns>
		public override DataTable GetSchemaTable()
		{
			try
			{
				return SchemaDefinitions.BuildColumnSchemaTable(resultSet.GetMetadata(), schema);

			}
			catch (Exception ex)
			{
				throw ErrorFactory.F(400, ex.Message, null);
			}
		}

		/// <summary>
		/// Returns the value of the column at the specific ordinal (index) in the native format.
		/// </summary>
		/// <param name="ordinal">The ordinal of the column whose value to return.</param>
		/// <returns>The value at the specified column.</returns>
		public override object GetValue(int ordinal)
		{
			this.EnsureReadable();
			object res1 = this.resultSet.GetValue(ordinal);
			object res;

			bool res2 = !(res1 == null);
			if (!(res2))
			{
				res = System.DBNull.Value;
			}
			else
			{
				int num = this.columnTypes[ordinal];
				int num2 = num;
				int num3 = num2;
				switch (num3)
				{
					case 5:
					case 6:
						{
							res1 = SchemaDefinitions.ToDateTime(res1);
							break;
						}
					case 17:
						{
							res1 = SchemaDefinitions.ToTimeSpan(res1);
							break;
						}
				}
				res = res1;
			}
			return res;
		}

		/// <summary>
		/// Returns the values of the data reader columns in the native format into the provided buffer array.
		/// </summary>
		/// <param name="values">An optional buffer array to store the values into.</param>
		/// <returns>The number of columns returned into the data buffer.</returns>
		/// <exception cref="ArgumentNullException">Raised when the values buffer is null.</exception>
		public override int GetValues(object[] values)
		{
			bool res = !(values == null);
			if (!(res))
			{
				throw new ArgumentNullException(ErrorFactory3.Format("DataReader values are null.", new object[0]));
			}
			this.EnsureReadable();

			int num = Math.Min(values.Length, this.FieldCount);
			for (int i = 0; i < num; i++)
			{
				values[i] = this.GetValue(i);
			}
			int res2 = num;
			return res2;
		}

		/// <summary>
		/// Returns a value indicating whether the value at the referenced column ordinal is NULL.
		/// </summary>
		/// <param name="ordinal">The ordinal of the column to evaluate.</param>
		/// <returns>True if the value is NULL, false otherwise.</returns>
		public override bool IsDBNull(int ordinal)
		{
			bool res = this.GetValue(ordinal) is System.DBNull;
			return res;
		}

		/// <summary>
		/// Returns the .NET framework value type which represented the referenced column ordinal.
		/// </summary>
		/// <param name="ordinal">The column ordinal for which to return the field version.</param>
		/// <returns>The .NET type implicitly used to represent the associated column.</returns>
		public override Type GetFieldType(int ordinal)
		{
			Type res = SchemaDefinitions.GetClrType(this.columnTypes[ordinal]);
			return res;
		}

		/// <summary>
		/// Returns the assembly qualified name of the .NET type
		/// associated with the referenced column ordinal.
		/// </summary>
		/// <param name="ordinal">The ordinal of the column to evaluate.</param>
		/// <returns>The data type name of the associated column.</returns>
		public override string GetDataTypeName(int ordinal)
		{
			Type res1 = this.GetFieldType(ordinal);
			string res;
			bool res2 = !(res1 != null);
			if (!(res2))
			{
				res = res1.AssemblyQualifiedName;
			}
			else
			{
				res = null;
			}
			return res;
		}

		/// <summary>
		/// Returns the value at the referenced column ordinal as an instance of <see cref="System.Boolean"/>.
		/// </summary>
		/// <param name="ordinal">The column ordinal from which to retrieve the .NET value.</param>
		/// <returns>The value at the associated column ordinal as an instance of <see cref="System.Boolean"/>.</returns>
		public override bool GetBoolean(int ordinal)
		{
			object obj = resultSet.GetValue(ordinal, 3);
			bool res2 = !(obj == null);
			if (!(res2))
			{
				this.InvokeInvalidCastException();
			}
			bool res = (bool)obj;
			return res;
		}

		/// <summary>
		/// Returns the value at the referenced column ordinal as an instance of <see cref="System.Byte"/>.
		/// </summary>
		/// <param name="ordinal">The column ordinal from which to retrieve the .NET value.</param>
		/// <returns>The value at the associated column ordinal as an instance of <see cref="System.Byte"/>.</returns>
		public override byte GetByte(int ordinal)
		{
			object obj = resultSet.GetValue(ordinal, 2);
			bool res2 = !(obj == null);
			if (!(res2))
			{
				this.InvokeInvalidCastException();
			}
			byte res = (byte)obj;
			return res;
		}

		/// <summary>
		/// Returns the value at the referenced column ordinal as an instance of <see cref="System.Char"/>.
		/// </summary>
		/// <param name="ordinal">The column ordinal from which to retrieve the .NET value.</param>
		/// <returns>The value at the associated column ordinal as an instance of <see cref="System.Char"/>.</returns>
		public override char GetChar(int ordinal)
		{
			object obj = resultSet.GetValue(ordinal, 16);
			bool res2 = !(obj == null);
			if (!(res2))
			{
				this.InvokeInvalidCastException();
			}
			char res = ((string)obj)[0];
			return res;
		}

		/// <summary>
		/// Returns the value at the referenced column ordinal as an instance of <see cref="System.DateTime"/>.
		/// </summary>
		/// <param name="ordinal">The column ordinal from which to retrieve the .NET value.</param>
		/// <returns>The value at the associated column ordinal as an instance of <see cref="System.DateTime"/>.</returns>
		public override DateTime GetDateTime(int ordinal)
		{
			object obj = resultSet.GetValue(ordinal, 6);
			bool res2 = !(obj == null);
			if (!(res2))
			{
				this.InvokeInvalidCastException();
			}
			DateTime res = SchemaDefinitions.ToDateTime(obj);
			return res;
		}

		/// <summary>
		/// Returns the value at the referenced column ordinal as an instance of <see cref="System.Decimal"/>.
		/// </summary>
		/// <param name="ordinal">The column ordinal from which to retrieve the .NET value.</param>
		/// <returns>The value at the associated column ordinal as an instance of <see cref="System.Decimal"/>.</returns>
		public override decimal GetDecimal(int ordinal)
		{
			object obj = resultSet.GetValue(ordinal, 7);
			bool res2 = !(obj == null);
			if (!(res2))
			{
				this.InvokeInvalidCastException();
			}
			decimal res = (decimal)obj;
			return res;
		}

		/// <summary>
		/// Returns the value at the referenced column ordinal as an instance of <see cref="System.Double"/>.
		/// </summary>
		/// <param name="ordinal">The column ordinal from which to retrieve the .NET value.</param>
		/// <returns>The value at the associated column ordinal as an instance of <see cref="System.Double"/>.</returns>
		public override double GetDouble(int ordinal)
		{
			object obj = resultSet.GetValue(ordinal, 8);
			bool res2 = !(obj == null);
			if (!(res2))
			{
				this.InvokeInvalidCastException();
			}
			double res = (double)obj;
			return res;
		}

		/// <summary>
		/// Returns the value at the referenced column ordinal as an instance of <see cref="System.Single"/>.
		/// </summary>
		/// <param name="ordinal">The column ordinal from which to retrieve the .NET value.</param>
		/// <returns>The value at the associated column ordinal as an instance of <see cref="System.Single"/>.</returns>
		public override float GetFloat(int ordinal)
		{
			object obj = resultSet.GetValue(ordinal, 15);
			bool res2 = !(obj == null);
			if (!(res2))
			{
				this.InvokeInvalidCastException();
			}
			float res = (float)obj;
			return res;
		}

		/// <summary>
		/// Returns the value at the referenced column ordinal as an instance of <see cref="System.Guid"/>.
		/// </summary>
		/// <param name="ordinal">The column ordinal from which to retrieve the .NET value.</param>
		/// <returns>The value at the associated column ordinal as an instance of <see cref="System.Guid"/>.</returns>
		public override Guid GetGuid(int ordinal)
		{
			object obj = resultSet.GetValue(ordinal, 16);
			bool res2 = !(obj == null);
			if (!(res2))
			{
				this.InvokeInvalidCastException();
			}
			string str;
			Guid res;
			try
			{
				str = (string)obj;
				res = new Guid(str);
			}
			catch (Exception)
			{
				this.InvokeInvalidCastException();
				res = Guid.Empty;
			}
			return res;
		}

		/// <summary>
		/// Returns the value at the referenced column ordinal as an instance of <see cref="System.Int16"/>.
		/// </summary>
		/// <param name="ordinal">The column ordinal from which to retrieve the .NET value.</param>
		/// <returns>The value at the associated column ordinal as an instance of <see cref="System.Int16"/>.</returns>
		public override short GetInt16(int ordinal)
		{
			object obj = resultSet.GetValue(ordinal, 10);
			bool res2 = !(obj == null);
			if (!(res2))
			{
				this.InvokeInvalidCastException();
			}
			short res = (short)obj;
			return res;
		}

		/// <summary>
		/// Returns the value at the referenced column ordinal as an instance of <see cref="System.Int32"/>.
		/// </summary>
		/// <param name="ordinal">The column ordinal from which to retrieve the .NET value.</param>
		/// <returns>The value at the associated column ordinal as an instance of <see cref="System.Int32"/>.</returns>
		public override int GetInt32(int ordinal)
		{
			object obj = resultSet.GetValue(ordinal, 11);
			bool res2 = !(obj == null);
			if (!(res2))
			{
				this.InvokeInvalidCastException();
			}
			int res = (int)obj;
			return res;
		}

		/// <summary>
		/// Returns the value at the referenced column ordinal as an instance of <see cref="System.Int64"/>.
		/// </summary>
		/// <param name="ordinal">The column ordinal from which to retrieve the .NET value.</param>
		/// <returns>The value at the associated column ordinal as an instance of <see cref="System.Int64"/>.</returns>
		public override long GetInt64(int ordinal)
		{
			object obj = resultSet.GetValue(ordinal, 12);
			bool res2 = !(obj == null);
			if (!(res2))
			{
				this.InvokeInvalidCastException();
			}
			long res = (long)obj;
			return res;
		}

		/// <summary>
		/// Returns the value at the referenced column ordinal as an instance of <see cref="System.String"/>.
		/// </summary>
		/// <param name="ordinal">The column ordinal from which to retrieve the .NET value.</param>
		/// <returns>The value at the associated column ordinal as an instance of <see cref="System.String"/>.</returns>
		public override string GetString(int ordinal)
		{
			object obj = resultSet.GetValue(ordinal, 16);
			bool res2 = !(obj == null);
			if (!(res2))
			{
				this.InvokeInvalidCastException();
			}
			string res = (string)obj;
			return res;
		}

		/// <summary>
		/// Retrieves the value at the referenced column ordinal, reading the bytes.
		/// </summary>
		/// <param name="ordinal">The column ordinal to read the bytes from.</param>
		/// <param name="dataOffset">The initial index into the stream to start reading the data from. Offset of 0 starts at the beginning of the buffer n the column.</param>
		/// <param name="buffer">The buffer into which the data should be copied.</param>
		/// <param name="bufferOffset">The initial index of the byte array to start copying value data into. Pass 0 to start at the beginning of the array.</param>
		/// <param name="length">The maximum number of bytes to be copied into the buffer.</param>
		/// <returns>The number of bytes read into the provided buffer.</returns>
		/// <exception cref="IndexOutOfRangeException">
		/// Raised in the case of an invalid ordinal array index or when the
		/// passed in data offset indexes a location which is out of range of the data stream.
		/// </exception>
		public override long GetBytes(int ordinal, long dataOffset, byte[] buffer, int bufferOffset, int length)
		{
			byte[] result = (byte[])resultSet.GetValue(ordinal, 1);
			long res;

			bool res2 = !(result == null);
			if (!(res2))
			{
				this.InvokeInvalidCastException();
			}
			res2 = !(buffer == null);
			if (!(res2))
			{
				res = result.Length;
			}
			else
			{
				res2 = (bufferOffset < buffer.Length && bufferOffset >= 0);
				if (!(res2))
				{
					throw new IndexOutOfRangeException("bufferOffset");
				}
				res2 = (buffer.Length >= bufferOffset + length);
				if (!(res2))
				{
					throw new IndexOutOfRangeException("bufferOffset");
				}
				res2 = (dataOffset >= 0L && !(dataOffset >= (long)result.Length & result.Length > 0L));
				if (!(res2))
				{
					throw new IndexOutOfRangeException("dataOffset");
				}
				res2 = (result.Length >= dataOffset + length);
				if (!(res2))
				{
					length = (int)((long)result.Length - dataOffset);
				}
				Buffer.BlockCopy(result, (int)dataOffset, buffer, bufferOffset, length);
				res = length;
			}
			return res;
		}

		/// <summary>
		/// Retrieves the value at the referenced column ordinal, reading the characters.
		/// </summary>
		/// <param name="ordinal">The column ordinal to read the characters from.</param>
		/// <param name="dataOffset">The index to start reading data from. Offset of 0 starts at the beginning of the character buffer in the reader.</param>
		/// <param name="buffer">The buffer to read the characters into.</param>
		/// <param name="bufferOffset">The initial index into the character buffer at which to start copying data to. Pass 0 to start at the beginning of the buffer.</param>
		/// <param name="length">The number of characters in the column to move into the buffer.</param>
		/// <returns>The number of characters actually read into the buffer.</returns>
		/// <exception cref="ArgumentNullException">Raised when the data buffer is null.</exception>
		/// <exception cref="InvalidCastException">Raised in the case of an invalid type cast with the underlying column retrieval.</exception>
		/// <exception cref="IndexOutOfRangeException">
		/// Raised in the case of an invalid ordinal array index or when the
		/// passed in data offset indexes a location which is out of range of the data stream.
		/// </exception>
		public override long GetChars(int ordinal, long dataOffset, char[] buffer, int bufferOffset, int length)
		{
			bool res = !(buffer == null);
			if (!(res))
			{
				throw new ArgumentNullException(ErrorFactory3.Format("DataReader buffer is null.", new object[0]));
			}

			string fieldValue = this.GetString(ordinal);
			res = !string.IsNullOrEmpty(fieldValue);
			long res3;
			if (!(res))
			{
				res3 = 0L;
			}
			else
			{
				int num = fieldValue.Length;
				int num2 = Math.Min(num - (int)dataOffset, buffer.Length - bufferOffset);
				num2 = Math.Min(num2, length);
				for (int i = 0; i < num2; i++)
				{
					buffer[i + bufferOffset] = fieldValue[i + (int)dataOffset];
				}
				res3 = (long)num2;
			}
			return res3;
		}

		/// <summary>
		/// Checks the state of the reader object to evaluate whether data can be read from it.
		/// </summary>
		private void EnsureReadable()
		{
			bool res = this.resultSet != null;
			if (!(res))
			{
				throw ErrorFactory.F(300, null, null);
			}
			res = this.endOfData;
			if (res)
			{
				throw ErrorFactory.F(302, null, null);
			}
		}

		/// <summary>
		/// Returns the depth in the data reader instance.
		/// </summary>
		/// <returns>The depth within the data reader instance.</returns>
		private int Depth_get()
		{
			int res = 0;
			return res;
		}

		/// <summary>
		/// Returns the number of columns in the data reader.
		/// </summary>
		/// <returns>The number of columns in the data reader.</returns>
		private int FieldCount_get()
		{
			int res;
			bool res1 = !(this.resultSet.GetMetadata() == null);
			if (!(res1))
			{
				res = 0;
			}
			else
			{
				res = this.resultSet.GetMetadata().Length;
			}
			return res;
		}
		/// <summary>
		/// Returns the number of rows affected by the SQL statement that produced the result set.
		/// </summary>
		/// <returns>The number of rows affected by the SQL statement that produced the result set.</returns>
		private int RecordsAffected_get()
		{
			int res = this.recordsAffected;
			return res;
		}

		/// <summary>
		/// Returns a value indicating whether or not the data reader has rows associated with it.
		/// </summary>
		/// <returns>True if the data reader has rows associated with it, false otherwise.</returns>
		private bool HasRows_get()
		{
			bool res = this.hasRows;
			return res;
		}

		/// <summary>
		/// Returns a value indicating whether the data reader is closed or not.
		/// </summary>
		/// <returns>True if the data reader is closed, false otherwise.</returns>
		private bool IsClosed_get()
		{
			bool res = this.resultSet == null;
			return res;
		}

		/// <summary>
		/// Throw an error when data cast is an in incompatible data type.
		/// </summary>
		private void InvokeInvalidCastException()
		{
			throw ErrorFactory.F(401, null, null);
		}

		/// <summary>
		/// Called to signal the data reader that it is ready for the next set of records from its server. 
		/// </summary>
		internal void AdvanceResult()
		{
			if (this.resultSet == null)
			{
				this.hasRows = false;
				return;
			}
			if (this.resultSet.Next())
			{
				this.hasRows = true;
				this.firstRowPending = true;
			}
			else
			{
				this.hasRows = false;
			}
			if (this.rowsAffectedUnknown)
			{
				this.recordsAffected = 0;
			}
			int rowsAffected = 0;
			if (this.resultSet != null)
			{
				rowsAffected = this.resultSet.GetRowsAffected();
			}
			this.rowsAffectedUnknown = (rowsAffected < 0);
			if (this.rowsAffectedUnknown && this.recordsAffected <= 0)
			{
				this.recordsAffected = rowsAffected;
			}
			else
			{
				if (!this.rowsAffectedUnknown)
				{
					this.recordsAffected += rowsAffected;
				}
			}
			this.endOfData = false;
			EvdeFen.Sql.ColumnInfo[] metadata = this.resultSet.GetMetadata();
			if (metadata == null)
			{
				this.columnTypes = null;
				this.columnOrdinals = null;
			}
			else
			{
				this.columnTypes = new int[metadata.Length];
				this.columnOrdinals = new Hashtable();
				for (int i = 0; i < metadata.Length; i++)
				{
					this.columnTypes[i] = metadata[i].GetDataType();
					string key = metadata[i].GetColumnAlias().ToLower();
					bool res = !this.columnOrdinals.ContainsKey(key);
					if (res)
					{
						this.columnOrdinals.Add(key, i);
					}
				}
			}
			
			if (this.resultChangedHandler != null)
			{
				this.resultChangedHandler(this, new EventArgs());
			}
		}
	}

	/// <summary>
	/// Converts internal metadata to the public accessible form.
	/// </summary>
	internal sealed class ColumnMetadataVisitor : ISqlQueryVisitor
	{
		private BaseConnection connection;
		private ColumnDescriptor[] columns;
		private int index;
		private ValueConverter converter;

		public ColumnMetadataVisitor(BaseConnection connection, ColumnDescriptor[] columns)
		{
			this.connection = connection;
			this.columns = columns;
			this.index = 0;
			this.converter = connection.GetValueConverter();
		}

		public void Visit(SqlStatement sqlStatement)
		{
		}

		public void Visit(SqlColumn sqlColumn)
		{
			int[] array = SchemaDefinitions.GetColumnDimensions(this.columns[this.index].Precision, "0", "0");
			SqlColumnMeta sqlColumnMeta = new SqlColumnMeta(new ColumnInfo(-1, "", "", "", "", this.columns[this.index].Name, this.columns[this.index].Precision, array[0], array[1], array[2], SchemaDefinitions.GetSqlTypeName(this.columns[this.index].Precision, ""), false, false, false, true, true, false, false, null, null, null));
			sqlColumn.SetMetadata(sqlColumnMeta);
			sqlColumnMeta.EvaluateConstant = false;
			sqlColumnMeta.EvaluateFormula = false;
			sqlColumnMeta.OriginalName = this.columns[this.index].Name;
			if (sqlColumn is SqlConstantColumn)
			{
				sqlColumnMeta.SqlConstant = sqlColumn.Evaluate();
				sqlColumnMeta.EvaluateConstant = (this.columns[this.index].Formula == null);
			}
			if (sqlColumn is SqlFormulaColumn)
			{
				sqlColumnMeta.Formula = FormulaEvaluator.Create(this.connection, this.converter, null, (SqlFormulaColumn)sqlColumn, null, null, "Disable");
				sqlColumnMeta.EvaluateFormula = true;
			}
			if (this.columns[this.index].Formula != null)
			{
				sqlColumnMeta.Formula = this.columns[this.index].Formula;
				sqlColumnMeta.EvaluateFormula = true;
			}
			this.index++;
		}

		public void Visit(SqlConditionNode sqlConditionNode)
		{
		}

		public void Visit(SqlTable sqlTable)
		{
		}
	}

	/// <summary>
	/// Defines an abstraction layer for manipulation and storage
	/// of parameters in the database command. 
	/// </summary>
	public abstract class ProviderParameterCollection : DbParameterCollection
	{
		protected ProviderParameterCollection()
		{
		}
	}

	/// <summary>
	/// Defines an ADO.NET wrapper for the parameter instance. 
	/// </summary>
	public abstract class ProviderParameter : DbParameter
	{
		protected ProviderParameter()
		{
		}
	}

	/// <summary>
	/// Provides a base implementation for the provider factory. 
	/// </summary>
	public abstract class ProviderFactory : DbProviderFactory
	{
		protected ProviderFactory()
		{
		}
	}

	/// <summary>
	/// Provides the names of the metadata schema collections. 
	/// </summary>
	internal class MetaDataCollectionNames
	{
		public MetaDataCollectionNames()
		{
		}

		/// <summary>
		/// Provides an alias for the value. 
		/// </summary>
		public static readonly string DataSourceInformation = "DataSourceInformation";

		/// <summary>
		/// Provides an alias for the value. 
		/// </summary>
		public static readonly string DataTypes = "DataTypes";

		/// <summary>
		/// Provides an alias for the value. 
		/// </summary>
		public static readonly string MetaDataCollections = "MetaDataCollections";

		/// <summary>
		/// Provides an alias for the value. 
		/// </summary>
		public static readonly string ReservedWords = "ReservedWords";

		/// <summary>
		/// Provides an alias for the value. 
		/// </summary>
		public static readonly string Restrictions = "Restrictions";

		/// <summary>
		/// Provides an alias for the value. 
		/// </summary>
		public static readonly string ConnectionProperties = "ConnectionProperties";

		/// <summary>
		/// Provides an alias for the value. 
		/// </summary>
		public static readonly string Tables = "Tables";

		/// <summary>
		/// Provides an alias for the value. 
		/// </summary>
		public static readonly string Columns = "Columns";

		/// <summary>
		/// Provides an alias for the value. 
		/// </summary>
		public static readonly string Views = "Views";

		/// <summary>
		/// Provides an alias for the value. 
		/// </summary>
		public static readonly string ViewColumns = "ViewColumns";

		/// <summary>
		/// Provides an alias for the value. 
		/// </summary>
		public static readonly string Procedures = "Procedures";

		/// <summary>
		/// Provides an alias for the value. 
		/// </summary>
		public static readonly string ProcedureParameters = "ProcedureParameters";

		/// <summary>
		/// Provides an alias for the value. 
		/// </summary>
		public static readonly string Indexes = "Indexes";

		/// <summary>
		/// Provides an alias for the value. 
		/// </summary>
		public static readonly string IndexColumns = "IndexColumns";

		/// <summary>
		/// Provides an alias for the value. 
		/// </summary>
		public static readonly string ForeignKeys = "ForeignKeys";
	}

	/// <summary>
	/// Provides a defined enumeration for the data source information schema
	/// collection. 
	/// </summary>
	internal sealed class SchemaCapabilityNames
	{
		public SchemaCapabilityNames()
		{
		}

		internal static readonly string SupportsAnsi92Sql = "SupportsAnsi92Sql";

		internal static readonly string SupportsQuotedIdentifierParts = "SupportsQuotedIdentifierParts";

		internal static readonly string IdentifierOpenQuote = "IdentifierOpenQuote";

		internal static readonly string IdentifierCloseQuote = "IdentifierCloseQuote";

		internal static readonly string ParameterPrefix = "ParameterPrefix";

		internal static readonly string ParameterPrefixInName = "ParameterPrefixInName";

		internal static readonly string SupportsVerifySql = "SupportsVerifySQL";

		internal static readonly string ColumnAliasSupported = "ColumnAliasSupported";

		internal static readonly string TableAliasSupported = "TableAliasSupported";

		internal static readonly string TableSupported = "TableSupported";

		internal static readonly string UserSupported = "UserSupported";

		internal static readonly string SchemaSupported = "SchemaSupported";

		internal static readonly string CatalogSupported = "CatalogSupported";

		internal static readonly string SupportedJoinOperators = "SupportedJoinOperators";

		internal static readonly string GroupByBehavior = "GroupByBehavior";

		internal static readonly string Dialect = "Dialect";

		internal static readonly string ParameterNamePattern = "ParameterNamePattern";

		internal static readonly string ParameterMarkerFormat = "ParameterMarkerFormat";

		internal static readonly string ParameterNameMaxLength = "ParameterNameMaxLength";

		internal static readonly string DataSourceProductName = "DataSourceProductName";

		internal static readonly string DataSourceProductVersion = "DataSourceProductVersion";

		internal static readonly string NumberOfIdentifierParts = "NumberOfIdentifierParts";
	}
}
