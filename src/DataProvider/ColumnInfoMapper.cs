/*
 * Converts ColumnInfo objects to and from flat records of 23 values for storage. Each static
 * FieldDescriptor fixes a field's name and ordinal position, and GetFields exposes them through
 * AllFields. ToRecord appends the values in that same order. FromRecord reads each value back by
 * ordinal from the current row of a DatabaseSession, using the typed helpers inherited from
 * RecordMapper. Missing values fall back to per-field defaults, and the extra-info collection
 * travels as a single XML string.
 */
using System;
using CData;
using EvdeFen.Sql;
namespace DataProvider
{
	internal class ColumnInfoMapper : RecordMapper
	{
		/// <summary>
		/// Ordinals run from 0 to 22 with no gaps. A field's ordinal, its slot in AllFields and its
		/// position in ToRecord must agree, because FromRecord reads by ordinal what ToRecord wrote
		/// by position.
		/// </summary>
		public static FieldDescriptor OrdinalField = new FieldDescriptor("Ordinal", 0);
		public static FieldDescriptor IdField = new FieldDescriptor("Id", 1);
		public static FieldDescriptor CatalogNameField = new FieldDescriptor("CatalogName", 2);
		public static FieldDescriptor SchemaNameField = new FieldDescriptor("SchemaName", 3);
		public static FieldDescriptor TableNameField = new FieldDescriptor("TableName", 4);
		public static FieldDescriptor TableAliasField = new FieldDescriptor("TableAlias", 5);
		public static FieldDescriptor ColumnNameField = new FieldDescriptor("ColumnName", 6);
		public static FieldDescriptor ColumnAliasField = new FieldDescriptor("ColumnAlias", 7);
		public static FieldDescriptor DataTypeField = new FieldDescriptor("DataType", 8);
		public static FieldDescriptor ColumnSizeField = new FieldDescriptor("ColumnSize", 9);
		public static FieldDescriptor PrecisionField = new FieldDescriptor("Precision", 10);
		public static FieldDescriptor ScaleField = new FieldDescriptor("Scale", 11);
		public static FieldDescriptor DataTypeNameField = new FieldDescriptor("DataTypeName", 12);
		public static FieldDescriptor IsDbGeneratedField = new FieldDescriptor("IsDbGenerated", 13);
		public static FieldDescriptor IsOwnedByDbField = new FieldDescriptor("IsOwnedByDB", 14);
		public static FieldDescriptor IsHiddenField = new FieldDescriptor("IsHidden", 15);
		public static FieldDescriptor IsNullableField = new FieldDescriptor("IsNullable", 16);
		public static FieldDescriptor IsReadonlyField = new FieldDescriptor("IsReadonly", 17);
		public static FieldDescriptor IsKeyField = new FieldDescriptor("IsKey", 18);
		public static FieldDescriptor IsAutoIncrementField = new FieldDescriptor("IsAutoIncrement", 19);
		public static FieldDescriptor DescriptionField = new FieldDescriptor("Description", 20);
		public static FieldDescriptor ReferenceField = new FieldDescriptor("Reference", 21);
		/// <summary>
		/// ExtraInfo alone uses the four-argument constructor with a 65535 size, which leaves room
		/// for the whole serialized collection. Every other field keeps the "string" type and the
		/// 2000 size.
		/// </summary>
		public static FieldDescriptor ExtraInfoField = new FieldDescriptor("ExtraInfo", 22, "string", 65535);
		/// <summary>
		/// The order of this array is the column order of the record. To add a field, append it
		/// here with the next ordinal, and add its value at the same point in both ToRecord and
		/// FromRecord.
		/// </summary>
		public static FieldDescriptor[] AllFields = new FieldDescriptor[]{OrdinalField, IdField, CatalogNameField, SchemaNameField, TableNameField, TableAliasField, ColumnNameField, ColumnAliasField, DataTypeField, ColumnSizeField, PrecisionField, ScaleField, DataTypeNameField, IsDbGeneratedField, IsOwnedByDbField, IsHiddenField, IsNullableField, IsReadonlyField, IsKeyField, IsAutoIncrementField, DescriptionField, ReferenceField, ExtraInfoField};
		public override FieldDescriptor[] GetFields()
		{
			return AllFields;
		}
		public override NodeList ToRecord(object item)
		{
			// The cast throws InvalidCastException if item is not a ColumnInfo. A null item passes
			// the cast but fails at the first getter call.
			ColumnInfo column = (ColumnInfo) item;
			NodeList values = new NodeList();
			values.Add(column.GetOrdinal());
			values.Add(column.GetId());
			values.Add(column.GetCatalogName());
			values.Add(column.GetSchemaName());
			values.Add(column.GetTableName());
			values.Add(column.GetTableAlias());
			values.Add(column.GetColumnName());
			values.Add(column.GetColumnAlias());
			values.Add(column.GetDataType());
			values.Add(column.GetColumnSize());
			values.Add(column.GetPrecision());
			values.Add(column.GetScale());
			values.Add(column.GetDataTypeName());
			values.Add(column.GetIsDbGenerated());
			values.Add(column.GetIsOwnedByDB());
			values.Add(column.GetIsHidden());
			values.Add(column.GetIsNullable());
			values.Add(column.GetIsReadonly());
			values.Add(column.GetIsKey());
			values.Add(column.GetIsAutoIncrement());
			values.Add(column.GetDescription());
			values.Add(column.GetReference());
			// The collection is stored as XML text. A null collection becomes a null value, which
			// FromRecord reads back as null.
			values.Add(SerializeExtraInfo(column.GetExtraInfo()));
			return values;
		}
		public override object FromRecord(DatabaseSession session)
		{
			// Each read turns a null or DBNull value into the given default. A present value is
			// treated as text, so a row column holding any other type makes the helper's string
			// cast throw.
			int ordinal = ReadInt(session, OrdinalField.Ordinal, 0);
			String id = ReadString(session, IdField.Ordinal, null);
			String catalogName = ReadString(session, CatalogNameField.Ordinal, null);
			String schemaName = ReadString(session, SchemaNameField.Ordinal, null);
			String tableName = ReadString(session, TableNameField.Ordinal, null);
			String tableAlias = ReadString(session, TableAliasField.Ordinal, null);
			String columnName = ReadString(session, ColumnNameField.Ordinal, null);
			String columnAlias = ReadString(session, ColumnAliasField.Ordinal, null);
			// When type information is absent, the defaults are data type 16, column size 255,
			// precision 255 and scale 0.
			int dataType = ReadInt(session, DataTypeField.Ordinal, 16);
			int columnSize = ReadInt(session, ColumnSizeField.Ordinal, 255);
			int precision = ReadInt(session, PrecisionField.Ordinal, 255);
			int scale = ReadInt(session, ScaleField.Ordinal, 0);
			String dataTypeName = ReadString(session, DataTypeNameField.Ordinal, null);
			bool isDbGenerated = ReadBool(session, IsDbGeneratedField.Ordinal, false);
			bool isOwnedByDb = ReadBool(session, IsOwnedByDbField.Ordinal, false);
			bool isHidden = ReadBool(session, IsHiddenField.Ordinal, false);
			// IsNullable is the one flag that defaults to true. Every other flag in this record
			// defaults to false.
			bool isNullable = ReadBool(session, IsNullableField.Ordinal, true);
			bool isReadonly = ReadBool(session, IsReadonlyField.Ordinal, false);
			bool isKey = ReadBool(session, IsKeyField.Ordinal, false);
			bool isAutoIncrement = ReadBool(session, IsAutoIncrementField.Ordinal, false);
			String description = ReadString(session, DescriptionField.Ordinal, null);
			String reference = ReadString(session, ReferenceField.Ordinal, null);
			// An empty or missing extra-info string yields a null collection, not an empty one.
			HeaderCollection extraInfo = ParseExtraInfo(ReadString(session, ExtraInfoField.Ordinal, null));
			
			ColumnInfo result = new ColumnInfo(ordinal, id, catalogName, schemaName, tableName, tableAlias, columnName, columnAlias, dataType, columnSize, precision, scale, dataTypeName, isDbGenerated, isOwnedByDb, isHidden, isNullable, isReadonly, isKey, isAutoIncrement, description, reference, extraInfo);
			
			return result;
		}
	}
}
