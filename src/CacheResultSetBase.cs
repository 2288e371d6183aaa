/*
 * Reads cached query results through the IResultSet cursor interface. CacheResultSetBase holds the
 * shared state (statement, connection, column metadata and value converter) and turns each column
 * read into ConvertValue(column, type, scale), taking the scale from column metadata, while
 * subclasses supply cursor movement and the actual conversion. CacheResultSet is a forward-only
 * cursor over an IDataReader from a DatabaseCache, and ReadRaw normalises raw values before
 * conversion. Clone copies state through the CopyTo chain, subclass fields first and then base
 * fields.
 */
using System;
using System.Data;

namespace DataProvider { using EvdeFen.Sql;
	internal abstract class CacheResultSetBase : IResultSet {
		//
		// IResultSet
		//

		public abstract bool Previous ();
		public abstract bool Next ();
		public abstract bool Absolute (int row);
		public abstract int GetPosition ();
		public abstract CacheResultSetBase Clone ();
		public abstract void AddNextPageWatcher (INextPageWatcher watcher);

		public ColumnInfo[] GetMetadata () {
			return Columns;
		}

		public virtual void Close () {
			Statement = null;
		}

		public object GetValue (int column, int type) {
			object value = ReadTypedValue (column, type);
			return value;
		}

		public object GetValue (int column) {
			object value = ReadValue (column);
			return value;
		}

		/// <summary>
		/// Only Decimal, Double and VarNumeric need a scale, taken from the column's metadata; any
		/// other type, a negative column or missing metadata passes scale 0. The caller's type is
		/// used as given, unlike in ReadValue.
		/// </summary>
		public virtual object ReadTypedValue (int column, int type) {
			int scale = 0;
			if ((column > -1) && (Columns != null)) {
				switch (type) {
					case (int) DbType.Decimal:
					case (int) DbType.Double:
					case (int) DbType.VarNumeric:
						scale = Columns [column].GetScale ();
						break;
				}
			}

			return ConvertValue (column, type, scale);
		}

		/// <summary>
		/// Uses the column's declared data type; with column -1 or no metadata it falls back to
		/// String, so the value comes back as text.
		/// </summary>
		public virtual object ReadValue (int column) {
			int type = (int) DbType.String;
			int scale = 0;
			if ((column > -1) && (Columns != null)) {
				ColumnInfo info = Columns [column];
				type = info.GetDataType ();
				switch (type) {
					case (int) DbType.Decimal:
					case (int) DbType.Double:
					case (int) DbType.VarNumeric:
						scale = info.GetScale ();
						break;
				}
			}

			return ConvertValue (column, type, scale);
		}

		public virtual int GetRowsAffected () {
			return -1;
		}

		public virtual int GetColumnCount () {
			return Columns.Length;
		}

		//
		// internal
		//

		protected internal BaseConnection Connection;
		protected internal StatementBase Query;
		protected internal SqlStatement Statement;
		protected internal ColumnInfo[] Columns;
		protected internal DbOption DbOption;
		protected internal ValueConverter Converter;

		/// <summary>
		/// Builds one ColumnInfo per statement column, keeping that column's own metadata and
		/// adding the table alias when the column belongs to a table; the converter comes from the
		/// connection when one is given, otherwise from the shared ValueConverter.Instance.
		/// </summary>
		protected internal CacheResultSetBase (SqlStatement statement, BaseConnection connection, StatementBase query) {
			Statement = statement;
			Connection = connection;
			Query = query;

			if (Connection != null) {
				Converter = Connection.GetValueConverter ();
			} else {
				Converter = ValueConverter.Instance;
			}

			SqlCollection<SqlColumn> columns = Statement.GetColumns ();
			Columns = new ColumnInfo [columns.Size ()];
			for (int i = 0; i < columns.Size (); i++) {
				SqlColumn column = columns.Get (i);
				ColumnInfo info = column.GetMetadata ().GetInfo ();
				SqlTable table = column.GetTable ();
				Columns [i] = new ColumnInfo (i, info.GetTableName (), table == null ? null : table.GetAlias (), info.GetColumnName (), info.GetColumnAlias (), info);
			}

			DbOption = Connection.CreateDbOption ();
		}

		protected internal CacheResultSetBase () {
		}

		/// <summary>
		/// The base version returns null for every column, so subclasses must override it to return
		/// data.
		/// </summary>
		protected internal virtual object ConvertValue (int column, int type, int scale) {
			return null;
		}

		internal virtual int GetCursorState () {
			return 0;
		}

		internal virtual QueryContext GetConverterState () {
			return null;
		}

		internal virtual void SetConverterState (QueryContext context) {
		}

		/// <summary>
		/// The Columns array and statement are shared by reference with the copy, but the converter
		/// is cloned so converter state is not shared between cursors.
		/// </summary>
		protected internal virtual void CopyTo (CacheResultSetBase target) {
			target.Connection = Connection;
			target.Query = Query;
			target.Statement = Statement;
			target.Columns = Columns;
			target.DbOption = DbOption;
			if (Converter != null) {
				target.Converter = Converter.Clone ();
			}
		}
	}

	internal class CacheResultSet : CacheResultSetBase {
		//
		// IResultSet
		//

		public override void AddNextPageWatcher (INextPageWatcher watcher) { }

