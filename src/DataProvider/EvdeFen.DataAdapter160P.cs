/*
 * Provides formulas that derive precision, scale, column size and a unicode marker from a source
 * row's DATA_TYPE code, small holders for column definitions, and static operations that run work
 * over a database connection and stream the results to an ISchemaWriter. Each operation uses the
 * writer's current connection when no connection string is given; otherwise it builds one,
 * initializes it through the session, opens it and owns it. Failures in the main work become a
 * ProviderException tagged with the operation name. The finally blocks close result sets, close
 * only owned connections, and in most operations report the connection string back on the writer's
 * return item.
 */
using System;
using System.Collections.Generic;
using EvdeFen.Sql;

namespace DataProvider
{

	#region Formulas
	internal class NumericPrecisionFormula : IFormula {
		#region IFormula Members

		/// <summary>
		/// Reads NUMERICPRECISION and DATA_TYPE as ints, with -1 passed as the fallback. The
		/// precision is returned only when it is above -1 and the type is 2, 7, 8, 10, 11, 12 or
		/// 15; every other case yields null. For example, precision "10" with type "7" gives 10,
		/// and the same precision with type "5" gives null.
		/// </summary>
		public object Evaluate(object src) {
			int nPrecision = ValueHelper.ToInt((string)SchemaDefinitions.GetRowValue(src, "NUMERICPRECISION", 16), -1);
			int nDataType = ValueHelper.ToInt((string)SchemaDefinitions.GetRowValue(src, "DATA_TYPE", 16), -1);
			
			if (nPrecision > -1) {
				switch (nDataType) {
					case 2:
					case 7:
					case 8:
					case 10:
					case 11:
					case 12:
					case 15:
						return nPrecision;
					case 3:
					case 4:
					case 5:
					case 6:
					case 9:
					  return null;
				}
			}
			return null;
		}

		/// <summary>
		/// This formula supplies no column or function, so callers get a value only through
		/// Evaluate.
		/// </summary>
		public SqlFormulaColumn GetColumn() {
			return null;
		}

		public IFunction GetFunction() {
			return null;
		}

		#endregion
	}
	
	internal class NumericPrecisionDefaultFormula : IFormula {
		#region IFormula Members

		/// <summary>
		/// Unlike NumericPrecisionFormula, this applies no precision gate and fills in defaults.
		/// Types 5 and 6 fall back to 6, and type 17 falls back to 0, when the precision is missing
		/// or negative. For example, type "5" with no NUMERICPRECISION makes ToInt return -1, so
		/// the result is 6. Any other type gives null.
		/// </summary>
		public object Evaluate(object src) {
			int nPrecision = ValueHelper.ToInt((string)SchemaDefinitions.GetRowValue(src, "NUMERICPRECISION", 16), -1);
			int nDataType = ValueHelper.ToInt((string)SchemaDefinitions.GetRowValue(src, "DATA_TYPE", 16), -1);
			
			switch (nDataType) {
				case 5:
				case 6:
					return nPrecision > -1 ? nPrecision : 6;
				case 17:
					return nPrecision > -1 ? nPrecision : 0;
			}
			return null;
		}

		public SqlFormulaColumn GetColumn() {
			return null;
		}

		public IFunction GetFunction() {
			return null;
		}

		#endregion
	}
	
	
	internal class NumericScaleFormula : IFormula {
		#region IFormula Members

		/// <summary>
		/// The scale is returned for types 2, 7, 10, 11 and 12 when it is above -1. The type set
		/// differs from the precision formulas: type 8 yields null here, and type 15 is not listed,
		/// so it also yields null.
		/// </summary>
		public object Evaluate(object src) {
			int scale = ValueHelper.ToInt((string)SchemaDefinitions.GetRowValue(src, "NUMERICSCALE", 16), -1);
			int nDataType = ValueHelper.ToInt((string)SchemaDefinitions.GetRowValue(src, "DATA_TYPE", 16), -1);
			
				if (scale > -1) {
				switch (nDataType) {
					case 2:
					case 7:
					case 10:
					case 11:
					case 12:
						return scale;
					case 8:
					case 9:
					  return null;
				}
			}
			return null;
		}

