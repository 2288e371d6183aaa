/*
 * Serves a set of virtual sys_ metadata tables (catalogs, schemas, tables, views, their columns,
 * procedures and their parameters, key columns, connection properties and SQL capability info) as
 * query results over the connection's Context. BuildTableMap reports the column layout of the
 * named table from static column lists that are built once under syncLock and then reused. Execute
 * accepts only a SELECT, pulls catalog, schema, table and flag values out of the WHERE clause,
 * reads rows through the matching Read method and hands them to a QueryResultSet after
 * MetadataConnection.FilterRows applies the whole criteria. Every row is an IValueBag keyed by the
 * same names the layouts declare, with values stored as strings. The sys_sqlinfo rows are computed
 * from ProviderCapabilities and configuration on first use and then returned as the same cached
 * list.
 */
using System;

using EvdeFen.Sql;

namespace DataProvider {
    /// <summary>
    /// One instance answers one query, read from base.Query and Parameters, for one sys_ table. The
    /// column layouts and sys_sqlinfo rows it produces live in static fields, so they are shared by
    /// every instance and guarded by the same syncLock.
    /// </summary>
    internal sealed class MetadataTableProvider : DummyTableAccess {
        /// <summary>
        /// Cached NAME/VALUE rows of sys_sqlinfo, filled once by GetSqlInfoRows; every later call
        /// hands back this same list instance.
        /// </summary>
        private static ExpressionList<IValueBag> sqlInfoRows;
        /// <summary>
        /// One column-layout list per metadata table, each created lazily inside a lock on syncLock
        /// on first request and never rebuilt. sys_tablecolumns and sys_viewcolumns get identical
        /// contents from AddColumnDefinitions but keep separate lists.
        /// </summary>
        private static ExpressionList<ColumnInfo> catalogColumns;
        private static ExpressionList<ColumnInfo> schemaColumns;
        private static ExpressionList<ColumnInfo> tableColumns;
        private static ExpressionList<ColumnInfo> viewColumns;
        private static ExpressionList<ColumnInfo> tableColumnColumns;
        private static ExpressionList<ColumnInfo> viewColumnColumns;
        private static ExpressionList<ColumnInfo> procedureColumns;
        private static ExpressionList<ColumnInfo> procedureParameterColumns;
        private static ExpressionList<ColumnInfo> keyColumnColumns;
        private static ExpressionList<ColumnInfo> connectionPropColumns;
        private static ExpressionList<ColumnInfo> sqlInfoColumns;
        /// <summary>
        /// Returns a map with at most one entry: the lower-cased table name mapped to that table's
        /// column layout. Matching ignores case, so SYS_Tables gives the key sys_tables. A name
        /// that is none of the sys_ tables gives an empty map. For most tables the lower-cased name
        /// is also passed on as the table of each column, while sys_catalogs and sys_schemas use
        /// their fixed names inside their getters.
        /// </summary>
        protected internal override TypedHashtable<string, ColumnInfoCollection> BuildTableMap(String catalog, String schema, String table, ExpressionList<SqlJoin> joins) {
            TypedHashtable<String, ColumnInfoCollection> map = new TypedHashtable<String, ColumnInfoCollection>();
            if (StringHelper.EqualsIgnoreCase(table, "sys_catalogs")) {
                // The catalog list layout takes no catalog, schema or table argument, so its
                // definitions are identical for every query.
                map.Put(table.ToLower(), GetCatalogsColumns());
            }
            else if (StringHelper.EqualsIgnoreCase(table, "sys_schemas")) {
                map.Put(table.ToLower(), GetSchemasColumns(catalog));
            }
            else if (StringHelper.EqualsIgnoreCase(table, "sys_tables")) {
                map.Put(table.ToLower(), GetTablesColumns(catalog, schema, table.ToLower()));
            }
            else if (StringHelper.EqualsIgnoreCase(table, "sys_views")) {
                map.Put(table.ToLower(), GetViewsColumns(catalog, schema, table.ToLower()));
            }
            else if (StringHelper.EqualsIgnoreCase(table, "sys_tablecolumns")) {
                map.Put(table.ToLower(), GetTableColumnsColumns(catalog, schema, table.ToLower()));
            }
            else if (StringHelper.EqualsIgnoreCase(table, "sys_viewcolumns")) {
                map.Put(table.ToLower(), GetViewColumnsColumns(catalog, schema, table.ToLower()));
            }
            else if (StringHelper.EqualsIgnoreCase(table, "sys_procedures")) {
                map.Put(table.ToLower(), GetProceduresColumns(catalog, schema, table.ToLower()));
            }
            else if (StringHelper.EqualsIgnoreCase(table, "sys_procedureparameters")) {
                map.Put(table.ToLower(), GetProcedureParametersColumns(catalog, schema, table.ToLower()));
            }
            else if (StringHelper.EqualsIgnoreCase(table, "sys_keycolumns")) {
                map.Put(table.ToLower(), GetKeyColumnsColumns(catalog, schema, table.ToLower()));
            }
            else if (StringHelper.EqualsIgnoreCase(table, "sys_connection_props")) {
                map.Put(table.ToLower(), GetConnectionPropsColumns(catalog, schema, table.ToLower()));
            }
            else if (StringHelper.EqualsIgnoreCase(table, "sys_sqlinfo")) {
                map.Put(table.ToLower(), GetSqlInfoColumns(catalog, schema, table.ToLower()));
            }
            return map;
        }

