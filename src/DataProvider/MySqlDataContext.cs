/*
 * Acts as a MySQL data access node: it keeps connection settings plus one open protocol session,
 * and turns transaction, metadata and query requests into SQL text run through ProviderCommand.
 * SetConnection must supply the settings before Connect or TestConnection, since CreateConnection
 * reads server, port, credentials and every other property from them. Until Connect succeeds, and
 * again after Disconnect, each method that talks to the server throws "The connection is not
 * open." Metadata methods query INFORMATION_SCHEMA and, depending on ProtocolPackets.IsEnabled,
 * report each MySQL database either as a catalog or as a schema under catalog "def". ExecuteQuery
 * executes prepared statements as raw packets, rewrites SQL for probing modes and binds parameters
 * for text commands and procedure calls.
 */
using System;

namespace DataProvider {
	/// <summary>
	/// Sits at the top of the node hierarchy: it has no parent, and most server failures reach
	/// callers as ProviderException with source "DataContext".
	/// </summary>
	internal class MySqlDataContext : EvdeFen.Sql.IDataAccess, EvdeFen.Sql.IDataNode {
		/// <summary>
		/// Settings holder assigned by SetConnection; CreateConnection reads its properties and
		/// ExecuteQuery asks it for the columns of an inserted table.
		/// </summary>
		private BaseConnection connection;
		/// <summary>
		/// Live session; null means closed, and every public server operation checks it first.
		/// </summary>
		private ProtocolConnection protocol;
		/// <summary>
		/// Built lazily by GetDbOption and then reused for every later call.
		/// </summary>
		private EvdeFen.Sql.DbOption dbOption;

		/// <summary>
		/// Ignores the given parent, so GetParent below keeps returning null.
		/// </summary>
		public void SetParent(EvdeFen.Sql.IDataNode parent) {
		}

		public EvdeFen.Sql.IDataNode GetParent() {
			return null;
		}

		/// <summary>
		/// Builds the options from MySqlProviderOptions.OptionBuilder on the first call only; later
		/// calls return that same cached object.
		/// </summary>
		public EvdeFen.Sql.DbOption GetDbOption() {
			if (dbOption == null) {
				dbOption = MySqlProviderOptions.OptionBuilder.Build();
			}
			return dbOption;
		}

		/// <summary>
		/// The cast means any IDataConnection other than a BaseConnection fails here with
		/// InvalidCastException.
		/// </summary>
		public void SetConnection(EvdeFen.Sql.IDataConnection value) {
			connection = (BaseConnection)value;
		}

		/// <summary>
		/// Asks the server for the session autocommit flag instead of tracking it locally, so a
		/// change made by plain SQL is seen too.
		/// </summary>
		public bool GetAutoCommit() {
			if (protocol == null) {
				throw new ProviderException("DataContext", "The connection is not open.");
			}
			try {
				ProviderCommand command = new ProviderCommand("SELECT @@session.autocommit", 1, protocol);
				MySqlResultSet result = command.ExecuteReader();
				if (result.Next()) {
					// Only a first-row value of exactly 1 counts as on; an empty result gives
					// false.
					return 1 == (int)result.GetValue(0, 11);
				}
				return false;
			} catch (Exception ex) {
				throw new ProviderException("DataContext", ExceptionFormatter.GetMessage(ex));
			}
		}

		/// <summary>
		/// Sends SET autocommit=1 or SET autocommit=0 for the current session.
		/// </summary>
		public void SetAutoCommit(bool autoCommit) {
			if (protocol == null) {
				throw new ProviderException("DataContext", "The connection is not open.");
			}
			try {
				ProviderCommand command = new ProviderCommand("SET autocommit=" + (autoCommit ? "1" : "0"), 1, protocol);
				command.ExecuteNonQuery();
			} catch (Exception ex) {
				throw new ProviderException("DataContext", ExceptionFormatter.GetMessage(ex));
			}
		}

		/// <summary>
		/// BEGIN, COMMIT and ROLLBACK are sent as plain statements on the open session, so they act
		/// on whatever transaction the server holds for it.
		/// </summary>
		public void BeginTransaction() {
			if (protocol == null) {
				throw new ProviderException("DataContext", "The connection is not open.");
			}
			try {
				ProviderCommand command = new ProviderCommand("BEGIN", 1, protocol);
				command.ExecuteNonQuery();
			} catch (Exception ex) {
				throw new ProviderException("DataContext", ExceptionFormatter.GetMessage(ex));
			}
		}

		public void CommitTransaction() {
			if (protocol == null) {
				throw new ProviderException("DataContext", "The connection is not open.");
			}
			try {
				ProviderCommand command = new ProviderCommand("COMMIT", 1, protocol);
				command.ExecuteNonQuery();
			} catch (Exception ex) {
				throw new ProviderException("DataContext", ExceptionFormatter.GetMessage(ex));
			}
		}

		public void RollbackTransaction() {
			if (protocol == null) {
				throw new ProviderException("DataContext", "The connection is not open.");
			}
			try {
				ProviderCommand command = new ProviderCommand("ROLLBACK", 1, protocol);
				command.ExecuteNonQuery();
			} catch (Exception ex) {
				throw new ProviderException("DataContext", ExceptionFormatter.GetMessage(ex));
			}
		}

		/// <summary>
		/// Does not query the server; once open it always answers -1, which SetIsolationLevel
		/// accepts and maps to REPEATABLE READ.
		/// </summary>
		public int GetIsolationLevel() {
			if (protocol == null) {
				throw new ProviderException("DataContext", "The connection is not open.");
			}
			return -1;
		}

