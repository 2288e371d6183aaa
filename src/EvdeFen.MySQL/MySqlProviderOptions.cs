/*
 * The static constructor runs once and builds the option set describing what the MySQL provider
 * supports. This covers capability switches, backtick identifier quoting, the scalar functions
 * passed through, the date-time text format and the columns used to detect changed rows during
 * replication. The same constructor registers MySqlDialectProcessor with SqlParser, so @@ names
 * parse as columns once this type is first touched. CreateDataAccess picks the data-access object
 * for a connection context.
 */
using System;
using EvdeFen.Sql;

namespace DataProvider {
  internal class MySqlProviderOptions {
    public static DbOptionBuilder OptionBuilder;
    /// <summary>
    /// Both type tables start empty in the static constructor.
    /// </summary>
    public static TypedHashtable<string, Type> TypeAliases;
    public static TypedHashtable<string, Type> TypeNames;
    public static bool UseCatalogProperty;

    static MySqlProviderOptions() {
      OptionBuilder = new DbOptionBuilder();
      TypeAliases = new TypedHashtable<string, Type>();
      TypeNames = new TypedHashtable<string, Type>();
      UseCatalogProperty = true;
      OptionBuilder.Config(DbOptions.BatchOperationMode, "General");
      OptionBuilder.Config(DbOptions.SupportsAccessMultipleIdSelect, true);
      OptionBuilder.Config(DbOptions.SupportNoTableQuery, true);
      OptionBuilder.Config(DbOptions.ResultsIncludeSchema, "FullSchema");
      OptionBuilder.Config(DbOptions.SupportsMultipleCatalogs, true);
      OptionBuilder.Config(DbOptions.ExpandAsteriskColumn, false);
      OptionBuilder.Config(DbOptions.SupportsMultipleSchemas, true);
      OptionBuilder.Config(DbOptions.SupportSchemaOnlyQuery, true);
      OptionBuilder.Config(DbOptions.AllowUpdateWithoutKey, true);
      OptionBuilder.Config(DbOptions.UseConnectionPooling, true);
      OptionBuilder.Config(DbOptions.ReportsGMTTime, false);
      // Backticks quote identifiers on both sides.
      OptionBuilder.Config(DbOptions.IdentifierOpenQuote, "`");
      OptionBuilder.Config(DbOptions.IdentifierCloseQuote, "`");
      OptionBuilder.Config(DbOptions.SupportTransaction, true);
      // Each list is comma-separated, one function name per entry.
      OptionBuilder.Config(DbOptions.StringFunctions, "CONCAT,INSERT,LEFT,LTRIM,LENGTH,LOCATE,LCASE,REPEAT,REPLACE,RIGHT,RTRIM,SUBSTRING,UCASE,ASCII,CHAR,LOCATE_2,SOUNDEX,SPACE,BIT_LENGTH,CHAR_LENGTH,OCTET_LENGTH,POSITION");
      OptionBuilder.Config(DbOptions.NumericFunctions, "ABS,ACOS,ASIN,ATAN,ATAN2,CEILING,COS,COT,EXP,FLOOR,LOG,MOD,SIGN,SIN,SQRT,TAN,PI,RAND,DEGREES,LOG10,POWER,RADIANS,ROUND,TRUNCATE");
      OptionBuilder.Config(DbOptions.TimeDateFunctions, "NOW,CURDATE,DAYOFMONTH,DAYOFWEEK,DAYOFYEAR,MONTH,QUARTER,WEEK,YEAR,CURTIME,HOUR,MINUTE,SECOND,TIMESTAMPADD,TIMESTAMPDIFF,DAYNAME,MONTHNAME,CURRENT_DATE,CURRENT_TIME,CURRENT_TIMESTAMP,EXTRACT");
      // UseCatalogProperty is set to true just above, so the constructor always takes this branch
      // and maps "Database" to SchemaProperty.
      if (UseCatalogProperty) {
        OptionBuilder.Config(DbOptions.SchemaProperty, "Database");
      }
      else {
        OptionBuilder.Config(DbOptions.CatalogProperty, "Database");
      }
      OptionBuilder.Config(DbOptions.SortTables, true);
      OptionBuilder.Config(DbOptions.SortProcedures, true);
      OptionBuilder.Config(DbOptions.UseOAuth, "*");
      OptionBuilder.Config(DbOptions.Dialect, "MySQL");
      OptionBuilder.Config(DbOptions.SourceResolvesFunctions, "UnregisteredFunction");
      // A one-element array, so this is the only accepted pattern.
      OptionBuilder.Config(DbOptions.DateTimeFormats, new string[1] { "yyyy-MM-dd HH:mm:ss" });
      // REPLICATE: the first of these columns a table has is its last-modified time (otherwise the whole table is copied each run).
      OptionBuilder.Config(DbOptions.ReplicationTimeCheckColumn, "LastModifiedDate,LastModified,Last_Modified,ModifiedDate,Modified,Modified_At,UpdatedAt,Updated_At,Updated");
      // Registration happens after every option has been configured.
      SqlParser.RegisterDialectProcessor(new MySqlDialectProcessor());
    }

    /// <summary>
    /// Any context other than EnhancedSql gets the bare MySqlDataContext.
    /// </summary>
    public static IDataAccess CreateDataAccess(MySqlConnectionContext manager) {
      IDataAccess access = new MySqlDataContext();
      // Support Enhanced SQL (EnhancedSql): SELECTs run through the client-side engine (DataAccessNode -> CachedResultSet).
      return manager == MySqlConnectionContext.EnhancedSql ? new DataAccessNode(access) : access;
    }
  }
}
