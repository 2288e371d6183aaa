/*
 * Answers queries against a one-row DUAL table locally, without reading stored data. Prepare must
 * run before Execute, because it builds the column map, registers formulas and binds column
 * metadata. Execute either hands the query to the data access layer or evaluates the select over
 * one synthetic row. All instances share one static column definition, guarded by syncLock.
 */
using EvdeFen.Sql;
using EvdeFen.Sql.Xml;

namespace DataProvider {
	internal class DummyTableAccess : StatementBase {
		private FormulaRegistry formulas;

		protected internal SqlTable Table2;

		private static ExpressionList<ColumnInfo> dummyColumns = null;

		protected internal static object syncLock = new object();

		public DummyTableAccess (  )
		{
		}

		protected internal override void Prepare () {
			base.Prepare();
			Table2 = GetTable2();
			// Only a table named DUAL, in any letter case, gets a column; any other name yields an
			// empty map.
			ColumnMaps = BuildTableMap( "", "", Table2.GetName(), null );
			if ((Query.GetSelect() != null)) {
				SqlNormalizer.AssignColumnAliases( Query.GetSelect().GetColumns() );
			}
			this.formulas = new FormulaRegistry( Context );
			this.formulas.Register( Query, ColumnMaps );
			if ((!ValueHelper.IsNullOrEmpty(Table2.GetName()) && Query.GetSelect() != null)) {
				SetQuery( WildcardExpander.ExpandParser( Query, this ) );
			}
			SqlColumnMetadataResolver sqlBinder = new SqlColumnMetadataResolver( Context, (IFormulaResolver)this.formulas, Table2.GetCatalog(), Table2.GetSchema(), Table2.GetName(), ColumnMaps );
			Query.GetSelect().Accept( sqlBinder );
		}

		protected internal override EvdeFen.Sql.IResultSet Execute () {
			EvdeFen.Sql.SqlQueryStatement handle = Query.GetSelect();
			Context.TestConnection();
			foreach (SqlColumn column in handle.GetColumns()) {
				// One formula that is not evaluated locally is enough to send the whole query
				// through the connection instead.
				if ((column.GetMetadata() != null && column.GetMetadata().Formula != null && !column.GetMetadata().EvaluateFormula)) {
					return Context.GetDataAccess().ExecuteQuery( new SQLQuery( Query, GetCommandType() ), Parameters, GetBehavior() );
				}
			}

			ExpressionList<IValueBag> dataList = new ExpressionList<IValueBag>();
			// A select over this single row where DUMMY is "X" yields exactly one result row.
			IValueBag blankRow = OptionsFactory.CreateDefaultRow();
			blankRow.Set( "DUMMY", "X" );
			dataList.Add( blankRow );

			// Run the Sql Query on the schema (Select/Update/Delete/Insert)
			EvdeFen.Sql.IResultSet sqlResults = new QueryResultSet( dataList, handle, Context, this );
			return sqlResults;
		}

		protected internal virtual TypedHashtable<string, ColumnInfoCollection> BuildTableMap (string catalogName, string schemaName, string tableName, ExpressionList<EvdeFen.Sql.SqlJoin> sqlJoins) {
			TypedHashtable<string, ColumnInfoCollection> schemas = new TypedHashtable<string, ColumnInfoCollection>();
			if ((StringHelper.EqualsIgnoreCase(tableName, "DUAL"))) {
				// The key is lowercased, so "Dual" is stored under "dual".
				schemas.Put( tableName.ToLower(), GetDummyColumns( catalogName, schemaName, tableName.ToLower() ) );
			}

			return schemas;
		}

		private ColumnInfoCollection GetDummyColumns (string catalogName, string schemaName, string tableName) {
			lock (syncLock) {
				// The definition is built on the first call only, so it keeps that caller's
				// catalog, schema and table name for every later call.
				if ((dummyColumns == null)) {
					dummyColumns = new ExpressionList<EvdeFen.Sql.ColumnInfo>();
					int iOrdinal = 0;
					dummyColumns.Add( ColumnMetadataFactory.BuildColumnInfo( catalogName, schemaName, tableName, "DUMMY", "255", iOrdinal++, "string", false, true, null, "", "", "", false, null, false ) );
				}
			}

			ColumnInfoCollection discoveredSchema = new ColumnInfoCollection( dummyColumns.ToTypedArray( typeof(EvdeFen.Sql.ColumnInfo) ) );
			return discoveredSchema;
		}
	}
}