        /// <summary>
        /// Produces the result set for the current query. It rejects anything but a SELECT, reads
        /// candidate rows for the table named in FROM, and in every non-throwing case returns a
        /// QueryResultSet. That result is empty when the FROM table is unknown or the criteria rule
        /// out all rows.
        /// </summary>
        protected internal override IResultSet Execute() {
            // A null GetSelect means the statement is not a SELECT. Such a query is rejected by
            // throwing, with code 400, before any metadata is read.
            if (base.Query.GetSelect() == null)
                throw ErrorFactory.i(400, ErrorFactory3.Format("Only SELECT queries can be executed on metadata tables.", new object[0]));
            SqlQueryStatement query = base.Query.GetSelect();
            // The lookup keys come from the right-hand operands of WHERE criteria on these
            // columns, not from the FROM table. Each key is null when no such criterion exists,
            // and the null is passed on as-is to the Context calls. Example: SELECT * FROM
            // sys_tables WHERE TABLE_SCHEM = 'dbo' gives catalog null, schema dbo and table null.
            string catalog = GetCriteriaValue(query, "TABLE_CAT", Parameters), schema = GetCriteriaValue(query, "TABLE_SCHEM", Parameters), table = GetCriteriaValue(query, "TABLE_NAME", Parameters);
            // TableName is accepted as a second spelling of TABLE_NAME and is consulted only when
            // no TABLE_NAME criterion supplies a value.
            if (table == null)
                table = GetCriteriaValue(query, "TableName", Parameters);
            // The whole criteria are evaluated once up front. When a WHERE is present and this
            // evaluation yields null or false, every read below is skipped, rows stays null and
            // the result set is empty.
            object criteriaResult = query.GetCriteria() == null ? null : query.GetCriteria().Evaluate();
            ExpressionList<IValueBag> rows = null;
            if (query.GetCriteria() != null && (criteriaResult == null || criteriaResult.Equals(false))) {
            } else {
                // Each branch compares the FROM table with a fixed name, ignoring case. A FROM
                // table that matches no branch leaves rows null.
                if (ValueHelper.EqualsIgnoreCase("sys_catalogs", query.GetTableName())) {
                    rows = ReadCatalogs();
                } else if (ValueHelper.EqualsIgnoreCase("sys_schemas", query.GetTableName())) {
                    rows = ReadSchemas(catalog);
                } else if (ValueHelper.EqualsIgnoreCase("sys_tables", query.GetTableName())) {
                    rows = ReadTables(catalog, schema, table);
                } else if (ValueHelper.EqualsIgnoreCase("sys_views", query.GetTableName())) {
                    rows = ReadViews(catalog, schema, table);
                } else if (ValueHelper.EqualsIgnoreCase("sys_tablecolumns", query.GetTableName())) {
                    // An IS_KEY criterion switches from mode 1 (all columns through FindColumns)
                    // to mode 3 (only key columns through GetKeyColumns). When no IS_KEY criterion
                    // exists, the false default handed to ToBool decides.
                    var isKeyValue = GetCriteriaValue(query, "IS_KEY", Parameters);
                    var isKey = ValueHelper.ToBool(isKeyValue, false);
                    rows = ReadColumns(catalog, schema, table, isKey ? 3 : 1);
                } else if (ValueHelper.EqualsIgnoreCase("sys_viewcolumns", query.GetTableName())) {
                    var isKeyValue = GetCriteriaValue(query, "IS_KEY", Parameters);
                    var isKey = ValueHelper.ToBool(isKeyValue, false);
                    // no view named: the columns of each view (not of every table)
                    TableInfoList views = table == null ? Context.ListViews(catalog, schema, null) : null;
                    // When views is non-null, rows starts empty and the loop appends each view's
                    // columns in the order ListViews returns them. With a view named, views is
                    // null, the loop body never runs and only that one object is read.
                    rows = views == null ? ReadColumns(catalog, schema, table, isKey ? 3 : 1) : new ExpressionList<IValueBag>();
                    for (int index = 0; views != null && index < views.Count(); index++)
                        rows.AddRange(ReadColumns(catalog, schema, views.GetTableInfo(index).GetTableName(), isKey ? 3 : 1));
                } else if (ValueHelper.EqualsIgnoreCase("sys_procedures", query.GetTableName())) {
                    // Procedure lookups take the schema from PROCEDURE_SCHEM rather than
                    // TABLE_SCHEM, which overwrites the earlier value even with null. They take
                    // the name from PROCEDURE_NAME, while the catalog still comes from TABLE_CAT.
                    schema = GetCriteriaValue(query, "PROCEDURE_SCHEM", Parameters);
                    var procedureName = GetCriteriaValue(query, "PROCEDURE_NAME", Parameters);
                    rows = ReadProcedures(catalog, schema, procedureName);
                } else if (ValueHelper.EqualsIgnoreCase("sys_procedureparameters", query.GetTableName())) {
                    schema = GetCriteriaValue(query, "PROCEDURE_SCHEM", Parameters);
                    var procedureName = GetCriteriaValue(query, "PROCEDURE_NAME", Parameters);
                    rows = ReadProcedureParameters(catalog, schema, procedureName);
                } else if (ValueHelper.EqualsIgnoreCase("sys_keycolumns", query.GetTableName())) {
                    // IS_FOREIGNKEY takes precedence over IS_KEY. When both read true through
                    // ToBool the mode is 4, IS_KEY alone gives 3, and neither gives 2. Mode 2
                    // still reads through GetKeyColumns but keeps every column it returns.
                    var isForeignKeyValue = GetCriteriaValue(query, "IS_FOREIGNKEY", Parameters);
                    var isForeignKey = ValueHelper.ToBool(isForeignKeyValue, false);
                    var isKeyValue = GetCriteriaValue(query, "IS_KEY", Parameters);
                    var isKey = ValueHelper.ToBool(isKeyValue, false);
                    rows = ReadColumns(catalog, schema, table, isForeignKey ? 4 : isKey ? 3 : 2);
                } else if (ValueHelper.EqualsIgnoreCase("sys_connection_props", query.GetTableName())) {
                    // Connection properties come from ProviderCapabilities, not the Context, and
                    // the criteria values read above play no part. The metadata is sorted before
                    // its items become the rows.
                    var metadata = ProviderCapabilities.GetConnectionStringMetadata();
                    metadata.Sort();
                    rows = metadata.GetItems();
                } else if (ValueHelper.EqualsIgnoreCase("sys_sqlinfo", query.GetTableName())) {
                    // sys_sqlinfo receives the raw criteria so that ReadSqlInfo can apply one
                    // simple comparison to its cached rows itself.
                    rows = ReadSqlInfo(query.GetCriteria());
                }
            }

            // a TableName criterion (read as TABLE_NAME above) is matched by the row's TABLE_NAME
            if (rows != null && GetCriteriaValue(query, "TableName", Parameters) != null)
                foreach (IValueBag row in rows)
                    row.Set("TableName", row.GetValue("TABLE_NAME"));
            // the rows read satisfy the criteria handed on; the whole WHERE narrows them
            IResultSet result = new QueryResultSet(rows == null ? new ExpressionList<IValueBag>() : MetadataConnection.FilterRows(rows, query.GetCriteria()), query, Context, this);
            return result;
        }

        /// <summary>
        /// Produces one row per catalog name from Context.GetCatalogs2, with only TABLE_CAT set on
        /// top of the default row. A null array gives an empty list rather than an error.
        /// </summary>
        private ExpressionList<IValueBag> ReadCatalogs() {
            string[] catalogs = Context.GetCatalogs2();
            ExpressionList<IValueBag> rows = new ExpressionList<IValueBag>();
            if (catalogs != null) {
                foreach (string catalog in catalogs) {
                    IValueBag row = OptionsFactory.CreateDefaultRow();
                    row.Set("TABLE_CAT", catalog);
                    rows.Add(row);
                }
            }
            return rows;
        }

        private ExpressionList<IValueBag> ReadSchemas(string catalog) {
            // The catalog is null when the query has no TABLE_CAT criterion. Each row takes
            // TABLE_CAT from the SchemaInfo itself rather than from this argument.
            EvdeFen.Sql.SchemaInfo[] schemas = Context.GetSchemas2(catalog);
            ExpressionList<IValueBag> rows = new ExpressionList<IValueBag>();
            // A null schema array yields an empty list, matching ReadCatalogs.
            if (schemas != null) {
                EvdeFen.Sql.SchemaInfo[] items = schemas;
                foreach (EvdeFen.Sql.SchemaInfo schemaInfo in items) {
                    IValueBag row = OptionsFactory.CreateDefaultRow();
                    row.Set("TABLE_CAT", schemaInfo.GetCatalogName());
                    row.Set("TABLE_SCHEM", schemaInfo.GetSchemaName());
                    rows.Add(row);
                }
            }
            return rows;
        }

        /// <summary>
        /// Passes catalog, schema and table unchanged to Context.ListTables, so any null among them
        /// is handled by that call. Copies five fields per TableInfo in list order, and each row
        /// starts from CreateDefaultRow, so keys not set here keep its defaults.
        /// </summary>
        private ExpressionList<IValueBag> ReadTables(string catalog, string schema, string table) {
            TableInfoList tables = Context.ListTables(catalog, schema, table);
            ExpressionList<IValueBag> rows = new ExpressionList<IValueBag>();
            for (int index = 0; index < tables.Count(); index++) {
                IValueBag row = OptionsFactory.CreateDefaultRow();
                EvdeFen.Sql.TableInfo tableInfo = tables.GetTableInfo(index);
                row.Set("TABLE_CAT", tableInfo.GetCatalogName());
                row.Set("TABLE_SCHEM", tableInfo.GetSchemaName());
                row.Set("TABLE_NAME", tableInfo.GetTableName());
                row.Set("TABLE_TYPE", tableInfo.GetTableType());
                row.Set("REMARKS", tableInfo.GetRemark());
                rows.Add(row);
            }
            return rows;
        }

        /// <summary>
        /// Uses the same five keys as ReadTables so sys_tables and sys_views share one row shape,
        /// but its source is Context.ListViews.
        /// </summary>
        private ExpressionList<IValueBag> ReadViews(string catalog, string schema, string table) {
            TableInfoList views = Context.ListViews(catalog, schema, table);
            ExpressionList<IValueBag> rows = new ExpressionList<IValueBag>();
            for (int index = 0; index < views.Count(); index++) {
                IValueBag row = OptionsFactory.CreateDefaultRow();
                EvdeFen.Sql.TableInfo tableInfo = views.GetTableInfo(index);
                row.Set("TABLE_CAT", tableInfo.GetCatalogName());
                row.Set("TABLE_SCHEM", tableInfo.GetSchemaName());
                row.Set("TABLE_NAME", tableInfo.GetTableName());
                row.Set("TABLE_TYPE", tableInfo.GetTableType());
                row.Set("REMARKS", tableInfo.GetRemark());
                rows.Add(row);
            }
            return rows;
        }