		public SqlFormulaColumn GetColumn() {
			return null;
		}

		public IFunction GetFunction() {
			return null;
		}

		#endregion
	}
	
	internal class PrecisionFormula : IFormula {
		#region IFormula Members

		/// <summary>
		/// Applies the same type rule as NumericPrecisionFormula, but reads the PRECISION field
		/// instead of NUMERICPRECISION.
		/// </summary>
		public object Evaluate(object src) {
			int nPrecision = ValueHelper.ToInt((string)SchemaDefinitions.GetRowValue(src, "PRECISION", 16), -1);
			int nDataType = ValueHelper.ToInt((string)SchemaDefinitions.GetRowValue(src, "DATA_TYPE", 16), -1);
			
			if (nPrecision > -1) {
				switch (nDataType) {
					case 2:
					case 7:
					case 8:
					case 10:
					case 11:
					case 12:
					case 15:
						return nPrecision;
					case 3:
					case 4:
					case 5:
					case 6:
					case 9:
					  return null;
				}
			}
			return null;
		}

		public SqlFormulaColumn GetColumn() {
			return null;
		}

		public IFunction GetFunction() {
			return null;
		}

		#endregion
	}
	
	internal class PrecisionDefaultFormula : IFormula {
		#region IFormula Members

		/// <summary>
		/// Same defaults as NumericPrecisionDefaultFormula (6 for types 5 and 6, 0 for type 17),
		/// taken from the PRECISION field.
		/// </summary>
		public object Evaluate(object src) {
			int nPrecision = ValueHelper.ToInt((string)SchemaDefinitions.GetRowValue(src, "PRECISION", 16), -1);
			int nDataType = ValueHelper.ToInt((string)SchemaDefinitions.GetRowValue(src, "DATA_TYPE", 16), -1);
			
			switch (nDataType) {
				case 5:
				case 6:
					return nPrecision > -1 ? nPrecision : 6;
				case 17:
					return nPrecision > -1 ? nPrecision : 0;
			}
			return null;
		}

		public SqlFormulaColumn GetColumn() {
			return null;
		}

		public IFunction GetFunction() {
			return null;
		}

		#endregion
	}
	
	
	internal class ScaleFormula : IFormula {
		#region IFormula Members

		/// <summary>
		/// Same type rule as NumericScaleFormula, reading the SCALE field.
		/// </summary>
		public object Evaluate(object src) {
			int scale = ValueHelper.ToInt((string)SchemaDefinitions.GetRowValue(src, "SCALE", 16), -1);
			int nDataType = ValueHelper.ToInt((string)SchemaDefinitions.GetRowValue(src, "DATA_TYPE", 16), -1);
			
				if (scale > -1) {
				switch (nDataType) {
					case 2:
					case 7:
					case 10:
					case 11:
					case 12:
						return scale;
					case 8:
					case 9:
					  return null;
				}
			}
			return null;
		}

		public SqlFormulaColumn GetColumn() {
			return null;
		}

		public IFunction GetFunction() {
			return null;
		}

		#endregion
	}
	
	
	internal class ColumnSizeFormula : IFormula {
		#region IFormula Members

		/// <summary>
		/// There is no check that the size is above -1 here. For types 1 and 16, a missing or
		/// unconvertible COLUMN_SIZE comes back as -1 rather than null; all other types give null.
		/// </summary>
		public object Evaluate(object src) {
			int cSize = ValueHelper.ToInt((string)SchemaDefinitions.GetRowValue(src, "COLUMN_SIZE", 16), -1);
			int nDataType = ValueHelper.ToInt((string)SchemaDefinitions.GetRowValue(src, "DATA_TYPE", 16), -1);
			
			switch (nDataType) {
				case 1:
				case 16:
					return cSize;
			}
			return null;
		}

		public SqlFormulaColumn GetColumn() {
			return null;
		}

		public IFunction GetFunction() {
			return null;
		}

		#endregion
	}
	
	
	internal class UnicodeTypeFormula : IFormula {
		#region IFormula Members

