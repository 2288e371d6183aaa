/*
 * Static helpers that build column and stored-procedure parameter metadata from loose string
 * descriptions, map type names to integer codes and back, recognise table-name suffixes, and work
 * out where a table's schema comes from. The 19-argument BuildColumnInfo does the real work.
 * CreateColumnInfo and the 16-argument overload fill in defaults and delegate to it, and it
 * converts the type name through GetTypeCode and sizes through SchemaDefinitions. Pseudo-column
 * handling runs in order: ParsePseudoColumns turns the option text into rules, FilterPseudoColumns
 * keeps a table's rules, and HasPseudoColumnRule tests one column against them.
 */
using System;
using System.Text.RegularExpressions;
using EvdeFen.Sql;

namespace DataProvider {
    internal class ColumnMetadataFactory {
        /// <summary>
        /// Converted to a string and passed with the option value to ValueHelper.D in
        /// ParsePseudoColumns.
        /// </summary>
        public static char[] ConnectionStringSeparators = new char[] { ';' };

        /**
       * Creates a columnInfo from the specified data.
       * @return Newly created column info.
       */
        public static ColumnInfo CreateColumnInfo(System.String tableCatalog, System.String tableSchema, System.String tableName, System.String columnName,
                                     int upperBoundIndex, System.String typeName, bool isNumeric, bool isVisible,
                                     System.String columnDescription)
        {
            // Defaults: size "2000", no remark (so the remark flag comes from isNumeric and
            // isVisible), empty namespace and precision, no auto-increment, no default, not
            // searchable, not a primary key, and no sort type or extra info.
            return BuildColumnInfo(tableCatalog, tableSchema, tableName, columnName,
                                     "2000", upperBoundIndex, typeName, isNumeric, isVisible, null, columnDescription, "", "", false, null, false, false, null, null);
        }

        public static ColumnInfo BuildColumnInfo(System.String tableCatalog, System.String tableSchema, System.String tableName, System.String columnName,
                                     System.String columnSize, int upperBoundIndex, System.String typeName, bool isNumeric, bool isVisible,
                                     System.String remark, System.String columnDescription, System.String columnTypeNameSpace,
                                     System.String precision, bool autoIncrement, System.String defaultValue, bool searchable)
        {
            // Adds primaryKey false and null sortType and extra info, then delegates to the full
            // overload.
            return BuildColumnInfo(tableCatalog, tableSchema, tableName, columnName, columnSize, upperBoundIndex, typeName, isNumeric, isVisible,
                                     remark, columnDescription, columnTypeNameSpace, precision, autoIncrement, defaultValue, searchable, false, null, null
                                     );
        }