        /// <summary>
        /// Builds one row per column of the named table, in collection order, with the mode
        /// choosing both source and filter. Mode 1 reads every column through FindColumns. Modes 2,
        /// 3 and 4 read through GetKeyColumns: 2 keeps all, 3 keeps those IsKey reports, and 4
        /// keeps those for which GetOrdinal2 is true. Execute passes 1 or 3 for the two column
        /// tables and 2, 3 or 4 for sys_keycolumns.
        /// </summary>
        private ExpressionList<IValueBag> ReadColumns(string catalog, string schema, string table, int mode) {
            string pseudocolumns;
            ColumnInfoCollection columns;

            if (mode >= 2) {
                columns = Context.GetKeyColumns(catalog, schema, table);
            } else {
                columns = Context.FindColumns(catalog, schema, table);
            }

            // Pseudo columns are opt-in per connection. FilterPseudoColumns narrows the
            // PseudoColumns connection property to the rules for this table, and a column flagged
            // IsPseudoColumn is dropped unless one of those rules names it.
            pseudocolumns = Context.GetConnectionProperty("PseudoColumns");
            ExpressionList<PseudoColumnRule> rules = ColumnMetadataFactory.FilterPseudoColumns(pseudocolumns, table);

            ExpressionList<IValueBag> rows = new ExpressionList<IValueBag>();
            for (int index = 0; index < columns.Count(); index++) {
                IValueBag row = OptionsFactory.CreateDefaultRow();
                var col = columns.GetColumnAt(index);

                // The pseudo-column test runs before the mode filter, so a pseudo column without a
                // rule is dropped even from key lists. When the flag is absent, it is read with
                // false as the default given to ToBool.
                if (ValueHelper.ToBool(col.GetExtraInfo("IsPseudoColumn"), false) && !ColumnMetadataFactory.HasPseudoColumnRule(rules, col.GetColumnName())) {
                    continue;
                }

                if (mode == 3) {
                    // These casts expect the collection to be a ColumnInfoSet. Modes 3 and 4 reach
                    // here only with the GetKeyColumns source, because any mode of 2 or more
                    // selects it.
                    if (!((ColumnInfoSet)columns).IsKey(index))
                        continue;
                } else if (mode == 4) {
                    if (!((ColumnInfoSet)columns).GetOrdinal2(index))
                        continue;
                }
                // All values are stored as text. Numbers go through string.Concat, so a column
                // size of 50 is stored as "50".
                row.Set("TABLE_CAT", col.GetCatalogName());
                row.Set("TABLE_SCHEM", col.GetSchemaName());
                row.Set("TABLE_NAME", col.GetTableName());
                row.Set("COLUMN_NAME", col.GetColumnName());
                row.Set("DATA_TYPE", string.Concat(col.GetDataType()));
                row.Set("TYPE_NAME", col.GetDataTypeName());
                // Only sizes, scales and precisions above -1 are written. A value of -1 or lower
                // leaves COLUMN_SIZE, DECIMAL_DIGITS, NUM_PREC_RADIX, NUMERICPRECISION and
                // NUMERICSCALE as the default row has them.
                if (col.GetColumnSize() > -1)
                    row.Set("COLUMN_SIZE", string.Concat(col.GetColumnSize()));
                // BUFFER_LENGTH is the same constant for every column, whatever its type or size.
                row.Set("BUFFER_LENGTH", "65535");
                if (col.GetScale() > -1)
                    row.Set("DECIMAL_DIGITS", string.Concat(col.GetScale()));
                if (col.GetPrecision() > -1)
                    row.Set("NUM_PREC_RADIX", string.Concat(col.GetPrecision()));
                // Nullability appears twice, both taken from GetIsNullable: NULLABLE as 1 or 0 and
                // IS_NULLABLE as YES or NO.
                row.Set("NULLABLE", col.GetIsNullable() ? "1" : "0");
                row.Set("REMARKS", col.GetDescription());
                // These keys belong to the column layout, but here they are written as null for
                // every column, as are the SCOPE_ keys and SOURCE_DATA_TYPE below.
                row.Set("COLUMN_DEF", null);
                row.Set("SQL_DATA_TYPE", null);
                row.Set("SQL_DATETIME_SUB", null);
                // CHAR_OCTET_LENGTH is filled only for data types 16 and 1 whose size is above -1,
                // by copying the size text. Every other type, and a size of -1 or lower, leaves it
                // null.
                string octetLength = null;
                switch (col.GetDataType()) {
                    case 16 :
                    case 1 :
                        if (col.GetColumnSize() > -1)
                            octetLength = string.Concat(col.GetColumnSize());
                        break;
                }
                row.Set("CHAR_OCTET_LENGTH", octetLength);
                // ORDINAL_POSITION comes from the column's own ordinal, not from its index in this
                // loop, so columns skipped above leave gaps instead of renumbering the rest.
                row.Set("ORDINAL_POSITION", string.Concat(col.GetOrdinal()));
                row.Set("IS_NULLABLE", col.GetIsNullable() ? "YES" : "NO");
                row.Set("SCOPE_CATALOG", null);
                row.Set("SCOPE_SCHEMA", null);
                row.Set("SCOPE_TABLE", null);
                row.Set("SOURCE_DATA_TYPE", null);
                row.Set("IS_AUTOINCREMENT", col.GetIsAutoIncrement() ? "YES" : "NO");
                row.Set("IS_GENERATEDCOLUMN", col.GetIsDbGenerated() ? "YES" : "NO");
                // Booleans written through string.Concat take .NET's bool text, True or False.
                // This differs from the YES/NO values and the lowercase "true" used for other keys
                // in the same row.
                row.Set("IS_READONLY", string.Concat(col.GetIsReadonly()));
                row.Set("IS_KEY", string.Concat(col.GetIsKey()));
                if (col.GetPrecision() > -1)
                    row.Set("NUMERICPRECISION", string.Concat(col.GetPrecision()));
                if (col.GetScale() > -1)
                    row.Set("NUMERICSCALE", string.Concat(col.GetScale()));
                row.Set("IS_HIDDEN", string.Concat(col.GetIsHidden()));
                // A non-empty reference marks the column as a foreign key, and SplitIdentifier
                // splits it into name parts through a SqlLexer. Any exception from lexing or
                // splitting is rethrown as a ProviderException carrying the formatted message.
                string reference = col.GetReference();
                if (!ValueHelper.IsNullOrEmpty(reference)) {
                    row.Set("IS_FOREIGNKEY", "true");
                    var parts = new string[0];
                    try {
                        parts = ExpressionEvaluator.SplitIdentifier(new SqlLexer(reference));
                    } catch (System.Exception ex) {
                        throw new ProviderException("", ExceptionFormatter.GetMessage(ex));
                    }
                    // Parts are assigned from the right: column, then table, schema and catalog,
                    // each only while parts remain, and leading parts beyond four are ignored.
                    // Each test reads position before decrementing it, hence the +1 index.
                    // Example: parts db, dbo, Orders, Id start position at 3, giving column
                    // parts[3], table parts[2], schema parts[1] and catalog parts[0]. Orders, Id
                    // sets only column and table.
                    int position = parts.Length - 1;
                    if (position-- > -1)
                        row.Set("REFERENCED_COLUMN_NAME", parts[position + 1]);
                    if (position-- > -1)
                        row.Set("REFERENCED_TABLE_NAME", parts[position + 1]);
                    if (position-- > -1)
                        row.Set("REFERENCED_SCHEMA_NAME", parts[position + 1]);
                    if (position-- > -1)
                        row.Set("REFERENCED_CATALOG_NAME", parts[position + 1]);
                }
                rows.Add(row);
            }
            return rows;
        }

        /// <summary>
        /// Produces one row per procedure from Context.FindProcedures, which receives catalog,
        /// schema and name exactly as Execute extracted them. The three reserved columns of the
        /// layout are never set here.
        /// </summary>
        private ExpressionList<IValueBag> ReadProcedures(string catalog, string schema, string procedure) {
            ProcedureInfoList procedures = Context.FindProcedures(catalog, schema, procedure);
            ExpressionList<IValueBag> rows = new ExpressionList<IValueBag>();
            for (int index = 0; index < procedures.Count(); index++) {
                IValueBag row = OptionsFactory.CreateDefaultRow();
                EvdeFen.Sql.SpInfo procedureInfo = procedures.GetProcedure(index);
                row.Set("PROCEDURE_CAT", procedureInfo.GetCatalogName());
                row.Set("PROCEDURE_SCHEM", procedureInfo.GetSchemaName());
                row.Set("PROCEDURE_NAME", procedureInfo.GetProcedureName());
                row.Set("REMARKS", procedureInfo.GetDescription());
                row.Set("PROCEDURE_TYPE", procedureInfo.GetProcedureType());
                rows.Add(row);
            }
            return rows;
        }