		/// <summary>
		/// Maps the numeric level to a MySQL level name and applies it for the session; for example
		/// 4096 becomes SET SESSION TRANSACTION ISOLATION LEVEL READ COMMITTED.
		/// </summary>
		public void SetIsolationLevel(int isolationLevel) {
			if (protocol == null) {
				throw new ProviderException("DataContext", "The connection is not open.");
			}
			string level;
			switch (isolationLevel) {
			// -1, the value GetIsolationLevel returns, shares the REPEATABLE READ branch with
			// 65536, so reading a level and setting it back round-trips.
			case -1:
			case 65536:
				level = "REPEATABLE READ";
				break;
			case 256:
				level = "READ UNCOMMITTED";
				break;
			case 4096:
				level = "READ COMMITTED";
				break;
			case 1048576:
				level = "SERIALIZABLE";
				break;
			// Any other number throws before any SQL is sent, leaving the session level unchanged.
			default:
				throw new ProviderException("DataContext", ErrorFactory3.Format("Feature is not supported.", new object[] {
					""
				}));
			}
			try {
				ProviderCommand command = new ProviderCommand("SET SESSION TRANSACTION ISOLATION LEVEL " + level, 1, protocol);
				command.ExecuteNonQuery();
			} catch (Exception ex) {
				throw new ProviderException("DataContext", ExceptionFormatter.GetMessage(ex));
			}
		}

		/// <summary>
		/// Catalogs and schemas are two views of the same database list: when
		/// ProtocolPackets.IsEnabled is set, databases are reported as schemas and this returns an
		/// empty array.
		/// </summary>
		public string[] GetCatalogs() {
			if (protocol == null) {
				throw new ProviderException("DataContext", "The connection is not open.");
			}
			if (ProtocolPackets.IsEnabled) {
				return new string[0];
			}
			return this.ListDatabases();
		}

		/// <summary>
		/// Mirror of GetCatalogs: databases become schemas with a null catalog only when
		/// ProtocolPackets.IsEnabled is set, otherwise the result is empty; the catalog argument is
		/// not used.
		/// </summary>
		public EvdeFen.Sql.SchemaInfo[] GetSchemas(string catalog) {
			if (protocol == null) {
				throw new ProviderException("DataContext", "The connection is not open.");
			}
			ExpressionList<EvdeFen.Sql.SchemaInfo> schemas = new ExpressionList<EvdeFen.Sql.SchemaInfo>();
			if (ProtocolPackets.IsEnabled) {
				string[] databases = this.ListDatabases();
				for (int i = 0; i < databases.Length; i++) {
					schemas.Add(new EvdeFen.Sql.SchemaInfo(null, databases[i]));
				}
				return schemas.ToTypedArray(typeof(EvdeFen.Sql.SchemaInfo));
			}
			return new EvdeFen.Sql.SchemaInfo[0];
		}

		/// <summary>
		/// Picks the database from schema or catalog depending on the flag, falling back to the
		/// session's current database when that argument is null.
		/// </summary>
		public EvdeFen.Sql.TableInfo[] GetTables(string catalog, string schema) {
			if (protocol == null) {
				throw new ProviderException("DataContext", "The connection is not open.");
			}
			string database = ProtocolPackets.IsEnabled ? schema : catalog;
			if (database == null) {
				database = protocol.GetDatabaseName();
			}
			SqlTextBuilder sql = new SqlTextBuilder();
			sql.Append("SELECT TABLE_CATALOG AS `catalog`, TABLE_SCHEMA AS `schema`, TABLE_NAME AS `name` FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_TYPE='BASE TABLE'");
			// An empty database name drops the filter, so base tables from every database visible
			// to the user are listed; the name goes in as a quoted literal after EscapeLiteral.
			if (!ValueHelper.IsNullOrEmpty(database)) {
				sql.Append(" AND TABLE_SCHEMA = '").Append(EscapeLiteral(database)).Append("' ");
			}
			// Positions match the aliased columns of the SELECT above; the catalog column at
			// position 0 is not read.
			int schemaIndex = 1;
			int nameIndex = 2;
			ProviderCommand command = new ProviderCommand(sql.ToString(), 1, protocol);
			try {
				MySqlResultSet result = command.ExecuteReader();
				ExpressionList<EvdeFen.Sql.TableInfo> tables = new ExpressionList<EvdeFen.Sql.TableInfo>();
				while (result.Next()) {
					string schemaName = (string)result.GetValue(schemaIndex, 16);
					string tableCatalog;
					string tableSchema;
					// MySQL's TABLE_SCHEMA holds the database name; it becomes the schema under
					// catalog "def" or the catalog with no schema, matching GetCatalogs and
					// GetSchemas.
					if (ProtocolPackets.IsEnabled) {
						tableCatalog = "def";
						tableSchema = schemaName;
					} else {
						tableCatalog = schemaName;
						tableSchema = null;
					}
					string tableName = (string)result.GetValue(nameIndex, 16);
					tables.Add(new EvdeFen.Sql.TableInfo(tableCatalog, tableSchema, tableName, "TABLE", null, null, false, null));
				}
				return tables.ToTypedArray(typeof(EvdeFen.Sql.TableInfo));
			} catch (Exception ex) {
				throw new ProviderException("DataContext", ExceptionFormatter.GetMessage(ex));
			}
		}

		/// <summary>
		/// Same flow as GetTables but reads INFORMATION_SCHEMA.VIEWS and tags each entry as "VIEW".
		/// </summary>
		public EvdeFen.Sql.TableInfo[] GetViews(string catalog, string schema) {
			if (protocol == null) {
				throw new ProviderException("DataContext", "The connection is not open.");
			}
			string database = ProtocolPackets.IsEnabled ? schema : catalog;
			if (database == null) {
				database = protocol.GetDatabaseName();
			}
			SqlTextBuilder sql = new SqlTextBuilder();
			sql.Append("select TABLE_CATALOG AS `catalog`, TABLE_SCHEMA AS `schema`, TABLE_NAME AS `name`, IS_UPDATABLE, VIEW_DEFINITION AS definition FROM INFORMATION_SCHEMA.VIEWS");
			// This query has no earlier WHERE clause, so the database filter starts with WHERE
			// instead of AND.
			if (!ValueHelper.IsNullOrEmpty(database)) {
				sql.Append(" WHERE TABLE_SCHEMA = '").Append(EscapeLiteral(database)).Append("' ");
			}
			int schemaIndex = 1;
			int nameIndex = 2;
			ProviderCommand command = new ProviderCommand(sql.ToString(), 1, protocol);
			try {
				MySqlResultSet result = command.ExecuteReader();
				ExpressionList<EvdeFen.Sql.TableInfo> views = new ExpressionList<EvdeFen.Sql.TableInfo>();
				while (result.Next()) {
					string schemaName = (string)result.GetValue(schemaIndex, 16);
					string viewCatalog;
					string viewSchema;
					if (ProtocolPackets.IsEnabled) {
						viewCatalog = "def";
						viewSchema = schemaName;
					} else {
						viewCatalog = schemaName;
						viewSchema = null;
					}
					string viewName = (string)result.GetValue(nameIndex, 16);
					views.Add(new EvdeFen.Sql.TableInfo(viewCatalog, viewSchema, viewName, "VIEW", null, null, false, null));
				}
				return views.ToTypedArray(typeof(EvdeFen.Sql.TableInfo));
			} catch (Exception ex) {
				throw new ProviderException("DataContext", ExceptionFormatter.GetMessage(ex));
			}
		}

