/*
 * Describes one stored procedure parameter: its position, id, owning procedure, direction, data
 * type with size, precision and scale, nullability and description, plus extra named values.
 * Direction is an int meant to match one of the PROC_PARAM_TYPE_ constants, and the constructor
 * stores it without checking. Extra values are copied into an owned collection under upper-cased
 * keys. They are read back either by a lookup that ignores case or as a fresh copy, and Clone
 * rebuilds through the constructor so the clone gets its own collection.
 */
using DataProvider;


namespace EvdeFen.Sql
{
	public sealed class SpParameterInfo
	{
		/// <summary>
		/// Parameter direction codes run from 0 for unknown through 5 for a return value. These six
		/// values are the only ones defined here.
		/// </summary>
		public const int PROC_PARAM_TYPE_UNKNOWN = 0;
		public const int PROC_PARAM_TYPE_IN = 1;
		public const int PROC_PARAM_TYPE_INOUT = 2;
		public const int PROC_PARAM_TYPE_RESULT = 3;
		public const int PROC_PARAM_TYPE_OUT = 4;
		public const int PROC_PARAM_TYPE_RETURN = 5;

		public readonly int _ordinal;
		public readonly string _id;
		public readonly string _catalogName;
		public readonly string _schemaName;
		public readonly string _procedureName;
		public readonly string _parameterName;
		/// <summary>
		/// Expected to be one of the PROC_PARAM_TYPE_ codes, for example 2 for a parameter that is
		/// passed both in and out.
		/// </summary>
		public readonly int _paramType;
		public readonly int _dataType;
		public readonly int _columnSize;
		public readonly int _precision;
		public readonly int _scale;
		public readonly bool _isNullable;
		public readonly string _dataTypeName;
		public readonly string _description;
		public readonly HeaderCollection _extraInfo;

		public SpParameterInfo(int ordinal, string id, string catalogName, string schemaName, string procedureName, string parameterName, int paramType, int dataType, int columnSize, int precision, int scale, bool isNullable, string dataTypeName, string description, HeaderCollection extraInfo)
		{
			_ordinal = ordinal;
			_id = id;
			_catalogName = catalogName;
			_schemaName = schemaName;
			_procedureName = procedureName;
			_parameterName = parameterName;
			_paramType = paramType;
			_dataType = dataType;
			_columnSize = columnSize;
			_precision = precision;
			_scale = scale;
			_isNullable = isNullable;
			_dataTypeName = dataTypeName;
			_description = description;
			_extraInfo = new HeaderCollection();
			if (extraInfo != null)
			{
				NodeEnumerator keys = extraInfo.GetKeys();
				while (keys.MoveNext())
				{
					string key = (string)keys.GetCurrent();
					// ToUpper uses the current culture, so a key copied here and a name looked up
					// later match only when both are upper-cased under the same culture.
					_extraInfo.Put(key.ToUpper(), extraInfo.Get(key));
				}
			}
		}

		public int GetOrdinal()
		{
			return _ordinal;
		}

		public string GetId()
		{
			return _id;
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

		public string GetParameterName()
		{
			return _parameterName;
		}

		public int GetParamType()
		{
			return _paramType;
		}

		public int GetDataType()
		{
			return _dataType;
		}

		public int GetColumnSize()
		{
			return _columnSize;
		}

		public int GetPrecision()
		{
			return _precision;
		}

		public int GetScale()
		{
			return _scale;
		}

		public bool GetIsNullable()
		{
			return _isNullable;
		}

		public string GetDataTypeName()
		{
			return _dataTypeName;
		}

		public string GetDescription()
		{
			return _description;
		}

		public HeaderCollection GetExtraInfo()
		{
			// Builds a new collection on each call, so a caller that adds or removes entries does
			// not change this instance.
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
				// A lookup of "Default" finds a value stored under "DEFAULT". A null name or an
				// absent key returns null.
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
			return names.ToTypedArray(typeof(string));
		}

		public SpParameterInfo Clone()
		{
			// Passing _extraInfo back in is enough, because the constructor copies it into a new
			// collection for the clone.
			return new SpParameterInfo(_ordinal, _id, _catalogName, _schemaName, _procedureName, _parameterName, _paramType, _dataType, _columnSize, _precision, _scale, _isNullable, _dataTypeName, _description, _extraInfo);
		}
	}
}