        /// <summary>
        /// Produces one row per parameter from Context.FindProcedureParameters, with the parameter
        /// name in COLUMN_NAME and its kind in COLUMN_TYPE. Numeric fields go through string.Concat
        /// without the -1 check that ReadColumns makes, so a precision of -1 is written as "-1".
        /// RADIX is always "10".
        /// </summary>
        private ExpressionList<IValueBag> ReadProcedureParameters(string catalog, string schema, string procedure) {
            StoredProcedureParameterList parameters = Context.FindProcedureParameters(catalog, schema, procedure);
            ExpressionList<IValueBag> rows = new ExpressionList<IValueBag>();
            for (int index = 0; index < parameters.Count(); index++) {
                IValueBag row = OptionsFactory.CreateDefaultRow();
                EvdeFen.Sql.SpParameterInfo parameter = parameters.GetParameter(index);
                row.Set("PROCEDURE_CAT", parameter.GetCatalogName());
                row.Set("PROCEDURE_SCHEM", parameter.GetSchemaName());
                row.Set("PROCEDURE_NAME", parameter.GetProcedureName());
                row.Set("COLUMN_NAME", parameter.GetParameterName());
                row.Set("COLUMN_TYPE", string.Concat(parameter.GetParamType()));
                row.Set("DATA_TYPE", string.Concat(parameter.GetDataType()));
                row.Set("TYPE_NAME", parameter.GetDataTypeName());
                row.Set("PRECISION", string.Concat(parameter.GetPrecision()));
                row.Set("LENGTH", string.Concat(parameter.GetColumnSize()));
                row.Set("SCALE", string.Concat(parameter.GetScale()));
                row.Set("RADIX", "10");
                row.Set("NULLABLE", parameter.GetIsNullable() ? "1" : "0");
                row.Set("REMARKS", parameter.GetDescription());
                row.Set("COLUMN_DEF", null);
                row.Set("SQL_DATA_TYPE", null);
                row.Set("CHAR_OCTET_LENGTH", null);
                row.Set("ORDINAL_POSITION", string.Concat(parameter.GetOrdinal()));
                row.Set("IS_NULLABLE", parameter.GetIsNullable() ? "YES" : "NO");
                row.Set("SPECIFIC_NAME", null);
                rows.Add(row);
            }
            return rows;
        }

        /// <summary>
        /// Follows the pattern used by every Get...Columns method. The static list is created and
        /// filled inside the syncLock lock on the first call only, and each call returns a new
        /// ColumnInfoCollection built from the list's typed array. The ordinal counter starts at 0
        /// and rises by one per Add, so layout order follows the order of the Add calls.
        /// </summary>
        private ColumnInfoCollection GetCatalogsColumns() {
            lock (syncLock) {
                if (catalogColumns == null) {
                    catalogColumns = new ExpressionList<ColumnInfo>();
                    int ordinal = 0;
                    catalogColumns.Add(ColumnMetadataFactory.BuildColumnInfo(null, null, "sys_catalogs", "TABLE_CAT", "255", ordinal++, "string", false, true, null, "", "", "", false, null, false));
                }
            }
            // After the one-time build the list is only read, which is why building the collection
            // happens outside the lock.
            ColumnInfoCollection columns = new ColumnInfoCollection(catalogColumns.ToTypedArray(typeof (ColumnInfo)));
            return columns;
        }

        /// <summary>
        /// Holds two columns, TABLE_CAT then TABLE_SCHEM, under the fixed table name sys_schemas.
        /// These are the same keys ReadSchemas sets.
        /// </summary>
        private ColumnInfoCollection GetSchemasColumns(string catalog) {
            lock (syncLock) {
                if (schemaColumns == null) {
                    schemaColumns = new ExpressionList<ColumnInfo>();
                    int ordinal = 0;
                    schemaColumns.Add(ColumnMetadataFactory.BuildColumnInfo(catalog, null, "sys_schemas", "TABLE_CAT", "255", ordinal++, "string", false, true, null, "", "", "", false, null, false));
                    schemaColumns.Add(ColumnMetadataFactory.BuildColumnInfo(catalog, null, "sys_schemas", "TABLE_SCHEM", "255", ordinal++, "string", false, true, null, "", "", "", false, null, false));
                }
            }
            ColumnInfoCollection columns = new ColumnInfoCollection(schemaColumns.ToTypedArray(typeof (ColumnInfo)));
            return columns;
        }

        /// <summary>
        /// Holds five columns in the order ReadTables writes them. TABLE_NAME and REMARKS are sized
        /// 512 and the other three 255.
        /// </summary>
        private ColumnInfoCollection GetTablesColumns(string catalog, string schema, string table) {
            lock (syncLock) {
                if (tableColumns == null) {
                    tableColumns = new ExpressionList<ColumnInfo>();
                    int ordinal = 0;
                    tableColumns.Add(ColumnMetadataFactory.BuildColumnInfo(catalog, schema, table, "TABLE_CAT", "255", ordinal++, "string", false, true, null, "", "", "", false, null, false));
                    tableColumns.Add(ColumnMetadataFactory.BuildColumnInfo(catalog, schema, table, "TABLE_SCHEM", "255", ordinal++, "string", false, true, null, "", "", "", false, null, false));
                    tableColumns.Add(ColumnMetadataFactory.BuildColumnInfo(catalog, schema, table, "TABLE_NAME", "512", ordinal++, "string", false, true, null, "", "", "", false, null, false));
                    tableColumns.Add(ColumnMetadataFactory.BuildColumnInfo(catalog, schema, table, "TABLE_TYPE", "255", ordinal++, "string", false, true, null, "", "", "", false, null, false));
                    tableColumns.Add(ColumnMetadataFactory.BuildColumnInfo(catalog, schema, table, "REMARKS", "512", ordinal++, "string", false, true, "true", "", "", "", false, null, false));
                }
            }
            ColumnInfoCollection columns = new ColumnInfoCollection(tableColumns.ToTypedArray(typeof (ColumnInfo)));
            return columns;
        }

        /// <summary>
        /// Uses the same names, sizes and order as the sys_tables layout, but in its own static
        /// list, matching the keys ReadViews writes.
        /// </summary>
        private ColumnInfoCollection GetViewsColumns(string catalog, string schema, string table) {
            lock (syncLock) {
                if (viewColumns == null) {
                    viewColumns = new ExpressionList<ColumnInfo>();
                    int ordinal = 0;
                    viewColumns.Add(ColumnMetadataFactory.BuildColumnInfo(catalog, schema, table, "TABLE_CAT", "255", ordinal++, "string", false, true, null, "", "", "", false, null, false));
                    viewColumns.Add(ColumnMetadataFactory.BuildColumnInfo(catalog, schema, table, "TABLE_SCHEM", "255", ordinal++, "string", false, true, null, "", "", "", false, null, false));
                    viewColumns.Add(ColumnMetadataFactory.BuildColumnInfo(catalog, schema, table, "TABLE_NAME", "512", ordinal++, "string", false, true, null, "", "", "", false, null, false));
                    viewColumns.Add(ColumnMetadataFactory.BuildColumnInfo(catalog, schema, table, "TABLE_TYPE", "255", ordinal++, "string", false, true, null, "", "", "", false, null, false));
                    viewColumns.Add(ColumnMetadataFactory.BuildColumnInfo(catalog, schema, table, "REMARKS", "512", ordinal++, "string", false, true, null, "", "", "", false, null, false));
                }
            }
            ColumnInfoCollection columns = new ColumnInfoCollection(viewColumns.ToTypedArray(typeof (ColumnInfo)));
            return columns;
        }

        /// <summary>
        /// The first caller fills the list through AddColumnDefinitions while still holding
        /// syncLock, so two threads cannot both append to it.
        /// </summary>
        private ColumnInfoCollection GetTableColumnsColumns(string catalog, string schema, string table) {
            lock (syncLock) {
                if (tableColumnColumns == null) {
                    tableColumnColumns = new ExpressionList<ColumnInfo>();
                    AddColumnDefinitions(tableColumnColumns, catalog, schema, table);
                }
            }
            ColumnInfoCollection columns = new ColumnInfoCollection(tableColumnColumns.ToTypedArray(typeof (ColumnInfo)));
            return columns;
        }

        /// <summary>
        /// Holds the same definitions as sys_tablecolumns but builds them into the separate
        /// viewColumnColumns list, under the same lock.
        /// </summary>
        private ColumnInfoCollection GetViewColumnsColumns(string catalog, string schema, string table) {
            lock (syncLock) {
                if (viewColumnColumns == null) {
                    viewColumnColumns = new ExpressionList<ColumnInfo>();
                    AddColumnDefinitions(viewColumnColumns, catalog, schema, table);
                }
            }
            ColumnInfoCollection columns = new ColumnInfoCollection(viewColumnColumns.ToTypedArray(typeof (ColumnInfo)));
            return columns;
        }

