/*
 * Describes the SQL dialects of several databases and creates ADO.NET connections for them. The
 * abstract DbProvider holds the type names, identifier quoting, parameter style and paging rules
 * that each subclass overrides. A static registry maps uppercased provider names to prototype
 * instances, and FindProvider clones them so each caller gets its own state. Connection creation
 * first resolves providerName, falling back to GetAssemblyName, then tries it and each fallback
 * entry in turn. An entry may be a "Type, Assembly" pair loaded by reflection, one of two names
 * built directly, or a DbProviderFactories name. GetRebuildOptions caches the dialect settings
 * that the SQL builders and the rename and paging helpers use for quoting.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Text;
using System.Reflection;

namespace DataProvider
{
    using System.IO;

    using EvdeFen.Sql;

    ///<summary>Database versions</summary>
    internal abstract class DbProvider
    {

        ///<summary>Cache the database specific information.</summary>
        private static TypedHashtable<string, DbProvider> Providers;

        /// <summary>
        /// Prototype instances created once in the static constructor. FindProvider hands out
        /// clones of the registered ones rather than these shared objects.
        /// </summary>
        internal static SqlServerProvider SqlServer;
        internal static SqliteDialect CsharpSqlite;
        internal static SqliteAdoDialect SqliteAdo;
        internal static MySqlProvider MySql;
        internal static CDataMySqlProvider CDataMySql;
        internal static OracleProvider Oracle;
        internal static OracleClientProvider OracleClient;
        internal static OleDbDialect AceOleDb;
        internal static PostgresDialect Npgsql;
        /// <summary>
        /// Private, so it is reachable only through the Providers registry under its OLE DB name.
        /// </summary>
        private static JetDialect Jet;

        /// <summary>
        /// Built on the first GetRebuildOptions call and reused for the life of this instance.
        /// </summary>
        private RebuildOptions rebuildOptions;
        /// <summary>
        /// Empty until it is resolved from GetAssemblyName. A successful load in CreateConnection
        /// or LoadFromAssembly overwrites it with the name or "Type, Assembly" string that worked.
        /// </summary>
        private string providerName;
        /// <summary>
        /// Read by ConvertParameterValue overrides. In SqlServerProvider, setting it turns an
        /// out-of-range date into null instead of an exception.
        /// </summary>
        private bool preserveCase = false;
        /// <summary>
        /// Starts as an empty array, so the fallback loop in CreateConnectionWithFallback does not
        /// run unless the array holds entries.
        /// </summary>
        private string[] fallbackProviders = new string[0];

        public abstract string GetAssemblyName();
        public abstract string TinyIntTypeName();
        public abstract string BitTypeName();
        public abstract string IntTypeName();
        public abstract string BigIntTypeName();
        public abstract string FloatTypeName();
        protected internal abstract int GetMaxPrecision();
        public abstract string TimeTypeName();
        public abstract string DateTimeTypeName();
        public abstract string GetStringType(int pCol);
        public abstract bool UsesBacktickQuotes();
        public abstract bool SupportsNVarChar();
        public abstract bool SupportsUnsignedTypes();
        public abstract string GetRenameSql(string pTable, string pNewTable);
        /// <summary>
        /// Must return a new instance of the concrete type. FindProvider relies on this so that
        /// per-instance state such as providerName, preserveCase and the cached rebuild options
        /// never leaks between callers.
        /// </summary>
        protected internal abstract DbProvider CloneProvider();

        /// <summary>
        /// Runs once per AppDomain, before any static member is used. It fills the registry that
        /// FindProvider reads.
        /// </summary>
        static DbProvider()
        {

            // initialize the version database information
            Providers = new TypedHashtable<string, DbProvider>();

            SqlServer = new SqlServerProvider();
            CsharpSqlite = new SqliteDialect();
            SqliteAdo = new SqliteAdoDialect();
            MySql = new MySqlProvider();
            CDataMySql = new CDataMySqlProvider();
            Oracle = new OracleProvider();
            OracleClient = new OracleClientProvider();
            AceOleDb = new OleDbDialect();
            Npgsql = new PostgresDialect();
            Jet = new JetDialect();


            // Keys are stored uppercased and FindProvider uppercases its argument too, so lookups
            // ignore case; for example, "npgsql" finds the PostgresDialect prototype.
            Providers.Put("System.Data.SqlClient".ToUpper(), SqlServer);
            Providers.Put("Community.CsharpSqlite.SQLiteClient.SqliteConnection".ToUpper(), CsharpSqlite);
            Providers.Put("System.Data.SQLite".ToUpper(), SqliteAdo);
            Providers.Put("MySql.Data.MySqlClient".ToUpper(), MySql);
            Providers.Put("System.Data.CData.MySQL".ToUpper(), CDataMySql);
            Providers.Put("Oracle.DataAccess.Client".ToUpper(), Oracle);
            Providers.Put("System.Data.OracleClient".ToUpper(), OracleClient);
            Providers.Put("Microsoft.ACE.OLEDB.12.0".ToUpper(), AceOleDb);
            Providers.Put("Microsoft.Jet.OLEDB.4.0".ToUpper(), Jet);
            Providers.Put("Npgsql".ToUpper(), Npgsql);
        }

        /// <summary>
        /// Creates a connection through the primary provider and then the fallbacks. If all of them
        /// fail, it throws a ConnectionException whose details come from the primary provider's
        /// failure message.
        /// </summary>
        public virtual DbConnection CreateConnection2(string pConnStr)
        {
            string s;
            DbConnection vConn = CreateConnectionWithFallback(out s);

            if (vConn == null)
            {
                throw ErrorFactory3.Create("ConnectionException", "Unable to establish a connection using provider [{0}]. Details: {1}", GetProviderName(), s);
            }

            // The connection string is assigned only once a connection object exists, and it is
            // passed through unchanged.
            vConn.ConnectionString = pConnStr;
            return vConn;
        }

        ///<summary>Returns the provider name.</summary>
        public string GetProviderName()
        {

            // Resolves the name lazily, so a name set through SetProviderName or by an earlier
            // successful load takes precedence over the assembly name.
            if (providerName == null || providerName.Length == 0)
            {
                providerName = GetAssemblyName();
            }

            if (fallbackProviders.Length > 0)
            {
                DbConnection vConn = CreateDefaultConnection();

                try
                {
                }
                finally
                {
                    if (vConn != null)
                    {
                        vConn.Dispose();
                    }
                }
            }

            return providerName;
        }

        public void SetProviderName(string pProvider)
        {
            providerName = pProvider;
        }

        private DbConnection CreateDefaultConnection()
        {
            string s;
            return CreateConnectionWithFallback(out s);
        }


        private DbConnection CreateConnectionWithFallback(out string pmessage)
        {
            pmessage = "";

            // Same lazy default as in GetProviderName, so a connection can be created before the
            // name was ever read.
            if (System.String.IsNullOrEmpty(providerName))
            {
                providerName = GetAssemblyName();
            }

            // Only the primary attempt reports its message through pmessage. Failures of fallback
            // entries are discarded, so the caller sees the primary provider's error.
            DbConnection vConn = CreateConnection(providerName, out pmessage);
            if (vConn == null && fallbackProviders.Length > 0)
            {
                // Fallbacks are tried in array order, and the first non-null connection wins; each
                // success also rewrites providerName inside CreateConnection.
                foreach (string s in fallbackProviders)
                {
                    vConn = CreateConnectionQuietly(s);

                    if (vConn != null)
                        break;
                }
            }
            return vConn;
        }

        private DbConnection CreateConnectionQuietly(string pProvider)
        {
            string message;
            return CreateConnection(pProvider, out message);
        }
        
        /// <summary>
        /// Returns null with a message for a null or empty name. Otherwise it chooses the loader
        /// from the shape of the name: a comma means reflection, two known names are constructed
        /// directly, and anything else goes to DbProviderFactories.
        /// </summary>
        private DbConnection CreateConnection(string pProvider, out string pMessage)
        {

            if (System.String.IsNullOrEmpty(pProvider))
            {
                pMessage = "The cache provider cannot be empty.";

                return null;
            }
            else
            {
                pMessage = "";
            }

            // A comma marks a "Type, Assembly" pair such as "My.Factory, MyLib", which is resolved
            // by reflection instead of by invariant name.
            if (pProvider.IndexOf(',') > -1)
            {
                // From a dlls
                return LoadFromAssembly(pProvider);
            }
            else
            {
                DbConnection vConn = null;
                // The comparison ignores case, so any casing of these two names selects the
                // directly constructed connection.
                if (string.Compare(pProvider, "Community.CsharpSqlite.SQLiteClient.SqliteConnection", true) == 0)
                {
                    vConn = new SqliteConnection();
                    providerName = pProvider;
                }
                else if (string.Compare(pProvider, "System.Data.CData.MySQL", true) == 0)
                    vConn = new System.Data.CData.MySQL.MySQLConnection();

                // The factory path runs only if neither direct case matched, and its error message
                // replaces the empty pMessage.
                if (vConn == null && (vConn = CreateFromFactory(pProvider, out pMessage)) != null)
                {
                    // From DbProviderFactory or DbConnection
                    providerName = pProvider;
                }

                return vConn;
            }
        }

        /// <summary>
        /// Splits "Type, Assembly" on commas; parts after the second are ignored. With fewer than
        /// two non-empty parts, vLocation stays empty and the method returns null. Every exception
        /// is swallowed, so any failure also yields null.
        /// </summary>
        private DbConnection LoadFromAssembly(string s)
        {
            string vProvider = "";
            string vLocation = "";

            if (s.IndexOf(',') > -1)
            {
                // RemoveEmptyEntries drops empty segments, so "My.Factory,,MyLib" still yields the
                // two parts "My.Factory" and "MyLib".
                string[] parts = s.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length > 1)
                {
                    vProvider = parts[0].Trim();
                    vLocation = parts[1].Trim();
                }
            }

            DbConnection vConn = null;

            if (vConn == null && !string.IsNullOrEmpty(vLocation))
            {
                try
                {
                    Assembly assembly = null;

                    try
                    {
                        // First looks for "<Assembly>.dll" next to the executing assembly; for
                        // "MyLib", that is MyLib.dll in the same folder.
                        string file = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), vLocation + ".dll");

                        AssemblyName assemblyName = AssemblyName.GetAssemblyName(file);
                        assembly = Assembly.Load(assemblyName);
                    }
                    catch (System.Exception)
                    {
                    }

                    if (assembly == null)
                    {
                        try
                        {
                            // Reached only when the file next to the executing assembly could not
                            // be loaded; it resolves the assembly by its short name instead.
                            assembly = Assembly.LoadWithPartialName(vLocation);
                        }
                        catch (System.Exception)
                        {
                        }
                    }

                    if (assembly != null)
                    {
                        Type t = assembly.GetType(vProvider);

                        if (t != null)
                        {
                            // Requires a public parameterless constructor. The instance is used as
                            // a factory if it derives from DbProviderFactory, or directly if it is
                            // a DbConnection; any other type yields null.
                            object safeType = System.Activator.CreateInstance(t);

                            if (safeType is DbProviderFactory)
                            {
                                vConn = ((DbProviderFactory)safeType).CreateConnection();
                                providerName = s;
                            }
                            else if (safeType is DbConnection)
                            {
                                vConn = (DbConnection)safeType;
                                providerName = s;
                            }
                        }
                    }
                }
                catch (System.Exception)
                {
                }
            }

            return vConn;
        }
                
        /// <summary>
        /// Looks the name up as a registered ADO.NET provider invariant name. A lookup error is
        /// returned through pMessage, and the method then returns null.
        /// </summary>
        private DbConnection CreateFromFactory(string s, out string pMessage)
        {
            pMessage = "";

            try
            {
                DbProviderFactory safeType = DbProviderFactories.GetFactory(s);
                if (safeType != null)
                {
                    return safeType.CreateConnection();
                }
            }
            catch (System.Exception e)
            {
                // Not support GetFactory(s);
                pMessage = e.Message;
            }
            return null;
        }

        /// <summary>
        /// A composite format string with one {0} slot for the identifier name. It feeds
        /// RebuildOptions, and through it QuoteIdentifier, in the rename and paging helpers.
        /// </summary>
        public virtual string IdentifierFormat()
        {
            return "\"{0}\"";
        }

        public virtual object ConvertParameterValue(object pValue, DbType pSqlType)
        {
            return pValue;
        }

        public virtual DbType MapDbType(DbType pSqlType)
        {
            return pSqlType;
        }

        /// <summary>
        /// Clamps both parts before formatting. The whole part is kept between 1 and
        /// GetMaxPrecision, the scale between 0 and GetMaxScale, and the scale is never above the
        /// whole part. For example, on MySQL (70, 40) gives "decimal(65, 30)", and on SQL Server
        /// (5, 8) gives "decimal(5, 5)".
        /// </summary>
        public virtual string GetDecimalTypeName(int pWholePart, int pDecimalPart)
        {
            if (pWholePart < 1)
            {
                pWholePart = 1;
            }
            if (pWholePart > GetMaxPrecision())
            {
                pWholePart = GetMaxPrecision();
            }
            if (pDecimalPart < 0)
            {
                pDecimalPart = 0;
            }
            if (pDecimalPart > GetMaxScale())
            {
                pDecimalPart = GetMaxScale();
            }
            // Applied last, after both range clamps, so the final scale fits within the final
            // precision.
            if (pDecimalPart > pWholePart)
            {
                pDecimalPart = pWholePart;
            }

            return "decimal(" + pWholePart + ", " + pDecimalPart + ")";
        }

        public virtual string IdentityColumnDefinition()
        {
            return " INTEGER Primary Key AUTOINCREMENT ";
        }

        /// <summary>
        /// By default the maximum scale equals the maximum precision; MySqlProvider lowers it to
        /// 30.
        /// </summary>
        protected internal virtual int GetMaxScale()
        {
            return GetMaxPrecision();
        }

        public virtual bool SupportsIdentity()
        {
            return true;
        }
        public virtual bool SupportsTruncate()
        {
            return true;
        }

        public virtual bool UsesTypedParameters()
        {
            return true;
        }

        public virtual bool UsesPositionalParameters()
        {
            return false;
        }

        public virtual bool SupportsRowLimit()
        {
            return false;
        }

        /// <summary>
        /// The options are captured on the first call from the virtual dialect methods and are not
        /// recomputed afterwards.
        /// </summary>
        public virtual RebuildOptions GetRebuildOptions()
        {
            if (rebuildOptions == null)
            {
                rebuildOptions = new RebuildOptions(IdentifierFormat(), ParameterPrefix(),
                    UsesBacktickQuotes(), SupportsNVarChar(), SupportsUnsignedTypes(), UsesPositionalParameters(), SupportsRowLimit());
            }

            return rebuildOptions;
        }

        public virtual string ParameterPrefix()
        {
            return "@";
        }

        public void SetPreserveCase(bool pFlag)
        {
            preserveCase = pFlag;
        }

        public bool IsPreserveCase()
        {
            return preserveCase;
        }

        /// <summary>
        /// Returns a clone of the registered prototype, or null when the name is not registered.
        /// Calling ToUpper on a null name throws a NullReferenceException.
        /// </summary>
        public static DbProvider FindProvider(string sVersionName)
        {
            var vVersion = Providers.Get(sVersionName.ToUpper()) as DbProvider;
            if (vVersion != null)
            {
                vVersion = vVersion.CloneProvider();
            }

            return vVersion;
        }

        /// <summary>
        /// Unlike FindProvider, this creates a fresh instance directly; any kind not listed falls
        /// back to AnsiDialect.
        /// </summary>
        public static DbProvider FromProviderKind(CacheDbType pType)
        {
            switch (pType)
            {
                case CacheDbType.SQLite:
                    return new SqliteDialect();
                case CacheDbType.ORACLE:
                    return new OracleProvider();
                case CacheDbType.PostgreSQL:
                    return new PostgresDialect();
                case CacheDbType.MS_SQL:
                    return new SqlServerProvider();
                default:
                    return new AnsiDialect();
            }
        }

        /// <summary>
        /// Renders the parsed statement with the shared "Sqlite" builder, with quoting and
        /// parameter style taken from this provider's options. Oracle and SQL Server override this
        /// to add paging.
        /// </summary>
        public virtual string BuildSelectSql(SqlParser pSqlParserX)
        {
            SqlBuilder vBuilder = SqlBuilder.CreateBuilder("Sqlite");
            vBuilder.SetBuildOptions(GetRebuildOptions());
            return vBuilder.Build(pSqlParserX.GetStatement());
        }

        public virtual string GetSessionInit()
        {
            return "";
        }
    }

    /// <summary>
    /// The SQL Server dialect: bracket quoting, nvarchar strings, IDENTITY keys, sp_rename, and
    /// TOP-based paging because the builder's limit syntax is not used there.
    /// </summary>
    internal sealed class SqlServerProvider : DbProvider
    {

        public SqlServerProvider()
        {
        }

        public override string DateTimeTypeName()
        {
            return "datetime";
        }

        public override string FloatTypeName()
        {
            return "float";
        }

        public override string BigIntTypeName()
        {
            return "bigint";
        }

        protected internal override int GetMaxPrecision()
        {
            return 38;
        }

        public override string TimeTypeName()
        {
            return "time";
        }

        public override string IntTypeName()
        {
            return "int";
        }


        public override string TinyIntTypeName()
        {
            return "tinyint";
        }

        public override string BitTypeName()
        {
            return "bit";
        }

        /// <summary>
        /// Lengths up to 4000 keep an explicit size; for example, 100 gives "nvarchar(100)" and
        /// 5000 gives "nvarchar(max)".
        /// </summary>
        public override string GetStringType(int pCol)
        {
            return pCol > 4000 ? "nvarchar(max)" : "nvarchar(" + pCol + ")";
        }

        public override string IdentityColumnDefinition()
        {
            return " INT IDENTITY(1,1) Primary Key ";
        }

        public override string GetAssemblyName()
        {
            return "System.Data.SqlClient";
        }

        public override bool UsesBacktickQuotes()
        {
            return false;
        }

        public override bool SupportsNVarChar()
        {
            return true;
        }

        public override bool SupportsUnsignedTypes()
        {
            return false;
        }

        public override string IdentifierFormat()
        {
            return "[{0}]";
        }

        protected internal override DbProvider CloneProvider()
        {
            return new SqlServerProvider();
        }

        /// <summary>
        /// Only DateTime values bound as Date, DateTime or DateTimeOffset are range-checked; every
        /// other value passes through unchanged.
        /// </summary>
        public override object ConvertParameterValue(object pValue, DbType pSqlType)
        {
            switch (pSqlType)
            {
                case DbType.Date:
                case DbType.DateTime:
                case DbType.DateTimeOffset:
                    if (pValue is DateTime)
                    {
                        DateTime vDate = (DateTime)pValue;
                        // Values outside the SQL Server datetime range become null when
                        // IsPreserveCase() is true, and otherwise raise a SqlException.
                        if (vDate > MaxDate || vDate < MinDate)
                        {
                            if (IsPreserveCase())
                            {
                                return null;
                            }
                            
                            throw ErrorFactory3.Create("SqlException", "Value [{0}] does not fall within the expected range,", pValue);
                        }
                    }
                    break;
            }
            return pValue;
        }

        /// <summary>
        /// Produces, for example, "sp_rename [Old],[New]" using the bracket identifier format.
        /// </summary>
        public override string GetRenameSql(string pTable, string pNewTable)
        {
            StringBuilder vStr = new StringBuilder();
            vStr.Append("sp_rename ");
            vStr.Append(GetRebuildOptions().QuoteIdentifier(pTable));
            vStr.Append(",");
            vStr.Append(GetRebuildOptions().QuoteIdentifier(pNewTable));

            return vStr.ToString();
        }

        public override string BuildSelectSql(SqlParser pSqlParserX)
        {
            return BuildTopPagedSelect(pSqlParserX, GetRebuildOptions());
        }

        /// <summary>
        /// Uses TOP-based paging only when both limit and offset are positive, and otherwise builds
        /// the statement as is. The first ORDER BY column drives the double sort, and error 403 is
        /// raised when no ORDER BY exists.
        /// </summary>
        internal static string BuildTopPagedSelect(SqlParser pQueryObj, RebuildOptions pOptions)
        {
            var vSqlStatement = pQueryObj.GetSelect();

            SqlBuilder vBuilder = SqlBuilder.CreateBuilder("Sqlite");
            vBuilder.SetBuildOptions(pOptions);

            if (vSqlStatement != null && vSqlStatement.GetLimit() > 0 && vSqlStatement.GetOffset() > 0)
            {
                // paging query

                if (vSqlStatement.GetOrderBy().Size() <= 0)
                {
                    // orderby clause is mandatory
                    throw ErrorFactory.V(403);
                }
                SqlOrderSpec vOrderBy = vSqlStatement.GetOrderBy().Get(0);
                string vColumnName = pOptions.QuoteIdentifier(vOrderBy.GetResolvedColumnName());
                bool vAscending = (vOrderBy.GetOrder() == SortOrder.Asc);

                int vOffset = vSqlStatement.GetOffset();
                int vLimit = vSqlStatement.GetLimit();

                // The limit is raised temporarily so the inner query fetches every row up to the
                // end of the page. With limit 10 and offset 20, the inner query is built with a
                // limit of 30.
                vSqlStatement.SetLimitExpr(new SqlValueExpression(SqlValueType.NUMBER, "" + (vSqlStatement.GetLimit() + vOffset)));

                // Trace with limit 10 and offset 20, ascending: the inner 30 rows are re-sorted
                // descending to take the last 10, and the outer query sorts those 10 ascending
                // again.
                string vSelect =
						"SELECT TOP " + vLimit +
						" * FROM (SELECT TOP " + vLimit + " * FROM (" + vBuilder.Build(pQueryObj.GetStatement()) + ") M ORDER BY " + vColumnName +
						(vAscending ? " DESC " : " ASC ") + ") N ORDER BY " + vColumnName + (vAscending ? " ASC " : " DESC ");

                // Restores the original limit so the shared statement object is left as it was
                // found.
                vSqlStatement.SetLimitExpr(new SqlValueExpression(SqlValueType.NUMBER, "" + vLimit));

                return vSelect;
            }
            else
            {
                return vBuilder.Build(pQueryObj.GetStatement());
            }
        }


        // The interval for DATETIME on SQL Server is 1753-01-01 00:00:00 through 9999-12-31 23:59:59.
        private static DateFormatter DateFormat = new DateFormatter("yyyy/MM/dd HH:mm:ss");
        /// <summary>
        /// The bounds of the SQL Server datetime range that ConvertParameterValue checks against.
        /// </summary>
        public static DateTime MaxDate = new DateTime(9999, 12, 31, 23, 59, 59, 0);
        public static DateTime MinDate = new DateTime(1753, 1, 1, 0, 0, 0, 0);
    }

    /// <summary>
    /// The MySQL dialect: backtick quoting, AUTO_INCREMENT keys, unsigned types, and precision 65
    /// with scale 30.
    /// </summary>
    internal class MySqlProvider : DbProvider
    {
        public override string GetAssemblyName()
        {
            return "MySql.Data.MySqlClient";
        }

        public override string IdentityColumnDefinition()
        {
            return " INTEGER PRIMARY KEY AUTO_INCREMENT ";
        }

        public override string DateTimeTypeName()
        {
            return "datetime";
        }

        public override string TimeTypeName()
        {
            return "time";
        }

        public override string FloatTypeName()
        {
            return "double";
        }

        protected internal override int GetMaxPrecision()
        {
            return 65;
        }

        protected internal override int GetMaxScale()
        {
            return 30;
        }

        public override string BigIntTypeName()
        {
            return "bigint";
        }

        public override string IntTypeName()
        {
            return "int";
        }

        public override string TinyIntTypeName()
        {
            return "tinyint";
        }

        public override string BitTypeName()
        {
            return "bit";
        }

        /// <summary>
        /// Up to 255 characters maps to varchar(n); for example, 300 gives "longtext".
        /// </summary>
        public override string GetStringType(int pCol)
        {
            return pCol > 255 ? "longtext" : "varchar(" + pCol + ")";
        }

        public override string IdentifierFormat()
        {
            return "`{0}`";
        }

        /// <summary>
        /// Reuses the "RENAME TABLE a TO b" builder, quoting with this provider's backtick format.
        /// </summary>
        public override string GetRenameSql(string pTable, string pNewTable)
        {
            return OracleProvider.BuildRenameSql(pTable, pNewTable, GetRebuildOptions());
        }

        protected internal override DbProvider CloneProvider()
        {
            return new MySqlProvider();
        }

        public override bool UsesBacktickQuotes()
        {
            return true;
        }

        public override bool SupportsNVarChar()
        {
            return false;
        }

        public override bool SupportsUnsignedTypes()
        {
            return true;
        }
    }

    /// <summary>
    /// Keeps every MySQL dialect rule and changes only the provider name, the session init string
    /// and the clone type.
    /// </summary>
    internal sealed class CDataMySqlProvider : MySqlProvider
    {

        public override string GetAssemblyName()
        {
            return "System.Data.CData.MySQL";
        }

        /// <summary>
        /// Returns a session initialization string assembled at run time, where the base class
        /// returns an empty string.
        /// </summary>
        public override string GetSessionInit()
        {
            byte[] vWatermark = new byte[4]
            {
				82,  	// R
				84, 	// T
				75,  	// K
				61   	// =
            };

            string lic1 = ValueHelper.lk(vWatermark) +
                          "<RUNTIME_KEY_PART_1>" +
                          "<RUNTIME_KEY_PART_2>" +
                          "<RUNTIME_KEY_PART_3>"
                          ;

            return lic1;
        }

        protected internal override DbProvider CloneProvider()
        {
            return new CDataMySqlProvider();
        }
    }

    /// <summary>
    /// The Oracle dialect. Numeric kinds all map to Number, strings to VARCHAR2 or CLOB, parameters
    /// are ":"-prefixed and positional, and paging wraps the query in rownum filters.
    /// </summary>
    internal class OracleProvider : DbProvider
    {

        public override string DateTimeTypeName()
        {
            return "TIMESTAMP";
        }

        public override string TimeTypeName()
        {
            return "TIMESTAMP";
        }
        public override string FloatTypeName()
        {
            return "Number";
        }

        protected internal override int GetMaxPrecision()
        {
            return 31;
        }

        public override string BigIntTypeName()
        {
            return "Number";
        }

        public override string IntTypeName()
        {
            return "Number";
        }

        public override string TinyIntTypeName()
        {
            return "Number";
        }

        public override string BitTypeName()
        {
            return "Number";
        }

        public override string GetStringType(int pCol)
        {
            return pCol > 4000 ? "CLOB" : "VARCHAR2(" + pCol + ")";
        }

        /// <summary>
        /// This prefix and UsesPositionalParameters reach the SQL builder through
        /// GetRebuildOptions.
        /// </summary>
        public override string ParameterPrefix()
        {
            return ":";
        }

        public override bool UsesPositionalParameters()
        {
            return true;
        }

        public override bool UsesBacktickQuotes()
        {
            return false;
        }

        public override bool SupportsNVarChar()
        {
            return false;
        }

        public override bool SupportsUnsignedTypes()
        {
            return false;
        }

        /// <summary>
        /// Booleans are bound as Int32 because BitTypeName maps to Number.
        /// </summary>
        public override DbType MapDbType(DbType pSqlType)
        {
            switch (pSqlType)
            {
                case DbType.Boolean:
                    return DbType.Int32;
                default:
                    return pSqlType;
            }
        }

        protected internal override DbProvider CloneProvider()
        {
            return new OracleProvider();
        }

        public override string BuildSelectSql(SqlParser pSqlParserX)
        {
            return BuildRowNumberSelect(pSqlParserX, GetRebuildOptions());
        }

        public override string GetRenameSql(string pTable, string pNewTable)
        {
            return "ALTER TABLE " + GetRebuildOptions().QuoteIdentifier(pTable) + " RENAME TO " + GetRebuildOptions().QuoteIdentifier(pNewTable);
        }

        /// <summary>
        /// Shared with MySqlProvider. It quotes both names with the options passed in, not with
        /// Oracle's own format.
        /// </summary>
        internal static string BuildRenameSql(string pTable, string pNewTable, RebuildOptions pOptions)
        {
            StringBuilder vStr = new StringBuilder();
            vStr.Append("RENAME TABLE ");
            vStr.Append(pOptions.QuoteIdentifier(pTable));
            vStr.Append(" TO ");
            vStr.Append(pOptions.QuoteIdentifier(pNewTable));

            return vStr.ToString();
        }

        /// <summary>
        /// When the statement is a SELECT with a positive limit or offset, the built query is
        /// wrapped as a subquery and filtered on rownum. Otherwise it is returned unwrapped.
        /// </summary>
        internal static string BuildRowNumberSelect(SqlParser pQueryObj, RebuildOptions pOptions)
        {
            var vSqlStatement = pQueryObj.GetSelect();

            SqlBuilder vBuilder = SqlBuilder.CreateBuilder("Sqlite");
            vBuilder.SetBuildOptions(pOptions);

            if (vSqlStatement != null)
            {
                // paging query wrapping

                string vScheme = "SELECT * FROM ( SELECT sql.*, rownum row_number FROM ({0}) sql ) WHERE row_number {1}";

                // Both set: with offset 20 and limit 10, the filter becomes "row_number > 20 and
                // row_number <= 30".
                if (vSqlStatement.GetLimit() > 0 && vSqlStatement.GetOffset() > 0)
                {
                    // [offset < row_number <= offset+limit]						
                    string vRange = "> " + vSqlStatement.GetOffset() + " and row_number <= " + (vSqlStatement.GetLimit() + vSqlStatement.GetOffset());

                    return ValueHelper.Format(vScheme, vBuilder.Build(pQueryObj.GetStatement()), vRange);
                }
                else if (vSqlStatement.GetLimit() > 0 || vSqlStatement.GetOffset() > 0)
                {
                    if (vSqlStatement.GetOffset() > 0)
                    {
                        // [offset < row_number]						
                        string vRange = "> " + vSqlStatement.GetOffset();

                        return ValueHelper.Format(vScheme, vBuilder.Build(pQueryObj.GetStatement()), vRange);
                    }
                    else if (vSqlStatement.GetLimit() > 0)
                    {
                        // [row_number <= limit]						
                        string vRange = "<= " + vSqlStatement.GetLimit();

                        return ValueHelper.Format(vScheme, vBuilder.Build(pQueryObj.GetStatement()), vRange);
                    }
                }
            }
            return vBuilder.Build(pQueryObj.GetStatement());
        }

        public override string GetAssemblyName()
        {
            return "Oracle.DataAccess.Client";
        }
    }

    /// <summary>
    /// Identical Oracle dialect registered under the System.Data.OracleClient name; only the
    /// assembly name and the clone type differ.
    /// </summary>
    internal sealed class OracleClientProvider : OracleProvider
    {
        public override string GetAssemblyName()
        {
            return "System.Data.OracleClient";
        }

        protected internal override DbProvider CloneProvider()
        {
            return new OracleClientProvider();
        }
    }
}
