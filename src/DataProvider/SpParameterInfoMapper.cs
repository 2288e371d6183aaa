/*
 * Converts SpParameterInfo objects, which describe stored procedure parameters, to and from
 * 15-value records. The descriptors fix ordinals 0 to 14, AllFields lists them in that order, and
 * ToRecord appends values in the same sequence. This lets FromRecord read each value back by
 * ordinal from the session's current row. Numeric and flag fields are parsed from text with
 * defaults, and the extra-info collection is round-tripped as XML.
 */
using System;
using CData;
using EvdeFen.Sql;
namespace DataProvider
{
	internal class SpParameterInfoMapper : RecordMapper
	{
		/// <summary>
		/// Ordinals must stay contiguous and match both the AllFields order and the ToRecord
		/// sequence. Here IsNullable comes after Scale and before DataTypeName, which differs from
		/// the order used by ColumnInfoMapper.
		/// </summary>
		public static FieldDescriptor OrdinalField = new FieldDescriptor("Ordinal", 0);
		public static FieldDescriptor IdField = new FieldDescriptor("Id", 1);
		public static FieldDescriptor CatalogNameField = new FieldDescriptor("CatalogName", 2);
		public static FieldDescriptor SchemaNameField = new FieldDescriptor("SchemaName", 3);
		public static FieldDescriptor ProcedureNameField = new FieldDescriptor("ProcedureName", 4);
		public static FieldDescriptor ParameterNameField = new FieldDescriptor("ParameterName", 5);
		public static FieldDescriptor ParamTypeField = new FieldDescriptor("ParamType", 6);
		public static FieldDescriptor DataTypeField = new FieldDescriptor("DataType", 7);
		public static FieldDescriptor ColumnSizeField = new FieldDescriptor("ColumnSize", 8);
		public static FieldDescriptor PrecisionField = new FieldDescriptor("Precision", 9);
		public static FieldDescriptor ScaleField = new FieldDescriptor("Scale", 10);
		public static FieldDescriptor IsNullableField = new FieldDescriptor("IsNullable", 11);
		public static FieldDescriptor DataTypeNameField = new FieldDescriptor("DataTypeName", 12);
		public static FieldDescriptor DescriptionField = new FieldDescriptor("Description", 13);
		public static FieldDescriptor ExtraInfoField = new FieldDescriptor("ExtraInfo", 14, "string", 65535);
		public static FieldDescriptor[] AllFields = new FieldDescriptor[]{OrdinalField, IdField, CatalogNameField, SchemaNameField, ProcedureNameField, ParameterNameField, ParamTypeField, DataTypeField, ColumnSizeField, PrecisionField, ScaleField, IsNullableField, DataTypeNameField, DescriptionField, ExtraInfoField};
		public override FieldDescriptor[] GetFields()
		{
			return AllFields;
		}
		public override NodeList ToRecord(object item)
		{
			// The cast throws InvalidCastException if item is not a SpParameterInfo.
			SpParameterInfo parameter = (SpParameterInfo) item;
			NodeList values = new NodeList();
			values.Add(parameter.GetOrdinal());
			values.Add(parameter.GetId());
			values.Add(parameter.GetCatalogName());
			values.Add(parameter.GetSchemaName());
			values.Add(parameter.GetProcedureName());
			values.Add(parameter.GetParameterName());
			values.Add(parameter.GetParamType());
			values.Add(parameter.GetDataType());
			values.Add(parameter.GetColumnSize());
			values.Add(parameter.GetPrecision());
			values.Add(parameter.GetScale());
			values.Add(parameter.GetIsNullable());
			values.Add(parameter.GetDataTypeName());
			values.Add(parameter.GetDescription());
			values.Add(SerializeExtraInfo(parameter.GetExtraInfo()));
			return values;
		}
		public override object FromRecord(DatabaseSession session)
		{
			// Ordinal and ParamType default to 0 when absent. Both are parsed from string values.
			int ordinal = ReadInt(session, SpParameterInfoMapper.OrdinalField.Ordinal, 0);
			String id = ReadString(session, SpParameterInfoMapper.IdField.Ordinal, null);
			String catalogName = ReadString(session, SpParameterInfoMapper.CatalogNameField.Ordinal, null);
			String schemaName = ReadString(session, SpParameterInfoMapper.SchemaNameField.Ordinal, null);
			String procedureName = ReadString(session, SpParameterInfoMapper.ProcedureNameField.Ordinal, null);
			String parameterName = ReadString(session, SpParameterInfoMapper.ParameterNameField.Ordinal, null);
			int paramType = ReadInt(session, SpParameterInfoMapper.ParamTypeField.Ordinal, 0);
			// Missing type details fall back to data type 16, size 255, precision 255 and scale 0,
			// the same defaults ColumnInfoMapper uses.
			int dataType = ReadInt(session, SpParameterInfoMapper.DataTypeField.Ordinal, 16);
			int columnSize = ReadInt(session, SpParameterInfoMapper.ColumnSizeField.Ordinal, 255);
			int precision = ReadInt(session, SpParameterInfoMapper.PrecisionField.Ordinal, 255);
			int scale = ReadInt(session, SpParameterInfoMapper.ScaleField.Ordinal, 0);
			// A parameter counts as nullable unless the row holds a value that parses otherwise.
			bool isNullable = ReadBool(session, SpParameterInfoMapper.IsNullableField.Ordinal, true);
			String dataTypeName = ReadString(session, SpParameterInfoMapper.DataTypeNameField.Ordinal, null);
			String description = ReadString(session, SpParameterInfoMapper.DescriptionField.Ordinal, null);
			// Empty or absent XML gives a null collection. When names repeat, InfoXmlWriter keeps
			// the first value.
			HeaderCollection extraInfo = ParseExtraInfo(ReadString(session, SpParameterInfoMapper.ExtraInfoField.Ordinal, null));
			
			// The constructor arguments follow the record order exactly, so a reordered field must
			// also be moved here.
			SpParameterInfo result = new SpParameterInfo(ordinal, id, catalogName, schemaName, procedureName, parameterName, paramType, dataType, columnSize, precision, scale, isNullable, dataTypeName, description, extraInfo);
			
			return result;
		}
	}
}