        /// <summary>
        /// Appends the column layout shared by sys_tablecolumns and sys_viewcolumns, with ordinals
        /// starting at 0. Every key ReadColumns writes for an ordinal column appears here in the
        /// same order. The IS_FOREIGNKEY and REFERENCED_ keys it adds for foreign keys appear only
        /// in the sys_keycolumns layout. It takes no lock, so its callers hold syncLock.
        /// </summary>
        private static void AddColumnDefinitions(ExpressionList<ColumnInfo> list, string catalog, string schema, string table) {
            int ordinal = 0;
            list.Add(ColumnMetadataFactory.BuildColumnInfo(catalog, schema, table, "TABLE_CAT", "255", ordinal++, "string", false, true, null, "", "", "", false, null, false));
            list.Add(ColumnMetadataFactory.BuildColumnInfo(catalog, schema, table, "TABLE_SCHEM", "255", ordinal++, "string", false, true, null, "", "", "", false, null, false));
            list.Add(ColumnMetadataFactory.BuildColumnInfo(catalog, schema, table, "TABLE_NAME", "512", ordinal++, "string", false, true, null, "", "", "", false, null, false));
            list.Add(ColumnMetadataFactory.BuildColumnInfo(catalog, schema, table, "COLUMN_NAME", "512", ordinal++, "string", false, true, null, "", "", "", false, null, false));
            // DATA_TYPE is declared int, while ReadColumns stores the text that string.Concat
            // produces from the type number.
            list.Add(ColumnMetadataFactory.BuildColumnInfo(catalog, schema, table, "DATA_TYPE", "12", ordinal++, "int", false, true, null, "", "", "", false, null, false));
            list.Add(ColumnMetadataFactory.BuildColumnInfo(catalog, schema, table, "TYPE_NAME", "32", ordinal++, "string", false, true, null, "", "", "", false, null, false));
            list.Add(ColumnMetadataFactory.BuildColumnInfo(catalog, schema, table, "COLUMN_SIZE", "12", ordinal++, "int", false, true, null, "", "", "", false, null, false));
            list.Add(ColumnMetadataFactory.BuildColumnInfo(catalog, schema, table, "BUFFER_LENGTH", "12", ordinal++, "int", false, true, null, "", "", "", false, null, false));
            list.Add(ColumnMetadataFactory.BuildColumnInfo(catalog, schema, table, "DECIMAL_DIGITS", "5", ordinal++, "int", false, true, null, "", "", "", false, null, false));
            list.Add(ColumnMetadataFactory.BuildColumnInfo(catalog, schema, table, "NUM_PREC_RADIX", "5", ordinal++, "int", false, true, null, "", "", "", false, null, false));
            list.Add(ColumnMetadataFactory.BuildColumnInfo(catalog, schema, table, "NULLABLE", "5", ordinal++, "int", false, true, null, "", "", "", false, null, false));
            list.Add(ColumnMetadataFactory.BuildColumnInfo(catalog, schema, table, "REMARKS", "512", ordinal++, "string", false, true, null, "", "", "", false, null, false));
            list.Add(ColumnMetadataFactory.BuildColumnInfo(catalog, schema, table, "COLUMN_DEF", "512", ordinal++, "string", false, true, null, "", "", "", false, null, false));
            list.Add(ColumnMetadataFactory.BuildColumnInfo(catalog, schema, table, "SQL_DATA_TYPE", "12", ordinal++, "int", false, true, null, "", "", "", false, null, false));
            list.Add(ColumnMetadataFactory.BuildColumnInfo(catalog, schema, table, "SQL_DATETIME_SUB", "12", ordinal++, "int", false, true, null, "", "", "", false, null, false));
            list.Add(ColumnMetadataFactory.BuildColumnInfo(catalog, schema, table, "CHAR_OCTET_LENGTH", "12", ordinal++, "int", false, true, null, "", "", "", false, null, false));
            list.Add(ColumnMetadataFactory.BuildColumnInfo(catalog, schema, table, "ORDINAL_POSITION", "12", ordinal++, "int", false, true, null, "", "", "", false, null, false));
            list.Add(ColumnMetadataFactory.BuildColumnInfo(catalog, schema, table, "IS_NULLABLE", "12", ordinal++, "string", false, true, null, "", "", "", false, null, false));
            list.Add(ColumnMetadataFactory.BuildColumnInfo(catalog, schema, table, "SCOPE_CATALOG", "255", ordinal++, "string", false, true, null, "", "", "", false, null, false));
            list.Add(ColumnMetadataFactory.BuildColumnInfo(catalog, schema, table, "SCOPE_SCHEMA", "255", ordinal++, "string", false, true, null, "", "", "", false, null, false));
            list.Add(ColumnMetadataFactory.BuildColumnInfo(catalog, schema, table, "SCOPE_TABLE", "255", ordinal++, "string", false, true, null, "", "", "", false, null, false));
            list.Add(ColumnMetadataFactory.BuildColumnInfo(catalog, schema, table, "SOURCE_DATA_TYPE", "5", ordinal++, "int", false, true, null, "", "", "", false, null, false));
            list.Add(ColumnMetadataFactory.BuildColumnInfo(catalog, schema, table, "IS_AUTOINCREMENT", "255", ordinal++, "string", false, true, null, "", "", "", false, null, false));
            list.Add(ColumnMetadataFactory.BuildColumnInfo(catalog, schema, table, "IS_GENERATEDCOLUMN", "255", ordinal++, "string", false, true, null, "", "", "", false, null, false));
            // IS_READONLY, IS_KEY and IS_HIDDEN are typed boolean with size 3 and receive True or
            // False text from ReadColumns.
            list.Add(ColumnMetadataFactory.BuildColumnInfo(catalog, schema, table, "IS_READONLY", "3", ordinal++, "boolean", false, true, null, "", "", "", false, null, false));
            list.Add(ColumnMetadataFactory.BuildColumnInfo(catalog, schema, table, "IS_KEY", "3", ordinal++, "boolean", false, true, null, "", "", "", false, null, false));
            list.Add(ColumnMetadataFactory.BuildColumnInfo(catalog, schema, table, "NUMERICPRECISION", "12", ordinal++, "int", false, true, null, "", "", "", false, null, false));
            list.Add(ColumnMetadataFactory.BuildColumnInfo(catalog, schema, table, "NUMERICSCALE", "12", ordinal++, "int", false, true, null, "", "", "", false, null, false));
            list.Add(ColumnMetadataFactory.BuildColumnInfo(catalog, schema, table, "IS_HIDDEN", "3", ordinal++, "boolean", false, true, null, "", "", "", false, null, false));
        }

        /// <summary>
        /// Holds eight columns. reserved1 to reserved3 sit between PROCEDURE_NAME and REMARKS with
        /// size 0, and ReadProcedures sets no value for them.
        /// </summary>
        private ColumnInfoCollection GetProceduresColumns(string catalog, string schema, string table) {
            lock (syncLock) {
                if (procedureColumns == null) {
                    procedureColumns = new ExpressionList<ColumnInfo>();
                    int ordinal = 0;
                    procedureColumns.Add(ColumnMetadataFactory.BuildColumnInfo(catalog, schema, table, "PROCEDURE_CAT", "255", ordinal++, "string", false, true, null, "", "", "", false, null, false));
                    procedureColumns.Add(ColumnMetadataFactory.BuildColumnInfo(catalog, schema, table, "PROCEDURE_SCHEM", "255", ordinal++, "string", false, true, null, "", "", "", false, null, false));
                    procedureColumns.Add(ColumnMetadataFactory.BuildColumnInfo(catalog, schema, table, "PROCEDURE_NAME", "255", ordinal++, "string", false, true, null, "", "", "", false, null, false));
                    procedureColumns.Add(ColumnMetadataFactory.BuildColumnInfo(catalog, schema, table, "reserved1", "0", ordinal++, "string", false, true, null, "", "", "", false, null, false));
                    procedureColumns.Add(ColumnMetadataFactory.BuildColumnInfo(catalog, schema, table, "reserved2", "0", ordinal++, "string", false, true, null, "", "", "", false, null, false));
                    procedureColumns.Add(ColumnMetadataFactory.BuildColumnInfo(catalog, schema, table, "reserved3", "0", ordinal++, "string", false, true, null, "", "", "", false, null, false));
                    procedureColumns.Add(ColumnMetadataFactory.BuildColumnInfo(catalog, schema, table, "REMARKS", "512", ordinal++, "string", false, true, null, "", "", "", false, null, false));
                    procedureColumns.Add(ColumnMetadataFactory.BuildColumnInfo(catalog, schema, table, "PROCEDURE_TYPE", "255", ordinal++, "string", false, true, null, "", "", "", false, null, false));
                }
            }
            ColumnInfoCollection columns = new ColumnInfoCollection(procedureColumns.ToTypedArray(typeof (ColumnInfo)));
            return columns;
        }

