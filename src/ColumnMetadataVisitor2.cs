/*
 * Attaches column metadata to each SqlColumn of a parsed query as the visitor reaches it. The
 * constructor splits the incoming rows into a leading block of schema rows, which become Schema,
 * and the remaining rows, which are kept as non-schema parameters. Visit(SqlColumn) then looks
 * each column up by name and alias, falling back to bare metadata, and other node kinds are
 * ignored.
 */
using System;

namespace DataProvider { using EvdeFen.Sql;
	internal class ColumnMetadataVisitor2 : ISqlQueryVisitor {
		//
		// ISqlQueryVisitor
		//

		public virtual void Visit (SqlTable tableToVisit) { }
		public virtual void Visit (SqlStatement statement) { }

		public virtual void Visit (SqlColumn colToVisit) {
			ApplyMetadata (colToVisit, Schema);

			if (colToVisit.GetMetadata () == null) {
				throw ErrorFactory3.Create ("MetadataSchemaMgr", "Unrecognized column [{0}] in query for table [{1}].", 
							new Object [] {colToVisit.GetColumnName (), ""});
			}
		}
		public virtual void Visit (SqlConditionNode cn) {
		}

		//
		// public
		//

		public ColumnMetadataVisitor2 (BaseConnection connection, string table, ExpressionList<IValueBag> rows) {
			nonSchemaParams = new ExpressionList<IValueBag> ();
			IValueBag row;
			ExpressionList<IValueBag> schemaRows = new ExpressionList<IValueBag> ();
			bool inSchema = true;

			string schemaTable = null;
			if (rows != null) {
				Enumerator<IValueBag> rowEnumerator = rows.GetEnumerator2 ();
				try {
					while (rowEnumerator.MoveNext ()) {
						row = rowEnumerator.get_Current ();
						// Rows flagged @isschema count as schema rows only until the first
						// unflagged row that follows at least one schema row; e.g. [S, S, P, S]
						// gives schema [S, S] and parameters [P, S], while [P, S] gives parameters
						// [P] and schema [S].
						if (inSchema && (row.GetValue ("@isschema") != null)) {
							if (schemaTable == null) {
								schemaTable = row.GetValue ("TableName");
							}

							schemaRows.Add (row);
						} else {
							if (schemaRows.GetCount () > 0) {
								inSchema = false;
							}

							nonSchemaParams.Add (row);
						}
					}
				} finally {
					if (rowEnumerator != null) {
						((IDisposable) rowEnumerator).Dispose ();
					}
				}

				// The table name comes from the first schema row's TableName, otherwise from the
				// table argument.
				if (ValueHelper.IsNullOrEmpty (schemaTable)) {
					schemaTable = table;
				}
				ScriptDataAccess access = new ScriptDataAccess (null);
				access.SetConnection (connection);
				ColumnInfo[] columns = access.BuildColumnInfos (schemaTable, schemaRows, false);

				// Create a second ColumnInfo[] with corrected column names
				ColumnInfo[] corrected = new ColumnInfo[columns.Length];
				for(int n=0; n<columns.Length; n++)
				{
					ColumnInfo column = columns[n];
					// Column n takes its name from schema row n's BaseColumnName when that value
					// is present.
					string baseName = (string) schemaRows.GetItem (n).GetValue ("BaseColumnName");
					if (baseName == null)
						baseName = column.GetColumnName(); //Fallback to old, possibly erroneous behavior if BaseColumnName was not specified.
					corrected[n] = new ColumnInfo(n, column.GetTableName(), column.GetTableAlias(), baseName, column.GetColumnAlias(), column); 
				}
				Schema = new ColumnInfoCollection (corrected); 
			}
			this.tableName = schemaTable;
		}

		public ColumnInfoCollection GetSchema () { return Schema; }
		public ExpressionList<IValueBag> GetNonSchemaParams () { return nonSchemaParams; }
		//
		// protected
		//
		protected internal ColumnInfoCollection Schema;


		//
		// private
		//

		private ExpressionList<IValueBag> nonSchemaParams;
		private string tableName;

		private void ApplyMetadata (SqlColumn column, ColumnInfoCollection schema) {
			string name = column.GetColumnName();
			string alias = column.GetAlias();
			// Without a Schema (as when rows were null), or when the name and alias are not found,
			// the column gets metadata built only from its name and alias.
			if ((schema != null) && schema.HasColumn (name, alias)) {
				column.SetMetadata (CreateMetadata (name, alias, schema));
			} else {
				// Default
				column.SetMetadata (new SqlColumnMeta (new ColumnInfo (name, column.GetAlias ())));  // "" rather than table name
			}
		}

		private SqlColumnMeta CreateMetadata (string name, string alias, ColumnInfoCollection schema) {
			ColumnInfo info = schema.FindColumn (name, alias);
			SqlColumnMeta meta = new SqlColumnMeta (info);
			// OriginalName is set to the schema column's alias.
			meta.OriginalName = info.GetColumnAlias ();

			return meta;
		}
	} // end ColumnMetadataVisitor2
}
