using DataProvider;


namespace EvdeFen.Sql
{
	public sealed class ColumnInfo
	{
		public readonly int _ordinal;
		public readonly string _id;
		public readonly string _catalogName;
		public readonly string _schemaName;
		public readonly string _tableName;
		public readonly string _tableAlias;
		public readonly string _columnName;
		public readonly string _columnAlias;
		public readonly int _dataType;
		public readonly int _columnSize;
		public readonly int _precision;
		public readonly int _scale;
		public readonly string _dataTypeName;
		public readonly bool _isDbGenerated;
		public readonly bool _isOwnedByDB;
		public readonly bool _isHidden;
		public readonly bool _isNullable;
		public readonly bool _isReadonly;
		public readonly bool _isKey;
		public readonly bool _isAutoIncrement;
		public readonly string _description;
		public readonly string _reference;
		public readonly HeaderCollection _extraInfo;

		public ColumnInfo(int ordinal, string id, string catalogName, string schemaName, string tableName, string tableAlias, string columnName, string columnAlias, int dataType, int columnSize, int precision, int scale, string dataTypeName, bool isDbGenerated, bool isOwnedByDB, bool isHidden, bool isNullable, bool isReadonly, bool isKey, bool isAutoIncrement, string description, string reference, HeaderCollection extraInfo)
		{
			_ordinal = ordinal;
			_id = id;
			_catalogName = catalogName;
			_schemaName = schemaName;
			_tableName = tableName;
			_tableAlias = tableAlias;
			_columnName = columnName;
			_columnAlias = columnAlias;
			_dataType = dataType;
			_columnSize = columnSize;
			_precision = precision;
			_scale = scale;
			_dataTypeName = dataTypeName;
			_isDbGenerated = isDbGenerated;
			_isOwnedByDB = isOwnedByDB;
			_isHidden = isHidden;
			_isNullable = isNullable;
			_isReadonly = isReadonly;
			_isKey = isKey;
			_isAutoIncrement = isAutoIncrement;
			_description = description;
			_reference = reference;
			_extraInfo = new HeaderCollection();
			CopyExtraInfo(extraInfo, _extraInfo);
		}

		public ColumnInfo(int ordinal, string id, string catalogName, string schemaName, string tableName, string columnName, int dataType, int columnSize, int precision, int scale, string dataTypeName, bool isDbGenerated, bool isOwnedByDB, bool isHidden, bool isNullable, bool isReadonly, bool isKey, bool isAutoIncrement, string description, string reference, HeaderCollection extraInfo)
			: this(ordinal, id, catalogName, schemaName, tableName, tableName, columnName, columnName, dataType, columnSize, precision, scale, dataTypeName, isDbGenerated, isOwnedByDB, isHidden, isNullable, isReadonly, isKey, isAutoIncrement, description, reference, extraInfo)
		{
		}

		public ColumnInfo(string columnName, string columnAlias, int dataType, int columnSize)
			: this(-1, columnAlias, null, null, null, null, columnName, columnAlias, dataType, columnSize, columnSize, 0, SchemaDefinitions.GetSqlTypeName(dataType, null), false, false, false, true, false, false, false, null, null, null)
		{
		}

		public ColumnInfo(string columnName, string columnAlias) : this(columnName, columnAlias, 16, 255)
		{
		}

		public ColumnInfo(string columnName, int dataType, int columnSize) : this(columnName, columnName, dataType, columnSize)
		{
		}

		public ColumnInfo(int ordinal, string tableName, string tableAlias, string columnName, string columnAlias, ColumnInfo c)
			: this(ordinal, c._id, c._catalogName, c._schemaName, tableName, tableAlias, columnName, columnAlias, c._dataType, c._columnSize, c._precision, c._scale, c._dataTypeName, c._isDbGenerated, c._isOwnedByDB, c._isHidden, c._isNullable, c._isReadonly, c._isKey, c._isAutoIncrement, c._description, c._reference, c._extraInfo)
		{
		}

		public ColumnInfo(int ordinal, ColumnInfo c) : this(ordinal, c._tableName, c._tableAlias, c._columnName, c._columnAlias, c)
		{
		}

		public ColumnInfo(ColumnInfo c, HeaderCollection extraInfo) : this(c._ordinal, c)
		{
			CopyExtraInfo(extraInfo, _extraInfo);
		}

		private static void CopyExtraInfo(HeaderCollection from, HeaderCollection to)
		{
			if (from == null)
				return;
			NodeEnumerator keys = from.GetKeys();
			while (keys.MoveNext())
			{
				string key = (string)keys.GetCurrent();
				to.Put(key.ToUpper(), from.Get(key));
			}
		}

		public int GetOrdinal() { return _ordinal; }
		public string GetId() { return _id; }
		public string GetCatalogName() { return _catalogName; }
		public string GetSchemaName() { return _schemaName; }
		public string GetTableName() { return _tableName; }
		public string GetTableAlias() { return _tableAlias; }
		public string GetColumnName() { return _columnName; }
		public string GetColumnAlias() { return _columnAlias; }
		public int GetDataType() { return _dataType; }
		public int GetColumnSize() { return _columnSize; }
		public int GetPrecision() { return _precision; }
		public int GetScale() { return _scale; }
		public string GetDataTypeName() { return _dataTypeName; }
		public bool GetIsDbGenerated() { return _isDbGenerated; }
		public bool GetIsOwnedByDB() { return _isOwnedByDB; }
		public bool GetIsHidden() { return _isHidden; }
		public bool GetIsNullable() { return _isNullable; }
		public bool GetIsReadonly() { return _isReadonly; }
		public bool GetIsKey() { return _isKey; }
		public bool GetIsAutoIncrement() { return _isAutoIncrement; }
		public string GetDescription() { return _description; }
		public string GetReference() { return _reference; }

		public HeaderCollection GetExtraInfo()
		{
			HeaderCollection copy = new HeaderCollection();
			CopyExtraInfo(_extraInfo, copy);
			return copy;
		}

		public string GetExtraInfo(string infoName)
		{
			if (infoName != null && _extraInfo.ContainsKey(infoName.ToUpper()))
				return (string)_extraInfo.Get(infoName.ToUpper());
			return null;
		}

		public string[] ListExtraInfoNames()
		{
			ExpressionList<string> names = new ExpressionList<string>();
			NodeEnumerator keys = _extraInfo.GetKeys();
			while (keys.MoveNext())
				names.Add((string)keys.GetCurrent());
			return names.ToTypedArray(typeof(string));
		}

		public ColumnInfo Clone()
		{
			return new ColumnInfo(_ordinal, this);
		}
	}
}