		/// <summary>
		/// Reads column metadata for one table in ordinal order and translates each MySQL type into
		/// the provider's numeric data type, size, precision and scale.
		/// </summary>
		public EvdeFen.Sql.ColumnInfo[] GetColumns(string catalog, string schema, string table) {
			if (protocol == null) {
				throw new ProviderException("DataContext", "The connection is not open.");
			}
			string database = ProtocolPackets.IsEnabled ? schema : catalog;
			if (database == null) {
				database = protocol.GetDatabaseName();
			}
			SqlTextBuilder sql = new SqlTextBuilder();
			sql.Append("SELECT c.TABLE_SCHEMA AS `catalogname`, c.TABLE_NAME AS `tablename`, c.COLUMN_NAME AS `columnname`, c.DATA_TYPE AS `datatype`, c.COLUMN_TYPE AS `columntype`, c.IS_NULLABLE, COLUMN_KEY, c.CHARACTER_MAXIMUM_LENGTH as `columnsize`, c.NUMERIC_PRECISION as `precision`, c.NUMERIC_SCALE as `scale`, c.EXTRA as `extra`, k.REFERENCED_TABLE_SCHEMA as `ref_schema`, k.REFERENCED_TABLE_NAME as `ref_table`, k.REFERENCED_COLUMN_NAME as `ref_column`, c.COLUMN_COMMENT as `description` ");
			// The LEFT JOIN keeps columns that reference nothing; for them the three ref_ values
			// come back null and no reference text is built.
			sql.Append("FROM INFORMATION_SCHEMA.COLUMNS c LEFT JOIN (SELECT * FROM INFORMATION_SCHEMA.KEY_COLUMN_USAGE WHERE REFERENCED_TABLE_SCHEMA IS NOT NULL AND REFERENCED_TABLE_NAME IS NOT NULL AND REFERENCED_COLUMN_NAME IS NOT NULL) k ");
			sql.Append("ON c.TABLE_SCHEMA = k.TABLE_SCHEMA AND c.TABLE_NAME = k.TABLE_NAME AND c.COLUMN_NAME = k.COLUMN_NAME ");
			sql.Append("WHERE ");
			sql.Append("c.TABLE_NAME = '").Append(EscapeLiteral(table)).Append("' ");
			if (!ValueHelper.IsNullOrEmpty(database)) {
				sql.Append("AND c.TABLE_SCHEMA = '").Append(EscapeLiteral(database)).Append("' ");
			}
			sql.Append(" ORDER BY c.ORDINAL_POSITION");
			// Each index is the position of an aliased column in the SELECT; adding or reordering
			// a selected column means updating these.
			int catalogIndex = 0;
			int tableIndex = 1;
			int columnIndex = 2;
			int dataTypeIndex = 3;
			int nullableIndex = 5;
			int keyIndex = 6;
			int columnSizeIndex = 7;
			int precisionIndex = 8;
			int scaleIndex = 9;
			int extraIndex = 10;
			int refSchemaIndex = 11;
			int refTableIndex = 12;
			int refColumnIndex = 13;
			int descriptionIndex = 14;
			ProviderCommand command = new ProviderCommand(sql.ToString(), 1, protocol);
			try {
				MySqlResultSet result = command.ExecuteReader();
				ExpressionList<EvdeFen.Sql.ColumnInfo> columns = new ExpressionList<EvdeFen.Sql.ColumnInfo>();
				int ordinal = 0;
				// One-element array passed to ParseFieldType; its element is read afterwards to
				// choose between data types 1 and 16 in the string and binary branches.
				bool[] isText = new bool[1];
				while (result.Next()) {
					// The type name is upper-cased for parsing, while the lower-cased form is what
					// the ColumnInfo reports as its type name.
					string dataTypeText = ((string)result.GetValue(dataTypeIndex, 16)).ToUpper();
					int fieldType = ProtocolHelper.ParseFieldType(dataTypeText, isText);
					string typeName = dataTypeText.ToLower();
					string columnName = (string)result.GetValue(columnIndex, 16);
					bool nullable = ValueHelper.EqualsIgnoreCase("YES", (string)result.GetValue(nullableIndex, 16));
					bool isKey = ValueHelper.EqualsIgnoreCase("PRI", (string)result.GetValue(keyIndex, 16));
					bool autoIncrement = ValueHelper.EqualsIgnoreCase("auto_increment", (string)result.GetValue(extraIndex, 16));
					string tableName = (string)result.GetValue(tableIndex, 16);
					string catalogName = (string)result.GetValue(catalogIndex, 16);
					string columnCatalog;
					string columnSchema;
					if (ProtocolPackets.IsEnabled) {
						columnCatalog = "def";
						columnSchema = catalogName;
					} else {
						columnCatalog = catalogName;
						columnSchema = null;
					}
					string refSchema = (string)result.GetValue(refSchemaIndex, 16);
					string refTable = (string)result.GetValue(refTableIndex, 16);
					string refColumn = (string)result.GetValue(refColumnIndex, 16);
					int dataType;
					int columnSize;
					int precision;
					int scale;
					// Each branch sets dataType, columnSize, precision and scale; most take size
					// from NUMERIC_PRECISION, some use fixed sizes, and the string and binary
					// branches use CHARACTER_MAXIMUM_LENGTH, always with -1 as the parse fallback.
					switch (fieldType) {
					case 1:
						dataType = 2;
						precision = columnSize = ValueHelper.ParseInt((string)result.GetValue(precisionIndex, 16), -1);
						scale = 0;
						break;
					case 2:
						dataType = 10;
						precision = columnSize = ValueHelper.ParseInt((string)result.GetValue(precisionIndex, 16), -1);
						scale = 0;
						break;
					case 3:
					case 9:
						dataType = 11;
						precision = columnSize = ValueHelper.ParseInt((string)result.GetValue(precisionIndex, 16), -1);
						scale = 0;
						break;
					case 16:
						dataType = 12;
						precision = columnSize = ValueHelper.ParseInt((string)result.GetValue(precisionIndex, 16), -1);
						scale = -1;
						break;
					case 8:
						dataType = 12;
						precision = columnSize = ValueHelper.ParseInt((string)result.GetValue(precisionIndex, 16), -1);
						scale = 0;
						break;
					case 4:
						dataType = 15;
						precision = columnSize = ValueHelper.ParseInt((string)result.GetValue(precisionIndex, 16), -1);
						scale = ValueHelper.ParseInt((string)result.GetValue(scaleIndex, 16), -1);
						break;
					case 5:
						dataType = 8;
						precision = columnSize = ValueHelper.ParseInt((string)result.GetValue(precisionIndex, 16), -1);
						scale = ValueHelper.ParseInt((string)result.GetValue(scaleIndex, 16), -1);
						break;
					case 0:
					case 246:
						dataType = 7;
						precision = columnSize = ValueHelper.ParseInt((string)result.GetValue(precisionIndex, 16), -1);
						scale = ValueHelper.ParseInt((string)result.GetValue(scaleIndex, 16), -1);
						break;
					case 10:
					case 14:
						dataType = 5;
						precision = columnSize = 10;
						scale = -1;
						break;
					case 13:
						dataType = 5;
						precision = columnSize = -1;
						scale = -1;
						break;
					case 7:
					case 12:
					case 17:
					case 18:
						dataType = 6;
						precision = columnSize = 19;
						scale = -1;
						break;
					case 11:
					case 19:
						dataType = 17;
						precision = columnSize = 8;
						scale = -1;
						break;
					case 254:
					case 253:
					case 249:
					case 15:
						// Same field codes serve text and binary columns, so the isText flag from
						// ParseFieldType picks 1 for text or 16 otherwise.
						dataType = isText[0] ? 1 : 16;
						precision = columnSize = ValueHelper.ParseInt((string)result.GetValue(columnSizeIndex, 16), -1);
						scale = -1;
						break;
					case 250:
					case 251:
					case 252:
						dataType = isText[0] ? 1 : 16;
						// If the length cannot be read or parses to -1 or less, the size becomes
						// int.MaxValue, so a column with length -1 is reported as 2147483647.
						try {
							precision = columnSize = ValueHelper.ParseInt((string)result.GetValue(columnSizeIndex, 16), -1);
						} catch (Exception) {
							precision = columnSize = -1;
						}
						if (precision <= -1) {
							precision = columnSize = int.MaxValue;
						}
						scale = -1;
						break;
					case 247:
					case 248:
						dataType = 16;
						precision = columnSize = ValueHelper.ParseInt((string)result.GetValue(columnSizeIndex, 16), -1);
						scale = -1;
						break;
					// Unrecognised field types get data type 13 with zero size and precision
					// rather than failing the whole listing.
					default:
						dataType = 13;
						columnSize = 0;
						precision = 0;
						scale = -1;
						break;
					}
					// Joins the referenced schema, table and column with dots, each in backticks;
					// for example shop, orders and id give `shop`.`orders`.`id`, and a missing
					// part is skipped without a stray dot.
					SqlTextBuilder reference = new SqlTextBuilder();
					if (!ValueHelper.IsNullOrEmpty(refSchema)) {
						reference.Append('`').Append(refSchema).Append('`');
					}
					if (!ValueHelper.IsNullOrEmpty(refTable)) {
						if (reference.Length() > 0) {
							reference.Append(".");
						}
						reference.Append('`').Append(refTable).Append('`');
					}
					if (!ValueHelper.IsNullOrEmpty(refColumn)) {
						if (reference.Length() > 0) {
							reference.Append(".");
						}
						reference.Append('`').Append(refColumn).Append('`');
					}
					string description = (string)result.GetValue(descriptionIndex, 16);
					// Ordinals start at 0 in ORDINAL_POSITION order, and the qualified name is
					// table.column, for example orders.id.
					EvdeFen.Sql.ColumnInfo column = new EvdeFen.Sql.ColumnInfo(ordinal++, tableName + "." + columnName, columnCatalog, columnSchema, tableName, tableName, columnName, columnName, dataType, columnSize, precision, scale, typeName, false, false, false, nullable, false, isKey, autoIncrement, description, reference.Length() > 0 ? reference.ToString() : null, (HeaderCollection)null);
					columns.Add(column);
				}
				return columns.ToTypedArray(typeof(EvdeFen.Sql.ColumnInfo));
			} catch (Exception ex) {
				throw new ProviderException("DataContext", ExceptionFormatter.GetMessage(ex));
			}
		}

