/*
 * Describes a table by catalog, schema, name, type, properties, remark and a hidden flag, plus
 * extra named values. The constructor copies the extra values into a collection it owns, under
 * upper-cased keys. Name lookups upper-case the requested name before searching, so the case of
 * the name does not matter. Clone rebuilds through the constructor, so the clone holds a separate
 * collection.
 */
using DataProvider;


namespace EvdeFen.Sql
{
	public sealed class TableInfo
	{
		public readonly string _catalogName;
		public readonly string _schemaName;
		public readonly string _tableName;
		public readonly string _tableType;
		public readonly string _properties;
		public readonly string _remark;
		public readonly bool _isHidden;
		public readonly HeaderCollection _extraInfo;

		public TableInfo(string catalogName, string schemaName, string tableName, string tableType, string properties, string remark, bool isHidden, HeaderCollection extraInfo)
		{
			_catalogName = catalogName;
			_schemaName = schemaName;
			_tableName = tableName;
			_tableType = tableType;
			_properties = properties;
			_remark = remark;
			_isHidden = isHidden;
			// Because of this copy, changing the collection passed in after construction has no
			// effect on this table's extra values.
			_extraInfo = new HeaderCollection();
			if (extraInfo != null)
			{
				NodeEnumerator keys = extraInfo.GetKeys();
				while (keys.MoveNext())
				{
					string key = (string)keys.GetCurrent();
					_extraInfo.Put(key.ToUpper(), extraInfo.Get(key));
				}
			}
		}

		public string GetCatalogName()
		{
			return _catalogName;
		}

		public string GetSchemaName()
		{
			return _schemaName;
		}

		public string GetTableName()
		{
			return _tableName;
		}

		public string GetTableType()
		{
			return _tableType;
		}

		public string GetProperties()
		{
			return _properties;
		}

		public string GetRemark()
		{
			return _remark;
		}

		public bool GetIsHidden()
		{
			return _isHidden;
		}

		public HeaderCollection GetExtraInfo()
		{
			// Returns a new collection on each call. The getter does not hand out the internal
			// collection, although the public _extraInfo field still exposes it.
			HeaderCollection copy = new HeaderCollection();
			NodeEnumerator keys = _extraInfo.GetKeys();
			while (keys.MoveNext())
			{
				string key = (string)keys.GetCurrent();
				copy.Put(key.ToUpper(), _extraInfo.Get(key));
			}
			return copy;
		}

		public string GetExtraInfo(string infoName)
		{
			if (_extraInfo != null && infoName != null)
			{
				string key = infoName.ToUpper();
				// Both the stored keys and this key are upper case, so "Engine" and "ENGINE" find
				// the same entry. A missing key returns null.
				if (_extraInfo.ContainsKey(key))
					return (string)_extraInfo.Get(key);
			}
			return null;
		}

		public string[] ListExtraInfoNames()
		{
			ExpressionList<string> names = new ExpressionList<string>();
			if (_extraInfo != null)
			{
				NodeEnumerator keys = _extraInfo.GetKeys();
				while (keys.MoveNext())
					names.Add((string)keys.GetCurrent());
			}
			return names.ToTypedArray(typeof(string));
		}

		public TableInfo Clone()
		{
			// Passing _extraInfo is enough, because the constructor copies it and gives the clone
			// its own collection.
			return new TableInfo(_catalogName, _schemaName, _tableName, _tableType, _properties, _remark, _isHidden, _extraInfo);
		}
	}
}