		/// <summary>
		/// Only type 16 is marked "UNICODE"; every other type, including one that cannot be read
		/// (-1), gives null.
		/// </summary>
		public object Evaluate(object src) {
			int nDataType = ValueHelper.ToInt((string)SchemaDefinitions.GetRowValue(src, "DATA_TYPE", 16), -1);
			
			switch (nDataType) {
				case 16:
					return "UNICODE";
			}
			return null;
		}

		public SqlFormulaColumn GetColumn() {
			return null;
		}

		public IFunction GetFunction() {
			return null;
		}

		#endregion
	}
	#endregion

	
	#region Comparers
	internal class ColumnOrdinalComparer : IComparer<ColumnInfo> {
		#region IComparer Members

		/// <summary>
		/// Orders columns ascending by ordinal by subtracting the two ordinals. For example,
		/// ordinals 3 and 5 give -2, so x sorts before y; equal ordinals give 0.
		/// </summary>
		public int Compare(ColumnInfo x, ColumnInfo y) {
			int ordinalX = x.GetOrdinal();
			int ordinalY = y.GetOrdinal();
			int result = ordinalX - ordinalY;
			return result;
		}
		
		#endregion
	}
	#endregion
	
	#region Internal Classes
	/// <summary>
	/// Pairs a name with a set of column definitions; the array passed in is stored as the same
	/// reference, not copied.
	/// </summary>
	internal class NamedColumnSet {
		public string Name;
		public ColumnDefinition[] Columns;
		
		public NamedColumnSet(string name, ColumnDefinition[] columns) {
			Name = name;
			Columns = columns;
		}
	}
	
	internal class ColumnDefinition {
		public string Name;
		public int Type;
		public string Alias;
		
		/// <summary>
		/// Definitions built without an alias get an empty string, not null.
		/// </summary>
		public ColumnDefinition(string name, int type) 
			: this(name, "", type)
		{
		}
		
		public ColumnDefinition(string name, string alias, int type) {
			Name = name;
			Type = type;
			Alias = alias;
		}
	}
	
	internal class ColumnDescriptor{
		public string Name;
		public int Size;
		public int Precision;
		public string Alias;
		public IFormula Formula;
		
		/// <summary>
		/// The name doubles as the alias here. Formula stays null unless the five-argument
		/// constructor supplies one.
		/// </summary>
		public ColumnDescriptor(string name, int size, int precision)
			: this(name, name, size, precision) {
		}
		
		public ColumnDescriptor(string name, string alias, int size, int precision)
			: this(name, alias, size, precision, null) {
		}
		
		public ColumnDescriptor(string name, string alias, int size, int precision, IFormula formula) {
			Name = name;
			Precision = precision;
			Size = size;
			Alias = alias;
			Formula = formula;
		}
	}
	
	internal class SchemaFilter {
		string catalog = null, schema = null, name = null;
		int limit = -1;
	}
	
	#endregion

	#region ResultSetHandler
	internal class ResultSetHandler : ICommandSink, ITableSource
	{
		/// <summary>
		/// These three static arrays are parallel by index: name, SQL type and size. For example,
		/// index 1 is ErrorStatusCode, VARCHAR, 255, and the BIT field at index 0 carries size -1.
		/// </summary>
		public static string[] ResultFieldNames = {
			"Success",
			"ErrorStatusCode",
			"ErrorMessage",
			"ErrorDescription"
		};
		public static string[] ResultFieldTypes = {
			"BIT",
			"VARCHAR",
			"VARCHAR",
			"VARCHAR"
		};
		public static int[] ResultFieldSizes = {
			-1,
			255,
			2000,
			2000
		};
		private IndexList<IValueBag> rows = new IndexList<IValueBag>();
		/// <summary>
		/// Creates a new item from the writer and passes the writer's result item and the new item
		/// to ValueHelper.K. The new item is then appended to rows, so rows keep the order in which
		/// AddRow was called.
		/// </summary>
		public void AddRow(ISchemaWriter a) {
			IValueBag row = a.CreateItem();
			ValueHelper.K(a.GetResultItem(), row, false);
			rows.Add((object)row);
		}
		public void ProcessRows(ExpressionList<IValueBag> a) {
		}
	}
	#endregion
	