        public static ColumnInfo BuildColumnInfo(System.String tableCatalog, System.String tableSchema, System.String tableName, System.String columnName,
                                     System.String columnSize, int upperBoundIndex, System.String typeName, bool isNumeric, bool isVisible,
                                     System.String remark, System.String columnDescription, System.String columnTypeNameSpace,
                                     System.String precision, bool autoIncrement, System.String defaultValue, bool searchable,
                                     bool primaryKey, System.String sortType, HeaderCollection rsdInfo)
        {
            ColumnInfo info = null;
            ElementInfo columnType = new ElementInfo();
            CacheRowWriter column_type = new CacheRowWriter(columnType);
            column_type.SetWritable(true);
            // type
            int dataType = GetTypeCode(typeName);
            // The three returned values are used as the calculated size, the second size and the
            // scale.
            int[] sizes = SchemaDefinitions.GetColumnDimensions(dataType, columnSize, precision);
            int unknownCalcSize = sizes[0];
            int uninitializedSize = sizes[1];
            int unknownScale = sizes[2];

            // String columns with isNumeric set are capped. A positive MaxPrimaryKeyColumnSize
            // caps only the first size. Otherwise the cap is 255 and the second size is clamped to
            // it; for example, 2000 and 2000 become 255 and 255.
            if (isNumeric && ValueHelper.EqualsIgnoreCase("string", typeName)) {
                int maxPrimaryKeyColumnSize = MySqlProviderOptions.OptionBuilder.GetConfigAsInteger(DbOptions.MaxPrimaryKeyColumnSize);
                if (maxPrimaryKeyColumnSize > 0) {
                    unknownCalcSize = System.Math.Min(maxPrimaryKeyColumnSize, unknownCalcSize);
                } else {
                    unknownCalcSize = System.Math.Min(255, unknownCalcSize);
                    if (uninitializedSize > unknownCalcSize) {
                        uninitializedSize = unknownCalcSize;
                    }
                }
            }

            // When a remark is given, the flag comes from BoolParser.W. Without one, the flag is
            // true only for columns that are neither numeric nor visible.
            bool remarkFlag = (remark != null) ? BoolParser.W(remark) : (!isNumeric && !isVisible);
            bool defaultFlag;
            // A given default value is converted by ValueHelper.ToBool with false as the fallback.
            // Without one, the flag is isVisible for isNumeric columns and false for others.
            if (defaultValue != null) {
                defaultFlag = ValueHelper.ToBool(defaultValue, false);
            } else {
                defaultFlag = isNumeric ? isVisible : false;
            }

            // The qualified name combines table and column in brackets; table Orders and column Id
            // give "[Orders][Id]".
            info = new ColumnInfo(
                upperBoundIndex,
                string.Format("[{0}][{1}]", tableName, columnName),
                tableCatalog,
                tableSchema,
                tableName,
                columnName,
                dataType,
                unknownCalcSize,
                uninitializedSize,
                unknownScale,
                SchemaDefinitions.GetSqlTypeName(dataType, typeName),
                autoIncrement,
                defaultFlag,
                searchable,
                remarkFlag,
                isVisible,
                isNumeric,
                primaryKey,
                columnDescription,
                sortType,
                rsdInfo
            );

            return info;
        }

        /**
            * Creates a spParameterInfo from the specified data.
            * @param tableCatalog catalog name.
            * @param tableSchema schema name.
            * @param spName stored procedure name.
            * @param paramName parameter name.
            * @param paramType direction of the parameter.
            * @param typeName type name of the parameter.
            * @param columnSize maximum column size in characters.
            * @param scale scale of the parameter.
            * @param description optional description.
            * @param index upper bound index constant value.
            * @return Newly created parameter info.
            */
        public static SpParameterInfo CreateSpParameterInfo(System.String tableCatalog, System.String tableSchema, System.String spName, System.String paramName,
                                     System.String paramType, System.String typeName, System.String columnSize, System.String scale,
                                     System.String description, int index)
        {
            // The direction is matched case-insensitively: IN or INPUT, OUT or OUTPUT, and INOUT.
            // A null or unrecognised value stays unknown.
            int colType = SpParameterInfo.PROC_PARAM_TYPE_UNKNOWN;
            if (paramType != null) {
                if (StringHelper.EqualsIgnoreCase(paramType, "IN") || StringHelper.EqualsIgnoreCase(paramType, "INPUT")) {
                    colType = SpParameterInfo.PROC_PARAM_TYPE_IN;
                } else if (StringHelper.EqualsIgnoreCase(paramType, "OUT") || StringHelper.EqualsIgnoreCase(paramType, "OUTPUT")) {
                    colType = SpParameterInfo.PROC_PARAM_TYPE_OUT;
                } else if (StringHelper.EqualsIgnoreCase(paramType, "INOUT")) {
                    colType = SpParameterInfo.PROC_PARAM_TYPE_INOUT;
                } else {
                    colType = SpParameterInfo.PROC_PARAM_TYPE_UNKNOWN;
                }
            }
            // An empty type name is treated as "string", which gives code 16.
            if (ValueHelper.IsNullOrEmpty(typeName))
                typeName = "string";
            int sqlDataType = GetTypeCode(typeName);
            int[] sizes = SchemaDefinitions.GetColumnDimensions(sqlDataType, columnSize, scale);
            int unknownPrecision = sizes[0];
            int unknownScale = sizes[1];
            int unknownCalcSize = sizes[2];

            // The qualified name puts an @ before the parameter; procedure GetOrders and parameter
            // id give "[GetOrders][@id]".
            SpParameterInfo info = new SpParameterInfo(
                 index,
                 "[" + spName + "][@" + paramName + "]",
                 tableCatalog,
                 tableSchema,
                 spName,
                 paramName,
                 colType,
                 sqlDataType,
                 unknownPrecision,
                 unknownScale,
                 unknownCalcSize,
                 true,
                 SchemaDefinitions.GetSqlTypeName(sqlDataType, typeName),
                 description,
                 null

            );

            return info;
        }