		/// <summary>
		/// Lists only routines of type PROCEDURE, using the same database choice and catalog/schema
		/// mapping as GetTables.
		/// </summary>
		public EvdeFen.Sql.SpInfo[] GetProcedures(string catalog, string schema) {
			if (protocol == null) {
				throw new ProviderException("DataContext", "The connection is not open.");
			}
			string database = ProtocolPackets.IsEnabled ? schema : catalog;
			if (database == null) {
				database = protocol.GetDatabaseName();
			}
			SqlTextBuilder sql = new SqlTextBuilder();
			sql.Append("SELECT routine_name as name, routine_schema as `schema`, routine_type as type, routine_catalog as catalog FROM INFORMATION_SCHEMA.Routines WHERE ROUTINE_TYPE='PROCEDURE'");
			if (!ValueHelper.IsNullOrEmpty(database)) {
				sql.Append(" AND routine_schema = '").Append(EscapeLiteral(database)).Append("' ");
			}
			int nameIndex = 0;
			int schemaIndex = 1;
			int typeIndex = 2;
			ProviderCommand command = new ProviderCommand(sql.ToString(), 1, protocol);
			try {
				MySqlResultSet result = command.ExecuteReader();
				ExpressionList<EvdeFen.Sql.SpInfo> procedures = new ExpressionList<EvdeFen.Sql.SpInfo>();
				while (result.Next()) {
					string schemaName = (string)result.GetValue(schemaIndex, 16);
					string procedureCatalog;
					string procedureSchema;
					if (ProtocolPackets.IsEnabled) {
						procedureCatalog = "def";
						procedureSchema = schemaName;
					} else {
						procedureCatalog = schemaName;
						procedureSchema = null;
					}
					string procedureName = (string)result.GetValue(nameIndex, 16);
					string procedureType = (string)result.GetValue(typeIndex, 16);
					procedures.Add(new EvdeFen.Sql.SpInfo(procedureCatalog, procedureSchema, procedureName, procedureType, null, null));
				}
				return procedures.ToTypedArray(typeof(EvdeFen.Sql.SpInfo));
			} catch (Exception ex) {
				throw new ProviderException("DataContext", ExceptionFormatter.GetMessage(ex));
			}
		}