	#region ProcedureExecutor
	internal class ProcedureExecutor {
		/// <summary>
		/// Runs the procedure named by the writer's "procedure" value with parameters read from the
		/// writer, using execution mode 4. All returned rows are then streamed to the writer by
		/// WriteRows.
		/// </summary>
		public static void ExecuteStoredProcedure(SessionInitializer session, ISchemaWriter writer, string connectionString) {
			BaseConnection connection = null;
			EvdeFen.Sql.IResultSet iResultSet = null;
			bool ownsConnection = false;
			System.Exception exception = null;
			try {
				// A null or empty connection string means the connection is borrowed from the
				// writer and left open afterwards. A supplied string produces a fresh connection,
				// which ownsConnection marks for closing in finally.
				if (connectionString == null || connectionString.Length == 0) {
					connection = ProviderHelpers.GetConnection(writer);
				} else {
					connection = ProviderHelpers.BuildConnectionProperties(connectionString);
					session.Initialize(connection);
					connection.Open();
					ownsConnection = true;
				}
				string text = writer.GetString("procedure");
				ExpressionList<EvdeFen.Sql.QueryParameter> parameters = ProviderHelpers.ReadParameters(writer);
				iResultSet = ProviderHelpers.ExecuteQuery(connection, text, parameters, 4);
				ProviderHelpers.WriteRows(iResultSet, writer);
			} catch (System.Exception exceptionLocal) {
				// Only the message of the original exception is carried into the
				// ProviderException.
				throw new ProviderException("executesp", exceptionLocal.Message);
			} finally {
				// The result set is closed before the connection, so it is never closed against an
				// already closed connection.
				try {
					if (iResultSet != null)
						iResultSet.Close();
				} catch (System.Exception exceptionLocal) {
					exception = exceptionLocal;
				}
				// The connection string is written back even when the work failed, as long as a
				// connection was obtained.
				if (connection != null)
					writer.GetReturnItem().Set("data:connection", connection.GetConnectionString(false));

				
				try {
					if (ownsConnection && connection != null)
						connection.Close();
				} catch (System.Exception exceptionLocal) {
					exception = exceptionLocal;
				}
			}
			// A cleanup failure is rethrown only when the main work succeeded. When the catch
			// block throws, that exception propagates and this line is not reached. If both close
			// calls fail, the later exception is the one reported.
			if (exception != null)
				throw new ProviderException("executesp", exception.Message);
		}
	}
	#endregion
	
	#region DeletedRowsReader
	internal class DeletedRowsReader {
		/// <summary>
		/// Executes the fixed query text "getdeleted" in mode 4 with the writer's parameters and
		/// streams the rows to the writer. The "param:table" value is read only after the query has
		/// run.
		/// </summary>
		public static void GetDeletedRows(SessionInitializer session, ISchemaWriter writer, string connectionString) {
			BaseConnection connection = null;
			string text = "";
			bool ownsConnection = false;
			EvdeFen.Sql.IResultSet iResultSet = null;
			System.Exception exception = null;
			try {
				if (connectionString == null || connectionString.Length == 0) {
					connection = ProviderHelpers.GetConnection(writer);
				} else {
					connection = ProviderHelpers.BuildConnectionProperties(connectionString);
					session.Initialize(connection);
					connection.Open();
					ownsConnection = true;
				}
				ExpressionList<EvdeFen.Sql.QueryParameter> parameters = ProviderHelpers.ReadParameters(writer);
				iResultSet = ProviderHelpers.ExecuteQuery(connection, "getdeleted", parameters, 4);
				text = writer.GetString("param:table");
				ProviderHelpers.WriteRows(iResultSet, writer);
			} catch (System.Exception exceptionLocal) {
				throw new ProviderException("getdeleted", exceptionLocal.Message);
			} finally {
				// Here the connection string is reported before the result set is closed, the
				// reverse of the order used in ExecuteStoredProcedure.
				if (connection != null)
					writer.GetReturnItem().Set("data:connection", connection.GetConnectionString(false));
				

				try {
					if (iResultSet != null)
						iResultSet.Close();
				} catch (System.Exception exceptionLocal) {
					exception = exceptionLocal;
				}
				try {
					if (ownsConnection && connection != null)
						connection.Close();
				} catch (System.Exception exceptionLocal) {
					exception = exceptionLocal;
				}
			}
			if (exception != null)
				throw new ProviderException("getdeleted", exception.Message);
		}
	}
	#endregion
	