        /// <summary>
        /// Holds twenty columns in the order ReadProcedureParameters writes its keys. That method
        /// sets every one except SQL_DATETIME_SUB, which keeps the default row's value.
        /// </summary>
        private ColumnInfoCollection GetProcedureParametersColumns(string catalog, string schema, string table) {
            lock (syncLock) {
                if (procedureParameterColumns == null) {
                    procedureParameterColumns = new ExpressionList<ColumnInfo>();
                    int ordinal = 0;
                    procedureParameterColumns.Add(ColumnMetadataFactory.BuildColumnInfo(catalog, schema, table, "PROCEDURE_CAT", "255", ordinal++, "string", false, true, null, "", "", "", false, null, false));
                    procedureParameterColumns.Add(ColumnMetadataFactory.BuildColumnInfo(catalog, schema, table, "PROCEDURE_SCHEM", "255", ordinal++, "string", false, true, null, "", "", "", false, null, false));
                    procedureParameterColumns.Add(ColumnMetadataFactory.BuildColumnInfo(catalog, schema, table, "PROCEDURE_NAME", "512", ordinal++, "string", false, true, null, "", "", "", false, null, false));
                    procedureParameterColumns.Add(ColumnMetadataFactory.BuildColumnInfo(catalog, schema, table, "COLUMN_NAME", "512", ordinal++, "string", false, true, null, "", "", "", false, null, false));
                    procedureParameterColumns.Add(ColumnMetadataFactory.BuildColumnInfo(catalog, schema, table, "COLUMN_TYPE", "12", ordinal++, "int", false, true, null, "", "", "", false, null, false));
                    procedureParameterColumns.Add(ColumnMetadataFactory.BuildColumnInfo(catalog, schema, table, "DATA_TYPE", "12", ordinal++, "int", false, true, null, "", "", "", false, null, false));
                    procedureParameterColumns.Add(ColumnMetadataFactory.BuildColumnInfo(catalog, schema, table, "TYPE_NAME", "32", ordinal++, "string", false, true, null, "", "", "", false, null, false));
                    procedureParameterColumns.Add(ColumnMetadataFactory.BuildColumnInfo(catalog, schema, table, "PRECISION", "12", ordinal++, "int", false, true, null, "", "", "", false, null, false));
                    procedureParameterColumns.Add(ColumnMetadataFactory.BuildColumnInfo(catalog, schema, table, "LENGTH", "12", ordinal++, "int", false, true, null, "", "", "", false, null, false));
                    procedureParameterColumns.Add(ColumnMetadataFactory.BuildColumnInfo(catalog, schema, table, "SCALE", "5", ordinal++, "int", false, true, null, "", "", "", false, null, false));
                    procedureParameterColumns.Add(ColumnMetadataFactory.BuildColumnInfo(catalog, schema, table, "RADIX", "5", ordinal++, "int", false, true, null, "", "", "", false, null, false));
                    procedureParameterColumns.Add(ColumnMetadataFactory.BuildColumnInfo(catalog, schema, table, "NULLABLE", "5", ordinal++, "int", false, true, null, "", "", "", false, null, false));
                    procedureParameterColumns.Add(ColumnMetadataFactory.BuildColumnInfo(catalog, schema, table, "REMARKS", "512", ordinal++, "string", false, true, null, "", "", "", false, null, false));
                    procedureParameterColumns.Add(ColumnMetadataFactory.BuildColumnInfo(catalog, schema, table, "COLUMN_DEF", "255", ordinal++, "string", false, true, null, "", "", "", false, null, false));
                    procedureParameterColumns.Add(ColumnMetadataFactory.BuildColumnInfo(catalog, schema, table, "SQL_DATA_TYPE", "12", ordinal++, "int", false, true, null, "", "", "", false, null, false));
                    procedureParameterColumns.Add(ColumnMetadataFactory.BuildColumnInfo(catalog, schema, table, "SQL_DATETIME_SUB", "32", ordinal++, "int", false, true, null, "", "", "", false, null, false));
                    procedureParameterColumns.Add(ColumnMetadataFactory.BuildColumnInfo(catalog, schema, table, "CHAR_OCTET_LENGTH", "12", ordinal++, "int", false, true, null, "", "", "", false, null, false));
                    procedureParameterColumns.Add(ColumnMetadataFactory.BuildColumnInfo(catalog, schema, table, "ORDINAL_POSITION", "12", ordinal++, "int", false, true, null, "", "", "", false, null, false));
                    procedureParameterColumns.Add(ColumnMetadataFactory.BuildColumnInfo(catalog, schema, table, "IS_NULLABLE", "5", ordinal++, "string", false, true, null, "", "", "", false, null, false));
                    procedureParameterColumns.Add(ColumnMetadataFactory.BuildColumnInfo(catalog, schema, table, "SPECIFIC_NAME", "255", ordinal++, "string", false, true, null, "", "", "", false, null, false));
                }
            }
            ColumnInfoCollection columns = new ColumnInfoCollection(procedureParameterColumns.ToTypedArray(typeof (ColumnInfo)));
            return columns;
        }

        /// <summary>
        /// Holds ten columns: table identity and COLUMN_NAME, the IS_KEY and IS_FOREIGNKEY flags,
        /// then the referenced name parts from catalog down to column. ReadColumns puts many more
        /// keys on each row than this layout lists.
        /// </summary>
        private ColumnInfoCollection GetKeyColumnsColumns(string catalog, string schema, string table) {
            lock (syncLock) {
                if (keyColumnColumns == null) {
                    keyColumnColumns = new ExpressionList<ColumnInfo>();
                    int ordinal = 0;
                    keyColumnColumns.Add(ColumnMetadataFactory.BuildColumnInfo(catalog, schema, table, "TABLE_CAT", "255", ordinal++, "string", false, true, null, "", "", "", false, null, false));
                    keyColumnColumns.Add(ColumnMetadataFactory.BuildColumnInfo(catalog, schema, table, "TABLE_SCHEM", "255", ordinal++, "string", false, true, null, "", "", "", false, null, false));
                    keyColumnColumns.Add(ColumnMetadataFactory.BuildColumnInfo(catalog, schema, table, "TABLE_NAME", "512", ordinal++, "string", false, true, null, "", "", "", false, null, false));
                    keyColumnColumns.Add(ColumnMetadataFactory.BuildColumnInfo(catalog, schema, table, "COLUMN_NAME", "512", ordinal++, "string", false, true, null, "", "", "", false, null, false));
                    keyColumnColumns.Add(ColumnMetadataFactory.BuildColumnInfo(catalog, schema, table, "IS_KEY", "3", ordinal++, "boolean", false, true, null, "", "", "", false, null, false));
                    keyColumnColumns.Add(ColumnMetadataFactory.BuildColumnInfo(catalog, schema, table, "IS_FOREIGNKEY", "3", ordinal++, "boolean", false, true, null, "", "", "", false, null, false));
                    keyColumnColumns.Add(ColumnMetadataFactory.BuildColumnInfo(catalog, schema, table, "REFERENCED_CATALOG_NAME", "512", ordinal++, "string", false, true, null, "", "", "", false, null, false));
                    keyColumnColumns.Add(ColumnMetadataFactory.BuildColumnInfo(catalog, schema, table, "REFERENCED_SCHEMA_NAME", "512", ordinal++, "string", false, true, null, "", "", "", false, null, false));
                    keyColumnColumns.Add(ColumnMetadataFactory.BuildColumnInfo(catalog, schema, table, "REFERENCED_TABLE_NAME", "512", ordinal++, "string", false, true, null, "", "", "", false, null, false));
                    keyColumnColumns.Add(ColumnMetadataFactory.BuildColumnInfo(catalog, schema, table, "REFERENCED_COLUMN_NAME", "512", ordinal++, "string", false, true, null, "", "", "", false, null, false));
                }
            }
            ColumnInfoCollection columns = new ColumnInfoCollection(keyColumnColumns.ToTypedArray(typeof (ColumnInfo)));
            return columns;
        }

        /// <summary>
        /// Holds seven columns describing one connection-string option. Execute takes these rows
        /// from ProviderCapabilities.GetConnectionStringMetadata rather than from a Read method.
        /// </summary>
        private ColumnInfoCollection GetConnectionPropsColumns(string catalog, string schema, string table) {
            lock (syncLock) {
                if (connectionPropColumns == null) {
                    connectionPropColumns = new ExpressionList<ColumnInfo>();
                    int ordinal = 0;
                    connectionPropColumns.Add(ColumnMetadataFactory.BuildColumnInfo(catalog, schema, table, "NAME", "255", ordinal++, "string", false, true, null, "", "", "", false, null, false));
                    connectionPropColumns.Add(ColumnMetadataFactory.BuildColumnInfo(catalog, schema, table, "SHORT_DESCRIPTION", "2000", ordinal++, "string", false, true, null, "", "", "", false, null, false));
                    connectionPropColumns.Add(ColumnMetadataFactory.BuildColumnInfo(catalog, schema, table, "TYPE", "255", ordinal++, "string", false, true, null, "", "", "", false, null, false));
                    connectionPropColumns.Add(ColumnMetadataFactory.BuildColumnInfo(catalog, schema, table, "VALUES", "2000", ordinal++, "string", false, true, null, "", "", "", false, null, false));
                    connectionPropColumns.Add(ColumnMetadataFactory.BuildColumnInfo(catalog, schema, table, "DEFAULT", "2000", ordinal++, "string", false, true, null, "", "", "", false, null, false));
                    connectionPropColumns.Add(ColumnMetadataFactory.BuildColumnInfo(catalog, schema, table, "CATEGORY", "255", ordinal++, "string", false, true, null, "", "", "", false, null, false));
                    connectionPropColumns.Add(ColumnMetadataFactory.BuildColumnInfo(catalog, schema, table, "REQUIRED", "255", ordinal++, "string", false, true, null, "", "", "", false, null, false));
                }
            }
            ColumnInfoCollection columns = new ColumnInfoCollection(connectionPropColumns.ToTypedArray(typeof (ColumnInfo)));
            return columns;
        }

