/*
 * Runs parsed SQL statements by turning each one into a request executed in a lazily created
 * SessionContext script session, then binds the returned rows to column metadata to build a result
 * set. ExecuteStatement picks a request kind from the statement type, and RunQuery chooses between
 * a cached column schema and a path lookup. Both routes end in SendRequest, which sets session
 * variables and headers, runs a script or schema, and collects the rows. CreateResultSet then
 * resolves columns from the join map, from a derived procedure schema, or from schema rows in the
 * data, and attaches any paging cursor that GetNextRowsCursor kept in pagingState. Abstract
 * members leave connection, transaction and catalog work to subclasses, and instances form a chain
 * through InnerAccess and InnerNode, so Connection must be set via SetConnection before any
 * request or setting lookup.
 */
using EvdeFen.Sql;
using EvdeFen.Sql.Util;
using EvdeFen.Sql.WSDL;
using EvdeFen.Sql.Xml;
using System;
using System.Xml.Schema;

namespace DataProvider {
	/// <summary>
	/// Base for data-access nodes that can wrap another IDataAccess; several settings read from
	/// Connection are parsed once and cached in the private fields below for the life of the
	/// instance.
	/// </summary>
	internal abstract class SqlDataAccessBase : IDataAccess, IDataNode {
		/// <summary>
		/// -1 means the maxprecision connection property has not been read yet; after the first
		/// ApplyMaxPrecision call it holds 0 when no limit is set, or the parsed limit.
		/// </summary>
		private int maxPrecision = -1;
		/// <summary>
		/// Lower-cased type names from the ignoretypes property; null until MapIgnoredType first
		/// runs, then an empty list when the property is unset.
		/// </summary>
		private ExpressionList<string> ignoredTypes = null;

		/// <summary>
		/// Wrapped access object, if any; PrepareQuery and SetConnection forward to it, and the
		/// constructor makes this node its parent.
		/// </summary>
		protected internal IDataAccess InnerAccess;
		protected internal IDataNode InnerNode;
		/// <summary>
		/// Must be set through SetConnection before any method that reads settings, paths or
		/// metadata, since those methods dereference it without a null check.
		/// </summary>
		protected internal BaseConnection Connection;

		/// <summary>
		/// Dialect from GetSqlDialect, resolved once per instance.
		/// </summary>
		private FileStore dialect = null;
		/// <summary>
		/// Paging cursor for the last query whose final row carried a new rows@next token;
		/// CreateResultSet attaches it to the result set it builds.
		/// </summary>
		private QueryContext pagingState = null;
		/// <summary>
		/// Script session created on the first SendRequest and reused by every later request of
		/// this instance.
		/// </summary>
		private SessionContext session = null;

		abstract public bool GetAutoCommit ();
		abstract public void SetAutoCommit (bool a);
		abstract public void BeginTransaction ();
		abstract public void CommitTransaction ();
		abstract public void RollbackTransaction ();
		abstract public int GetIsolationLevel ();
		abstract public void SetIsolationLevel (int a);

		abstract public string[] GetCatalogs ();
		abstract public SchemaInfo[] GetSchemas (string a);
		abstract public TableInfo[] GetTables (string schema, string tablePattern);
		abstract public TableInfo[] GetViews (string schema, string tablePattern);
		abstract public ColumnInfo[] GetColumns (string schema, string tablePattern, string columnPattern);
		abstract public SpInfo[] GetProcedures (string procCat, string procPat);
		abstract public SpParameterInfo[] GetProcedureParameters (string procCat, string procPat, string columnPattern);
		abstract public IResultSet ExecuteQuery (SQLQuery query, ExpressionList<QueryParameter> parameters, int behavior);

		abstract public void TestConnection ();
		abstract public void Connect ();
		abstract public void Disconnect ();

		/// <summary>
		/// Registers this object as the parent of the wrapped access, so the parent chain walked in
		/// ApplySettings runs from inner nodes to outer ones.
		/// </summary>
		protected internal SqlDataAccessBase (IDataAccess parent) {
			InnerAccess = parent;
			if ((InnerAccess != null))
				InnerAccess.SetParent( this );
		}

		public void SetParent (IDataNode idnParent) {
			InnerNode = idnParent;
		}

		public IDataNode GetParent () {
			IDataNode idnReturn = InnerNode;
			return idnReturn;
		}

		/// <summary>
		/// Any connection that is not a BaseConnection makes the cast throw; the same connection is
		/// passed down so every node in the chain shares it.
		/// </summary>
		public virtual void SetConnection (IDataConnection jdcConnection) {
			Connection = (BaseConnection) jdcConnection;
			if ((InnerAccess != null)) {
				InnerAccess.SetConnection( jdcConnection );
			}
		}

		/// <summary>
		/// Builds a new DbOption from the connection on every call; CreateResultSet reads
		/// ResultsIncludeSchema from it.
		/// </summary>
		public DbOption GetDbOption () {
			DbOption rmReturn = Connection.CreateDbOption();
			return rmReturn;
		}

		/// <summary>
		/// Delegates to the wrapped access; a node with nothing wrapped returns null.
		/// </summary>
		public virtual IResultSet PrepareQuery(SQLQuery queryObject) {
			IResultSet rilReturn;
			if ((InnerAccess != null)) {
				rilReturn = InnerAccess.PrepareQuery( queryObject );
			}
			else {
				rilReturn = null;
			}

			return rilReturn;
		}

