/*
 * Converts TableInfo objects to and from eight-value records. The descriptors fix ordinals 0 to 7,
 * and both AllFields and ToRecord follow that order. FromRecord reads each value back by ordinal
 * from the session's current row, uses null or false for missing values, and parses the extra-info
 * XML into a collection.
 */
using System;
using CData;
using EvdeFen.Sql;
namespace DataProvider
{
	internal class TableInfoMapper : RecordMapper
	{
		public static FieldDescriptor CatalogNameField = new FieldDescriptor("CatalogName", 0);
		public static FieldDescriptor SchemaNameField = new FieldDescriptor("SchemaName", 1);
		public static FieldDescriptor TableNameField = new FieldDescriptor("TableName", 2);
		public static FieldDescriptor TableTypeField = new FieldDescriptor("TableType", 3);
		/// <summary>
		/// Properties and Remark are plain text fields with the 2000 default size; only ExtraInfo
		/// is widened to 65535.
		/// </summary>
		public static FieldDescriptor PropertiesField = new FieldDescriptor("Properties", 4);
		public static FieldDescriptor RemarkField = new FieldDescriptor("Remark", 5);
		public static FieldDescriptor IsHiddenField = new FieldDescriptor("IsHidden", 6);
		public static FieldDescriptor ExtraInfoField = new FieldDescriptor("ExtraInfo", 7, "string", 65535);
		public static FieldDescriptor[] AllFields = new FieldDescriptor[]{CatalogNameField, SchemaNameField, TableNameField, TableTypeField, PropertiesField, RemarkField, IsHiddenField, ExtraInfoField};
		public override FieldDescriptor[] GetFields()
		{
			return AllFields;
		}
		public override NodeList ToRecord(object item)
		{
			// The cast throws InvalidCastException if item is not a TableInfo.
			TableInfo table = (TableInfo) item;
			NodeList values = new NodeList();
			values.Add(table.GetCatalogName());
			values.Add(table.GetSchemaName());
			values.Add(table.GetTableName());
			values.Add(table.GetTableType());
			values.Add(table.GetProperties());
			values.Add(table.GetRemark());
			values.Add(table.GetIsHidden());
			values.Add(SerializeExtraInfo(table.GetExtraInfo()));
			return values;
		}
		public override object FromRecord(DatabaseSession session)
		{
			String catalogName = ReadString(session, CatalogNameField.Ordinal, null);
			String schemaName = ReadString(session, SchemaNameField.Ordinal, null);
			String tableName = ReadString(session, TableNameField.Ordinal, null);
			String tableType = ReadString(session, TableTypeField.Ordinal, null);
			String properties = ReadString(session, PropertiesField.Ordinal, null);
			String remark = ReadString(session, RemarkField.Ordinal, null);
			// IsHidden is the only value here that is not kept as text. A missing value means not
			// hidden, and a present value must be a string for the cast in ReadBool.
			bool isHidden = ReadBool(session, IsHiddenField.Ordinal, false);
			// Missing or empty XML leaves the extra-info collection null.
			HeaderCollection extraInfo = ParseExtraInfo(ReadString(session, ExtraInfoField.Ordinal, null));
			
			TableInfo result = new TableInfo(catalogName, schemaName, tableName, tableType, properties, remark, isHidden, extraInfo);
			
			return result;
		}
	}
}
