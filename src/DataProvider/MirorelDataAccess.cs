/*
 * Routes data-access calls either to script files or to an inner access object, and lists metadata
 * from both. Tables and views come from .rsd scripts and procedures from .mirorel scripts, found
 * first in a folder and then through the store returned by GetSqlDialect. Connection, transaction
 * and isolation calls are forwarded to InnerAccess when it is set, and otherwise fall back to a
 * fixed default. The metadata methods build entries from GetScriptItems, which reads the folder
 * through LoadScriptFiles and the store through GetEmbeddedItems, and then append whatever
 * InnerAccess reports. ExecuteQuery first rejects writes to get-only scripts, then runs a matching
 * script or delegates.
 */
using System.Data.Common;
using EvdeFen.Sql;
using System;
using System.IO;

namespace DataProvider {
	/// <summary>
	/// Every delegating member checks InnerAccess for null before using it, so each has its own
	/// fallback: a default value, an empty array, an exception, a no-op or, for ExecuteQuery, null.
	/// </summary>
	internal class MirorelDataAccess : SqlDataAccessBase, EvdeFen.Sql.IDataAccess, EvdeFen.Sql.IDataNode {
		public MirorelDataAccess(IDataAccess parent) : base(parent) { }
		/// <summary>
		/// With no inner access, auto-commit is reported as true and the setter below does nothing.
		/// </summary>
		public override bool GetAutoCommit() {
			if (InnerAccess != null) {
				return InnerAccess.GetAutoCommit();
			}
			return true;
		}

		public override void SetAutoCommit(bool autoCommit) {
			if (InnerAccess != null) {
				InnerAccess.SetAutoCommit(autoCommit);
			}
		}

		/// <summary>
		/// The three transaction calls become no-ops when there is no inner access, so callers get
		/// no error about a missing transaction.
		/// </summary>
		public override void BeginTransaction() {
			if (InnerAccess != null) {
				InnerAccess.BeginTransaction();
			}
		}

		public override void CommitTransaction() {
			if (InnerAccess != null) {
				InnerAccess.CommitTransaction();
			}
		}

		public override void RollbackTransaction() {
			if (InnerAccess != null) {
				InnerAccess.RollbackTransaction();
			}
		}

		/// <summary>
		/// Returns -1 instead of a real level when there is no inner access.
		/// </summary>
		public override int GetIsolationLevel() {
			if (InnerAccess != null) {
				return InnerAccess.GetIsolationLevel();
			}
			return -1;
		}

		public override void SetIsolationLevel(int level) {
			if (InnerAccess != null) {
				InnerAccess.SetIsolationLevel(level);
			}
		}

		/// <summary>
		/// Catalogs have no script-based source, so with no inner access this throws a
		/// ConnectionException naming "Catalog".
		/// </summary>
		public override string[] GetCatalogs() {
			if (InnerAccess != null) {
				return InnerAccess.GetCatalogs();
			}
			throw ErrorFactory3.Create("ConnectionException", "Invalid object name '{0}'.", new object[] { "Catalog" });
		}

		/// <summary>
		/// Same rule as GetCatalogs: with no inner access the error names "Schema".
		/// </summary>
		public override EvdeFen.Sql.SchemaInfo[] GetSchemas(string catalog) {
			if (InnerAccess != null) {
				return InnerAccess.GetSchemas(catalog);
			}
			throw ErrorFactory3.Create("ConnectionException", "Invalid object name '{0}'.", new object[] { "Schema" });
		}

		/// <summary>
		/// Tables and views share GetTableInfos, and the CacheKind decides which .rsd scripts
		/// qualify through ParseMethods.
		/// </summary>
		public override EvdeFen.Sql.TableInfo[] GetTables(string catalog, string schema) {
			return GetTableInfos(catalog, schema, CacheKind.Table);
		}

		public override EvdeFen.Sql.TableInfo[] GetViews(string catalog, string schema) {
			return GetTableInfos(catalog, schema, CacheKind.View);
		}

		public override EvdeFen.Sql.ColumnInfo[] GetColumns(string catalog, string schema, string table) {
			// If the table's source is a script, its columns are built from the script metadata.
			// Otherwise InnerAccess is asked, and with no inner access the result is an empty
			// array.
			LookupStatus status = ColumnMetadataFactory.GetTableSourceKind(Connection.GetDataPath(), GetSqlDialect(), table);
			if (status == LookupStatus.Script) {
				ExpressionList<IValueBag> fields = LoadMetadata(table, true);
				return BuildColumns(table, fields);
			}
			if (InnerAccess != null) {
				return InnerAccess.GetColumns(catalog, schema, table);
			}
			return new EvdeFen.Sql.ColumnInfo[0];
		}

