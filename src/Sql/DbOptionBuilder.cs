/*
 * Collects database option values keyed by DbOptions through chained Config calls, then hands
 * itself to a new DbOption in Build. Each typed getter returns the stored value only when its
 * runtime type matches exactly, and otherwise returns the supplied default.
 */
using DataProvider;


namespace EvdeFen.Sql
{
	public class DbOptionBuilder
	{
		private TypedHashtable<DbOptions, object> _options = new TypedHashtable<DbOptions, object>();

		public DbOptionBuilder()
		{
		}

		public DbOptionBuilder Config(DbOptions option, object val)
		{
			SetOption(option, val);
			return this;
		}

		public string GetConfigAsString(DbOptions configName)
		{
			return GetConfigAsString(configName, "");
		}

		public string GetConfigAsString(DbOptions configName, string nullValue)
		{
			// A stored value of another type is not converted; e.g. the string "5" read through
			// GetConfigAsInteger gives the default.
			object value = GetOption(configName);
			if (value is string)
				return (string)value;
			return nullValue;
		}

		public string[] GetConfigAsStringArray(DbOptions configName)
		{
			return GetConfigAsStringArray(configName, new string[0]);
		}

		public string[] GetConfigAsStringArray(DbOptions configName, string[] nullValue)
		{
			object value = GetOption(configName);
			if (value is string[])
				return (string[])value;
			return nullValue;
		}

		public bool GetConfigAsBoolean(DbOptions configName)
		{
			return GetConfigAsBoolean(configName, false);
		}

		public bool GetConfigAsBoolean(DbOptions configName, bool nullValue)
		{
			object value = GetOption(configName);
			if (value is bool)
				return (bool)value;
			return nullValue;
		}

		public int GetConfigAsInteger(DbOptions configName)
		{
			// Without an explicit default, a missing or non-int option reads as -1.
			return GetConfigAsInteger(configName, -1);
		}

		public int GetConfigAsInteger(DbOptions configName, int nullValue)
		{
			object value = GetOption(configName);
			if (value is int)
				return (int)value;
			return nullValue;
		}

		public DbOption Build()
		{
			return new DbOption(this);
		}

		public void Clear()
		{
			_options.Clear();
		}

		/// <summary>
		/// Copies every entry from obj, overwriting keys already present and keeping keys obj
		/// lacks.
		/// </summary>
		public void Copy(DbOptionBuilder obj)
		{
			NodeEnumerator keys = obj._options.GetKeys();
			while (keys.MoveNext())
			{
				DbOptions key = (DbOptions)keys.GetCurrent();
				_options.Put(key, obj._options.Get(key));
			}
		}

		private void SetOption(DbOptions configName, object configValue)
		{
			_options.Put(configName, configValue);
		}

		/// <summary>
		/// A missing option yields null, which fails every type test in the getters and so selects
		/// their defaults.
		/// </summary>
		private object GetOption(DbOptions configName)
		{
			if (_options.ContainsKey(configName))
				return _options.Get(configName);
			return null;
		}
	}
}
