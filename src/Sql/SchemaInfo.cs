/*
 * Holds a catalog name and schema name that cannot be changed. Clone returns a new instance
 * holding the same two strings.
 */
namespace EvdeFen.Sql
{
	public sealed class SchemaInfo
	{
		public readonly string _catalogName;
		public readonly string _schemaName;

		public SchemaInfo(string catalogName, string schemaName)
		{
			_catalogName = catalogName;
			_schemaName = schemaName;
		}

		public string GetCatalogName()
		{
			return _catalogName;
		}

		public string GetSchemaName()
		{
			return _schemaName;
		}

		public SchemaInfo Clone()
		{
			return new SchemaInfo(_catalogName, _schemaName);
		}
	}
}
