/*
 * Converts SpInfo stored procedure descriptions to and from six-value records. The static
 * descriptors give ordinals 0 to 5, and AllFields lists them in that order. ToRecord appends
 * values in the same sequence, and FromRecord reads each back by ordinal from the session's
 * current row. The extra-info XML string is turned back into a collection on the way in.
 */
using System;
using CData;
using EvdeFen.Sql;
namespace DataProvider
{
	internal class SpInfoMapper : RecordMapper
	{
		public static FieldDescriptor CatalogNameField = new FieldDescriptor("CatalogName", 0);
		public static FieldDescriptor SchemaNameField = new FieldDescriptor("SchemaName", 1);
		public static FieldDescriptor ProcedureNameField = new FieldDescriptor("ProcedureName", 2);
		public static FieldDescriptor ProcedureTypeField = new FieldDescriptor("ProcedureType", 3);
		public static FieldDescriptor DescriptionField = new FieldDescriptor("Description", 4);
		/// <summary>
		/// Only the extra-info field is widened to a 65535 size; the other fields keep the 2000
		/// default.
		/// </summary>
		public static FieldDescriptor ExtraInfoField = new FieldDescriptor("ExtraInfo", 5, "string", 65535);
		public static FieldDescriptor[] AllFields = new FieldDescriptor[]{CatalogNameField, SchemaNameField, ProcedureNameField, ProcedureTypeField, DescriptionField, ExtraInfoField};
		public override FieldDescriptor[] GetFields()
		{
			return AllFields;
		}
		public override NodeList ToRecord(object item)
		{
			SpInfo procedure = (SpInfo) item;
			NodeList values = new NodeList();
			values.Add(procedure.GetCatalogName());
			values.Add(procedure.GetSchemaName());
			values.Add(procedure.GetProcedureName());
			values.Add(procedure.GetProcedureType());
			values.Add(procedure.GetDescription());
			// A null collection is written as a null value, and ParseExtraInfo in FromRecord turns
			// that back into null.
			values.Add(SerializeExtraInfo(procedure.GetExtraInfo()));
			return values;
		}
		public override object FromRecord(DatabaseSession session)
		{
			// Every field here is read as text that defaults to null when the value is null or
			// DBNull. ProcedureType is kept as a string, not parsed as a number.
			String catalogName = ReadString(session, SpInfoMapper.CatalogNameField.Ordinal, null);
			String schemaName = ReadString(session, SpInfoMapper.SchemaNameField.Ordinal, null);
			String procedureName = ReadString(session, SpInfoMapper.ProcedureNameField.Ordinal, null);
			String procedureType = ReadString(session, SpInfoMapper.ProcedureTypeField.Ordinal, null);
			String description = ReadString(session, SpInfoMapper.DescriptionField.Ordinal, null);
			HeaderCollection extraInfo = ParseExtraInfo(ReadString(session, SpInfoMapper.ExtraInfoField.Ordinal, null));
			
			SpInfo result = new SpInfo(catalogName, schemaName, procedureName, procedureType, description, extraInfo);
			
			return result;
		}
	}
}