		public ExpressionList<IValueBag> LoadMetadata (string tableName, bool resource) {
			HeaderCollection jhsParameters = new HeaderCollection();
			jhsParameters.Put("@info", "1");
			string tablePath = ResolveMetadataPath( tableName, resource );
			ExpressionList<IValueBag> jfaReturn = RunInfoQuery( tablePath, jhsParameters, 1, AuthTrigger.NA );
			return jfaReturn;
		}

		/// <summary>
		/// Same as LoadMetadata, but takes an already built path and skips ResolveMetadataPath.
		/// </summary>
		public ExpressionList<IValueBag> LoadMetadataByPath (string path) {
			HeaderCollection jhsParameters = new HeaderCollection();
			jhsParameters.Put("@info", "1");
			ExpressionList<IValueBag> jfaReturn = RunInfoQuery( path, jhsParameters, 1, AuthTrigger.NA );
			return jfaReturn;
		}

		/// <summary>
		/// Example: data path "/data/" and table "orders" give "/data/orders.mirorel", or
		/// "/data/orders.rsd" when resource is true. Any dot in tableName, even one in a schema
		/// qualifier, makes the name be joined without an extension.
		/// </summary>
		protected internal string ResolveMetadataPath (string tableName, bool resource) {
			string ldcResourcePath;
			// If the full path to the resource is was entered as the tablename, it doesn't need to be built
			if ((tableName.IndexOf('.') >= 0)) {
				ldcResourcePath = CombinePath( Connection.GetDataPath(), tableName );
			}
			else {
				ldcResourcePath = (CombinePath( Connection.GetDataPath(), tableName ) + ((resource) ? ".rsd" : ".mirorel"));
			}
			return ldcResourcePath;
		}

		/// <summary>
		/// Drops the paging cursor, so the next result set gets none until a new rows@next token
		/// arrives.
		/// </summary>
		protected internal void ResetPagingState () {
			pagingState = null;
		}

		/// <summary>
		/// Picks the name a statement targets: for command type 4 the stored-procedure name, then
		/// the exec table name, then the raw query text; for other types the statement's table
		/// name, or an empty string when no statement was parsed.
		/// </summary>
		protected internal static string GetTargetName (SqlParser parser, int commandType) {
			string strPath;
			// for the exec endpoint, this is in the exec statement
			if ((commandType == 4)) {
				// for callable statements
				if ((parser.GetCallable() != null)) {
					strPath = parser.GetCallable().GetSPName();
				}
				else if ((parser.GetExec() != null)) {
					strPath = parser.GetExec().GetTableName();
				}
				else {
					strPath = parser.GetOriginal();
				}
			}
			else if ((parser.GetStatement() != null)) {
				strPath = parser.GetStatement().GetTableName();
			}
			else {
				strPath = "";
			}

			return strPath;
		}

		/// <summary>
		/// Returns the precision to report for a column: a null, empty, zero or negative size on a
		/// string column becomes the connection's default column size, and when maxprecision is
		/// set, decimal, double and float columns take that value instead. A precision that
		/// int.Parse rejects leaves the original string, because the exception is caught.
		/// </summary>
		protected internal String ApplyMaxPrecision (string precision, string type) {
			string strPrecision = precision;
			try {
				int iTypeSize = 0;
				if (((precision != null) && (precision.Length > 0)))
					iTypeSize = int.Parse(strPrecision);
				if ((iTypeSize <= 0 && StringHelper.EqualsIgnoreCase(type, "string")))
					strPrecision = string.Concat(Connection.GetDefaultColumnSize());
			}
			catch (Exception exc) {
			}
			// The property is read only on the first call; setting maxPrecision to 0 before
			// parsing means an unset or empty property is remembered as no limit and is not read
			// again.
			if ((maxPrecision == -1)) {
				// This property sets the maximum allowed precision and scale for DECIMAL, FLOAT, and REAL types in the schema
				// For example, the schema column type DECIMAL(90,5) is too large for most languages so you can set MaxPrecision=60,
				// to restrict the size of the type before sending it to the client
				string strMaxPrecision = Connection.GetConnectionProperty("maxprecision");
				maxPrecision = 0;
				if (((strMaxPrecision != null) && ! strMaxPrecision.Equals(""))) {
					try {
						maxPrecision = BoolParser.U(strMaxPrecision);
					}
					catch (Exception exc) {
						throw ErrorFactory3.Create("InvalidConnectionProperty", "Incorrect value for the connection property Max Precision. It requires an integer. The following value was provided: {0}.", new object[] { strMaxPrecision });
					}
				}
			}
			// The comparison ignores case because type is lower-cased first; other types keep the
			// precision from the step above.
			if ((maxPrecision > 0 )) {
				type = type.ToLower();
				if ((type.Equals("decimal") || type.Equals("double") || type.Equals("float")))
					strPrecision = string.Concat(maxPrecision);
			}
			return strPrecision;
		}

