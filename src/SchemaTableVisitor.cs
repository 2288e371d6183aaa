/*
 * Builds the column schema for a cached table from an IDataReader's schema table instead of from
 * schema rows. The base constructor runs with no rows, which leaves Schema unset, and this
 * constructor then replaces Schema with one ColumnInfo per visible row of reader.GetSchemaTable().
 * Column visits then resolve against that schema through the inherited logic, while statement
 * visits do nothing.
 */
using System;
using System.Data;
using System.Data.Common;

namespace DataProvider { using EvdeFen.Sql;
	internal sealed class SchemaTableVisitor : ColumnMetadataVisitor2 {
		private System.Data.IDataReader reader;
        private DatabaseCache database;
        private string tableName;

		public SchemaTableVisitor (BaseConnection connection, DatabaseCache database, System.Data.IDataReader reader, string tableName) : base (connection, tableName, null) {
			this.reader = reader;
			this.database = database;
			this.tableName = tableName;
			ExpressionList<ColumnInfo> columns = null;
			try {
				columns = BuildColumns(reader.GetSchemaTable());
			} catch (Exception e) {
    		    throw new ProviderException ("CacheSchemaMgr", ExceptionFormatter.GetMessage (e));
    		}
			Schema = new ColumnInfoCollection (columns.ToTypedArray (typeof (ColumnInfo)));
		}

		//
		// ISqlQueryVisitor
		//
		public override void Visit (SqlStatement statement) { }

        //
        // private
        //
        private int ToInt(object value, int defaultValue) {
            // Null and DBNull both yield the default; any other value goes through Convert.
            return (value != null && value != DBNull.Value ? Convert.ToInt32(value) : defaultValue);
        }
        private bool ToBool(object value, bool defaultValue) {
            return (value != null && value != DBNull.Value ? Convert.ToBoolean(value) : defaultValue);
        }
		private ExpressionList<ColumnInfo> BuildColumns(DataTable b) {
			ExpressionList<ColumnInfo> a = new ExpressionList<ColumnInfo>();

            // Now generate ColumnInfos...
    			
			bool hasSchemaRows = b.Rows.Count > 0;
            if (hasSchemaRows) {
				int i = 0;
				int count = b.Rows.Count;
				int ordinal;
				DataRow schemaTableRow;
				Type dataType;
				bool isReadOnly = false;
				bool isNullable = false;
				bool isKeyField = false;
				bool isAutoIncrement = false;
				int numericPrecision = 0;
				int numericScale = 0;
				int columnSize = 0;

				while (i < count) {
					ordinal = i;
					schemaTableRow = b.Rows[ordinal];
					// Hidden rows are skipped, and each optional schema column is read only when
					// the schema table has it; otherwise a default is used.
					if (b.Columns.IndexOf("IsHidden") > -1 && ToBool(schemaTableRow["IsHidden"], false)) { i++; continue; }
					dataType = (System.Type) schemaTableRow["DataType"];
					isKeyField = b.Columns.IndexOf("IsKey") > -1 ? ToBool(schemaTableRow["IsKey"], false) : false;
					// Nullability defaults to the opposite of key status, so a key column with no
					// IsNullable value counts as not nullable.
					isNullable = b.Columns.IndexOf("IsNullable") > -1 ? ToBool(schemaTableRow["IsNullable"], !isKeyField) : !isKeyField;
					isReadOnly = b.Columns.IndexOf("IsReadOnly") > -1 ? ToBool(schemaTableRow["IsReadOnly"], false) : false;
					isAutoIncrement = b.Columns.IndexOf("IsAutoIncrement") > -1 ? ToBool(schemaTableRow["IsAutoIncrement"], false) : false;
					numericPrecision = b.Columns.IndexOf("NumericPrecision") > -1 ? ToInt(schemaTableRow["NumericPrecision"], 0) : 0;
					numericScale = b.Columns.IndexOf("NumericScale") > -1 ? ToInt(schemaTableRow["NumericScale"], 0) : 0;
					columnSize = b.Columns.IndexOf("ColumnSize") > -1 ? ToInt(schemaTableRow["ColumnSize"], 0) : 0;
					// Ordinal comes from the schema table when present, otherwise from the row
					// index, which still counts skipped hidden rows.
					ordinal = b.Columns.IndexOf("Ordinal") > -1 ? ToInt(schemaTableRow["Ordinal"], ordinal) : ordinal;
						
					// The .NET DataType is mapped to a DbType, and the type name is derived from
					// that DbType.
					int dataTypeOrdinal = (int) SqlUtilities.ToDbType (dataType);
					string dataTypeName = SqlUtilities.ToTypeName ((DbType) dataTypeOrdinal);
					
					
					// These columns are read without a presence check, so a schema table lacking
					// BaseCatalogName, BaseSchemaName or ColumnName makes the DataRow indexer
					// throw; TableName is preferred over BaseTableName.
					string baseCatalogName = schemaTableRow["BaseCatalogName"] as String;
					string baseSchemaName = schemaTableRow["BaseSchemaName"] as String;
					string baseTableName = schemaTableRow[b.Columns.Contains("TableName") ? "TableName" : "BaseTableName"] as String;
					string baseColumnName = schemaTableRow["ColumnName"] as String;
					
					// The key has the form [table][column], e.g. [Orders][Id], and the table name
					// and column name are each passed twice.
					a.Add (new ColumnInfo(ordinal, ValueHelper.Format("[{0}][{1}]", new String[]{baseTableName, baseColumnName}), baseCatalogName, baseSchemaName, baseTableName, baseTableName, 
										  baseColumnName, baseColumnName, dataTypeOrdinal, columnSize, numericPrecision, numericScale, dataTypeName, 
						  				  false, false, false, isNullable, isReadOnly, isKeyField, isAutoIncrement, null, null, null));
					
					i++;
				}
			}
	
			return a;
		}
		
		public ColumnInfoCollection GetColumnSchema() {
			return Schema;
		}
	}
}
