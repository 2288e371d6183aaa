/*
 * Holds a named query parameter with a numeric data type, a direction (in, out or in-out) and a
 * value. GetValueAsString renders that value as text, formatting dates with the first preferred
 * date format or a default pattern.
 */
using System;
using System.Globalization;
using DataProvider;


namespace EvdeFen.Sql
{
	public class QueryParameter
	{
		/// <summary>
		/// Pattern used when no preferred date formats are set, giving e.g. "2020-01-31 14:05:00".
		/// </summary>
		private const string DEFAULT_DATE_FORMAT = "yyyy-MM-dd HH:mm:ss";
		public const int DIR_IN = 0;
		public const int DIR_OUT = 1;
		public const int DIR_INOUT = 2;

		private string _name;
		private int _dataType;
		private int _direction;
		private object _value;
		/// <summary>
		/// Null or empty means DEFAULT_DATE_FORMAT is used.
		/// </summary>
		private string[] _preferredDateFormats = null;

		/// <summary>
		/// Defaults the data type to 16 and the direction to DIR_IN.
		/// </summary>
		public QueryParameter(string name, object value)
			: this(name, 16, DIR_IN, value)
		{
		}

		public QueryParameter(string name, int dataType, object value)
			: this(name, dataType, DIR_IN, value)
		{
		}

		public QueryParameter(string name, int dataType, int direction, object value)
		{
			_name = name;
			_dataType = dataType;
			_direction = direction;
			_value = value;
		}

		public string GetName()
		{
			return _name;
		}

		public void SetName(string val)
		{
			_name = val;
		}

		public int GetDataType()
		{
			return _dataType;
		}

		public void SetDataType(int val)
		{
			_dataType = val;
		}

		public int GetDirection()
		{
			return _direction;
		}

		public object GetOriginalValue()
		{
			return _value;
		}

		public void SetValue(object value)
		{
			_value = value;
		}

		public void SetPreferredDateFormats(string[] val)
		{
			_preferredDateFormats = val;
		}

		public string GetValueAsString()
		{
			return GetValueAsString(CultureInfo.InvariantCulture);
		}

		public string GetValueAsString(CultureInfo culture)
		{
			// A null value gives null here, while ConvertToString gives "" for null.
			if (_value == null)
				return null;
			if (_value is string)
				return (string)_value;
			// Only the first preferred format is ever used; later entries are ignored.
			return ConvertToString(_value, culture, _preferredDateFormats != null && _preferredDateFormats.Length > 0 ? _preferredDateFormats[0] : DEFAULT_DATE_FORMAT);
		}

		public object Clone()
		{
			return new QueryParameter(_name, _dataType, _direction, _value);
		}

		/// <summary>
		/// Checks run in order: DateTimeValue, then DateTime, then IFormattable such as numbers,
		/// then plain ToString. With the invariant culture a double 1.5 becomes "1.5".
		/// </summary>
		public static string ConvertToString(object obj, CultureInfo culture, string dateFormats)
		{
			if (obj == null)
				return "";
			if (obj is DateTimeValue)
				return ((DateTimeValue)obj).Format(dateFormats);
			if (obj is DateTime)
				return ((DateTime)obj).ToString(dateFormats, culture);
			if (obj is IFormattable)
				return ((IFormattable)obj).ToString(null, culture);
			return obj.ToString();
		}
	}
}