		/// <summary>
		/// Maps a column's data type: null, and any type listed in the ignoretypes property, become
		/// "string", while other types are returned unchanged. Matching ignores case because both
		/// the property and the type are lower-cased, e.g. ignoretypes holding longblob turns
		/// "LONGBLOB" into "string".
		/// </summary>
		protected internal string MapIgnoredType (string strDataType) {
			string dsDataType = strDataType;
			// The list is built on the first call only, so later changes to the property are not
			// seen by this instance.
			if ((this.ignoredTypes == null))
			{
				this.ignoredTypes = new ExpressionList<string>();
				String strIgnoreTypes = Connection.GetConnectionProperty("ignoretypes");
				// Data types to ignore
				if ((( strIgnoreTypes != null) && ! strIgnoreTypes.Equals("")))
				{
					strIgnoreTypes = strIgnoreTypes.ToLower();
					String[] arrIgnoreTypes;
					try {
						// As string array separated by , (binary, longblob)
						arrIgnoreTypes = ValueHelper.NF(strIgnoreTypes, ',');
					}
					catch (Exception exc) {
						throw ErrorFactory3.Create("InvalidConnectionProperty", "Incorrect value for the connection property Ignore Types. It must be a comma-separated string of types. The following value was provided: [{0}].", new object[] { strIgnoreTypes });
					}
					for ( int iIndex = 0 ; (iIndex < arrIgnoreTypes.Length) ; iIndex++ )
						this.ignoredTypes.Add( arrIgnoreTypes[iIndex] );
				}
			}
			if ((this.ignoredTypes.GetCount() > 0)) {
				if (((strDataType != null) && this.ignoredTypes.Contains( strDataType.ToLower() )))
					dsDataType = "string";
			}
			if ((dsDataType == null))
				dsDataType = "string";

			return dsDataType;
		}

		/// <summary>
		/// Uses the connection's schema name as the provider name, falling back to "MySQL" when it
		/// is null or empty, and caches the FileStore.g result; SendRequest asks it for schema text
		/// when no script file matches a path.
		/// </summary>
		protected internal FileStore GetSqlDialect () {
			string strProviderName;
			if ((dialect == null)) {
				strProviderName = Connection.ResolveSchema();
				if ((ValueHelper.IsNullOrEmpty( strProviderName )))
					strProviderName = "MySQL";
				dialect = FileStore.g( strProviderName );
			}

			return dialect;
		}

		/// <summary>
		/// Runs a query end to end: chooses a request kind, fetches rows through RunQuery, keeps a
		/// paging cursor, optionally trims the rows, and wraps them with CreateResultSet, which
		/// receives the query's own command type rather than the request code chosen here.
		/// </summary>
		protected internal IResultSet ExecuteStatement (SQLQuery queryObject, ExpressionList<QueryParameter> parameters, int behavior, string path, HeaderCollection headers) {
			int commandType = 0;
			// returns CallableStatement 4, PreparedStatement 2, or 1 based on query text
			int iCommandType = queryObject.GetCommandType();
			SqlParser parser = queryObject.GetQuery();
			// Request codes that SendRequest turns into the @x-http-method header: 0 GET for
			// stored procedures and any statement not listed, 1 POST for INSERT or UPSERT, 2 MERGE
			// for UPDATE, 3 DELETE, 4 GETDELETED. Stored procedures are tested first, so they stay
			// at 0 whatever their statement type.
			if ((iCommandType == 4 || parser.IsStoredProcedure())) {}
			else if ((parser.GetStatementType() == StatementType.UPDATE)) {
				commandType = 2;
			}
			else if (((parser.GetStatementType() == StatementType.INSERT) || (parser.GetStatementType() == StatementType.UPSERT))) {
				commandType = 1;
			}
			else if ((parser.GetStatementType() == StatementType.DELETE)) {
				commandType = 3;
			}
			else if ((parser.GetStatementType() == StatementType.GETDELETED)) {
				commandType = 4;
			}

			ExpressionList<IValueBag> dataList = RunQuery( queryObject, parameters, behavior, path, headers, commandType, AuthTrigger.GA );

			// Only GET and GETDELETED requests are paged, and the cursor is taken from the last
			// row before any trimming below, so it reflects the full page.
			if (((dataList.GetCount() > 0) && ((commandType == 0) || (commandType == 4)))) {
				// If there are rows that resulted from this query, save the paging information
				IValueBag rowObject = dataList.GetItem( dataList.GetCount() - 1 );
				GetNextRowsCursor( rowObject, headers, path, queryObject, parameters, SystemUtil.UnixTimeMillis() );
			}

			// Cut down the number of rows if set
			if ((CacheFlags.HasFlagEight( behavior ) && dataList.GetCount() > 1)) {
				ExpressionList<IValueBag> arrList = new ExpressionList<IValueBag>();
				arrList.Add( dataList.GetItem( 0 ) );
				dataList = arrList;
			}

			return CreateResultSet( parser, iCommandType, behavior, dataList );
		}

		/// <summary>
		/// Uses a column schema cached in MySqlProviderOptions.TypeNames under the path when one
		/// exists, passed through CacheSerializer.c and cast to INamedNode; otherwise the path
		/// itself is sent so the request resolves it. Both routes end in SendRequest.
		/// </summary>
		protected internal virtual ExpressionList<IValueBag> RunQuery(SQLQuery queryObject, ExpressionList<QueryParameter> parameters, int behavior, string path, HeaderCollection headers, int commandType, AuthTrigger method) {
			INamedNode xswColumns = null;

			ExpressionList<IValueBag> dataList;
			if ((MySqlProviderOptions.TypeNames != null && MySqlProviderOptions.TypeNames.ContainsKey(path))) {
				// see if the column info is in memory
				xswColumns = (INamedNode) CacheSerializer.c( MySqlProviderOptions.TypeNames.Get( path ) );
			}

			if ((xswColumns == null)) {
				// The schema was not obtained from memory, go get data and schema
				dataList = RunRequest( queryObject, parameters, behavior, path, headers, commandType, method );
			}
			else {
				// Get data
				dataList = RunRequestWithSchema( queryObject, parameters, behavior, xswColumns, headers, commandType, method );
			}

			return dataList;
		}