        /// <summary>
        /// A null name gives 13. An "xs:" or "System." prefix is stripped, and matching ignores
        /// case. For example, "System.Int32" becomes "int32" and gives 11, and "xs:dateTime" gives
        /// 6. "DATA_TYPE_NOT_SPECIFIED" gives -1, and any unrecognised name gives 16, the same as
        /// "string".
        /// </summary>
        public static int GetTypeCode(System.String typeName) {
            int type;
            if (typeName == null) {
                type = 13;
            } else {
                if (typeName.StartsWith("xs:")) {
                    typeName = typeName.Substring(3);
                } else if (typeName.StartsWith("System.")) {
                    typeName = typeName.Substring(7).ToLower();
                }

                if (StringHelper.EqualsIgnoreCase(typeName, "string")) {
                    type = 16;
                } else if (StringHelper.EqualsIgnoreCase(typeName, "int") || StringHelper.EqualsIgnoreCase(typeName, "integer") || StringHelper.EqualsIgnoreCase(typeName, "int32")) {
                    type = 11;
                } else if (StringHelper.EqualsIgnoreCase(typeName, "long") || StringHelper.EqualsIgnoreCase(typeName, "int64")) {
                    type = 12;
                } else if (StringHelper.EqualsIgnoreCase(typeName, "short") || StringHelper.EqualsIgnoreCase(typeName, "int16")) {
                    type = 10;
                } else if (StringHelper.EqualsIgnoreCase(typeName, "bool") || StringHelper.EqualsIgnoreCase(typeName, "boolean")) {
                    type = 3;
                } else if (StringHelper.EqualsIgnoreCase(typeName, "float") || StringHelper.EqualsIgnoreCase(typeName, "real")) {
                    type = 15;
                } else if (StringHelper.EqualsIgnoreCase(typeName, "double")) {
                    type = 8;
                } else if (StringHelper.EqualsIgnoreCase(typeName, "decimal")) {
                    type = 7;
                } else if (StringHelper.EqualsIgnoreCase(typeName, "datetime") || StringHelper.EqualsIgnoreCase(typeName, "timestamp")) {
                    type = 6;
                } else if (StringHelper.EqualsIgnoreCase(typeName, "date")) {
                    type = 5;
                } else if (StringHelper.EqualsIgnoreCase(typeName, "time") || StringHelper.EqualsIgnoreCase(typeName, "timespan")) {
                    type = 17;
                } else if (StringHelper.EqualsIgnoreCase(typeName, "DATA_TYPE_NOT_SPECIFIED")) {
                    type = -1;
                } else {
                    type = 16;
                }
            }

            return type;
        }

        /// <summary>
        /// This is not an exact inverse of GetTypeCode. 10 gives "int8", while GetTypeCode maps
        /// "short" and "int16" to 10. Codes 1 and 2 have names here, but no name maps to them in
        /// GetTypeCode. Every code not listed, including 13, 16 and -1, gives "string".
        /// </summary>
        public static string GetTypeName(Int32 dataType) {
            switch (dataType) {
                case 12: return "long";
                case 1: return "binary";
                case 3: return "bool";
                case 2: return "uint";
                case 5: return "date";
                case 7: return "decimal";
                case 8: return "double";
                case 11: return "int";
                case 15: return "float";
                case 10: return "int8";
                case 17: return "time";
                case 6: return "datetime";
            }

            return "string";
        }