		/// <summary>
		/// Script procedures (non-.rsd files) come first, and the procedures from InnerAccess are
		/// then appended without removing duplicates.
		/// </summary>
		public override EvdeFen.Sql.SpInfo[] GetProcedures(string catalog, string schema) {
			ExpressionList<EvdeFen.Sql.SpInfo> result = new ExpressionList<EvdeFen.Sql.SpInfo>();
			ExpressionList<IValueBag> items = GetScriptItems(CacheKind.Procedure, null);
			using (Enumerator<IValueBag> enumerator = items.GetEnumerator2()) {
				while (enumerator.MoveNext()) {
					IValueBag item = enumerator.Current;
					string itemCatalog = item.GetValue("BaseCatalogName");
					string itemSchema = item.GetValue("BaseSchemaName");
					string name = item.GetValue("TableName");
					string description = item.GetValue("Description");
					HeaderCollection properties = new HeaderCollection();
					properties.Put("Properties", item.GetValue("Properties"));
					// A null filter or a null item value counts as a match, and names are compared
					// ignoring case. For example, catalog "Main" against an item with no catalog
					// is included.
					bool catalogMatches = catalog == null || itemCatalog == null || StringHelper.EqualsIgnoreCase(catalog, itemCatalog);
					bool schemaMatches = schema == null || itemSchema == null || StringHelper.EqualsIgnoreCase(schema, itemSchema);
					if (catalogMatches && schemaMatches) {
						result.Add(new EvdeFen.Sql.SpInfo(GetCatalogOrDefault(itemCatalog), GetSchemaOrDefault(itemSchema), name, "PROCEDURE", description, properties));
					}
				}
			}
			if (InnerAccess != null) {
				EvdeFen.Sql.SpInfo[] procedures = InnerAccess.GetProcedures(catalog, schema);
				if (procedures != null) {
					foreach (EvdeFen.Sql.SpInfo procedure in procedures) {
						result.Add(procedure);
					}
				}
			}
			return result.ToTypedArray(typeof(EvdeFen.Sql.SpInfo));
		}

		/// <summary>
		/// Collects the upper-cased names of script procedures so the requested procedure can be
		/// matched regardless of case.
		/// </summary>
		public override EvdeFen.Sql.SpParameterInfo[] GetProcedureParameters(string catalog, string schema, string procedure) {
			ExpressionList<IValueBag> items = GetScriptItems(CacheKind.Procedure, null);
			ExpressionList<string> names = new ExpressionList<string>();
			using (Enumerator<IValueBag> enumerator = items.GetEnumerator2()) {
				while (enumerator.MoveNext()) {
					string name = enumerator.Current.GetValue("TableName");
					if (!ValueHelper.IsNullOrEmpty(name)) {
						names.Add(name.ToUpper());
					}
				}
			}
			ExpressionList<IValueBag> fields;
			try {
				// A known script name loads its metadata directly, and any other name is loaded by
				// path. Any exception gives an empty list, so the method falls through to
				// InnerAccess.
				if (names.Contains(procedure.ToUpper())) {
					fields = LoadMetadata(procedure, false);
				} else {
					fields = LoadMetadataByPath(procedure);
				}
			} catch (System.Exception) {
				fields = new ExpressionList<IValueBag>();
			}
			ExpressionList<EvdeFen.Sql.SpParameterInfo> parameters = new ExpressionList<EvdeFen.Sql.SpParameterInfo>();
			string title = procedure;
			int position = 0;
			using (Enumerator<IValueBag> enumerator = fields.GetEnumerator2()) {
				while (enumerator.MoveNext()) {
					IValueBag field = enumerator.Current;
					string type = field.GetValue("info:type");
					// A summary row sets the title, which becomes the procedure name for all later
					// parameters. Rows that come before it use the requested procedure name.
					if (type != null && StringHelper.EqualsIgnoreCase(type, "summary")) {
						title = field.GetValue("info:title");
					} else {
						string name = field.GetValue("info:name");
						string dataType = field.GetValue("info:datatype");
						string description = field.GetValue("info:description");
						// A parameter named "*" returns an empty array at once, and InnerAccess is
						// not consulted.
						if (name.Equals("*")) {
							return new EvdeFen.Sql.SpParameterInfo[0];
						}
						// A trailing "#" is dropped, so "ids#" becomes "ids".
						if (name.EndsWith("#")) {
							name = StringHelper.Substring(name, 0, name.Length - 1);
						}
						string columnSize = field.GetValue("info:columnsize");
						// A missing or empty size becomes "2000".
						if (columnSize == null || columnSize.Length <= 0) {
							columnSize = "2000";
						}
						// Only the type "input", in any case, gives IN. Every other type,
						// including null, gives OUT.
						string direction = type == null ? null : type.ToUpper();
						if (StringHelper.EqualsIgnoreCase(direction, "input")) {
							direction = "IN";
						} else {
							direction = "OUT";
						}
						// Position starts at 0 and increases only for parameter rows. Summary rows
						// do not use a position.
						parameters.Add(ColumnMetadataFactory.CreateSpParameterInfo(Connection.ResolveCatalog(), Connection.ResolveSchema(), title, name, direction, dataType, columnSize, null, description, position++));
					}
				}
			}
			// InnerAccess is asked only when the scripts produced no parameters.
			if (parameters.GetCount() > 0) {
				return parameters.ToTypedArray(typeof(EvdeFen.Sql.SpParameterInfo));
			}
			if (InnerAccess != null) {
				return InnerAccess.GetProcedureParameters(catalog, schema, procedure);
			}
			return new EvdeFen.Sql.SpParameterInfo[0];
		}