		/// <summary>
		/// Metadata request with no query, no parameters and no behavior flags; the given header
		/// collection becomes the request headers.
		/// </summary>
		protected internal ExpressionList<IValueBag> RunInfoQuery (string path, HeaderCollection parameters, int commandType, AuthTrigger method) {
			ExpressionList<IValueBag> dataList = RunRequest( null, null, 0, path, parameters, commandType, method );
			return dataList;
		}

		protected internal ExpressionList<IValueBag> RunRequest (SQLQuery queryObject, ExpressionList<QueryParameter> parameters, int behavior, string path, HeaderCollection headers, int commandType, AuthTrigger method) {
			ExpressionList<IValueBag> dataList = SendRequest( queryObject, parameters, behavior, path, headers, commandType, method );
			return dataList;
		}

		/// <summary>
		/// Like RunInfoQuery, but sends a ready column schema instead of a path.
		/// </summary>
		protected internal ExpressionList<IValueBag> RunSchemaRequest (INamedNode columns, HeaderCollection parameters, int commandType, AuthTrigger method) {
			ExpressionList<IValueBag> dataList = RunRequestWithSchema( null, null, 0, columns, parameters, commandType, method );
			return dataList;
		}

		protected internal ExpressionList<IValueBag> RunRequestWithSchema (SQLQuery queryObject, ExpressionList<QueryParameter> parameters, int behavior, INamedNode columns, HeaderCollection headers, int commandType, AuthTrigger method) {
			ExpressionList<IValueBag> dataList = SendRequest( queryObject, parameters, behavior, columns, headers, commandType, method );
			return dataList;
		}

		/// <summary>
		/// Only null is replaced by the connection's catalog; an empty string is returned as given.
		/// </summary>
		protected internal string GetCatalogOrDefault (string catalog) {
			string strCatalog;
			if ((catalog == null)) {
				strCatalog = Connection.ResolveCatalog();
			}
			else {
				strCatalog = catalog;
			}

			return strCatalog;
		}

		/// <summary>
		/// Only null is replaced by the connection's schema; an empty string is returned as given.
		/// </summary>
		protected internal string GetSchemaOrDefault (string schema) {
			string strSchema;
			if ((schema == null)) {
				strSchema = Connection.ResolveSchema();
			}
			else {
				strSchema = schema;
			}

			return strSchema;
		}

		/// <summary>
		/// Reads the rows@next token from a result row. A null or empty token, or one equal to the
		/// current cursor's source name, clears pagingState, so a repeated token yields no cursor;
		/// a new token is also written into the caller's headers, which the new QueryContext then
		/// holds for the follow-up request. Returns the updated pagingState, which may be null.
		/// </summary>
		protected internal QueryContext GetNextRowsCursor (IValueBag row, HeaderCollection headers, string path, SQLQuery queryObject, ExpressionList<QueryParameter> parameters, long timestamp) {
			String nextRows = row.GetValue( "rows@next" );
			QueryContext xlp;
			if (((nextRows == null) || nextRows.Equals("") || ((pagingState != null) && nextRows.Equals(pagingState.GetSourceName())))) {
				pagingState = null;
			}
			else {
				headers.Put( "rows@next", nextRows );
				pagingState = new QueryContext( this, queryObject.GetQuery(), parameters, path, headers, nextRows, timestamp );
			}

			xlp = pagingState;
			return xlp;
		}

		protected internal TypedHashtable<string, ColumnInfoCollection> GetJoinMap (EvdeFen.Sql.SqlTable sqlTable, SqlCollection<SqlJoin> sqlJoins) {
			TypedHashtable<string, ColumnInfoCollection> schemas = Connection.GetTableMap( sqlTable, sqlJoins );
			return schemas;
		}