        /// <summary>
        /// Returns 6 for "decimal" or "double" under case-insensitive comparison, and 0 for any
        /// other name.
        /// </summary>
        public static int GetNumericFlag(System.String typeName) {
            int isPrecisionType = 0;

            if (ValueHelper.EqualsIgnoreCase("decimal", typeName) || ValueHelper.EqualsIgnoreCase("double", typeName)) {
                isPrecisionType = 6;
            }

            return isPrecisionType;
        }

        /// <summary>
        /// This suffix test and the two that follow ignore case; "Orders#cache" and "Orders#CACHE"
        /// both count as cache tables.
        /// </summary>
        public static bool IsCacheTable(System.String tablename)
        {
            bool isCacheTable = 
                (tablename.ToLower().EndsWith("#Cache".ToLower()));
            return isCacheTable;
        }

        public static bool IsTempTable(System.String tablename)
        {
            bool isTempTable = 
                (tablename.ToLower().EndsWith("#Temp".ToLower()));
            return isTempTable;
        }

        public static bool IsDeletedTable(System.String tablename)
        {
            bool isDeletedTable =
                (tablename.ToLower().EndsWith("#Deleted".ToLower()));
            return isDeletedTable;
        }

        /// <summary>
        /// At most one suffix is removed, checked in the order #Cache, #Deleted, #Temp. Removal is
        /// by length, so the name keeps its casing: "Orders#CACHE" becomes "Orders".
        /// </summary>
        public static string StripTableSuffix(string tablename) {
            string cleantablename;
            if (IsCacheTable(tablename))
                cleantablename = tablename.Substring(0, tablename.Length - "#Cache".Length);
            else if (IsDeletedTable(tablename))
                cleantablename = tablename.Substring(0, tablename.Length - "#Deleted".Length);
            else if (IsTempTable(tablename))
                cleantablename = tablename.Substring(0, tablename.Length - "#Temp".Length);
            else {
                // Without a suffix, a non-empty TableNameDelimiter cuts the name at its first
                // occurrence. For example, the delimiter "$" turns "Orders$2" into "Orders"; with
                // no delimiter in the name, it is kept whole.
                var delimiter = MySqlProviderOptions.OptionBuilder.GetConfigAsString(DbOptions.TableNameDelimiter, "");
                if (!delimiter.Equals("")) {
                    var i = tablename.IndexOf(delimiter);
                    if (i > -1) {
                        cleantablename = tablename.Substring(0, i);
                    } else {
                        cleantablename = tablename;
                    }
                } else {
                    cleantablename = tablename;
                }
            }

            return cleantablename;
        }

        /**
         * Gets the pseudo column rules that apply to the given table.
         * @param value the pseudo columns connection configuration value
         * @param tablename the table name
         * @return the list of the pseudocolumns
         */
        public static ExpressionList<PseudoColumnRule> FilterPseudoColumns(String value, String tablename) {
            // Keeps the rules whose table equals the given name ignoring case, plus the rules for
            // table "*". Rule order is preserved.
            ExpressionList<PseudoColumnRule> rawPairs = ParsePseudoColumns(value);
            ExpressionList<PseudoColumnRule> Results = new ExpressionList<PseudoColumnRule>();
            using (Enumerator<PseudoColumnRule> columns = rawPairs.GetEnumerator2()) {
                while (columns.MoveNext()) {
                    PseudoColumnRule column = columns.Current;
                    if (ValueHelper.EqualsIgnoreCase(tablename, column.TableName)
                        || column.TableName.Equals("*")) {
                        Results.Add(column);
                    }
                }
            }
            return Results;
        }