		public override EvdeFen.Sql.IResultSet ExecuteQuery(EvdeFen.Sql.SQLQuery query, ExpressionList<EvdeFen.Sql.QueryParameter> parameters, int flags) {
			EvdeFen.Sql.SqlParser parser = query.GetQuery();
			// The update check runs before parameter binding, so a write to a get-only script
			// fails before any work is done.
			EnsureUpdatable(parser);
			// Parameters are bound into the parser unless flag two is set, using the preferred
			// date formats from the options, or none if the option is not set.
			if (!CacheFlags.HasFlagTwo(flags)) {
				SqlUtilities.BindStatementParameters(parser, parameters, MySqlProviderOptions.OptionBuilder.GetConfigAsStringArray(EvdeFen.Sql.DbOptions.PreferredDateFormats, new string[0]));
			}
			int commandType = query.GetCommandType();
			ResetPagingState();
			string target = SqlDataAccessBase.GetTargetName(parser, commandType);
			// A deleted-table name has its suffix stripped, so it resolves to the same script file
			// as the base table.
			if (ColumnMetadataFactory.IsDeletedTable(target)) {
				target = ColumnMetadataFactory.StripTableSuffix(target);
			}
			// Command type 1 without an EXEC targets a table script, and anything else targets a
			// procedure script. For example, target "Orders" with type 1 gives "Orders.rsd".
			bool isTable = commandType == 1 && parser.GetExec() == null;
			string fileName = string.Concat(target, ".", isTable ? "rsd" : "mirorel");
			string path = ValueHelper.W(Connection.GetDataPath(), fileName);
			// The script route is taken when either check passes, one on the full path and one on
			// the bare file name through the dialect store.
			bool hasScript = ValueHelper.U(path) || GetSqlDialect().y(fileName);
			if (hasScript) {
				CommandBuilder builder = new CommandBuilder(Connection);
				HeaderCollection parameterMap = builder.BuildParameters(parser, commandType, parameters);
				// The first run uses the parameters built from the whole statement.
				EvdeFen.Sql.IResultSet result = ExecuteStatement(query, parameters, flags, path, parameterMap);
				EvdeFen.Sql.SqlInsertStatement insert = parser.GetStatement() as EvdeFen.Sql.SqlInsertStatement;
				// Anything other than an insert, or an insert with an empty rows list, returns
				// this first result unchanged.
				if (insert == null || insert.rows.Count == 0) {
					return result;
				}
				int affectedRows = result.GetRowsAffected();
				// Each entry in rows is run as its own single-row insert. Values are paired with
				// the insert's columns by position, and each run uses a cloned parser so the
				// original statement stays intact.
				foreach (EvdeFen.Sql.SqlExpressionList row in insert.rows) {
					EvdeFen.Sql.SqlInsertStatement rowInsert = new EvdeFen.Sql.SqlInsertStatement(insert.GetTable());
					for (int index = 0; index < row.GetExprList().Length; index++) {
						rowInsert.GetColumns().Add(new EvdeFen.Sql.SqlGeneralColumn(insert.GetColumns().Get(index).GetColumnName(), row.GetExprList()[index]));
					}
					EvdeFen.Sql.SqlParser rowParser = (EvdeFen.Sql.SqlParser)parser.Clone();
					rowParser.SetStatement(rowInsert);
					// Affected counts are summed. For example, a first run affecting 1 row
					// followed by two rows of 1 each gives 3.
					affectedRows += ExecuteStatement(query, parameters, flags, path, builder.BuildParameters(rowParser, commandType, parameters)).GetRowsAffected();
				}
				// Only the summed count survives; the result sets of the individual runs are
				// discarded.
				return new EmptyResultWrapper(affectedRows);
			}
			// With no matching script, the query goes to InnerAccess, or null is returned if there
			// is none.
			if (InnerAccess != null) {
				return InnerAccess.ExecuteQuery(query, parameters, flags);
			}
			return null;
		}