		/// <summary>
		/// Builds the column schema for a procedure or exec result. When the connection reports
		/// parameters for the procedure, only those whose GetParamType2 value is 4 become string
		/// columns, sized by GetAt and ordered by GetOrdinal3. Otherwise columns are derived from
		/// the row keys, with a null catalog or schema name filled in from the connection.
		/// </summary>
		private ColumnInfoCollection BuildProcedureSchema (string catalogName, string schemaName, string tableName, ExpressionList<IValueBag> rows) {
			StoredProcedureParameterList schema = Connection.FindProcedureParameters( catalogName, schemaName, tableName );
			ExpressionList<ColumnInfo> columns = new ExpressionList<ColumnInfo>();
			if ((schema.Count() > 0)) {
				for ( int iIndex = 0 ; (iIndex < schema.Count()) ; iIndex++ )
				{
					// Only binary type appears to be appropriate to exclude
					if ((schema.GetParamType2( iIndex ) == 4)) {
						string cat = schema.GetCatalogName3( iIndex );
						string sch = schema.GetSchemaName3( iIndex );
						string tbl = schema.Add( iIndex );
						string col = schema.GetParameterName2( iIndex );
						int iSize = schema.GetAt( iIndex );
						int iPosition = schema.GetOrdinal3( iIndex );
						columns.Add( ColumnMetadataFactory.BuildColumnInfo( cat, sch, tbl, col, "" + iSize, iPosition, "string", false, true, null, "", "", "", false, null, false ) );
					}
				}
			}
			else {
				if ((catalogName == null)) {
					catalogName = Connection.ResolveCatalog();
				}

				if ((schemaName == null)) {
					schemaName = Connection.ResolveSchema();
				}

				// Ordinals run across all rows, and alColumnNames keeps each name once, so a key
				// seen in many rows adds a single column at the place where it first appeared.
				int iOrdinal = 0;
				ExpressionList<string> alColumnNames = new ExpressionList<string>();
				using (Enumerator<IValueBag> rdListIterator = rows.GetEnumerator2()) {
					while (rdListIterator.MoveNext()) {
						IValueBag jhsFirstRow = rdListIterator.get_Current();
						string[] arrRowKeys = jhsFirstRow.GetNames();
						for ( int iKeyIndex = 0 ; (iKeyIndex < arrRowKeys.Length) ; iKeyIndex++ )
						{
							string key = arrRowKeys[iKeyIndex];
							int iValues = jhsFirstRow.GetCount( key );
							// With verbose logging, any key that has values counts as
							// single-valued, so no numbered columns are made.
							if (Connection.IsLogVerbose())
								iValues = ((iValues > 0) ? 1 : 0);
							// A key with several values gets a base column named key#, then one
							// column per value named key# followed by ValueHelper.AR of the
							// 1-based index; e.g. a key with three values yields four columns.
							// Every derived column is a string of size 2000.
							if ((iValues > 1))
							{
								string strColName = (key + "#");
								if ((!alColumnNames.Contains( strColName ))) {
									columns.Add( ColumnMetadataFactory.BuildColumnInfo( catalogName, schemaName, tableName, strColName, "2000", iOrdinal++, "string", false, true, null, "", "", "", false, null, false ) );
									alColumnNames.Add( strColName );
								}
							}

							for ( int iValueIndex = 0 ; (iValueIndex < iValues) ; iValueIndex++ )
							{
								string strColName;
								if (iValues > 1) {
									strColName = ((key + "#") + ValueHelper.AR( (iValueIndex + 1) ));
								}
								else {
									strColName = key;
								}

								if ((! alColumnNames.Contains( strColName ))) {
									columns.Add( ColumnMetadataFactory.BuildColumnInfo( catalogName, schemaName, tableName, strColName, "2000", iOrdinal++, "string", false, true, null, "", "", "", false, null, false ) );
									alColumnNames.Add( strColName );
								}
							}
						}
					}
				}
			}

			ColumnInfoCollection discoveredSchema = new ColumnInfoCollection( columns.ToTypedArray( typeof(ColumnInfo) ) );
			return discoveredSchema;
		}

