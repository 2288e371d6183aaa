/*
 * Describes a stored procedure by catalog, schema, name, type and description, plus extra named
 * values. The constructor copies the supplied extra values into a collection it owns and
 * upper-cases every key, so later lookups by name ignore case and later changes to the caller's
 * collection are not seen. The no-argument GetExtraInfo hands out a fresh copy, and Clone goes
 * back through the constructor, so each instance keeps its own collection.
 */
using DataProvider;


namespace EvdeFen.Sql
{
	public sealed class SpInfo
	{
		public readonly string _catalogName;
		public readonly string _schemaName;
		public readonly string _procedureName;
		public readonly string _procedureType;
		public readonly string _description;
		public readonly HeaderCollection _extraInfo;

		public SpInfo(string catalogName, string schemaName, string procedureName, string procedureType, string description, HeaderCollection extraInfo)
		{
			_catalogName = catalogName;
			_schemaName = schemaName;
			_procedureName = procedureName;
			_procedureType = procedureType;
			_description = description;
			_extraInfo = new HeaderCollection();
			if (extraInfo != null)
			{
				NodeEnumerator keys = extraInfo.GetKeys();
				while (keys.MoveNext())
				{
					string key = (string)keys.GetCurrent();
					// Keys that differ only in case, such as "Owner" and "OWNER", map to the same
					// upper-case key.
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

		public string GetProcedureName()
		{
			return _procedureName;
		}

		public string GetProcedureType()
		{
			return _procedureType;
		}

		public string GetDescription()
		{
			return _description;
		}

		public HeaderCollection GetExtraInfo()
		{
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
				// Upper-casing the requested name lets "owner" find a value stored under "OWNER".
				// A null name or a missing key yields null.
				string key = infoName.ToUpper();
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
			// Names come back in upper case, as the constructor stored them. When there are no
			// extra values, the result is an empty array.
			return names.ToTypedArray(typeof(string));
		}

		public SpInfo Clone()
		{
			return new SpInfo(_catalogName, _schemaName, _procedureName, _procedureType, _description, _extraInfo);
		}
	}
}