		/// <summary>
		/// Parameter metadata comes from the protocol session instead of a query here, and errors
		/// from that call are not rewrapped.
		/// </summary>
		public EvdeFen.Sql.SpParameterInfo[] GetProcedureParameters(string catalog, string schema, string procedure) {
			if (protocol == null) {
				throw new ProviderException("DataContext", "The connection is not open.");
			}
			string database = ProtocolPackets.IsEnabled ? schema : catalog;
			if (database == null) {
				database = protocol.GetDatabaseName();
			}
			ExpressionList<EvdeFen.Sql.SpParameterInfo> result = new ExpressionList<EvdeFen.Sql.SpParameterInfo>();
			IndexList<ProcedureParameter> parameters = protocol.GetProcedureParameters(new EvdeFen.Sql.SqlTable(database, (string)null, procedure), "PROCEDURE");
			int ordinal = 0;
			foreach (ProcedureParameter parameter in parameters) {
				string name = parameter.GetName();
				string parameterCatalog;
				string parameterSchema;
				// Catalog and schema come from the resolved database name, not from each
				// parameter.
				if (ProtocolPackets.IsEnabled) {
					parameterCatalog = "def";
					parameterSchema = database;
				} else {
					parameterCatalog = database;
					parameterSchema = null;
				}
				// Direction codes 1, 2, 3 and 6 map to IN, OUT, INOUT and RETURN; any other code
				// stays IN.
				int direction = EvdeFen.Sql.SpParameterInfo.PROC_PARAM_TYPE_IN;
				switch (parameter.GetDirection()) {
				case 1:
					direction = EvdeFen.Sql.SpParameterInfo.PROC_PARAM_TYPE_IN;
					break;
				case 3:
					direction = EvdeFen.Sql.SpParameterInfo.PROC_PARAM_TYPE_INOUT;
					break;
				case 2:
					direction = EvdeFen.Sql.SpParameterInfo.PROC_PARAM_TYPE_OUT;
					break;
				case 6:
					direction = EvdeFen.Sql.SpParameterInfo.PROC_PARAM_TYPE_RETURN;
					break;
				}
				int dataType = ProtocolHelper.ToParameterType(parameter.GetTypeCode());
				string typeName = parameter.GetTypeName();
				// Turns the type name and the length, precision and scale texts into three
				// numbers, passed in that order into SpParameterInfo.
				int[] sizes = ProtocolPackets.GetColumnSizes(typeName, parameter.GetLengthText(), parameter.GetPrecisionText(), parameter.GetScaleText());
				EvdeFen.Sql.SpParameterInfo info = new EvdeFen.Sql.SpParameterInfo(ordinal++, procedure + "." + name, parameterCatalog, parameterSchema, procedure, name, direction, dataType, sizes[0], sizes[1], sizes[2], true, typeName, null, null);
				result.Add(info);
			}
			return result.ToTypedArray(typeof(EvdeFen.Sql.SpParameterInfo));
		}

		/// <summary>
		/// Only INSERT, UPDATE and DELETE are prepared on the server; every other statement returns
		/// null so it runs as plain text later.
		/// </summary>
		public EvdeFen.Sql.IResultSet PrepareQuery(EvdeFen.Sql.SQLQuery query) {
			if (protocol == null) {
				throw new ProviderException("DataContext", "The connection is not open.");
			}
			EvdeFen.Sql.StatementType statementType = query.GetQuery().GetStatementType();
			if (statementType == EvdeFen.Sql.StatementType.INSERT || statementType == EvdeFen.Sql.StatementType.UPDATE || statementType == EvdeFen.Sql.StatementType.DELETE) {
				string sql = query.GetQuery().GetOriginal();
				ProviderCommand command = new ProviderCommand(sql, 1, protocol);
				return command.Prepare();
			}
			return null;
		}