		/// <summary>
		/// Wraps the rows in a result set. SELECT, GetDeleted, XML and procedure-like statements
		/// get column metadata bound to the parsed query; all other statements are treated as
		/// non-queries that report an affected-row count.
		/// </summary>
		protected internal CacheResultSetBase CreateResultSet (SqlParser handle, int commandType, int behavior, ExpressionList<IValueBag> dataList) {
			// The table comes from the parsed statement, else from the raw text for command type
			// 4, else a placeholder named DUMMY, so the later steps always have a table name.
			SqlTable sqlTable = null;
			if ((handle.GetStatement() != null)) {
				sqlTable = handle.GetStatement().GetTable();
			}
			else if ((commandType == 4)) {
				sqlTable = new SqlTable( handle.GetOriginal() );
			}

			if ((sqlTable == null)) {
				sqlTable = new SqlTable( "DUMMY" );
			}

			// A statement counts as callable when it is an exec or callable call, or when no
			// statement was parsed at all; such results take the procedure-schema route below.
			bool bCallable = ((handle.GetExec() != null) || (handle.GetCallable() != null) || (handle.GetStatement() == null));
			if ((((handle.GetSelect() != null) || (handle.GetGetDeleted() != null)) || (handle.GetXml() != null) || bCallable )) {
				// SELECT, GetDeleted, XML, and RPC Statement: Parse response to get tables and columns to return the data
				EvdeFen.Sql.ISqlQueryVisitor sqlBinder = null;
				SqlParser boundHandle;

				// ResultsIncludeSchema decides where columns come from: empty means the schema is
				// looked up here, FullSchema and ColumnsOnly mean it is read from rows inside
				// dataList, and any other value throws. ShouldIncludeSchema can turn off the
				// in-data route for a given result.
				String strResultsIncludeSchema = GetDbOption().GetResultsIncludeSchema();
				if (!ValueHelper.IsNullOrEmpty(strResultsIncludeSchema))
				{
					if (!this.ShouldIncludeSchema(dataList))
						strResultsIncludeSchema = null;
				}

				if (ValueHelper.IsNullOrEmpty(strResultsIncludeSchema)) {
					TypedHashtable<string, ColumnInfoCollection> mapSchemas;
					// Callable results get a schema from BuildProcedureSchema and a select built
					// over it; table queries use the join map, and a SELECT * is rewritten against
					// that map so the wildcard lists the actual columns.
					if ((bCallable)) {
						ColumnInfoCollection arrColumns = BuildProcedureSchema( sqlTable.GetCatalog(), sqlTable.GetSchema(), sqlTable.GetName(), dataList );
						mapSchemas = new TypedHashtable<string, ColumnInfoCollection>();
						mapSchemas.Put( sqlTable.GetName().ToLower(), arrColumns );
						boundHandle = SqlColumnMetadataResolver.BuildAliasedSelect( arrColumns, sqlTable.GetName(), false );
					}
					else {
						EvdeFen.Sql.SqlCollection<SqlJoin> sqlJoins = ((handle.GetSelect() != null) ? handle.GetSelect().GetJoins() : null);
						mapSchemas = GetJoinMap( sqlTable, sqlJoins );
						if (((handle.GetSelect() != null) && handle.GetSelect().IsAsteriskQuery()))
						{
							boundHandle = WildcardExpander.RewriteStatement( handle, mapSchemas, null );
						}
						else
						{
							boundHandle = handle;
						}
					}

					FormulaRegistry sqlPathVisitor = new FormulaRegistry( Connection );
					sqlPathVisitor.Register( handle, null );
					sqlBinder = new SqlColumnMetadataResolver( Connection, (IFormulaResolver)sqlPathVisitor, sqlTable.GetCatalog(), sqlTable.GetSchema(), sqlTable.GetName(), mapSchemas );
				}
				else if (StringHelper.EqualsIgnoreCase(strResultsIncludeSchema, "FullSchema")) {
					// dataList is replaced by what GetNonSchemaParams returns; FullSchema also
					// builds a select over the schema the visitor found, while ColumnsOnly keeps
					// the parsed query.
					sqlBinder = new ColumnMetadataVisitor2( Connection, sqlTable.GetName(), dataList );
					dataList = ((ColumnMetadataVisitor2) sqlBinder).GetNonSchemaParams();
					boundHandle = SqlColumnMetadataResolver.BuildAliasedSelect( ((ColumnMetadataVisitor2) sqlBinder).GetSchema(), sqlTable.GetName(), false );
				}
				else if ((StringHelper.EqualsIgnoreCase(strResultsIncludeSchema, "ColumnsOnly"))) {
					sqlBinder = new ColumnMetadataVisitor2( Connection, sqlTable.GetName(), dataList );
					dataList = ((ColumnMetadataVisitor2) sqlBinder).GetNonSchemaParams();
					boundHandle = handle;
				}
				else {
					string errorString = "";
					throw new ProviderException(errorString, ErrorFactory3.Format("Keyword not supported: '{0}'", new object[] { strResultsIncludeSchema }));
				}

				// Binding happens before flag two clears the rows, so with that flag the result
				// set still gets its columns but no rows and no paging cursor.
				boundHandle.GetSelect().Accept( sqlBinder );
				if (CacheFlags.HasFlagTwo( behavior ))
				{
					dataList  = new ExpressionList<IValueBag>();
					pagingState = null; // ensure that new paging values are not used if data is not available...
				}

				// Run the Sql Query on the schema (Select/Update/Delete/Insert)
				QueryResultSet bindQuery = new QueryResultSet( dataList, boundHandle.GetStatement(), Connection, null, -1, CacheFlags.HasFlagSixteen( behavior ) );
				if ((pagingState != null)) {
					bindQuery.SetConverterState( pagingState );
				}

				return bindQuery;
			}
			else {
				// Non-query path: the count starts at 1 and is replaced through ValueHelper.ToInt
				// of affectedrows only when the first row carries @isnonquery, and the column
				// metadata is built from that first row's fields. With no rows at all an
				// EmptyResultWrapper reporting 1 is returned.
				int iAffectedRows = 1;
				if ((dataList.GetCount() > 0)) {
					if ((dataList.GetItem( 0 ).GetValue( "@isnonquery" ) != null)) {
						iAffectedRows = ValueHelper.ToInt( dataList.GetItem( 0 ).GetValue("affectedrows"), 1 );
					}

					SqlParser preParser = SqlColumnMetadataResolver.BuildColumnSelect( dataList.GetItem( 0 ), sqlTable.GetName() );
					TypedHashtable<string, ColumnInfoCollection> mapSchemas = GetJoinMap( sqlTable, null );
					SqlColumnMetadataResolver sqlTranslator = new SqlColumnMetadataResolver( Connection, (IFormulaResolver)null, sqlTable.GetCatalog(), sqlTable.GetSchema(), sqlTable.GetName(), mapSchemas );
					preParser.GetStatement().Accept( sqlTranslator );
					return new QueryResultSet( dataList, preParser.GetStatement(), Connection, null, iAffectedRows, CacheFlags.HasFlagSixteen( behavior ) );
				}
				else {
					return new EmptyResultWrapper( iAffectedRows );
				}
			}
		}

		/// <summary>
		/// The base version always returns true, keeping the ResultsIncludeSchema setting for every
		/// result; subclasses can override it to fall back to the looked-up schema.
		/// </summary>
		protected internal virtual bool ShouldIncludeSchema (ExpressionList<IValueBag> scopeAffectingRows) {
			bool bShouldResolveDataTypes = true;

			return bShouldResolveDataTypes;
		}