		public override void TestConnection() {
			if (InnerAccess != null) {
				InnerAccess.TestConnection();
			}
		}

		public override void Connect() {
			if (InnerAccess != null) {
				InnerAccess.Connect();
			}
		}

		public override void Disconnect() {
			if (InnerAccess != null) {
				InnerAccess.Disconnect();
			}
		}

		protected internal override bool ShouldIncludeSchema(ExpressionList<IValueBag> items) {
			if (items != null) {
				using (Enumerator<IValueBag> enumerator = items.GetEnumerator2()) {
					while (enumerator.MoveNext()) {
						IValueBag item = enumerator.Current;
						try {
							if (item.GetValue("@isschema") != null) {
								return true;
							}
						} catch (ProviderException) {
						}
					}
				}
			}
			return false;
		}

		/// <summary>
		/// Applies only to insert, upsert, update and delete. It throws when the target's .rsd
		/// script declares exactly "get" as its methods, ignoring case.
		/// </summary>
		private void EnsureUpdatable(EvdeFen.Sql.SqlParser parser) {
			bool isReadOnlyStatement = parser.GetInsert() == null && parser.GetUpsert() == null && parser.GetUpdate() == null && parser.GetDelete() == null;
			if (isReadOnlyStatement) {
				return;
			}
			string methods = "";
			try {
				string tableName = parser.GetStatement().GetTableName();
				string fileName = string.Concat(tableName, ".rsd");
				string path = ValueHelper.W(Connection.GetDataPath(), fileName);
				if (ValueHelper.U(path) || GetSqlDialect().y(fileName)) {
					IValueBag info = LoadMetadata(fileName, true).GetItem(0);
					methods = info.GetValue("info:methods");
				}
			} catch (System.Exception) {
			}
			// Only a methods value that is exactly "get" is rejected here, which matches
			// ParseMethods treating a lone GET as a view.
			if (methods != null && methods.Length > 0 && "get".Equals(methods.ToLower())) {
				throw ErrorFactory3.Create("ExecutionException", "Views cannot be updated.", new object[0]);
			}
		}

