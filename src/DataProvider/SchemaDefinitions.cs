/*
 * Describes the shape of the metadata collections this provider returns, and converts engine
 * result sets into ADO.NET DataTables. The static constructor creates shared IFormula instances
 * and key strings, then builds arrays of ColumnDescriptor. Each descriptor pairs an output column
 * name with a source column, a quoted literal or an expression, and some descriptors also carry a
 * formula. ReadDataTable and BuildColumnSchemaTable turn IResultSet data and ColumnInfo metadata
 * into tables, using GetClrType to pick each column's CLR type. The sizing helpers
 * (GetColumnDimensions and the methods it calls) and GetSqlTypeName work on the same integer type
 * codes. The two formula classes at the end read raw values back out of a result set through
 * GetRowValue.
 */
using System;
using System.Collections.Generic;
using System.Data;
using EvdeFen.Sql;

namespace DataProvider
{
    /// <summary>
    /// All state is static and is filled once by the static constructor. Nothing is
    /// instance-specific, so every caller sees the same descriptor arrays and formula objects.
    /// </summary>
    class SchemaDefinitions
    {
		/// <summary>
		/// A single formula instance can be referenced by several descriptors. unicodeTypeFormula
		/// is used in both columnSchemaMappedColumns and procedureParameterColumns, and
		/// procedureParameterModeFormula is used twice in procedureParameterColumns. Any state
		/// added to a formula class would therefore be shared across those columns.
		/// </summary>
		private static IFormula procedureParameterModeFormula;
		private static IFormula tableTypeFormula;
		private static IFormula numericPrecisionFormula;
		private static IFormula numericScaleFormula;
		private static IFormula numericPrecisionDefaultFormula;
		private static IFormula precisionFormula;
		private static IFormula scaleFormula;
		private static IFormula precisionDefaultFormula;
		private static IFormula columnSizeFormula;
		private static IFormula unicodeTypeFormula;
		internal static ColumnOrdinalComparer Options;
		internal static string SchemaTableName;
		/// <summary>
		/// These key strings double as column names in dataTypeColumns and restrictionColumns. Code
		/// that looks up a value by key therefore matches the column that the descriptor created.
		/// </summary>
		internal static readonly string TypeNameKey;
		internal static readonly string ProviderDbTypeKey;
		internal static readonly string ColumnSizeKey;
		internal static readonly string CreateFormatKey;
		internal static readonly string CreateParametersKey;
		internal static readonly string DataTypeKey;
		internal static readonly string IsAutoIncrementableKey;
		internal static readonly string IsBestMatchKey;
		internal static readonly string IsCaseSensitiveKey;
		internal static readonly string IsConcurrencyTypeKey;
		internal static readonly string IsFixedLengthKey;
		internal static readonly string IsFixedPrecisionScaleKey;
		internal static readonly string IsLiteralSupportedKey;
		internal static readonly string IsLongKey;
		internal static readonly string IsNullableKey;
		internal static readonly string IsSearchableKey;
		internal static readonly string IsSearchableWithLikeKey;
		internal static readonly string IsUnsignedKey;
		internal static readonly string LiteralPrefixKey;
		internal static readonly string LiteralSuffixKey;
		internal static readonly string MaximumScaleKey;
		internal static readonly string MinimumScaleKey;
		internal static readonly string CollectionNameKey;
		internal static readonly string RestrictionNameKey;
		internal static readonly string RestrictionDefaultKey;
		internal static readonly string RestrictionNumberKey;
		/// <summary>
		/// Stays null until GetSupportedTypes first runs, which then fills and keeps the array.
		/// </summary>
		private static System.Type[] supportedTypes;
		internal static ColumnDescriptor[] tableSchemaColumns;
		internal static ColumnDescriptor[] viewSchemaColumns;
		internal static ColumnDescriptor[] columnSchemaBaseColumns;
		internal static ColumnDescriptor[] columnSchemaMappedColumns;
		internal static ColumnDescriptor[] procedureSchemaColumns;
		internal static int nameColumnIndex;
		internal static int schemaColumnIndex;
		internal static int catalogColumnIndex;
		internal static int typeColumnIndex;
		internal static ColumnDescriptor[] procedureParameterColumns;
		internal static ColumnDescriptor[] primaryKeyColumns;
		internal static ColumnDescriptor[] primaryKeyIndexColumns;
		internal static ColumnDescriptor[] foreignKeyColumns;
		internal static ColumnDescriptor[] dataSourceInfoColumns;
		internal static ColumnDescriptor[] restrictionColumns;
		internal static ColumnDescriptor[] metaCollectionColumns;
		internal static ColumnDescriptor[] reservedWordColumns;
		internal static ColumnDescriptor[] dataTypeColumns;
		internal static ColumnDescriptor[] viewColumnSchemaColumns;
		internal static ColumnDescriptor[] alternateColumns;
		/// <summary>
		/// Order matters here. The formula fields and key strings are assigned before the arrays
		/// that use them. If a descriptor array were built earlier, it would capture null formulas
		/// or null names, because these are plain static fields with no initializers.
		/// </summary>
		static SchemaDefinitions()
		{
			procedureParameterModeFormula = new ProcedureParameterModeFormula();
			tableTypeFormula = new TableTypeFormula();
			numericPrecisionFormula = new NumericPrecisionFormula();
			numericScaleFormula = new NumericScaleFormula();
			numericPrecisionDefaultFormula = new NumericPrecisionDefaultFormula();
			precisionFormula = new PrecisionFormula();
			scaleFormula = new ScaleFormula();
			precisionDefaultFormula = new PrecisionDefaultFormula();
			columnSizeFormula = new ColumnSizeFormula();
			unicodeTypeFormula = new UnicodeTypeFormula();
			Options = new ColumnOrdinalComparer();
			SchemaTableName = "SchemaTable";
			TypeNameKey = "TypeName";
			ProviderDbTypeKey = "ProviderDbType";
			ColumnSizeKey = "ColumnSize";
			CreateFormatKey = "CreateFormat";
			CreateParametersKey = "CreateParameters";
			DataTypeKey = "DataType";
			IsAutoIncrementableKey = "IsAutoIncrementable";
			IsBestMatchKey = "IsBestMatch";
			IsCaseSensitiveKey = "IsCaseSensitive";
			IsConcurrencyTypeKey = "IsConcurrencyType";
			IsFixedLengthKey = "IsFixedLength";
			IsFixedPrecisionScaleKey = "IsFixedPrecisionScale";
			IsLiteralSupportedKey = "IsLiteralSupported";
			IsLongKey = "IsLong";
			IsNullableKey = "IsNullable";
			IsSearchableKey = "IsSearchable";
			IsSearchableWithLikeKey = "IsSearchableWithLike";
			IsUnsignedKey = "IsUnsigned";
			LiteralPrefixKey = "LiteralPrefix";
			LiteralSuffixKey = "LiteralSuffix";
			MaximumScaleKey = "MaximumScale";
			MinimumScaleKey = "MinimumScale";
			CollectionNameKey = "CollectionName";
			RestrictionNameKey = "RestrictionName";
			RestrictionDefaultKey = "RestrictionDefault";
			RestrictionNumberKey = "RestrictionNumber";
			// Set to null explicitly so that the first call to GetSupportedTypes takes its build
			// branch.
			supportedTypes = null;
			// TABLE_TYPE passes its source value through tableTypeFormula. A raw "TABLE" value
			// therefore surfaces as "BASE TABLE", and any other value is kept as it is.
			tableSchemaColumns = new ColumnDescriptor[] {
				new ColumnDescriptor("TABLE_CATALOG", "TABLE_CAT", 0xff, 16),
				new ColumnDescriptor("TABLE_SCHEMA", "TABLE_SCHEM", 0xff, 16),
				new ColumnDescriptor("TABLE_NAME", "TABLE_NAME", 0xff, 16),
				new ColumnDescriptor("TABLE_TYPE", "TABLE_TYPE", 0xff, 16, tableTypeFormula)
			};
			// CHECK_OPTION and IS_UPDATEABLE come from quoted literals rather than source columns.
			// Every view row reports 'NONE' and 'NO'.
			viewSchemaColumns = new ColumnDescriptor[] {
				new ColumnDescriptor("TABLE_CATALOG", "TABLE_CAT", 0xff, 16),
				new ColumnDescriptor("TABLE_SCHEMA", "TABLE_SCHEM", 0xff, 16),
				new ColumnDescriptor("TABLE_NAME", "TABLE_NAME", 0xff, 16),
				new ColumnDescriptor("CHECK_OPTION", "'NONE'", 0xff, 16),
				new ColumnDescriptor("IS_UPDATEABLE", "'NO'", 0xff, 16)
			};
			// These names are exactly the keys that BuildColumnSchemaTable writes into each row,
			// so renaming one here requires the matching change there. The trailing codes 16, 11,
			// 3 and 1001 are all accepted by GetClrType, which maps them to string, int, bool and
			// Type.
			columnSchemaBaseColumns = new ColumnDescriptor[] {
				new ColumnDescriptor("Id", 0xff, 16),
				new ColumnDescriptor("ColumnName", 0xff, 16),
				new ColumnDescriptor("ColumnOrdinal", 0xff, 11),
				new ColumnDescriptor("Ordinal", 0xff, 11),
				new ColumnDescriptor("TableName", 0xff, 16),
				new ColumnDescriptor("BaseServerName", 0xff, 16),
				new ColumnDescriptor("BaseSchemaName", 0xff, 16),
				new ColumnDescriptor("BaseCatalogName", 0xff, 16),
				new ColumnDescriptor("BaseTableName", 0xff, 16),
				new ColumnDescriptor("BaseColumnName", 0xff, 16),
				new ColumnDescriptor("IsDBGenerated", 0xff, 3),
				new ColumnDescriptor("ColumnSize", 0xff, 11),
				new ColumnDescriptor("IsLong", 0xff, 3),
				new ColumnDescriptor("IsKey", 0xff, 3),
				new ColumnDescriptor("IsRowVersion", 0xff, 3),
				new ColumnDescriptor("SystemDataType", 0xff, 1001),
				new ColumnDescriptor("DataType", 0xff, 1001),
				new ColumnDescriptor("IsNullable", 0xff, 3),
				new ColumnDescriptor("IsExpression", 0xff, 3),
				new ColumnDescriptor("IsHidden", 0xff, 3),
				new ColumnDescriptor("IsReadOnly", 0xff, 3),
				new ColumnDescriptor("Description", 0xff, 16),
				new ColumnDescriptor("IsAutoIncrement", 0xff, 3),
				new ColumnDescriptor("IsUnique", 0xff, 3),
				new ColumnDescriptor("NonVersionedProviderType", 0xff, 11),
				new ColumnDescriptor("AllowDBNull", 0xff, 3),
				new ColumnDescriptor("ProviderType", 0xff, 11),
				new ColumnDescriptor("NumericScale", 0xff, 11),
				new ColumnDescriptor("NumericPrecision", 0xff, 11),
				new ColumnDescriptor("CompactDataType", 0xff, 16),
				new ColumnDescriptor("ORDINAL_POSITION", 0xff, 11),
				new ColumnDescriptor("TABLE_NAME", 0xff, 16),
				new ColumnDescriptor("COLUMN_NAME", 0xff, 16)
			};
			// ORDINAL_POSITION adds 1 to the source ordinal while ColumnOrdinal casts it
			// unchanged. BuildColumnSchemaTable follows the same rule, writing GetOrdinal() + 1
			// and GetOrdinal() respectively. Size, precision, scale, datetime precision and
			// character set each pass through their own formula.
			columnSchemaMappedColumns = new ColumnDescriptor[] {
				new ColumnDescriptor("TABLE_CATALOG", "TABLE_CAT", 0xff, 16),
				new ColumnDescriptor("TABLE_SCHEMA", "TABLE_SCHEM", 0xff, 16),
				new ColumnDescriptor("TABLE_NAME", "TABLE_NAME", 0xff, 16),
				new ColumnDescriptor("COLUMN_NAME", "COLUMN_NAME", 0xff, 16),
				new ColumnDescriptor("ORDINAL_POSITION", "CAST(EXPR(ORDINAL_POSITION + 1) AS INT)", 0xff, 11),
				new ColumnDescriptor("COLUMN_DEFAULT", "''", 0xff, 16),
				new ColumnDescriptor("IS_NULLABLE", "IS_NULLABLE", 0xff, 16),
				new ColumnDescriptor("DATA_TYPE", "TYPE_NAME", 0xff, 16),
				new ColumnDescriptor("CHARACTER_MAXIMUM_LENGTH", "COLUMN_SIZE", 0xff, 11, columnSizeFormula),
				new ColumnDescriptor("NUMERIC_PRECISION", "NUMERICPRECISION", 0xff, 11, numericPrecisionFormula),
				new ColumnDescriptor("NUMERIC_SCALE", "NUMERICSCALE", 0xff, 11, numericScaleFormula),
				new ColumnDescriptor("DATETIME_PRECISION", "0", 0xff, 11, numericPrecisionDefaultFormula),
				new ColumnDescriptor("CHARACTER_SET_NAME", "''", 0xff, 16, unicodeTypeFormula),
				new ColumnDescriptor("COLUMN_COMMENT", "REMARKS", 0xff, 16),
				new ColumnDescriptor("ColumnName", "COLUMN_NAME", 0xff, 16),
				new ColumnDescriptor("ColumnOrdinal", "CAST(ORDINAL_POSITION AS INT)", 0xff, 11),
				new ColumnDescriptor("TableName", "TABLE_NAME", 0xff, 16),
				new ColumnDescriptor("BaseServerName", "BaseServerName", 0xff, 16),
				new ColumnDescriptor("BaseSchemaName", "BaseSchemaName", 0xff, 16),
				new ColumnDescriptor("BaseCatalogName", "BaseCatalogName", 0xff, 16),
				new ColumnDescriptor("BaseTableName", "BaseTableName", 0xff, 16),
				new ColumnDescriptor("BaseColumnName", "BaseColumnName", 0xff, 16),
				new ColumnDescriptor("IsAutoIncrement", "CAST(IS_AUTOINCREMENT AS BOOL)", 0xff, 3),
				new ColumnDescriptor("ColumnSize", "COLUMN_SIZE", 0xff, 11),
				new ColumnDescriptor("IsUnique", "IS_KEY", 0xff, 3),
				new ColumnDescriptor("IsLong", "FALSE", 0xff, 3),
				new ColumnDescriptor("IsKey", "IS_KEY", 0xff, 3),
				new ColumnDescriptor("IsRowVersion", "FALSE", 0xff, 3),
				new ColumnDescriptor("DataType", "DATA_TYPE", 0xff, 1001),
				new ColumnDescriptor("NonVersionedProviderType", "DATA_TYPE", 0xff, 1001),
				new ColumnDescriptor("AllowDBNull", "IS_NULLABLE", 0xff, 3),
				new ColumnDescriptor("ProviderType", "DATA_TYPE", 0xff, 1001),
				new ColumnDescriptor("IsExpression", "FALSE", 0xff, 3),
				new ColumnDescriptor("IsHidden", "Is_Hidden", 0xff, 3),
				new ColumnDescriptor("IsReadOnly", "IS_READONLY", 0xff, 3),
				new ColumnDescriptor("Description", "REMARKS", 0xff, 16),
				new ColumnDescriptor("CompactDataType", "DATA_TYPE", 0xff, 11),
				new ColumnDescriptor("NumericScale", "NUMERICSCALE", 0xff, 11),
				new ColumnDescriptor("NumericPrecision", "NUMERICPRECISION", 0xff, 11)
			};
			// The SPECIFIC_, ROUTINE_ and PROCEDURE_ groups all read the same three source
			// columns, so each procedure repeats its catalog, schema and name three times.
			// ROUTINE_TYPE is always the literal 'PROCEDURE'.
			procedureSchemaColumns = new ColumnDescriptor[] {
				new ColumnDescriptor("SPECIFIC_CATALOG", "PROCEDURE_CAT", 0xff, 16),
				new ColumnDescriptor("SPECIFIC_SCHEMA", "PROCEDURE_SCHEM", 0xff, 16),
				new ColumnDescriptor("SPECIFIC_NAME", "PROCEDURE_NAME", 0xff, 16),
				new ColumnDescriptor("ROUTINE_CATALOG", "PROCEDURE_CAT", 0xff, 16),
				new ColumnDescriptor("ROUTINE_SCHEMA", "PROCEDURE_SCHEM", 0xff, 16),
				new ColumnDescriptor("ROUTINE_NAME", "PROCEDURE_NAME", 0xff, 16),
				new ColumnDescriptor("ROUTINE_TYPE", "'PROCEDURE'", 0xff, 16),
				new ColumnDescriptor("PROCEDURE_CATALOG", "PROCEDURE_CAT", 0xff, 16),
				new ColumnDescriptor("PROCEDURE_SCHEMA", "PROCEDURE_SCHEM", 0xff, 16),
				new ColumnDescriptor("PROCEDURE_NAME", "PROCEDURE_NAME", 0xff, 16)
			};
			nameColumnIndex = 2;
			schemaColumnIndex = 4;
			catalogColumnIndex = 5;
			typeColumnIndex = 15;
			// PARAMETER_MODE and Mode both read COLUMN_TYPE through procedureParameterModeFormula.
			// The result is that the same numeric code yields an IN, OUT or INOUT string in both
			// columns.
			procedureParameterColumns = new ColumnDescriptor[] {
				new ColumnDescriptor("SPECIFIC_CATALOG", "PROCEDURE_CAT", 0xff, 16),
				new ColumnDescriptor("SPECIFIC_SCHEMA", "PROCEDURE_SCHEM", 0xff, 16),
				new ColumnDescriptor("SPECIFIC_NAME", "PROCEDURE_NAME", 0xff, 16),
				new ColumnDescriptor("ORDINAL_POSITION", "ORDINAL_POSITION", 0xff, 16),
				new ColumnDescriptor("PARAMETER_MODE", "COLUMN_TYPE", 0xff, 16, procedureParameterModeFormula),
				new ColumnDescriptor("PARAMETER_NAME", "COLUMN_NAME", 0xff, 16),
				new ColumnDescriptor("DATA_TYPE", "TYPE_NAME", 0xff, 16),
				new ColumnDescriptor("CHARACTER_MAXIMUM_LENGTH", "LENGTH", 0xff, 11),
				new ColumnDescriptor("CHARACTER_SET_NAME", "''", 0xff, 16, unicodeTypeFormula),
				new ColumnDescriptor("NUMERIC_PRECISION", "PRECISION", 0xff, 11, precisionFormula),
				new ColumnDescriptor("NUMERIC_SCALE", "SCALE", 0xff, 11, scaleFormula),
				new ColumnDescriptor("DATETIME_PRECISION", "''", 0xff, 11, precisionDefaultFormula),
				new ColumnDescriptor("ProcedureName", "PROCEDURE_NAME", 0xff, 16),
				new ColumnDescriptor("ParameterName", "COLUMN_NAME", 0xff, 16),
				new ColumnDescriptor("Ordinal", "ORDINAL_POSITION", 0xff, 11),
				new ColumnDescriptor("Mode", "COLUMN_TYPE", 0xff, 16, procedureParameterModeFormula),
				new ColumnDescriptor("DataType", "DATA_TYPE", 0xff, 1001),
				new ColumnDescriptor("ProviderType", "DATA_TYPE", 0xff, 1001),
				new ColumnDescriptor("Description", "REMARKS", 0xff, 16),
				new ColumnDescriptor("PROCEDURE_CATALOG", "PROCEDURE_CAT", 0xff, 16),
				new ColumnDescriptor("PROCEDURE_SCHEMA", "PROCEDURE_SCHEM", 0xff, 16)
			};
			// Constraint and index names are the literal 'PrimaryKeys', so every table's primary
			// key carries the same name. IsUnique and IsPrimary are the constant TRUE.
			primaryKeyColumns = new ColumnDescriptor[] {
				new ColumnDescriptor("CONSTRAINT_NAME", "'PrimaryKeys'", 0xff, 16),
				new ColumnDescriptor("TABLE_CATALOG", "TABLE_CAT", 0xff, 16),
				new ColumnDescriptor("TABLE_SCHEMA", "TABLE_SCHEM", 0xff, 16),
				new ColumnDescriptor("TABLE_NAME", "TABLE_NAME", 0xff, 16),
				new ColumnDescriptor("IndexName", "'PrimaryKeys'", 0xff, 16),
				new ColumnDescriptor("IsUnique", "TRUE", 0xff, 3),
				new ColumnDescriptor("IsPrimary", "TRUE", 0xff, 3),
				new ColumnDescriptor("TableName", "TABLE_NAME", 0xff, 16)
			};
			primaryKeyIndexColumns = new ColumnDescriptor[] {
				new ColumnDescriptor("CONSTRAINT_NAME", "'PrimaryKeys'", 0xff, 16),
				new ColumnDescriptor("TABLE_CATALOG", "TABLE_CAT", 0xff, 16),
				new ColumnDescriptor("TABLE_SCHEMA", "TABLE_SCHEM", 0xff, 16),
				new ColumnDescriptor("TABLE_NAME", "TABLE_NAME", 0xff, 16),
				new ColumnDescriptor("COLUMN_NAME", "COLUMN_NAME", 0xff, 16),
				new ColumnDescriptor("ORDINAL_POSITION", "ORDINAL_POSITION", 0xff, 11),
				new ColumnDescriptor("TableName", "TABLE_NAME", 0xff, 16),
				new ColumnDescriptor("IndexName", "'PrimaryKeys'", 0xff, 16),
				new ColumnDescriptor("ColumnName", "COLUMN_NAME", 0xff, 16),
				new ColumnDescriptor("Ordinal", "ORDINAL_POSITION", 0xff, 11)
			};
			// CONSTRAINT_NAME is taken from REFERENCED_TABLE_NAME, and catalog and schema are
			// empty literals. Two foreign keys from one table to the same referenced table
			// therefore share a constraint name.
			foreignKeyColumns = new ColumnDescriptor[] {
				new ColumnDescriptor("CONSTRAINT_CATALOG", "''", 0xff, 16),
				new ColumnDescriptor("CONSTRAINT_SCHEMA", "''", 0xff, 16),
				new ColumnDescriptor("CONSTRAINT_NAME", "REFERENCED_TABLE_NAME", 0xff, 16),
				new ColumnDescriptor("TABLE_CATALOG", "TABLE_CAT", 0xff, 16),
				new ColumnDescriptor("TABLE_SCHEMA", "TABLE_SCHEM", 0xff, 16),
				new ColumnDescriptor("TABLE_NAME", "TABLE_NAME", 0xff, 16),
				new ColumnDescriptor("CONSTRAINT_TYPE", "'FOREIGN KEY'", 0xff, 16),
				new ColumnDescriptor("IS_DEFERRABLE", "'NO'", 0xff, 16),
				new ColumnDescriptor("INITIALLY_DEFERRED", "'NO'", 0xff, 16),
				new ColumnDescriptor("COLUMN_NAME", "COLUMN_NAME", 0xff, 16),
				new ColumnDescriptor("FOREIGN_KEY_TABLE_NAME", "REFERENCED_TABLE_NAME", 0xff, 16),
				new ColumnDescriptor("FOREIGN_KEY_COLUMN_NAME", "REFERENCED_COLUMN_NAME", 0xff, 16),
				new ColumnDescriptor("TYPE", "'FOREIGN KEY'", 0xff, 16)
			};
			// These descriptors, like restrictionColumns and reservedWordColumns, give only a name
			// and codes with no source text.
			dataSourceInfoColumns = new ColumnDescriptor[] {
				new ColumnDescriptor("CollectionName", 0xff, 16),
				new ColumnDescriptor("NumberOfRestrictions", 0xff, 11),
				new ColumnDescriptor("NumberOfIdentifierParts", 0xff, 11)
			};
			// Built from the key fields, so it relies on the key assignments above having already
			// run.
			restrictionColumns = new ColumnDescriptor[] {
				new ColumnDescriptor(CollectionNameKey, 0xff, 16),
				new ColumnDescriptor(RestrictionNameKey, 0xff, 16),
				new ColumnDescriptor(RestrictionDefaultKey, 0xff, 16),
				new ColumnDescriptor(RestrictionNumberKey, 0xff, 11)
			};
			metaCollectionColumns = new ColumnDescriptor[] {
				new ColumnDescriptor("Name", "NAME", 0xff, 16),
				new ColumnDescriptor("ShortDescription", "SHORT_DESCRIPTION", 0xff, 16),
				new ColumnDescriptor("Type", "TYPE", 0xff, 16),
				new ColumnDescriptor("Values", "VALUES", 0xff, 16),
				new ColumnDescriptor("Default", "DEFAULT", 0xff, 16),
				new ColumnDescriptor("Category", "CATEGORY", 0xff, 16),
				new ColumnDescriptor("Required", "REQUIRED", 0xff, 16)
			};
			reservedWordColumns = new ColumnDescriptor[] { new ColumnDescriptor("ReservedWord", 0xff, 16) };
			dataTypeColumns = new ColumnDescriptor[] {
				new ColumnDescriptor(TypeNameKey, 0xff, 16),
				new ColumnDescriptor(ProviderDbTypeKey, 0xff, 11),
				new ColumnDescriptor(ColumnSizeKey, 0xff, 11),
				new ColumnDescriptor(CreateFormatKey, 0xff, 16),
				new ColumnDescriptor(CreateParametersKey, 0xff, 16),
				new ColumnDescriptor(DataTypeKey, 0xff, 16),
				new ColumnDescriptor(IsAutoIncrementableKey, 0xff, 3),
				new ColumnDescriptor(IsBestMatchKey, 0xff, 3),
				new ColumnDescriptor(IsCaseSensitiveKey, 0xff, 3),
				new ColumnDescriptor(IsConcurrencyTypeKey, 0xff, 3),
				new ColumnDescriptor(IsFixedLengthKey, 0xff, 3),
				new ColumnDescriptor(IsFixedPrecisionScaleKey, 0xff, 3),
				new ColumnDescriptor(IsLiteralSupportedKey, 0xff, 3),
				new ColumnDescriptor(IsLongKey, 0xff, 3),
				new ColumnDescriptor(IsNullableKey, 0xff, 3),
				new ColumnDescriptor(IsSearchableKey, 0xff, 3),
				new ColumnDescriptor(IsSearchableWithLikeKey, 0xff, 3),
				new ColumnDescriptor(IsUnsignedKey, 0xff, 3),
				new ColumnDescriptor(LiteralPrefixKey, 0xff, 16),
				new ColumnDescriptor(LiteralSuffixKey, 0xff, 16),
				new ColumnDescriptor(MaximumScaleKey, 0xff, 11),
				new ColumnDescriptor(MinimumScaleKey, 0xff, 11)
			};
			// Column names come from SchemaCapabilityNames constants. The codes give bool columns
			// for flags, string columns for quotes, prefixes, patterns and names, and int columns
			// for join operators, name length, identifier parts and group-by behavior.
			alternateColumns = new ColumnDescriptor[] {
				new ColumnDescriptor(SchemaCapabilityNames.SupportsAnsi92Sql, 0xff, 3),
				new ColumnDescriptor(SchemaCapabilityNames.SupportsQuotedIdentifierParts, 0xff, 3),
				new ColumnDescriptor(SchemaCapabilityNames.IdentifierOpenQuote, 0xff, 16),
				new ColumnDescriptor(SchemaCapabilityNames.IdentifierCloseQuote, 0xff, 16),
				new ColumnDescriptor(SchemaCapabilityNames.ParameterPrefix, 0xff, 16),
				new ColumnDescriptor(SchemaCapabilityNames.ParameterPrefixInName, 0xff, 3),
				new ColumnDescriptor(SchemaCapabilityNames.SupportsVerifySql, 0xff, 3),
				new ColumnDescriptor(SchemaCapabilityNames.ColumnAliasSupported, 0xff, 3),
				new ColumnDescriptor(SchemaCapabilityNames.TableAliasSupported, 0xff, 3),
				new ColumnDescriptor(SchemaCapabilityNames.TableSupported, 0xff, 3),
				new ColumnDescriptor(SchemaCapabilityNames.UserSupported, 0xff, 3),
				new ColumnDescriptor(SchemaCapabilityNames.SchemaSupported, 0xff, 3),
				new ColumnDescriptor(SchemaCapabilityNames.CatalogSupported, 0xff, 3),
				new ColumnDescriptor(SchemaCapabilityNames.SupportedJoinOperators, 0xff, 11),
				new ColumnDescriptor(SchemaCapabilityNames.ParameterNamePattern, 0xff, 16),
				new ColumnDescriptor(SchemaCapabilityNames.ParameterMarkerFormat, 0xff, 16),
				new ColumnDescriptor(SchemaCapabilityNames.ParameterNameMaxLength, 0xff, 11),
				new ColumnDescriptor(SchemaCapabilityNames.DataSourceProductName, 0xff, 16),
				new ColumnDescriptor(SchemaCapabilityNames.DataSourceProductVersion, 0xff, 16),
				new ColumnDescriptor(SchemaCapabilityNames.NumberOfIdentifierParts, 0xff, 11),
				new ColumnDescriptor(SchemaCapabilityNames.GroupByBehavior, 0xff, 11),
				new ColumnDescriptor(SchemaCapabilityNames.Dialect, 0xff, 16)
			};
			// The List constructor copies the references into a new list. Adding VIEW_NAME
			// therefore extends viewColumnSchemaColumns only, and columnSchemaMappedColumns keeps
			// its original length.
			List<ColumnDescriptor> list = new List<ColumnDescriptor>(columnSchemaMappedColumns);
			list.Add(new ColumnDescriptor("VIEW_NAME", "TABLE_NAME", 0xff, 16));
			viewColumnSchemaColumns = list.ToArray();
		}
		/// <summary>
		/// Returns the same array instance on every call. A caller that writes into it changes what
		/// later callers receive.
		/// </summary>
		internal static Type[] GetSupportedTypes()
		{
			if (supportedTypes == null)
			{
				supportedTypes = new Type[] { 
					typeof(byte), typeof(sbyte), typeof(short), typeof(ushort), typeof(int), typeof(uint), typeof(long), typeof(ulong), typeof(float), typeof(double), typeof(decimal), typeof(DateTime), typeof(Guid), typeof(string), typeof(object), typeof(bool), 
					typeof(TimeSpan)
				 };
			}
			return supportedTypes;
		}
		/// <summary>
		/// Takes object rather than IResultSet because the formulas receive their row source as
		/// object. Anything that is not an IResultSet yields null instead of an exception.
		/// </summary>
		internal static object GetRowValue(object rs, string name, int size)
		{
			if (!(rs is IResultSet))
			{
				return null;
			}
			// The metadata collection is rebuilt on every call. Each formula evaluation pays for a
			// fresh column lookup.
			ColumnInfoCollection columns = new ColumnInfoCollection(((IResultSet)rs).GetMetadata());
			int index = columns.FindColumnIndex(name, null);
			// A negative index means the column is absent from the result set, and the method then
			// returns null.
			if (index > -1)
			{
				// The size argument is passed through unchanged. Both formulas in this file
				// request 0x10.
				return ((IResultSet)rs).GetValue(index, size);
			}
			return null;
		}
		/// <summary>
		/// Builds one table column per metadata entry, named by the column alias. It then copies
		/// every row, converting date, datetime and time values so that they match the column types
		/// chosen by GetClrType.
		/// </summary>
		internal static DataTable ReadDataTable(IResultSet rs, string name)
		{
			DataTable table = new DataTable();
			table.TableName = name;
			ColumnInfo[] metadata = rs.GetMetadata();
			int[] dataTypes = new int[metadata.Length];
			for (int i = 0; i < metadata.Length; i++)
			{
				string columnAlias = metadata[i].GetColumnAlias();
				int dataType = metadata[i].GetDataType();
				dataTypes[i] = dataType;
				// GetClrType throws for a code it does not list, so one unsupported column aborts
				// the whole read. Two metadata entries with the same alias also fail, because
				// DataColumnCollection.Add rejects duplicate names.
				table.Columns.Add(columnAlias, GetClrType(dataType));
			}
			// Equals metadata.Length. Table column j corresponds to metadata entry j, and so to
			// rs.GetValue(j).
			int count = table.Columns.Count;
			object[] values = null;
			object value = null;
			while (rs.Next())
			{
				values = new object[count];
				for (int j = 0; j < count; j++)
				{
					value = rs.GetValue(j);
					// A null value skips conversion entirely. ToDateTime and ToTimeSpan are never
					// handed null.
					if (value == null)
					{
						values[j] = null;
						continue;
					}
					// Codes 5 and 6 both map to DateTime in GetClrType, and 0x11 maps to TimeSpan.
					// Converting these values keeps each cell in line with its column's declared
					// type. For example, a code-6 DateTimeValue becomes a DateTime through
					// ToDateTime.
					switch (dataTypes[j])
					{
						case 5:
						case 6:
							values[j] = ToDateTime(value);
							break;

						case 0x11:
							values[j] = ToTimeSpan(value);
							break;

						default:
							values[j] = value;
							break;
					}
				}
				table.Rows.Add(values);
			}
			return table;
		}
		/// <summary>
		/// Produces one row per ColumnInfo using the fixed column set from columnSchemaBaseColumns,
		/// so the table's shape does not depend on the input.
		/// </summary>
		internal static DataTable BuildColumnSchemaTable(ColumnInfo[] rs, string name)
		{
			DataTable table = new DataTable();
			table.TableName = name;
			// A null array returns a named table with no columns at all, not just an empty one
			// with no rows.
			if (rs == null)
			{
				return table;
			}
			for (int i = 0; i < columnSchemaBaseColumns.Length; i++)
			{
				ColumnDescriptor descriptor = columnSchemaBaseColumns[i];
				string columnName = descriptor.Name;
				// SystemDataType and DataType hold System.Type objects, so their columns are typed
				// as Type. The name check ignores case.
				if (columnName.Equals("SystemDataType", StringComparison.InvariantCultureIgnoreCase) || columnName.Equals("DataType", StringComparison.InvariantCultureIgnoreCase))
				{
					table.Columns.Add(columnName, typeof(Type));
				}
				else
				{
					table.Columns.Add(descriptor.Name, GetClrType(descriptor.Precision));
				}
			}
			// Id is the primary key. Two ColumnInfo entries with the same id make Rows.Add throw a
			// ConstraintException.
			table.PrimaryKey = new DataColumn[] { table.Columns["Id"] };
			for (int j = 0; j < rs.Length; j++)
			{
				DataRow row = table.NewRow();
				ColumnInfo info = rs[j];
				row["Id"] = info.GetId();
				row["ColumnName"] = info.GetColumnAlias();
				row["ColumnOrdinal"] = info.GetOrdinal();
				row["Ordinal"] = info.GetOrdinal();
				row["TableName"] = info.GetTableAlias();
				// Left as an empty string because ColumnInfo exposes no server name.
				row["BaseServerName"] = "";
				row["BaseSchemaName"] = info.GetSchemaName();
				row["BaseCatalogName"] = info.GetCatalogName();
				row["BaseTableName"] = info.GetTableName();
				row["BaseColumnName"] = info.GetColumnName();
				row["IsDBGenerated"] = info.GetIsDbGenerated();
				row["ColumnSize"] = info.GetColumnSize();
				// IsLong, IsRowVersion and IsExpression are fixed at false for every column,
				// whatever the metadata says.
				row["IsLong"] = false;
				row["IsKey"] = info.GetIsKey();
				row["IsRowVersion"] = false;
				// Both type columns receive the CLR type from GetClrType. NonVersionedProviderType
				// and CompactDataType instead hold the raw integer code.
				row["SystemDataType"] = GetClrType(info.GetDataType());
				row["DataType"] = GetClrType(info.GetDataType());
				row["IsNullable"] = info.GetIsNullable();
				row["IsExpression"] = false;
				row["IsHidden"] = info.GetIsHidden();
				row["IsReadOnly"] = info.GetIsReadonly();
				row["Description"] = info.GetDescription();
				row["IsAutoIncrement"] = info.GetIsAutoIncrement();
				row["IsUnique"] = info.GetIsKey();
				row["NonVersionedProviderType"] = info.GetDataType();
				row["AllowDBNull"] = info.GetIsNullable();
				// The extra "ProviderType" info and the plain data type code are both handed to
				// ValueHelper.ToInt32, and the result becomes the ProviderType cell.
				int providerType = ValueHelper.ToInt32(info.GetExtraInfo("ProviderType"), info.GetDataType());
				row["ProviderType"] = providerType;
				row["NumericScale"] = info.GetScale();
				row["NumericPrecision"] = info.GetPrecision();
				row["CompactDataType"] = info.GetDataType();
				row["CompactDataType"] = info.GetDataType();
				// Shifts the ordinal to one-based. A column at ordinal 0 gets ORDINAL_POSITION 1,
				// while ColumnOrdinal and Ordinal stay 0.
				row["ORDINAL_POSITION"] = info.GetOrdinal() + 1;
				row["TABLE_NAME"] = info.GetTableAlias();
				row["COLUMN_NAME"] = info.GetColumnAlias();
				table.Rows.Add(row);
			}
			return table;
		}
		/// <summary>
		/// Maps the integer type codes used throughout this class to CLR types. Both 5 and 6 give
		/// DateTime, and -1 gives object. Any code not listed throws a SystemException, so callers
		/// must pass only listed codes.
		/// </summary>
		public static Type GetClrType(int dataType)
		{
			switch (dataType)
			{
				case 0x11:
					return typeof(TimeSpan);

				case 3:
					return typeof(bool);

				case 10:
					return typeof(short);

				case 11:
					return typeof(int);

				case 12:
					return typeof(long);

				case 15:
					return typeof(float);

				case 8:
					return typeof(double);

				case 2:
					return typeof(byte);

				case 7:
					return typeof(decimal);

				case 6:
					return typeof(DateTime);

				case 16:
					return typeof(string);

				case 1:
					return typeof(byte[]);

				case 5:
					return typeof(DateTime);

				case 0x3e9:
					return typeof(Type);

				case -1:
					return typeof(object);
			}
			throw new SystemException(ErrorFactory3.Format("Invalid data type"));
		}
		/// <summary>
		/// Returns {precision, column size, scale}. With no size, precision and size come from the
		/// per-type defaults. With an explicit size, that value is the precision and
		/// AdjustPrecision derives the size. Scale comes from the argument or from GetDefaultScale,
		/// capped at the size. Example: (11, null, null) gives precision 11, size 10 and scale 0.
		/// (7, "18", "4") gives {18, 18, 4}. (11, "10", null) gives {10, 9, 0}.
		/// </summary>
		public static int[] GetColumnDimensions(int datatype, string size, string scale)
		{
			int num;
			int num2;
			int num3;
			if ((size == null) || (size.Length <= 0))
			{
				// A null or empty size both take this branch. For decimal (7) the default
				// precision is 38, and GetColumnSize returns it unchanged, giving {38, 38, 6} when
				// no scale is given either.
				num = GetNumericPrecision(datatype);
				num2 = GetColumnSize(datatype, num);
			}
			else
			{
				num = SqlUtilities.ParseInt(size);
				num2 = AdjustPrecision(datatype, num);
			}
			if ((scale != null) && (scale.Length > 0))
			{
				num3 = SqlUtilities.ParseInt(scale);
			}
			else
			{
				num3 = GetDefaultScale(datatype);
			}
			// Scale never exceeds the column size. For example, (3, "1", "5") yields size 1, so
			// scale 5 is cut to 1.
			num3 = Math.Min(num2, num3);
			return new int[] { num, num2, num3 };
		}
		/// <summary>
		/// Default precision per type code. Codes 0x10 and any unlisted code both return 2000.
		/// </summary>
		public static int GetNumericPrecision(int datatype)
		{
			switch (datatype)
			{
				case 11:
					return 11;

				case 10:
					return 6;

				case 12:
					return 20;

				case 8:
					return 22;

				case 7:
					return 38;

				case 3:
					return 1;

				case 5:
					return 10;

				case 0x11:
					return 16;

				case 6:
					return 0x10;

				case 0x10:
					return 2000;
			}
			return 2000;
		}
		/// <summary>
		/// Default column size per type code. Only decimal (7) uses p and echoes it back. Every
		/// other listed code returns a fixed value, and unlisted codes fall back to 0xff.
		/// </summary>
		public static int GetColumnSize(int datatype, int p)
		{
			switch (datatype)
			{
				case 11:
					return 10;

				case 10:
					return 5;

				case 12:
					return 0x13;

				case 8:
					return 15;

				case 7:
					return p;

				case 3:
					return 1;

				case 5:
					return 10;

				case 0x11:
					return 0x10;

				case 6:
					return 8;

				case 0x10:
					return 0xff;
			}
			return 0xff;
		}
		/// <summary>
		/// Reduces the given value by one for codes 10, 11 and 12, which GetClrType maps to short,
		/// int and long. For example, (12, 20) returns 19. All other codes return max unchanged.
		/// </summary>
		public static int AdjustPrecision(int datatype, int max)
		{
			switch (datatype)
			{
				case 10:
				case 11:
				case 12:
					return (max - 1);
			}
			return max;
		}
		/// <summary>
		/// Decimal (7) defaults to scale 6 and time (0x11) to 7. Every other code, listed or not,
		/// gives 0.
		/// </summary>
		public static int GetDefaultScale(int datatype)
		{
			switch (datatype)
			{
				case 3:
				case 5:
				case 6:
				case 8:
				case 10:
				case 11:
				case 12:
					return 0;

				case 7:
					return 6;

				case 0x11:
					return 7;
			}
			return 0;
		}
		/// <summary>
		/// Maps a type code to a SQL type name. Codes not listed here, such as -1 and 0x3e9, return
		/// the caller's raw name unchanged.
		/// </summary>
		public static string GetSqlTypeName(int datatype, string raw)
	    {
			switch (datatype)
			{
				case 12:
					return "bigint";

				case 1:
					return "binary";

				case 3:
					return "bool";

				case 2:
					return "tinyint";

				case 5:
					return "date";

				case 7:
					return "decimal";

				case 8:
					return "real";

				case 11:
					return "int";

				case 15:
					return "float";

				case 10:
					return "smallint";

				case 0x11:
					return "time";

				case 6:
					return "datetime";

				case 0x10:
					return "varchar";
			}
			return raw;
		}
		/// <summary>
		/// A DateTimeValue is unwrapped. Any other object is unboxed as DateTime, which throws
		/// InvalidCastException if it is some other type.
		/// </summary>
		public static DateTime ToDateTime(object val)
		{
			if (val is DateTimeValue)
			{
				DateTime ret = ((DateTimeValue)val).getValue();
				// Only an Unspecified kind is relabelled as Local, and the clock value itself is
				// not shifted. Utc and Local values pass through as they are.
				if (ret.Kind == DateTimeKind.Unspecified)
				{
					ret = DateTime.SpecifyKind(ret, DateTimeKind.Local);
				}
				return ret;
			}
			return (DateTime)val;
		}
		/// <summary>
		/// A DateTimeValue becomes a TimeSpan holding its full tick count, so the date part counts
		/// as well as the time of day. Any other object is unboxed as TimeSpan.
		/// </summary>
		public static TimeSpan ToTimeSpan(object val)
		{
			if (val is DateTimeValue)
			{
				DateTimeValue dateTimeValue = (DateTimeValue)val;
				return new TimeSpan(dateTimeValue.getValue().Ticks);
			}
			return (TimeSpan)val;
		}
	}
	/// <summary>
	/// Computes a parameter direction string from the numeric COLUMN_TYPE of a procedure-parameter
	/// result set.
	/// </summary>
	internal sealed class ProcedureParameterModeFormula : IFormula
	{
		public object Evaluate(object obj)
		{
			// Reads COLUMN_TYPE as a string and converts it to an integer, with -1 as the second
			// argument. A value of -1 matches no case below, so it ends at "IN".
			int mode = ValueHelper.ToInt32((string)SchemaDefinitions.GetRowValue(obj, "COLUMN_TYPE", 0x10), -1);
			// Codes 0 and 2 give "INOUT", 1 gives "IN", and 3, 4 and 5 give "OUT". Any other code
			// also yields "IN".
			switch (mode)
			{
				case 0:
					return "INOUT";

				case 1:
					return "IN";

				case 2:
					return "INOUT";

				case 3:
				case 4:
				case 5:
					return "OUT";
			}
			return "IN";
		}
		/// <summary>
		/// Returns null: the result comes only from Evaluate, with no formula column or function
		/// attached.
		/// </summary>
		public SqlFormulaColumn GetColumn()
		{
			return null;
		}
		public IFunction GetFunction()
		{
			return null;
		}
	}
	/// <summary>
	/// Computes the reported table type from the TABLE_TYPE column of the row source.
	/// </summary>
	internal sealed class TableTypeFormula : IFormula
	{
		public object Evaluate(object obj)
		{
			string o = (string)SchemaDefinitions.GetRowValue(obj, "TABLE_TYPE", 0x10);
			// The match goes through ValueHelper.EqualsIgnorechar. Only a match becomes "BASE
			// TABLE". Any other value, including the null GetRowValue returns when the column is
			// missing, is returned unchanged.
			if (ValueHelper.EqualsIgnorechar(o, "TABLE"))
			{
				return "BASE TABLE";
			}
			return o;
		}
		public SqlFormulaColumn GetColumn()
		{
			return null;
		}
		public IFunction GetFunction()
		{
			return null;
		}
	}
}