		/// <summary>
		/// Joins a base path and a name with one slash after removing one trailing slash and then a
		/// trailing db.rsc from the base. Example: "/data/" and "orders" give "/data/orders"; a
		/// name starting with / is appended directly, and an empty base returns the name alone.
		/// Both arguments must be non-null, since methods are called on them without checks.
		/// </summary>
		protected internal static string CombinePath (string basePath, string name) {
			string fileName;
			if ((basePath.EndsWith( "/" )))
				basePath = StringHelper.Substring( basePath, 0, (basePath.Length - 1) );
			if ( (basePath.EndsWith( "db.rsc" )))
				basePath = StringHelper.Substring( basePath, 0, (basePath.Length - "db.rsc".Length) );
			if ( (name.StartsWith( "/" )) )
				fileName = basePath + name;
			else if (( !ValueHelper.IsNullOrEmpty( basePath ) ))
				fileName = basePath + "/" + name;
			else
				fileName = name;

			return fileName;
		}

		/// <summary>
		/// Returns a scale string for decimal, double and float types, or null for other types or
		/// when precision or scale is null or empty. When the value BoolParser.U gives for scale
		/// exceeds the one for precision, one less than precision's value is returned so the scale
		/// fits the size; otherwise scale itself. Any exception in that step is reported as an
		/// invalid schema configuration.
		/// </summary>
		protected internal static string FormatTypeSize (string precision, string scale, string dataType) {
			string strReturn = null;
			if (scale != null && !scale.Equals("") && precision != null && !precision.Equals("")) {
				// determine if we're dealing with a decimal, float or double
				// first check if we're a type with decimal points
				dataType = dataType.ToLower();
				if (dataType.Equals("decimal") || dataType.Equals("double") || dataType.Equals("float")) {
					try	{
						int mMaxPrecision = BoolParser.U(scale);
						int mMinPrecision = BoolParser.U(precision);
						if (!(mMaxPrecision <= mMinPrecision)) {
							// resolve conflict
							strReturn = "" + (mMinPrecision - 1);
						}
						else {
							strReturn = (scale != null) ? scale : "";
						}
					}
					catch (Exception exc) {
						throw ErrorFactory3.Create("InvalidConnectionProperty", "Invalid schema configuration: The scale and size (precision) must be numeric.", new object[] {  });
					}
				}
				else {
					strReturn = null;
				}
			}

			return strReturn;
		}

		/// <summary>
		/// Type resolver handed to each new SessionContext.
		/// </summary>
		private static ITypeResolver GetTypeResolver () {
			ITypeResolver clContext = TypeResolver.GetInstance();
			return clContext;
		}

		private ExpressionList<IValueBag> SendRequest (SQLQuery queryString, ExpressionList<QueryParameter> parameters, int behavior, object data, HeaderCollection headers, int requestMethod, AuthTrigger method) {
			SqlParser handle = (queryString == null) ? null : queryString.GetQuery();

			// A fresh collection is used for null headers, so header changes made below are not
			// visible to that caller.
			if ((headers == null)) {
				headers = new HeaderCollection();
			}

			// The session is built once per instance; later calls call session.d() on the existing
			// one instead.
			if ((session == null)) {
				CreateSession();
			}
			else {
				session.d();
			}

			ItemCollection bindDelegate = new ItemCollection();
			session.p( bindDelegate ); // before the settings: p starts a new execution

			// Settings
			ApplySettings( Connection, handle, parameters, behavior );
			// Codes outside 0 to 4 add no method header.
			switch (requestMethod) {
			case 0:
				headers.Put("@x-http-method", "GET");
				break;
			case 1:
				headers.Put("@x-http-method", "POST");
				break;
			case 2:
				headers.Put("@x-http-method", "MERGE");
				break;
			case 3:
				headers.Put("@x-http-method", "DELETE");
				break;
			case 4:
				headers.Put("@x-http-method", "GETDELETED");
				break;
			}

			session.U( headers );

			// Each column of a CREATE TABLE statement is written as one set of #-suffixed fields
			// (name, declared type, converted type, key, size, scale, nullability, default,
			// auto-increment) into the writable form from session.m(); a null size, scale, default
			// or auto-increment becomes an empty string.
			if ((method == AuthTrigger.GA)) {
				// If creating a table, add the column definitions
				if ((handle != null && handle.GetCreateTable() != null)) {
					IValueBag wtyForm = session.m();
					((CacheRowWriter) wtyForm).SetWritable( true );
					using (EvdeFen.Sql.SqlCollectionEnum<SqlColumnDefinition> colDefs = handle.GetCreateTable().GetColumnDefinitions().GetEnumerator()) {
						while (colDefs.MoveNext()) {
							SqlColumnDefinition col = colDefs.Current;
							wtyForm.Set( "columnname#", col.ColumnName );
							wtyForm.Set( "datatype#", col.DataType );
							wtyForm.Set( "rsbdatatype#", col.GetDataTypeAsMIRORELType() );
							wtyForm.Set( "iskey#", string.Concat( col.IsKey ) );
							wtyForm.Set( "columnsize#", (col.ColumnSize != null) ? col.ColumnSize : "" );
							wtyForm.Set( "scale#", (col.Scale != null) ? col.Scale : "" );
							wtyForm.Set( "isnullable#", string.Concat( col.IsNullable ) );
							wtyForm.Set( "columndefault#", (col.DefaultValue != null) ? col.DefaultValue : "" );
							wtyForm.Set( "autoincrement#", (col.AutoIncrement != null) ? col.AutoIncrement : "" );
						}
					}
				}
			}

			// An INamedNode is a column schema from the cache or from RunSchemaRequest and goes to
			// session.B; any other data must be a string path, or the cast throws.
			if ((data is INamedNode)) {
				session.B( (INamedNode)data );
			}
			else {
				string path = ((string)data);
				// The path runs directly when method is the AuthTrigger zero value or
				// ValueHelper.U accepts it; otherwise a schema name and a table name are derived
				// from it, and a script under the connection's data directory is tried before the
				// dialect's schema text.
				if ((method == 0 || ValueHelper.U( path ))) {
					RunScript( path );
				}
				else {
					string baseInstallDir = Connection.ResolveFilePath( Connection.GetDataPath(), false );
					string schemaName = ValueHelper.N( session.h(), path );
					string tableName = ValueHelper.M( session.h(), path );
					string absPath = ValueHelper.W( baseInstallDir, schemaName );
					if ((ValueHelper.U( absPath ))) {
						RunScript( absPath );
					}
					else {
						// With no script file, the dialect supplies schema text for the name; none
						// means the object is unknown, which is logged at level 2 with the
						// multi-schema prefix, e.g. prefix sales and table orders log
						// sales.orders, and an empty list is returned instead of an error.
						string schema = GetSqlDialect().F( schemaName );
						if ((ValueHelper.IsNullOrEmpty( schema ))) {
							String tblFullName = tableName;
							string tblPrefix = Connection.GetMultiSchemaName();
							if (((tblPrefix != null) && (tblPrefix.Length > 0)))
								tblFullName = (tblPrefix + "." + tblFullName);
							Connection.WriteLog((MessageCatalog.Format( "Invalid object name '{0}'." , new object[] { tblFullName })), 2);
							return new ExpressionList<IValueBag>();
						}
						else {
							RunSchemaScript( schema, schemaName, baseInstallDir );
						}
					}
				}
			}

			ExpressionList<IValueBag> dataList = bindDelegate.GetItems();
			return dataList;
		}