        /// <summary>
        /// Holds two columns, NAME and VALUE, the same keys CreateInfoRow sets on each sys_sqlinfo
        /// row.
        /// </summary>
        private ColumnInfoCollection GetSqlInfoColumns(string catalog, string schema, string table) {
            lock (syncLock) {
                if (sqlInfoColumns == null) {
                    sqlInfoColumns = new ExpressionList<ColumnInfo>();
                    int ordinal = 0;
                    sqlInfoColumns.Add(ColumnMetadataFactory.BuildColumnInfo(catalog, schema, table, "NAME", "255", ordinal++, "string", false, true, null, "", "", "", false, null, false));
                    sqlInfoColumns.Add(ColumnMetadataFactory.BuildColumnInfo(catalog, schema, table, "VALUE", "2000", ordinal++, "string", false, true, null, "", "", "", false, null, false));
                }
            }
            ColumnInfoCollection columns = new ColumnInfoCollection(sqlInfoColumns.ToTypedArray(typeof (ColumnInfo)));
            return columns;
        }

        /// <summary>
        /// Keeps the rows whose value in columnName matches value under op. LIKE (any case) matches
        /// with LikePatternMatcher on the pattern from LikeToWildcard, = compares ignoring case,
        /// and any other operator keeps nothing. Rows with no value in the column are dropped. The
        /// input list is left as it was and a new list is returned. Example: NAME = count keeps the
        /// COUNT row.
        /// </summary>
        private static ExpressionList<IValueBag> FilterRows(string columnName, string op, string value, ExpressionList<IValueBag> rows) {
            ExpressionList<IValueBag> result = new ExpressionList<IValueBag>();
            using (Enumerator<IValueBag> enumerator = rows.GetEnumerator2()) {
                while (enumerator.MoveNext()) {
                    IValueBag row = enumerator.Current;
                    string rowValue = row.GetValue(columnName);
                    if (rowValue != null) {
                        bool matches = false;
                        if (StringHelper.EqualsIgnoreCase(op, "LIKE")) {
                            matches = LikePatternMatcher.Matches(rowValue, LikeToWildcard(value));
                        } else if (op.Equals("=")) {
                            matches = StringHelper.EqualsIgnoreCase(rowValue, value);
                        }
                        if (matches)
                            result.Add(row);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Turns a LIKE pattern into a wildcard pattern. An unescaped % becomes *, an unescaped _
        /// becomes ?, and a backslash makes the next character literal and is itself dropped.
        /// Example: a\_b% gives a_b*, because the escaped _ is appended unchanged and % maps to *.
        /// A trailing lone backslash disappears, and a literal * or ? passes through unchanged.
        /// </summary>
        private static string LikeToWildcard(string pattern) {
            char escape = '\\';
            bool escaped = false;
            SqlTextBuilder builder = new SqlTextBuilder();
            for (int index = 0; index < pattern.Length; index++) {
                char current = pattern[index];
                // wasEscaped keeps the previous character's escape state after escaped is cleared.
                // So a doubled backslash yields one literal backslash: the second sees escaped
                // true, skips the escape test and is appended.
                bool wasEscaped = escaped;
                if (!escaped && current == escape) {
                    escaped = true;
                    continue;
                }
                escaped = false;
                if (!wasEscaped && current == '%') {
                    builder.Append("*");
                    continue;
                }
                if (!wasEscaped && current == '_') {
                    builder.Append("?");
                    continue;
                }
                builder.Append(current);
            }
            string result = builder.ToString();
            return result;
        }

        /// <summary>
        /// Filters the cached rows itself only when the whole criteria is one SqlCriteria with a
        /// column on the left, an operator and a right operand. Null or any other criteria shape
        /// returns the full cached list, which Execute's later FilterRows pass then narrows.
        /// Example: WHERE NAME = 'count' returns just the COUNT row.
        /// </summary>
        private static ExpressionList<IValueBag> ReadSqlInfo(EvdeFen.Sql.SqlConditionNode criteria) {
            ExpressionList<IValueBag> rows = GetSqlInfoRows();
            if (criteria is EvdeFen.Sql.SqlCriteria) {
                var condition = (EvdeFen.Sql.SqlCriteria)criteria;
                if (condition.GetLeft() is EvdeFen.Sql.SqlGeneralColumn && condition.GetOperatorAsString() != null && condition.GetRight() != null) {
                    try {
                        // Resolving the left name, evaluating the right operand and filtering all
                        // run inside this try. Any exception from them is rethrown as a
                        // ProviderException with the formatted message.
                        return FilterRows(condition.GetResolvedLeftName(), condition.GetOperatorAsString(), condition.GetRight().Evaluate().GetValueAsString(null), rows);
                    } catch (System.Exception ex) {
                        throw new ProviderException("", ExceptionFormatter.GetMessage(ex));
                    }
                }
            }
            return rows;
        }

        /// <summary>
        /// Builds the capability rows once, under syncLock, in a fixed order. That order is
        /// AGGREGATE_FUNCTIONS, COUNT, the two quote characters, SUPPORTED_OPERATORS, GROUP_BY,
        /// OJ_CAPABILITIES, OUTER_JOINS, SUBQUERIES and the three function lists. Capabilities and
        /// options are read only on that first call, so later configuration changes are not
        /// reflected in the list returned afterwards.
        /// </summary>
        private static ExpressionList<IValueBag> GetSqlInfoRows() {
            ExpressionList<IValueBag> result;
            lock (syncLock) {
                if (sqlInfoRows == null) {
                    sqlInfoRows = new ExpressionList<IValueBag>();
                    // When aggs is unsupported, AGGREGATE_FUNCTIONS holds the empty string, not NO
                    // as COUNT would.
                    string text = "";

                    if (ProviderCapabilities.IsFeatureSupported("aggs")) {
                        text = "AVG, COUNT, MAX, MIN, SUM, DISTINCT";
                    }
                    sqlInfoRows.Add(CreateInfoRow("AGGREGATE_FUNCTIONS", text));
                    sqlInfoRows.Add(CreateInfoRow("COUNT", ProviderCapabilities.IsFeatureSupported("count") ? "YES" : "NO"));
                    // The quote characters come from the identifier quote options, with [ and ] as
                    // the fallbacks handed to GetConfigAsString.
                    sqlInfoRows.Add(CreateInfoRow("IDENTIFIER_QUOTE_OPEN_CHAR", MySqlProviderOptions.OptionBuilder.GetConfigAsString(EvdeFen.Sql.DbOptions.IdentifierOpenQuote, "[")));
                    sqlInfoRows.Add(CreateInfoRow("IDENTIFIER_QUOTE_CLOSE_CHAR", MySqlProviderOptions.OptionBuilder.GetConfigAsString(EvdeFen.Sql.DbOptions.IdentifierCloseQuote, "]")));
                    SqlTextBuilder operators = new SqlTextBuilder();

                    // Operators are joined with a comma and a space, and a null list leaves the
                    // value empty. Example: =, < and > give "=, <, >".
                    if (ProviderCapabilities.GetOperators() != null) {
                        string[] array = ProviderCapabilities.GetOperators();
                        foreach (string op in array) {
                            if (operators.GetLength() > 0)
                                operators.Append(", ");
                            operators.Append(op);
                        }
                    }
                    sqlInfoRows.Add(CreateInfoRow("SUPPORTED_OPERATORS", operators.ToString()));
                    // Without groupby the value is NO, whatever the other two features say.
                    // Example: groupby and groupbycollate without groupbynorelation give
                    // "EQUALS_SELECT, SQL_GB_COLLATE".
                    string groupBy = "NO";
                    if (ProviderCapabilities.IsFeatureSupported("groupby")) {
                        groupBy = "";

                        if (ProviderCapabilities.IsFeatureSupported("groupbynorelation")) {
                            groupBy = "NO_RELATION";
                        } else {
                            groupBy = "EQUALS_SELECT";
                        }

                        if (ProviderCapabilities.IsFeatureSupported("groupbycollate")) {
                            groupBy += ", SQL_GB_COLLATE";
                        }
                    }
                    sqlInfoRows.Add(CreateInfoRow("GROUP_BY", groupBy));
                    string joins = "";
                    // joins is tested before joinsfull, so when both are supported the shorter
                    // list is used. With neither, OJ_CAPABILITIES is NO rather than the empty
                    // joins text.
                    if (ProviderCapabilities.IsFeatureSupported("joins")) {
                        joins = "LEFT, RIGHT, FULL, INNER";
                    } else if (ProviderCapabilities.IsFeatureSupported("joinsfull")) {
                        joins = "NESTED, LEFT, RIGHT, INNER, NOT_ORDERED, ALL_COMPARISON_OPS";
                    }

                    sqlInfoRows.Add(CreateInfoRow("OJ_CAPABILITIES", ProviderCapabilities.IsFeatureSupported("joins") || ProviderCapabilities.IsFeatureSupported("joinsfull") ? joins : "NO"));
                    sqlInfoRows.Add(CreateInfoRow("OUTER_JOINS", ProviderCapabilities.IsFeatureSupported("joins") || ProviderCapabilities.IsFeatureSupported("joinsfull") ? "YES" : "NO"));
                    string text2 = "";
                    // The same precedence applies here: subqueries is checked before
                    // subqueriesfull, and with neither the SUBQUERIES value is NO.
                    if (ProviderCapabilities.IsFeatureSupported("subqueries")) {
                        text2 = "COMPARISON, EXISTS, IN";
                    } else if (ProviderCapabilities.IsFeatureSupported("subqueriesfull")) {
                        text2 = "COMPARISON, EXISTS, IN, CORRELATED_SUBQUERIES, QUANTIFIED";
                    }

                    sqlInfoRows.Add(CreateInfoRow("SUBQUERIES", ProviderCapabilities.IsFeatureSupported("subqueries") || ProviderCapabilities.IsFeatureSupported("subqueriesfull") ? text2 : "NO"));
                    // The three function lists are joined with a bare comma, unlike the comma and
                    // space in SUPPORTED_OPERATORS and AGGREGATE_FUNCTIONS.
                    sqlInfoRows.Add(CreateInfoRow("STRING_FUNCTIONS", GetStringFunctions()));
                    sqlInfoRows.Add(CreateInfoRow("NUMERIC_FUNCTIONS", GetNumericFunctions()));
                    sqlInfoRows.Add(CreateInfoRow("TIMEDATE_FUNCTIONS", GetTimeDateFunctions()));
                }
                result = sqlInfoRows;
            }

            return result;
        }

        /// <summary>
        /// Returns the StringFunctions option as a normalised list. Each piece NF returns for the
        /// text and ',' is trimmed, upper-cased and joined with commas. Example: pieces " concat"
        /// and "left " give CONCAT,LEFT. A null or empty option returns the built-in default list
        /// instead.
        /// </summary>
        private static string GetStringFunctions() {
            string text = MySqlProviderOptions.OptionBuilder.GetConfigAsString(EvdeFen.Sql.DbOptions.StringFunctions);
            string result;

            if (!ValueHelper.IsNullOrEmpty(text)) {
                SqlTextBuilder builder = new SqlTextBuilder();
                string[] array = ValueHelper.NF(text, ',');
                foreach (string text2 in array) {
                    string name = text2.Trim();

                    if (builder.GetLength() > 0)
                        builder.Append(",");

                    builder.Append(name.ToUpper());
                }
                result = builder.ToString();
            } else {
                result = "ASCII,CHAR,CONCAT,LEFT,LTRIM,REPLACE,RIGHT,RTRIM,SOUNDEX,SPACE,SUBSTRING";
            }

            return result;
        }

        /// <summary>
        /// Applies the same trimming, upper-casing and joining as GetStringFunctions to the
        /// NumericFunctions option. A null or empty option gives the built-in numeric list instead.
        /// </summary>
        private static string GetNumericFunctions() {
            string text = MySqlProviderOptions.OptionBuilder.GetConfigAsString(EvdeFen.Sql.DbOptions.NumericFunctions);
            string result;

            if (!ValueHelper.IsNullOrEmpty(text)) {
                SqlTextBuilder builder = new SqlTextBuilder();
                string[] array = ValueHelper.NF(text, ',');
                foreach (string text2 in array) {
                    string name = text2.Trim();

                    if (builder.GetLength() > 0)
                        builder.Append(",");

                    builder.Append(name.ToUpper());
                }
                result = builder.ToString();
            } else {
                result = "ABS,ACOS,ASIN,ATAN,CEILING,COS,COT,DEGREES,EXP,FLOOR,LOG,LOG10,PI,POWER,RADIANS,RAND,ROUND,SIGN,SIN,SQRT,TAN";
            }

            return result;
        }

        /// <summary>
        /// Applies the same normalisation to the TimeDateFunctions option. When the option is null
        /// or empty, it falls back to the short built-in list of four names.
        /// </summary>
        private static string GetTimeDateFunctions() {
            string text = MySqlProviderOptions.OptionBuilder.GetConfigAsString(EvdeFen.Sql.DbOptions.TimeDateFunctions);
            string result;

            if (!ValueHelper.IsNullOrEmpty(text)) {
                SqlTextBuilder builder = new SqlTextBuilder();
                string[] array = ValueHelper.NF(text, ',');
                foreach (string text2 in array) {
                    string name = text2.Trim();

                    if (builder.GetLength() > 0)
                        builder.Append(",");

                    builder.Append(name.ToUpper());
                }
                result = builder.ToString();
            } else {
                result = "CURRENT_DATE,CURRENT_TIMESTAMP,MONTH,YEAR";
            }

            return result;
        }

        /// <summary>
        /// Each sys_sqlinfo row is a default row with only NAME and VALUE set, matching the
        /// GetSqlInfoColumns layout.
        /// </summary>
        private static IValueBag CreateInfoRow(string name, string value) {
            IValueBag row = OptionsFactory.CreateDefaultRow();
            row.Set("NAME", name);
            row.Set("VALUE", value);
            return row;
        }

        private static bool IsSupported(string feature) {
            bool supported = ProviderCapabilities.IsFeatureSupported(feature);
            return supported;
        }

        private static string[] GetSupportedOperators() {
            string[] operators = ProviderCapabilities.GetOperators();
            return operators;
        }

        /// <summary>
        /// Finds the value a WHERE criterion gives for name, accepting either the column name or
        /// its alias in the select list. The first select column whose alias or name equals name,
        /// ignoring case, fixes both spellings. The column name is tried first, and the alias only
        /// when that gives null and differs. Example: SELECT TABLE_NAME AS tn FROM sys_tables WHERE
        /// tn = 'Orders', asked for TABLE_NAME, finds nothing under TABLE_NAME, then tries tn and
        /// returns Orders.
        /// </summary>
        private string GetCriteriaValue(SqlQueryStatement query, string name, ExpressionList<QueryParameter> parameters) {
            string columnName = name, alias = name;
            foreach (SqlColumn column in query.GetColumns()) {
                if (StringHelper.EqualsIgnoreCase(name, column.GetAlias()) || StringHelper.EqualsIgnoreCase(name, column.GetColumnName())) {
                    columnName = column.GetColumnName();
                    alias = column.GetAlias();
                    break;
                }
            }
            // With no matching select column, columnName and alias both stay equal to name, so
            // only one lookup is made.
            string value = FindCriteriaValue(query, columnName, parameters);
            string result = value != null || StringHelper.EqualsIgnoreCase(columnName, alias) ? value : FindCriteriaValue(query, alias, parameters);
            return result;
        }

        /// <summary>
        /// Takes the right-hand operand of a criterion on columnName, found by
        /// SqlUtilities.FindRightOperand, and returns it as text, or null when no such criterion
        /// exists. A parameter operand is resolved by name against parameters, and a name missing
        /// from that collection throws with code 400 and the parameter name in the message. Any
        /// other operand is evaluated and converted with GetValueAsString(null).
        /// </summary>
        private string FindCriteriaValue(SqlQueryStatement query, string columnName, ExpressionList<QueryParameter> parameters) {
            SqlExpression operand = SqlUtilities.FindRightOperand(query.GetCriteria(), columnName);
            if (operand == null)
                return null;
            string result;
            if (ExpressionEvaluator.IsParameter(operand)) {
                QueryParameter parameter = SqlUtilities.FindParameterByName(parameters, ((SqlValueExpression)operand).GetParameterName());
                if (parameter == null)
                    throw ErrorFactory.i(400, ErrorFactory3.Format("Parameter {0} was not found in the parameter collection.", new object[] {
                        ((SqlValueExpression)operand).GetParameterName()
                    }));
                result = parameter.GetValueAsString();
            } else
                result = operand.Evaluate().GetValueAsString(null);
            return result;
        }
    }
}