	#region ReservedHandlerA
	internal class ReservedHandlerA {
	}
	#endregion
	
	#region ReservedHandlerB
	internal class ReservedHandlerB {
	}
	#endregion
	
	#region TableColumnsReader
	internal class TableColumnsReader {
		/// <summary>
		/// Lists the columns of the table named by the writer's "table" value, with null catalog
		/// and schema. No result set is involved, and unlike the other operations, finally does not
		/// write data:connection.
		/// </summary>
		public static void GetTableColumns(SessionInitializer session, ISchemaWriter writer, string connectionString) {
			BaseConnection connection = null;
			bool ownsConnection = false;
			System.Exception exception = null;
			try {
				if (connectionString == null || connectionString.Length == 0) {
					connection = ProviderHelpers.GetConnection(writer);
				} else {
					connection = ProviderHelpers.BuildConnectionProperties(connectionString);
					session.Initialize(connection);
					connection.Open();
					ownsConnection = true;
				}
				EvdeFen.Sql.ColumnInfo[] array = connection.GetColumns(null, null, writer.GetString("table"));
				EvdeFen.Sql.ColumnInfo[] array2 = array;
				for (int i = 0; i < array2.Length; i++) {
					EvdeFen.Sql.ColumnInfo currColumn = array2[i];
					WriteColumn(writer, currColumn);
				}
			} catch (System.Exception exceptionLocal) {
				throw new ProviderException("gettablecolumns", exceptionLocal.Message);
			} finally {
				try {
					if (ownsConnection && connection != null)
						connection.Close();
				} catch (System.Exception exceptionLocal) {
					exception = exceptionLocal;
				}
			}
			if (exception != null)
				throw new ProviderException("gettablecolumns", exception.Message);
		}
		
		/// <summary>
		/// Hidden columns produce nothing, not even a Flush. Every other column sets a fixed group
		/// of properties, then each extra-info name; a name such as "type" that is also in the
		/// fixed group is therefore set twice. Flush runs once per visible column.
		/// </summary>
		private static void WriteColumn(ISchemaWriter writer, EvdeFen.Sql.ColumnInfo column) {
			if (column.GetIsHidden()) {
				return;
			}
			writer.SetProperty("columnname", column.GetColumnName());
			writer.SetProperty("datatype", ColumnMetadataFactory.GetTypeName(column.GetDataType()));
			// Appending an empty string converts the numeric value to its decimal text, for
			// example ordinal 3 becomes "3".
			writer.SetProperty("ordinal", column.GetOrdinal()+"");
			writer.SetProperty("iskey", column.GetIsKey() ? "true" : "false");
			writer.SetProperty("tablename", column.GetTableName());
			writer.SetProperty("columnsize", column.GetColumnSize()+"");
			writer.SetProperty("isnullable", column.GetIsNullable() ? "true" : "false");
			writer.SetProperty("isreadonly", column.GetIsReadonly() ? "true" : "false");
			writer.SetProperty("description", column.GetDescription());
			writer.SetProperty("scale", column.GetScale()+"");
			writer.SetProperty("precision", column.GetPrecision()+"");
			writer.SetProperty("type", column.GetExtraInfo("type"));
			writer.SetProperty("info:required", column.GetExtraInfo("info:required"));
			string[] array = column.ListExtraInfoNames();
			for (int i = 0; i < array.Length; i++) {
				writer.SetProperty(array[i], column.GetExtraInfo(array[i]));
			}
			writer.Flush();
		}
	}
	#endregion
	