		/// <summary>
		/// Chooses a bin directory for the session: the connection location (through ValueHelper.i)
		/// when ValueHelper.p returns entries for *.dll there, else its bin subpath when
		/// ValueHelper.g and ValueHelper.p accept it, else null. Any exception during the search
		/// leaves null, so a session is created in every case.
		/// </summary>
		private void CreateSession () {
			string strActualBinPath = null;
			try
			{
				String strExecPath = ValueHelper.i(Connection.GetLocation());
				if ((!ValueHelper.IsNullOrEmpty(strExecPath)))
				{
					String strCurrentBinPath = ValueHelper.W(strExecPath,"bin");
					if (ValueHelper.p(strExecPath, "*.dll").Length > 0)
						strActualBinPath = strExecPath;
					else if ((ValueHelper.g(strCurrentBinPath)) && (ValueHelper.p(strCurrentBinPath, "*.dll").Length > 0))
						strActualBinPath = strCurrentBinPath;
				}
			}
			catch (Exception exc) { }
			session = new SessionContext(null, strActualBinPath, SqlDataAccessBase.GetTypeResolver());
		}

		/// <summary>
		/// Sets the two response options, exposes query, parameters, behavior and connection as
		/// session variables, registers a ConnectionPlugin, and sets statement to the nearest
		/// StatementBase up the parent chain; if none is found, this call sets no statement
		/// variable.
		/// </summary>
		private void ApplySettings (BaseConnection connection, SqlParser query, ExpressionList<QueryParameter> parameters, int behavior) {
			((ScriptCall)session.h()).GetContext().ResponseOptions.P = true;
			((ScriptCall)session.h()).GetContext().ResponseOptions.n = true;

			// Set the query and query parameters
			session.h().SetVariable("query", query);
			session.h().SetVariable("parameters", parameters);
			session.h().SetVariable("behavior", behavior);

			session.h().SetVariable("connection", connection);
			session.N(new IConnectionInfoProvider[] { new ConnectionPlugin(connection) });
			IDataNode node = this;
			while ((node.GetParent() != null)) {
				node = node.GetParent();
				if ((node is StatementBase)) {
					session.h().SetVariable("statement", node);
					break;
				}
			}
		}

		/// <summary>
		/// Invokes the script at the given path in the session's current context.
		/// </summary>
		private void RunScript (string path) {
			ISchemaWriter context = session.h();
			context.Invoke( path );
		}

		/// <summary>
		/// Parses the dialect's schema text as a script page rooted at baseDir under the schema
		/// name and renders it into the session's context, after setting the k option and setting X
		/// to the connection location.
		/// </summary>
		private void RunSchemaScript (string schemaData, string schemaName, string baseDir) {
			ISchemaWriter context = session.h();
			ScriptContext settings = ((ScriptCall)context).GetContext();
			MirorelScriptPage page = new MirorelScriptPage(null);
			settings.GetResponseOptions().k = true;
			settings.GetResponseOptions().X = Connection.GetLocation();
			page.ParseScript( baseDir, schemaName, schemaData, null, null );
			page.Render( settings );
		}

	}
}