		/// <summary>
		/// ExecuteQuery tries a prepared statement first, then rewrites the SQL when mode or
		/// bracket quoting requires, and finally runs it as a text command or a stored-procedure
		/// call.
		/// </summary>
		public EvdeFen.Sql.IResultSet ExecuteQuery(EvdeFen.Sql.SQLQuery query, ExpressionList<EvdeFen.Sql.QueryParameter> parameters, int mode) {
			if (protocol == null) {
				throw new ProviderException("DataContext", "The connection is not open.");
			}
			ColumnInfoCollection columns;
			// A prepared query's stored result is cast to MySqlResultSet and its current row is
			// used as the server statement id for ExecutePrepared.
			if (query.IsPrepared()) {
				MySqlResultSet prepared = (MySqlResultSet)query.GetPreparedResult();
				if (prepared != null) {
					columns = null;
					TypedHashtable<string, ExpressionList<EvdeFen.Sql.ColumnInfo>> schema = query.GetPreparedSchema();
					// For a prepared INSERT the cached schema is looked up by lower-cased table
					// name, so the keys of that schema must be lower case too.
					if (schema != null && query.GetQuery().GetInsert() != null) {
						string tableName = query.GetQuery().GetInsert().GetTableName().ToLower();
						ExpressionList<EvdeFen.Sql.ColumnInfo> tableColumns = schema.Get(tableName);
						columns = new ColumnInfoCollection(tableColumns.ToTypedArray(typeof(EvdeFen.Sql.ColumnInfo)));
					}
					// Parameters are reordered by the prepared command before the execute packet
					// is built.
					return ExecutePrepared(prepared.GetCurrentRow(), columns, prepared.GetCommand().OrderParameters(parameters));
				}
			}
			string sql = query.GetQuery().GetOriginal();
			// Escape syntax for calls is unwrapped: "{call p(?)}" becomes "call p(?)" after
			// trimming, dropping the first brace and trimming trailing braces.
			if (query.GetQuery().GetStatementType() == EvdeFen.Sql.StatementType.CALL && sql.TrimStart().StartsWith("{")) {
				sql = sql.Trim().Substring(1).TrimEnd('}');
			}
			// Mode 2 rebuilds the statement with criteria 0 = 1, which never holds, so the server
			// answers with result columns but no rows.
			if (mode == 2) {
				EvdeFen.Sql.SqlBuilder builder = EvdeFen.Sql.SqlBuilder.CreateBuilder("MySQL");
				builder.SetStatement(query.GetQuery().GetStatement());
				builder.SetCriteria(new EvdeFen.Sql.SqlCriteria(new EvdeFen.Sql.SqlValueExpression(EvdeFen.Sql.SqlValueType.NUMBER, "0"), EvdeFen.Sql.ComparisonType.EQUAL, new EvdeFen.Sql.SqlValueExpression(EvdeFen.Sql.SqlValueType.NUMBER, "1")));
				sql = builder.Build();
			} else if (mode == 8) {
				EvdeFen.Sql.SqlBuilder builder = EvdeFen.Sql.SqlBuilder.CreateBuilder("MySQL");
				builder.SetStatement(query.GetQuery().GetStatement());
				builder.SetLimitOrTop(new EvdeFen.Sql.SqlValueExpression(EvdeFen.Sql.SqlValueType.NUMBER, "1"), null);
				sql = builder.Build();
			} else if (query.GetQuery().GetStatement() != null && IsBracketQuoted(sql)) {
				sql = EvdeFen.Sql.SqlBuilder.CreateBuilder("MySQL").Build(query.GetQuery().GetStatement());
			}
			try {
				ProviderCommand command;
				// Command type 1 is plain SQL text; any other value is treated as a
				// stored-procedure call.
				if (query.GetCommandType() == 1) {
					command = new ProviderCommand(sql, 1, protocol);
					BindParameters(command, parameters);
					EvdeFen.Sql.StatementType statementType = query.GetQuery().GetStatementType();
					// An INSERT is run as a reader so both the affected-row count and the last
					// insert id can be returned, together with the target table's columns.
					if (statementType == EvdeFen.Sql.StatementType.INSERT) {
						MySqlResultSet result = command.ExecuteReader();
						int rowsAffected = result.GetRowsAffected();
						string lastInsertId = null;
						if (result.GetLastInsertId() != null) {
							lastInsertId = result.GetLastInsertId().ToString();
						}
						columns = null;
						if (query.GetQuery().GetInsert() != null) {
							EvdeFen.Sql.SqlTable table = query.GetQuery().GetInsert().GetTable();
							columns = connection.FindColumns(table.GetCatalog(), table.GetSchema(), table.GetName());
						}
						return new MySqlStaticResultSet(rowsAffected, columns, lastInsertId);
					}
					// UPDATE and DELETE only report their affected-row count; any other text
					// statement returns the server's result set directly.
					if (statementType == EvdeFen.Sql.StatementType.UPDATE || statementType == EvdeFen.Sql.StatementType.DELETE) {
						int affected = command.ExecuteNonQuery();
						return new MySqlStaticResultSet(affected);
					}
					return command.ExecuteReader();
				}
				// The procedure name is parsed from the SQL and sent as a backtick-qualified name
				// with command type 4.
				EvdeFen.Sql.SqlTable procedure = ParseProcedureCall(sql);
				command = new ProviderCommand(procedure.GetFullName('`'), 4, protocol);
				IndexList<ProcedureParameter> procedureParameters = protocol.GetProcedureParameters(procedure, "PROCEDURE");
				// The server-side parameter list and the caller's parameters must have the same
				// length; a mismatch is rejected before anything is bound or sent.
				int expected = procedureParameters == null ? 0 : procedureParameters.Count();
				int given = parameters == null ? 0 : parameters.GetCount();
				if (expected != given) {
					throw new ProviderException("DataContext", "The number of parameter names and values do not match.");
				}
				BindProcedureParameters(command, procedureParameters, parameters);
				return command.ExecuteReader();
			} catch (Exception ex) {
				throw new ProviderException("DataContext", ExceptionFormatter.GetMessage(ex));
			}
		}

		/// <summary>
		/// Opens a separate, short-lived session and always disconnects it in finally, so the
		/// context's own session is neither used nor changed.
		/// </summary>
		public void TestConnection() {
			ProtocolConnection test = null;
			try {
				test = CreateConnection(this);
				test.Connect();
			} finally {
				if (test != null) {
					test.Disconnect();
				}
			}
		}