	#region TableListReader
	internal class TableListReader {
		public static void GetTables(SessionInitializer session, ISchemaWriter writer, string connectionString) {
			BaseConnection connection = null;
			bool ownsConnection = false;
			System.Exception exception = null;
			try {
				if (connectionString == null || connectionString.Length == 0) {
					connection = ProviderHelpers.GetConnection(writer);
				} else {
					connection = ProviderHelpers.BuildConnectionProperties(connectionString);
					session.Initialize(connection);
					connection.Open();
					ownsConnection = true;
				}
				// The comparison is exact and case-sensitive: "TABLES" or "VIEWS" selects one
				// list, "ALL" appends both, and any other value leaves the list empty. A null
				// value makes Equals throw, and that exception is wrapped as a gettables
				// ProviderException.
				string tableOrView=writer.GetString("tableorview");
				TableInfoList schemas=new TableInfoList();
				if (tableOrView.Equals("TABLES")||tableOrView.Equals("ALL")) {
					schemas.AppendCollection(connection.ListTables(null,null,null));
				}
				if (tableOrView.Equals("VIEWS")||tableOrView.Equals("ALL")) {
					schemas.AppendCollection(connection.ListViews(null,null,null));
				}
				// Tables and views are merged before sorting, so with "ALL" they come out in one
				// combined order rather than grouped by kind.
				schemas.Sort();
				// Each entry writes its type and name and then flushes, so the writer receives one
				// record per table or view.
				for (int i=0; i<schemas.Count(); i++){
					writer.SetProperty("type",schemas.GetAt(i).GetTableType());
					writer.SetProperty("tablename",schemas.GetAt(i).GetTableName());
					writer.Flush();
				}
			} catch (System.Exception exceptionLocal) {
				throw new ProviderException("gettables", exceptionLocal.Message);
			} finally {
				if (connection != null)
					writer.GetReturnItem().Set("data:connection", connection.GetConnectionString(false));

				try {
					if (ownsConnection && connection != null)
						connection.Close();
				} catch (System.Exception exceptionLocal) {
					exception = exceptionLocal;
				}
			}
			if (exception != null)
				throw new ProviderException("gettables", exception.Message);
		}
	}
	#endregion
	
	#region StatementExecutor
	internal class StatementExecutor {
		/// <summary>
		/// Reads the query text and parameters from the writer and delegates to ExecuteStatement,
		/// which lets callers pass the query and parameters in directly.
		/// </summary>
		public static void ExecuteQuery(SessionInitializer session, ISchemaWriter writer, string connectionString) {
			ExecuteStatement(session, writer, connectionString, writer.GetString("query"), ProviderHelpers.ReadParameters(writer));
		}
		
		/// <summary>
		/// Mode 1 is used, and no rows are streamed. Only the affected-row count is written, as
		/// text under "rows" on the result item; for example, 3 affected rows gives "3".
		/// </summary>
		public static void ExecuteStatement(SessionInitializer session, ISchemaWriter writer, string connectionString, string query, ExpressionList<EvdeFen.Sql.QueryParameter> p) {
			BaseConnection connection = null;
			EvdeFen.Sql.IResultSet iResultSet = null;
			bool ownsConnection = false;
			System.Exception exception = null;
			try {
				if (connectionString == null || connectionString.Length == 0) {
					connection = ProviderHelpers.GetConnection(writer);
				} else {
					connection = ProviderHelpers.BuildConnectionProperties(connectionString);
					session.Initialize(connection);
					connection.Open();
					ownsConnection = true;
				}
				iResultSet = ProviderHelpers.ExecuteQuery(connection, query, p, 1);
				int num=iResultSet.GetRowsAffected();
				QueryResultContext context=connection.GetListener();
				IValueBag resultItem =writer.GetResultItem();
				resultItem.Set("rows", ""+num);
				writer.Flush();
			} catch (System.Exception exceptionLocal) {
				throw new ProviderException("executestatement", exceptionLocal.Message);
			} finally {
				if (connection != null)
					writer.GetReturnItem().Set("data:connection", connection.GetConnectionString(false));

				try {
					if (iResultSet != null)
						iResultSet.Close();
				} catch (System.Exception exceptionLocal) {
					exception = exceptionLocal;
				}
				try {
					if (ownsConnection && connection != null)
						connection.Close();
				} catch (System.Exception exceptionLocal) {
					exception = exceptionLocal;
				}
			}
			if (exception != null)
				throw new ProviderException("executestatement", exception.Message);
		}
	}
	#endregion
}