		/// <summary>
		/// The ordinal counts only the columns that are emitted, so skipped rows leave no gaps.
		/// </summary>
		private EvdeFen.Sql.ColumnInfo[] BuildColumns(string table, ExpressionList<IValueBag> fields) {
			ExpressionList<EvdeFen.Sql.ColumnInfo> columns = new ExpressionList<EvdeFen.Sql.ColumnInfo>();
			int ordinal = 0;
			bool normalizeSchema = Connection.GetBooleanProperty("Normalizeschema", false);
			for (int index = 0; index < fields.GetCount(); index++) {
				string isList = "false";
				IValueBag field = fields.GetItem(index);
				bool isPseudoColumn = false;
				// SUMMARY rows are skipped, OUTPUT and DATA rows become normal columns, INPUT rows
				// become pseudo columns, and rows of any other type are dropped.
				string type = field.GetValue("info:type").ToUpper();
				if (type.Equals("SUMMARY")) {
					continue;
				}
				if (!type.Equals("OUTPUT") && !type.Equals("DATA")) {
					if (!type.Equals("INPUT")) {
						continue;
					}
					isPseudoColumn = true;
				}
				string name = field.GetValue("info:name");
				// The "rows@next" row is never exposed as a column.
				if (StringHelper.EqualsIgnoreCase(name, "rows@next")) {
					continue;
				}
				// A trailing "#" marks a list column, so "tags#" becomes column "tags" with islist
				// set to "true".
				if (name.EndsWith("#")) {
					name = StringHelper.Substring(name, 0, name.Length - 1);
					isList = "true";
				}
				string dataType = field.GetValue("info:datatype");
				// An empty data type is treated as "string" before MapIgnoredType maps it.
				if (dataType == null || dataType.Equals("")) {
					dataType = "string";
				}
				dataType = base.MapIgnoredType(dataType);
				bool isKey = ValueHelper.ToBool(field.GetValue("info:iskey"), false);
				bool isReadOnly = ValueHelper.ToBool(field.GetValue("info:isreadonly"), false);
				string isNullable = field.GetValue("info:isnullable");
				string description = field.GetValue("info:description");
				// With no description, the column name is used instead.
				if (description == null || description.Length <= 0) {
					description = name;
				}
				string properties = field.GetValue("info:properties");
				string columnSize = field.GetValue("info:columnsize");
				// The size is adjusted for the data type first, and the scale is then formatted
				// from that adjusted size.
				columnSize = ApplyMaxPrecision(columnSize, dataType);
				string scale = field.GetValue("info:scale");
				scale = SqlDataAccessBase.FormatTypeSize(columnSize, scale, dataType);
				string ownedByDb = field.GetValue("IsOwnedByDB");
				bool isHidden = ValueHelper.ToBool(field.GetValue("IsHidden"), false);
				// With Normalizeschema on, a column is hidden only when info:normalized is
				// non-empty and reads as false.
				if (!isHidden && normalizeSchema) {
					string normalized = field.GetValue("info:normalized");
					if (!ValueHelper.IsNullOrEmpty(normalized) && !ValueHelper.ToBool(normalized, true)) {
						isHidden = true;
					}
				}
				// Hidden columns are dropped here, so the isHidden value passed to BuildColumnInfo
				// below is always false.
				if (isHidden) {
					continue;
				}
				// Only the column name is upper-cased here; the table name is passed through as
				// given.
				if (Connection.IsUpperCaseIdentifiers()) {
					name = name.ToUpper();
				}
				// The extra headers carry islist, the upper-cased type, the pseudo-column flag,
				// and other, alias and required when they are present.
				HeaderCollection extra = new HeaderCollection();
				extra.Put("islist", isList);
				extra.Put("info:type", type);
				if (isPseudoColumn) {
					extra.Put("IsPseudoColumn", "true");
				}
				string other = field.GetValue("info:other");
				if (other != null) {
					extra.Put("other", other);
				}
				string alias = field.GetValue("info:alias");
				if (alias != null) {
					extra.Put("alias", alias);
				}
				string required = field.GetValue("info:required");
				if (required != null) {
					extra.Put("required", required);
				}
				// Every info:* key is copied. A key with several values is joined with commas, so
				// the values "a" and "b" become "a,b".
				string[] infoKeys = field.kM("info:*");
				for (int keyIndex = 0; keyIndex < infoKeys.Length; keyIndex++) {
					int valueCount = field.GetCount(infoKeys[keyIndex]);
					string value;
					if (valueCount > 1) {
						SqlTextBuilder builder = new SqlTextBuilder();
						for (int valueIndex = 0; valueIndex < valueCount; valueIndex++) {
							if (builder.GetLength() > 0) {
								builder.Append(",");
							}
							builder.Append(field.GetValue(infoKeys[keyIndex], valueIndex));
						}
						value = builder.ToString();
					} else {
						value = field.GetValue(infoKeys[keyIndex]);
					}
					extra.Put(infoKeys[keyIndex], value);
				}
				// Each other:* key is copied with the value GetValue returns for it, without
				// joining.
				string[] otherKeys = field.kM("other:*");
				for (int keyIndex = 0; keyIndex < otherKeys.Length; keyIndex++) {
					extra.Put(otherKeys[keyIndex], field.GetValue(otherKeys[keyIndex]));
				}
				string references = field.GetValue("info:references");
				EvdeFen.Sql.ColumnInfo column = ColumnMetadataFactory.BuildColumnInfo(Connection.ResolveCatalog(), Connection.ResolveSchema(), table, name, columnSize, ordinal++, dataType, isKey, isReadOnly, isNullable, description, properties, scale, false, ownedByDb, isHidden, false, references, extra);
				columns.Add(column);
			}
			return columns.ToTypedArray(typeof(EvdeFen.Sql.ColumnInfo));
		}