        /**
         * Gets a list of the Pseudo Columns from the Pseudo Columns connection option value.
         * @param value the pseudo columns connection configuration value
         * @return the list of the pseudocolumns
         */
        public static ExpressionList<PseudoColumnRule> ParsePseudoColumns(String value) {
            // A null or empty option yields an empty list.
            ExpressionList<PseudoColumnRule> Results = new ExpressionList<PseudoColumnRule>();
            if (ValueHelper.IsNullOrEmpty(value))
                return Results;

            string[] columns = ValueHelper.D(value, true, new string(ConnectionStringSeparators));
            
                foreach (string column in columns) {
                    // Each entry must split on "=" into exactly two parts. "a=b=c" or "a" throws a
                    // ConnectionStringException error that quotes the whole option value.
                    string[] data = Regex.Split(column, "=");
                    if (data.Length != 2)
                        throw ErrorFactory3.Create("ConnectionStringException",
                                     "Invalid value for Pseudo Columns connection option [{0}]. Expected 'name=value' pairs.", new object[] { value });
                    // A "*" table name returns at once with a single All rule for all tables.
                    // Rules from earlier entries and the text after "=" are dropped.
                    if (data[0].Equals("*")) {
                        PseudoColumnRule pseudo = new PseudoColumnRule();
                        pseudo.ColumnName = "*";
                        pseudo.Mode = PseudoColumnMode.All;
                        pseudo.TableName = "*";
                        Results.Add(pseudo);
                        return Results;
                    }
                    string[] pcols = ValueHelper.NF(data[1], ',');
                    foreach (string pcol in pcols) {
                        PseudoColumnMode type;
                        // A column item of "*" is All, an item containing "-" is Exclude, and
                        // anything else is Include. Every "-" is removed from the name, so "-name"
                        // gives an Exclude rule for "name" on table data[0].
                        if (pcol.Equals("*")) {
                            type = PseudoColumnMode.All;
                        } else if (pcol.Contains("-")) {
                            type = PseudoColumnMode.Exclude;
                        } else {
                            type = PseudoColumnMode.Include;
                        }

                        PseudoColumnRule pseudo = new PseudoColumnRule();
                        pseudo.ColumnName = pcol.IndexOf('-') > -1 ? pcol.Replace("-", "") : pcol;
                        pseudo.Mode = type;
                        pseudo.TableName = data[0];
                        Results.Add(pseudo);

                    }
                }



            return Results;
        }

        /**
          * Checks that every column exists in the table's schema and
          * that the table has no other columns.
          */
        public static bool ColumnsMatchTableSchema(ColumnInfo[] columns, BaseConnection con, SqlQueryStatement query) {
            // Returns true only when the query names a table, every given column name is among
            // that table's columns, and the two counts match. For example, a and b against a table
            // with a, b and c returns false. With no table name the count stays 0, so only an
            // empty array matches.
            int columnsSize = columns.Length;
            int cacheColumns = 0;
            SqlTable table = query.GetTable();
            if (table != null && !ValueHelper.IsNullOrEmpty(table.GetName())){
                try{
                    ColumnInfoCollection cacheCols = con.FindColumns(table.GetCatalog(), table.GetSchema(), table.GetName());
                    for (int i = 0; i < columnsSize; i++) {
                        if (!cacheCols.ContainsName(columns[i].GetColumnName())) {
                            return false;
                        }
                    }
                    cacheColumns = cacheCols.Count();
                } catch (Exception e) {
                    // Only exceptions raised inside the try are rewrapped as a ProviderException;
                    // a false result returns directly.
                    throw new ProviderException("CBaserResultSetMetadata", ExceptionFormatter.GetMessage(e));
                }
            }
            return columnsSize == cacheColumns;
        }

