/*
 * Holds a fixed set of database capability options for one connection setup. The constructor reads
 * each option once from a DbOptionBuilder, and the values are then exposed through public readonly
 * fields and matching getters. Nothing is read from the builder again later, so changes made to it
 * after construction are not seen here.
 */
namespace EvdeFen.Sql
{
	public sealed class DbOption
	{
		public readonly bool _sourceResolvesAliases;
		public readonly bool _supportsAccessMultipleIdSelect;
		public readonly string[] _preferredDateFormats;
		public readonly string[] _serverSideFunctions;
		public readonly bool _isJoinSupport;
		public readonly bool _hasDynamicProperty;
		public readonly string _pseudoColumns;
		public readonly string _resultsIncludeSchema;

		public DbOption(DbOptionBuilder builder)
		{
			// Boolean options that the builder does not supply fall back to false. For example, a
			// builder with no join setting leaves _isJoinSupport false.
			_sourceResolvesAliases = builder.GetConfigAsBoolean(DbOptions.SourceResolvesAliases, false);
			_supportsAccessMultipleIdSelect = builder.GetConfigAsBoolean(DbOptions.SupportsAccessMultipleIdSelect, false);
			// Date formats default to an empty array. The server-side functions and both string
			// options use the overload that takes no default, so their value when absent depends
			// on the builder.
			_preferredDateFormats = builder.GetConfigAsStringArray(DbOptions.PreferredDateFormats, new string[0]);
			_serverSideFunctions = builder.GetConfigAsStringArray(DbOptions.ServerSideFunctions);
			_isJoinSupport = builder.GetConfigAsBoolean(DbOptions.IsJoinSupport, false);
			_hasDynamicProperty = builder.GetConfigAsBoolean(DbOptions.HasDynamicProperty, false);
			_pseudoColumns = builder.GetConfigAsString(DbOptions.PseudoColumns);
			_resultsIncludeSchema = builder.GetConfigAsString(DbOptions.ResultsIncludeSchema);
		}

		public bool GetSourceResolvesAliases()
		{
			return _sourceResolvesAliases;
		}

		public bool GetSupportsAccessMultipleIdSelect()
		{
			return _supportsAccessMultipleIdSelect;
		}

		public string[] GetPreferredDateFormats()
		{
			// Returns the stored array itself rather than a copy, so element changes made by a
			// caller show up in every later call.
			return _preferredDateFormats;
		}

		public string[] GetServerSideFunctions()
		{
			return _serverSideFunctions;
		}

		public bool GetIsJoinSupport()
		{
			return _isJoinSupport;
		}

		public bool GetHasDynamicProperty()
		{
			return _hasDynamicProperty;
		}

		public string GetPseudoColumns()
		{
			return _pseudoColumns;
		}

		public string GetResultsIncludeSchema()
		{
			return _resultsIncludeSchema;
		}
	}
}