		/// <summary>
		/// The folder is the data path when a location is set, and otherwise is derived from
		/// Connection.Nb(). Matching files are listed first and parsed in a second pass.
		/// </summary>
		private ExpressionList<IValueBag> LoadScriptFiles() {
			string location = Connection.GetLocation();
			string folder;
			if (!ValueHelper.IsNullOrEmpty(location)) {
				folder = ValueHelper.i(Connection.GetDataPath());
			} else {
				folder = ValueHelper.i(Connection.Nb());
			}
			ExpressionList<IValueBag> files = new ExpressionList<IValueBag>();
			if (folder != null && !folder.Equals("")) {
				System.IO.DirectoryInfo directory = new System.IO.DirectoryInfo(folder);
				foreach (System.IO.FileInfo file in directory.GetFiles("*.*")) {
					string fileName = file.Name.ToLower();
					// Extensions are compared after lower-casing, so "X.RSD" matches. Names that
					// start with "sys_" are excluded.
					if ((fileName.EndsWith(".mirorel") || fileName.EndsWith(".rsd")) && !fileName.StartsWith("sys_")) {
						IValueBag entry = OptionsFactory.CreateDefaultRow();
						entry.Set("mirorel:fullpath", file.FullName);
						entry.Set("mirorel:filename", file.Name);
						files.Add(entry);
					}
				}
				using (Enumerator<IValueBag> enumerator = files.GetEnumerator2()) {
					while (enumerator.MoveNext()) {
						IValueBag entry = enumerator.Current;
						string fullPath = entry.GetValue("mirorel:fullpath");
						MirorelScriptPage page = new MirorelScriptPage(fullPath);
						page.ParseScriptFile();
						InfoResult info = page.RootNode.c();
						// A file whose root gives no info keeps its entry without methods, and
						// ParseMethods treats that missing value as a view.
						if (info != null) {
							entry.Set("mirorel:methods", info.arq);
							entry.Set("mirorel:properties", info.arr);
							entry.Set("mirorel:description", info.aro);
						}
					}
				}
			}
			return files;
		}

		private string GetBaseName(string fileName) {
			return System.IO.Path.GetFileNameWithoutExtension(fileName);
		}

		private EvdeFen.Sql.TableInfo[] GetTableInfos(string catalog, string schema, CacheKind kind) {
			ExpressionList<EvdeFen.Sql.TableInfo> result = new ExpressionList<EvdeFen.Sql.TableInfo>();
			ExpressionList<IValueBag> items = GetScriptItems(kind, null);
			using (Enumerator<IValueBag> enumerator = items.GetEnumerator2()) {
				while (enumerator.MoveNext()) {
					IValueBag item = enumerator.Current;
					string itemCatalog = item.GetValue("BaseCatalogName");
					string itemSchema = item.GetValue("BaseSchemaName");
					string name = item.GetValue("TableName");
					string properties = item.GetValue("Properties");
					bool isHidden = ValueHelper.ToBool(item.GetValue("IsHidden"), false);
					bool catalogMatches = catalog == null || itemCatalog == null || StringHelper.EqualsIgnoreCase(catalog, itemCatalog);
					bool schemaMatches = schema == null || itemSchema == null || StringHelper.EqualsIgnoreCase(schema, itemSchema);
					if (catalogMatches && schemaMatches) {
						string tableType = kind == CacheKind.Table ? "TABLE" : "VIEW";
						result.Add(new EvdeFen.Sql.TableInfo(GetCatalogOrDefault(itemCatalog), GetSchemaOrDefault(itemSchema), name, tableType, properties, null, isHidden, null));
					}
				}
			}
			if (InnerAccess != null) {
				EvdeFen.Sql.TableInfo[] tables;
				if (kind == CacheKind.View) {
					tables = InnerAccess.GetViews(catalog, schema);
				} else {
					tables = InnerAccess.GetTables(catalog, schema);
				}
				if (tables != null) {
					foreach (EvdeFen.Sql.TableInfo table in tables) {
						result.Add(table);
					}
				}
			}
			return result.ToTypedArray(typeof(EvdeFen.Sql.TableInfo));
		}

		/// <summary>
		/// Returns everything from the last dot, including the dot, so "a.b.RSD" gives ".RSD". A
		/// name with no dot gives "", and null gives null.
		/// </summary>
		private static string GetExtension(string fileName) {
			if (fileName == null) {
				return null;
			}
			int index = fileName.LastIndexOf('.');
			if (index == -1) {
				return "";
			}
			return StringHelper.Substring(fileName, index, fileName.Length);
		}

		private static string GetLowerExtension(string fileName) {
			string extension = GetExtension(fileName);
			return extension != null ? extension.ToLower() : extension;
		}

		private static bool IsRsdFile(string fileName) {
			return GetLowerExtension(fileName).Equals(".rsd");
		}