        /// <summary>
        /// Returns true when the query has a wildcard column and it is the only column. A wildcard
        /// alongside other columns throws the result of ErrorFactory.i with code 400. No wildcard
        /// returns false.
        /// </summary>
        public static bool IsSingleWildcardQuery(SqlQueryStatement query) {
            foreach (SqlColumn column in query.GetColumns()) {
                if (column is SqlWildcardColumn) {
                    if (query.GetColumns().Size() > 1)
                        throw ErrorFactory.i(400, ErrorFactory3.Format("'*' must be the only column in the query when used.", new object[0]));
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Figure out where the data that generated the result set comes from.
        /// </summary>
        /// <param name="catalog"></param>
        /// <param name="rSource"></param>
        /// <param name="objectname"></param>
        /// <returns></returns>
        public static LookupStatus GetTableSourceKind(string catalog, FileStore rSource, string objectname)
        {
            // The checks run in order: a #Deleted table is Direct. Next, a table-specific
            // "<objectname>.rsd" gives Script, and an exception while building its string leaves
            // it empty. Then sys_tablecolumns.rsd gives Metadata and sys_data.rsd gives Direct;
            // Backend is the fallback.
            if (objectname != null && objectname.Length > 0 && IsDeletedTable(objectname))
                return LookupStatus.Direct;

            var tableRSDString = "sys_tablecolumns.rsd";
            var tableRSD = ValueHelper.W(catalog, tableRSDString);

            if (objectname != null && objectname.Length > 0)
            {
                string rsdName = objectname + ".rsd";
                string rsd = "";
                try
                {
                    rsd = ValueHelper.W(catalog, rsdName);
                }
                catch (Exception)
                {
                }
                if ((rsd.Length > 0 && ValueHelper.U(rsd)) || rSource.y(rsdName))
                    return LookupStatus.Script;
            }
            // With an empty catalog, only rSource is consulted for sys_tablecolumns.rsd before the
            // sys_data check.
            if (!ValueHelper.IsNullOrEmpty(catalog)) {
                if (ValueHelper.U(tableRSD) || rSource.y(tableRSDString))
                {
                    return LookupStatus.Metadata;
                }
                else if (HasSysDataFile(catalog, rSource))
                {
                    return LookupStatus.Direct;
                }
                else
                    return LookupStatus.Backend;
            }
            else if (rSource.y(tableRSDString))
            {
                return LookupStatus.Metadata;
            }
            else if (HasSysDataFile(catalog, rSource))
            {
                return LookupStatus.Direct;
            }
            else
                return LookupStatus.Backend;
        }

        /// <summary>
        /// Checks to see if the sys_data.rsd is present.
        /// </summary>
        /// <param name="catalog"></param>
        /// <param name="rSource"></param>
        /// <returns></returns>
        public static bool HasSysDataFile(string catalog, FileStore rSource)
        {
            // With a non-empty catalog, a true ValueHelper.U result on the ValueHelper.W string
            // settles the answer. Otherwise the result of rSource.y for the file name decides.
            string datarequest = "sys_data.rsd";
            var src = ValueHelper.W(catalog, datarequest);
            if (!ValueHelper.IsNullOrEmpty(catalog))
            {
                if (ValueHelper.U(src))
                    return true;
            }
            return rSource.y(datarequest);
        }

        /// <summary>
        /// Checks the pseudo column rules against the given column name.
        /// </summary>
        /// <param name="rsdColumns"></param>
        /// <param name="columnName"></param>
        /// <returns></returns>
        public static bool HasPseudoColumnRule(ExpressionList<PseudoColumnRule> rsdColumns, string columnName)
        {
            bool listed = false;  // 'col' lists the column, '-col' lists every other one, '*' all
            using (Enumerator<PseudoColumnRule> rules = rsdColumns.GetEnumerator2())
            {
                while (rules.MoveNext())
                {
                    PseudoColumnRule s = rules.Current;
                    // An exact name match wins: Exclude returns false at once, whatever the other
                    // rules say. Any All or Exclude rule for another column also lists the name.
                    // So [Include a] lists only "a", while [Exclude a] lists "b" but not "a".
                    if (ValueHelper.EqualsIgnoreCase(s.ColumnName, columnName))
                    {
                        if (s.Mode == PseudoColumnMode.Exclude) return false;
                        listed = true;
                    }
                    else if (s.Mode != PseudoColumnMode.Include)
                    {
                        listed = true;
                    }
                }
            }

            return listed;
        }

        /// <summary>
        /// Returns a new array of the same length and order, with each entry replaced by its own
        /// Clone().
        /// </summary>
        internal static ColumnInfo[] CloneColumns(ColumnInfo[] columns)
        {
            ColumnInfo[] clones = new ColumnInfo[columns.Length];
            for (int i = 0; i < columns.Length; i++)
            {
                clones[i] = columns[i].Clone();
            }
            return clones;
        }
    }
}