		public override bool Previous () {
			ErrorFactory3.Create ("CacheResultSet", "Moving previous is not supported by current cursor.", new object [] { });
			return false;
		}

		/// <summary>
		/// Forward-only: position starts at -1 and rises by one per row read, so it is 0 on the
		/// first row; reader errors become ProviderException.
		/// </summary>
		public override bool Next () {
			try {
				bool found = this.reader.Read ();
				if (found) {
					position++;
				}
				return found;
			} catch (Exception e) {
				throw new ProviderException ("CacheResultSet", ExceptionFormatter.GetMessage (e));
			}
		}

		public override bool Absolute (int row) {
			throw new ProviderException ("CacheResultSet", 
				ErrorFactory3.Format ("Moving absolute is not supported by current cursor.", new object [0]));
		}

		public override int GetPosition () {
			try {
				return position;
			} catch (Exception e) {
				throw new ProviderException ("CacheResultSet", ExceptionFormatter.GetMessage (e));
			}
		}

		/// <summary>
		/// Type -1 makes ConvertValue skip conversion, so this returns ReadRaw's normalised value
		/// instead of using the declared type as the base ReadValue does.
		/// </summary>
		public override object ReadValue (int column) {
			object value = ConvertValue (column, -1, 0);
			return value;
		}

		protected internal override object ConvertValue (int column, int type, int scale) {
			object value = ReadRaw (column);

			// DateTime values are wrapped first, so the converter sees a DateTimeValue rather than
			// a System.DateTime.
			if (value is System.DateTime) {
				value = new DateTimeValue ((System.DateTime) value);
			}

			if (type == (int) DbType.String) {
				// The incoming value is already associated with the proper type.
				return Converter.ToText (value);
			}

			if (type == -1) {
				return value;
			}

			// Any other type goes through text: for example, a raw 12.5 read as Decimal with scale
			// 2 is rendered by ToText, and that text is handed to ConvertTo with the type and
			// scale.
			string text = Converter.ToText (value);
			return Converter.ConvertTo (text, type, scale);
		}
		
		//
		// public
		//

		public override CacheResultSetBase Clone () {
			CacheResultSet copy = new CacheResultSet ();
			CopyTo (copy);
			CacheResultSetBase result = copy;
			return result;
		}

		/// <summary>
		/// The connection is released before base.Close clears the statement; if releasing throws,
		/// base.Close is skipped and the statement stays set.
		/// </summary>
		public override void Close ()
		{
			try {
				this.database.ReleaseConnection ();
			} catch (Exception e) {
				throw new ProviderException ("CacheResultSet", ExceptionFormatter.GetMessage (e));
			}
			base.Close ();
		}

		public void SetConvertBooleans (bool convert) {
			this.convertBooleans = convert;
		}

		//
		// internal
		//

		protected internal override void CopyTo (CacheResultSetBase target) {
			// The copy shares the same reader and database, so Next on either cursor consumes rows
			// for both, while each keeps its own position counter.
			CacheResultSet copy = (CacheResultSet) target;
			copy.database = this.database;
			copy.reader = this.reader;
			copy.position = this.position;
			copy.convertBooleans = this.convertBooleans;
			base.CopyTo (copy);
		}

		//
		// private
		//

		private DatabaseCache database;
        private System.Data.IDataReader reader;
        private int position;
        /// <summary>
        /// When false, ReadRaw returns reader values untouched apart from DBNull and the two
        /// boolean marker strings.
        /// </summary>
        private bool convertBooleans = true;

		private CacheResultSet () {
			// default ctor for Clone
		}

		public CacheResultSet (DatabaseCache database, System.Data.IDataReader reader, SqlStatement statement, BaseConnection connection) : base (statement, connection, null) {
			this.database = database;
			this.reader = reader;
			this.position = -1;
		}

		private object ReadRaw (int column) {
			object value;
			// DBNull becomes null and the marker strings become booleans before convertBooleans is
			// checked, so they are mapped even when conversion is off.
			bool convert = convertBooleans;
            try {
			    value = this.reader.GetValue (column);
                if (value == ((object) System.DBNull.Value))
                    return null; // convert to a real null.
                string text = ((value is string) ? (string) value : null);
                if ((text != null) && (text == "__0_false__"))
                    return false;
                if ((text != null) && (text == "__1_true__"))
                    return true;
                if (!convert)
                    return value;
                if (value != null) {
                    // The column's declared type name picks the target type: in a bool column "1"
                    // becomes true and "yes" becomes false, and other IConvertible values are
                    // changed to the declared type.
                    string typeName = this.Columns [column].GetDataTypeName();
                    Type type = SqlUtilities.GetTypeByName (typeName);
                    if (typeof (bool) == type) {
                        if (text != null) {
	                        if ((text.Equals ("true")) || (text.Equals ("1")) || (text.Equals ("__1_true__")))
	                            value = true;
	                        else
	                            value = false;
	 				    } else {
	                        value = Convert.ToBoolean (value);
	 					}
	                } else if (value is IConvertible) {
	           			// Map all value types to their closest .NET equivalents.
		    			value = Convert.ChangeType (value, type);
	                }
				}
		    } catch (Exception e) {
    		    throw new ProviderException ("CacheResultSet", ExceptionFormatter.GetMessage (e));
    		}

			return value;
		}
	}
}