		/// <summary>
		/// Null or empty means View. A single value must be GET, giving View, or the method throws.
		/// A list must contain GET, and more than one entry gives Table, so the parts GET and POST
		/// give Table, while POST and PUT throw.
		/// </summary>
		private static CacheKind ParseMethods(string methods) {
			NodeList methodNames = new NodeList();
			if (methods == null || methods == "") {
				return CacheKind.View;
			}
			if (!methods.Contains(",")) {
				if (StringHelper.EqualsIgnoreCase(methods, "GET")) {
					return CacheKind.View;
				}
				throw ErrorFactory3.Create("ConnectionException", "Invalid method {0} found in the script.", new object[] { methods });
			}
			string[] parts = ValueHelper.D(methods, true, ", ");
			foreach (string part in parts) {
				methodNames.Add(part.ToUpper());
			}
			if (!methodNames.Contains("GET")) {
				throw ErrorFactory3.Create("ConnectionException", "Invalid method {0} found in the script.", new object[] { methods });
			}
			if (methodNames.GetCount() > 1) {
				return CacheKind.Table;
			}
			return CacheKind.View;
		}

		/// <summary>
		/// Reads info items for the names listed by the dialect store. A non-empty name keeps only
		/// the entry whose base name matches ignoring case, and stops after it.
		/// </summary>
		private ExpressionList<IValueBag> GetEmbeddedItems(string name) {
			HeaderCollection options = new HeaderCollection();
			FileStore store = GetSqlDialect();
			ExpressionList<IValueBag> result = new ExpressionList<IValueBag>();
			string[] files = store.R();
			options.Put("@info", "1");
			bool filtered = !ValueHelper.IsNullOrEmpty(name);
			foreach (string file in files) {
				string baseName = GetBaseName(file);
				if (filtered && !baseName.ToLower().Equals(name.ToLower())) {
					continue;
				}
				INamedNode node = null;
				// Names with a serialized node in TypeNames are read through RunSchemaRequest, and
				// all others through RunInfoQuery.
				if (MySqlProviderOptions.TypeNames != null && MySqlProviderOptions.TypeNames.ContainsKey(file)) {
					node = (INamedNode)CacheSerializer.c(MySqlProviderOptions.TypeNames.Get(file));
				}
				ExpressionList<IValueBag> infoItems;
				if (node == null) {
					infoItems = RunInfoQuery(file, options, 1, AuthTrigger.Info);
				} else {
					infoItems = RunSchemaRequest(node, options, 1, AuthTrigger.Info);
				}
				// A script that yields no info item aborts the whole listing with a
				// ConnectionException.
				if (infoItems.GetCount() <= 0) {
					throw ErrorFactory3.Create("ConnectionException", "Unable to get the info item.", new object[0]);
				}
				IValueBag info = infoItems.GetItem(0);
				// The embedded name is info:name with spaces removed, plus the extension. For
				// example, "Sales Orders" from a file ending ".RSD" gives "SalesOrders.RSD". Only
				// an upper-case ".RSD" ending is recognised as an rsd file.
				string embeddedName = info.GetValue("info:name");
				embeddedName = embeddedName.Replace(" ", "");
				if (file.EndsWith(".RSD")) {
					embeddedName += ".RSD";
				} else {
					embeddedName += ".MIROREL";
				}
				info.Set("embeddedname", embeddedName);
				result.Add(info);
				if (filtered) {
					break;
				}
			}
			return result;
		}