		/// <summary>
		/// Opening twice is refused; the session field is assigned before Connect is attempted.
		/// </summary>
		public void Connect() {
			if (protocol != null) {
				throw new ProviderException("DataContext", "The connection is already open.");
			}
			bool connected = false;
			try {
				protocol = CreateConnection(this);
				protocol.Connect();
				connected = true;
			} catch (ProviderException ex) {
				throw new ProviderException("DataContext", ExceptionFormatter.GetMessage(ex));
			} finally {
				// On any failure the half-built session is torn down and the field cleared, so a
				// later Connect can try again.
				if (!connected) {
					Disconnect();
				}
			}
		}

		/// <summary>
		/// Safe to call when already closed; the field is cleared even if it was null.
		/// </summary>
		public void Disconnect() {
			if (protocol != null) {
				protocol.Disconnect();
			}
			protocol = null;
		}

		/// <summary>
		/// Gives the session, possibly null, to other code in this assembly.
		/// </summary>
		internal ProtocolConnection GetProtocol() {
			return protocol;
		}

		private BaseConnection GetConnection() {
			return connection;
		}

		// text in the generic [quoted] form of SqlBuilder.CreateBuilder() is written in MySQL's dialect: MySQL has no [quoted] names
		private static bool IsBracketQuoted(string sql) {
			SqlLexer lexer = new SqlLexer(sql);
			while (!lexer.IsAtEnd()) {
				SqlToken token = lexer.NextToken();
				if (token.Kind == SqlToken.Quoted && token.Text.StartsWith("[")) return true;
			}
			return false;
		}

		/// <summary>
		/// Doubles backslashes and single quotes for use inside a '...' literal; for example
		/// O'Brien becomes O''Brien and a\b becomes a\\b, and null stays null.
		/// </summary>
		private static string EscapeLiteral(string value) {
			return value == null ? null : value.Replace("\\", "\\\\").Replace("'", "''");
		}

		/// <summary>
		/// Uses SHOW DATABASES and keeps the first column of each row, in the order the server
		/// returns them.
		/// </summary>
		private string[] ListDatabases() {
			if (protocol == null) {
				throw new ProviderException("DataContext", "The connection is not open.");
			}
			ProviderCommand command = new ProviderCommand("SHOW DATABASES", 1, protocol);
			try {
				MySqlResultSet result = command.ExecuteReader();
				ExpressionList<string> databases = new ExpressionList<string>();
				while (result.Next()) {
					databases.Add((string)result.GetValue(0, 16));
				}
				return databases.ToTypedArray(typeof(string));
			} catch (Exception ex) {
				throw new ProviderException("DataContext", ExceptionFormatter.GetMessage(ex));
			}
		}

		/// <summary>
		/// Executes an already prepared statement by writing the execute request itself and reading
		/// one response packet directly from the session channel.
		/// </summary>
		private EvdeFen.Sql.IResultSet ExecutePrepared(int statementId, ColumnInfoCollection columns, ExpressionList<EvdeFen.Sql.QueryParameter> parameters) {
			DatabaseConnection session = protocol.GetSession();
			PacketChannel channel = session.GetChannel();
			ByteWriter writer = new MemoryByteWriter();
			ProtocolHelper.WriteExecute(writer, statementId, parameters, session.GetEncoding());
			// The payload is framed into a packet with 0 as the second argument before SendCommand
			// sends it and waits for a reply.
			byte[] request = ProtocolHelper.WrapPacket(writer.ToArray(), (byte)0);
			Packet response = channel.SendCommand(request, true);
			if (response == null) {
				throw new ProviderException("Statement", "No expected response packet from server.");
			}
			byte[] payload = response.ReadPayload(true);
			int responseType = ProtocolHelper.ReadResponseType(payload);
			// Response type 0 is read as an OK packet; the column list and insert id are kept only
			// when the insert id is above 0, for example id 42 gives the text "42".
			if (responseType == 0) {
				OkPacket ok = ProtocolHelper.ReadEofPacket(new MemoryByteReader(payload), session.GetCapabilities(), session.GetResponseEncoding());
				if (ok.GetInsertId() > 0) {
					return new MySqlStaticResultSet(ok.GetAffectedRows(), columns, string.Concat(ok.GetInsertId()));
				}
				return new MySqlStaticResultSet(ok.GetAffectedRows());
			}
			// An error packet becomes a ProviderException with source "Statement" carrying the
			// server's formatted error text.
			if (responseType == MySqlErrorPacket.ErrorMarker) {
				MySqlErrorPacket error = ProtocolHelper.ReadErrorPacket(new MemoryByteReader(payload), session.GetCapabilities(), session.GetResponseEncoding());
				throw new ProviderException("Statement", error.FormatError());
			}
			// Any other response type produces no result set.
			return null;
		}

		/// <summary>
		/// Binds each query parameter to the text command: OUT parameters are registered for output
		/// by name, all others are added with a value and a type code.
		/// </summary>
		private void BindParameters(ProviderCommand command, ExpressionList<EvdeFen.Sql.QueryParameter> parameters) {
			if (parameters == null) {
				return;
			}
			Enumerator<EvdeFen.Sql.QueryParameter> enumerator = parameters.GetEnumerator2();
			try {
				while (enumerator.MoveNext()) {
					EvdeFen.Sql.QueryParameter parameter = enumerator.Current;
					if (parameter.GetDirection() == EvdeFen.Sql.QueryParameter.DIR_OUT) {
						command.AddOutputParameter(parameter.GetName());
					} else {
						string value = parameter.GetValueAsString();
						// 254 is the default code, kept for null values and for any data type not
						// matched below.
						int type = 254;
						if (value != null) {
							int dataType = parameter.GetDataType();
							if (dataType == 3) {
								type = 16;
							} else if (dataType == 2) {
								type = 1;
							} else if (dataType == 10) {
								type = 2;
							} else if (dataType == 11) {
								type = 3;
							} else if (dataType == 12) {
								type = 8;
							} else if (dataType == 6) {
								// Date-time values keep the default code but are reformatted as
								// yyyy-MM-dd HH:mm:ss text.
								value = DateTimeValue.Parse(value).Format("yyyy-MM-dd HH:mm:ss");
							} else if (parameter.GetOriginalValue() is byte[]) {
								type = 252;
								value = BitConverter.ToString((byte[])parameter.GetOriginalValue()).Replace("-", "");
							}
						}
						command.AddParameter(parameter.GetName(), type, value);
					}
				}
			} finally {
				if (enumerator != null) {
					((IDisposable)enumerator).Dispose();
				}
			}
		}