		/// <summary>
		/// Procedure lists take non-.rsd scripts, and other kinds take .rsd scripts whose methods
		/// give the same kind. Folder files are read only when Connection.Nb() is non-empty.
		/// </summary>
		private ExpressionList<IValueBag> GetScriptItems(CacheKind kind, string name) {
			bool wantsTables = kind != CacheKind.Procedure;
			// The seen list holds upper-cased names, so a folder script hides an embedded script
			// with the same name.
			ExpressionList<string> seen = new ExpressionList<string>();
			ExpressionList<IValueBag> result = new ExpressionList<IValueBag>();
			ExpressionList<IValueBag> files = new ExpressionList<IValueBag>();
			if (!ValueHelper.IsNullOrEmpty(Connection.Nb())) {
				files = LoadScriptFiles();
			}
			bool found = false;
			bool filtered = !ValueHelper.IsNullOrEmpty(name);
			for (int index = 0; index < files.GetCount(); index++) {
				IValueBag file = files.GetItem(index);
				string tableName = GetBaseName(file.GetValue("mirorel:filename"));
				if (filtered && !tableName.ToLower().Equals(name.ToLower())) {
					continue;
				}
				if (tableName != null && Connection.IsUpperCaseIdentifiers()) {
					tableName = tableName.ToUpper();
				}
				bool isRsd = IsRsdFile(file.GetValue("mirorel:filename"));
				if (wantsTables && isRsd) {
					CacheKind fileKind = ParseMethods(file.GetValue("mirorel:methods"));
					IValueBag item = OptionsFactory.CreateDefaultRow();
					if (kind == fileKind) {
						seen.Add(tableName.ToUpper());
						item.Set("TableName", tableName);
						item.Set("Properties", file.GetValue("mirorel:properties"));
						item.Set("Description", file.GetValue("mirorel:description"));
						result.Add(item);
					}
				} else if (!wantsTables && !isRsd) {
					IValueBag item = OptionsFactory.CreateDefaultRow();
					seen.Add(tableName.ToUpper());
					item.Set("TableName", tableName);
					item.Set("Properties", file.GetValue("mirorel:properties"));
					item.Set("Description", file.GetValue("mirorel:description"));
					result.Add(item);
				}
				// With a name filter, the first folder file with that base name ends the loop even
				// if it had the wrong kind, and the embedded scripts are then not searched.
				if (filtered) {
					found = true;
					break;
				}
			}
			if (!found) {
				ExpressionList<IValueBag> embedded = GetEmbeddedItems(name);
				for (int index = 0; index < embedded.GetCount(); index++) {
					string embeddedName = embedded.GetItem(index).GetValue("embeddedname");
					string tableName = GetBaseName(embeddedName);
					if (tableName != null && Connection.IsUpperCaseIdentifiers()) {
						tableName = tableName.ToUpper();
					}
					// An embedded script whose upper-cased base name was already listed from the
					// folder is skipped.
					if (seen.Contains(GetBaseName(embeddedName.ToUpper()))) {
						continue;
					}
					// Embedded names starting with "SYS_" in any case are skipped, mirroring the
					// "sys_" rule for folder files.
					if (embeddedName.ToUpper().StartsWith("SYS_")) {
						continue;
					}
					if (wantsTables && embeddedName.EndsWith(".RSD")) {
						IValueBag item = OptionsFactory.CreateDefaultRow();
						CacheKind embeddedKind = ParseMethods(embedded.GetItem(index).GetValue("info:methods"));
						if (kind == embeddedKind) {
							seen.Add(GetBaseName(embeddedName).ToUpper());
							item.Set("TableName", tableName);
							// Embedded entries carry properties but no description, unlike folder
							// entries.
							item.Set("Properties", embedded.GetItem(index).GetValue("info:properties"));
							result.Add(item);
						}
					} else if (!wantsTables && !embeddedName.EndsWith(".RSD")) {
						IValueBag item = OptionsFactory.CreateDefaultRow();
						seen.Add(GetBaseName(embeddedName).ToUpper());
						item.Set("TableName", tableName);
						item.Set("Properties", embedded.GetItem(index).GetValue("info:properties"));
						result.Add(item);
					}
				}
			}
			return result;
		}
	}

	/// <summary>
	/// Orders rows by COLUMN_NAME using string.CompareTo. A null row compares as equal.
	/// </summary>
	internal class ColumnNameComparer : NamedCollection<IValueBag> {
		public override int Compare(IValueBag a, IValueBag b) {
			if (a == null || b == null) {
				return 0;
			}
			string[] keys = new string[] { "COLUMN_NAME" };
			int result = 0;
			try {
				for (int index = 0; index < keys.Length; index++) {
					string left = a.GetValue(keys[index]);
					string right = b.GetValue(keys[index]);
					result = left.CompareTo(right);
					if (result != 0) {
						break;
					}
				}
			} catch (ProviderException) {
			}
			return result;
		}

		/// <summary>
		/// Names a row by its COLUMN_NAME, or by "" when reading the value throws
		/// ProviderException.
		/// </summary>
		protected internal override string GetName(IValueBag item) {
			try {
				return item.GetValue("COLUMN_NAME");
			} catch (ProviderException) {
				return "";
			}
		}
	}

	/// <summary>
	/// The static constructor assigns 0, 1 and 2 to t, D and H before the type is first used.
	/// </summary>
	internal sealed class ModeConstants : ConstantBase {
		static ModeConstants() {
			t = 0;
			D = 1;
			H = 2;
		}
	}
}