		/// <summary>
		/// Binds by matching the procedure's declared parameters to the caller's parameters by
		/// name, case-insensitively, falling back to matching by position.
		/// </summary>
		private void BindProcedureParameters(ProviderCommand command, IndexList<ProcedureParameter> procedureParameters, ExpressionList<EvdeFen.Sql.QueryParameter> parameters) {
			if (parameters == null) {
				return;
			}
			int count = procedureParameters == null ? 0 : procedureParameters.Count();
			// Maps each caller parameter name, upper-cased, to its index; relies on the count
			// check in ExecuteQuery so every index up to count exists, and a duplicate name keeps
			// the later index.
			TypedHashtable<string, int> positions = new TypedHashtable<string, int>();
			for (int i = 0; i < count; i++) {
				string name = parameters.GetItem(i).GetName();
				positions.Put(name.ToUpper(), i);
			}
			for (int i = 0; i < count; i++) {
				ProcedureParameter procedureParameter = procedureParameters.Get(i);
				// A pure OUT parameter (direction 2) is only registered for output and consumes no
				// caller value.
				if (procedureParameter.GetDirection() == 2) {
					command.AddOutputParameter(procedureParameter.GetName());
				} else {
					string name = procedureParameter.GetName();
					// When no caller name matches, the value at the same position is used; for
					// example a procedure parameter p_id at index 0 takes the caller parameter
					// named P_ID wherever it sits, or else caller parameter 0.
					int position = i;
					if (positions.ContainsKey(name.ToUpper())) {
						position = positions.Get(name.ToUpper());
					}
					EvdeFen.Sql.QueryParameter parameter = parameters.GetItem(position);
					string value = parameter.GetValueAsString();
					int type = 254;
					if (value != null) {
						// The type code here comes from the procedure's declared type name, not
						// from the caller's data type as in BindParameters.
						string typeName = procedureParameter.GetTypeName();
						if (StringHelper.EqualsIgnoreCase(typeName, "BOOLEAN")) {
							type = 16;
						} else if (StringHelper.EqualsIgnoreCase(typeName, "DATETIME")) {
							value = DateTimeValue.Parse(value).Format("yyyy-MM-dd HH:mm:ss");
						} else if (parameter.GetOriginalValue() is byte[]) {
							type = 252;
							value = BitConverter.ToString((byte[])parameter.GetOriginalValue()).Replace("-", "");
						}
					}
					command.AddParameter(procedureParameter.GetName(), type, value);
					// INOUT parameters (direction 3) are bound with a value and also registered
					// for output.
					if (procedureParameter.GetDirection() == 3) {
						command.AddOutputParameter(procedureParameter.GetName());
					}
				}
			}
		}

		private static ProtocolConnection CreateConnection(MySqlDataContext context) {
			BaseConnection settings = context.GetConnection();
			string server = settings.GetConnectionProperty("server");
			if (ValueHelper.IsNullOrEmpty(server)) {
				server = settings.GetConnectionProperty("host");
			}
			if (ValueHelper.IsNullOrEmpty(server)) {
				server = "127.0.0.1";
			}
			int port = settings.GetIntProperty("port", 3306);
			string database = settings.GetConnectionProperty("database");
			string user = settings.GetConnectionProperty("user");
			string password = settings.GetConnectionProperty("password");
			ProtocolConnection result = new ProtocolConnection(settings, server, port, database, user, password);
			// Every property, including the ones already read above, is also passed to ApplyOption
			// so the session can pick up further options.
			Enumerator<string> names = settings.ListConnectionPropertyNames().GetEnumerator2();
			try {
				while (names.MoveNext()) {
					string name = names.Current;
					result.ApplyOption(name, settings.GetConnectionProperty(name));
				}
			} finally {
				if (names != null) {
					((IDisposable)names).Dispose();
				}
			}
			return result;
		}

		/// <summary>
		/// Extracts the procedure name, plus a schema when written as schema.name, from a CALL
		/// statement; the schema defaults to the session's current database.
		/// </summary>
		private EvdeFen.Sql.SqlTable ParseProcedureCall(string sql) {
			if (sql != null) {
				sql = sql.Trim();
			}
			if (sql.StartsWith("{")) {
				sql = StringHelper.Substring(sql, 1);
			}
			SqlLexer lexer = new SqlLexer(sql);
			string schema = protocol.GetDatabaseName();
			try {
				SqlToken token = lexer.NextToken();
				// A leading brace may still be seen as a token, so it is skipped before looking
				// for CALL.
				if (token.Equals("{")) {
					token = lexer.NextToken();
				}
				if (token.Equals("CALL")) {
					token = lexer.NextToken();
					// Peeks for a dot after the first name; for "CALL shop.refresh(?)" schema
					// becomes shop and the name refresh, while "CALL refresh(?)" keeps the current
					// database.
					SqlToken next = lexer.PeekToken();
					if (next.Equals(".")) {
						schema = token.Value;
						token = lexer.NextToken();
						token = lexer.NextToken();
					}
					return new EvdeFen.Sql.SqlTable(schema, (string)null, token.Value);
				}
			} catch (Exception ex) {
				throw new ProviderException("DataContext", ExceptionFormatter.GetMessage(ex));
			}
			// Text not starting with CALL is handed whole to SqlTable to interpret as a name.
			return new EvdeFen.Sql.SqlTable(sql);
		}
	}
}
