/*
 * Builds and parses connection strings for the MySQL provider on top of DbConnectionStringBuilder,
 * keeping each known option both in a typed backing field and, as text, in the base class's
 * key/value store. Every property setter updates its field and then mirrors the value into the
 * base store through SetValue. The indexer, Remove and Keys resolve option names against the 24
 * known names: lookups strip whitespace and ignore case. A fixed list of extra names, extended
 * from configuration, is accepted by the indexer setter and kept in a separate dictionary. Clear
 * has to run before any connection string is applied, because the empty-string path reads the
 * Offline field.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.Common;
using System.IO;
using System.Drawing;
using System.Drawing.Design;
using System.Windows.Forms;
using System.Windows.Forms.Design;
using System.Text.RegularExpressions;
using System.Collections.ObjectModel;
using System.Security.Cryptography.X509Certificates;

namespace System.Data.CData.MySQL {
  /// <summary>
  /// Server is the default property in designers, and the type's properties are exposed through the
  /// named TypeConverter.
  /// </summary>
  [DefaultProperty("Server")]
  [TypeConverter(typeof(MySQLConnectionStringBuilderPropertySorter))]
  public class MySQLConnectionStringBuilder : DbConnectionStringBuilder {
#region Set-up
    /// <summary>
    /// Chains with an empty string, so a new builder starts from the default connection string
    /// rather than an empty one.
    /// </summary>
    public MySQLConnectionStringBuilder()
      : this("") {
    }
  
    /// <summary>
    /// Built on the first read of Keys and reused afterwards; it holds only the 24 typed names,
    /// never the extra names.
    /// </summary>
    private ReadOnlyCollection<string> _validKeyWords = null;
  
    /// <summary>
    /// Used by Remove, TryGetValue and TrySetValue, so a name such as "PORT" matches "port".
    /// </summary>
    private StringComparer _comparer = StringComparer.OrdinalIgnoreCase;
  
    /// <summary>
    /// Clear runs first so every field holds its default before the connection string is applied.
    /// </summary>
    public MySQLConnectionStringBuilder(string connString) {
      // This override resets only the typed fields and the extra-property map; it does not call
      // base.Clear.
      this.Clear();
      this.ConnectionString = connString;
    }

    /// <summary>
    /// Declared without override, so it hides the base property: code holding a
    /// DbConnectionStringBuilder reference reaches the base setter directly and skips the
    /// re-quoting below.
    /// </summary>
    public string ConnectionString {
      get {
        // Returns the text the base class builds from its stored pairs.
        return base.ConnectionString;
      }
      set {
        // Null or empty input falls back to the default string, which depends on the current
        // Offline field.
        if (string.IsNullOrEmpty(value))
          base.ConnectionString = GetDefaultConnectionString();

        else {
          // Walks the input pair by pair and rebuilds it with the parser's NormalizedKey and every
          // value single-quoted.
          DataProvider.ConnectionStringParser csp = new DataProvider.ConnectionStringParser(value);
          DataProvider.ConnectionStringEntry csp_el;
          string connString = "";

          while ((csp_el = csp.NextPair()) != null) {
            // Embedded quotes are doubled and a null value becomes an empty quoted value, so "a'b"
            // is written as key='a''b'; and a null value as key='';.
            connString = connString + csp_el.NormalizedKey + "=" + (csp_el.Value == null ? "''" : "'" + csp_el.Value.Replace("'", "''") + "'") + ";";
          }

          // The rebuilt text, not the raw input, is handed to the base class.
          base.ConnectionString = connString;
        }
      }
    }

    /// <summary>
    /// Only the Offline option appears in the default string; right after Clear this yields
    /// "Offline=False", since a bool formats as "True" or "False".
    /// </summary>
    public string GetDefaultConnectionString() {
      string retString = string.Format("Offline={0}", this.Offline);
      return retString;
    }
#endregion

#region Properties 
    /// <summary>
    /// Each backing field below is the typed value returned by its property and by TryGetValue, and
    /// the default given in its DefaultValueAttribute matches the one set in Clear and Remove.
    /// </summary>
    private bool _AutoCache;
    [CategoryAttribute("Caching"),
    DefaultValueAttribute(false),
    DescriptionAttribute("The AutoCache property controls automatic caching of data."),
    DisplayName("Auto Cache"),
    RefreshProperties(RefreshProperties.All)]
    public bool AutoCache {
      get {
        return this._AutoCache;
      }
      set {
        // The field is set before the base store, so the typed getter and the stored text agree
        // once the setter returns.
        this._AutoCache = value;
        // Stored under the spaced display name as text, so true is kept as "True".
        SetValue("Auto Cache", value);
      }
    }

    /// <summary>
    /// Text options use "" rather than null as their cleared value.
    /// </summary>
    private string _CacheConnection;
    [CategoryAttribute("Caching"),
    DefaultValueAttribute(""),
    DescriptionAttribute("The connection string for the cache database."),
    DisplayName("Cache Connection"),
    RefreshProperties(RefreshProperties.All)]
    public string CacheConnection {
      get {
        return this._CacheConnection;
      }
      set {
        this._CacheConnection = value;
        SetValue("Cache Connection", value);
      }
    }

    private string _CacheLocation;
    [CategoryAttribute("Caching"),
    DefaultValueAttribute(""),
    DescriptionAttribute("Specifies the path to the cache when caching to a file."),
    DisplayName("Cache Location"),
    RefreshProperties(RefreshProperties.All)]
    public string CacheLocation {
      get {
        return this._CacheLocation;
      }
      set {
        this._CacheLocation = value;
        SetValue("Cache Location", value);
      }
    }

    private bool _CacheMetadata;
    [CategoryAttribute("Caching"),
    DefaultValueAttribute(false),
    DescriptionAttribute("Whether or not to cache the table metadata. The cache will be stored in memory unless CacheConnection or CacheLocation are set."),
    DisplayName("Cache Metadata"),
    RefreshProperties(RefreshProperties.All)]
    public bool CacheMetadata {
      get {
        return this._CacheMetadata;
      }
      set {
        this._CacheMetadata = value;
        SetValue("Cache Metadata", value);
      }
    }

    private string _CacheProvider;
    [CategoryAttribute("Caching"),
    DefaultValueAttribute(""),
    DescriptionAttribute("The name of the provider to be used to cache data."),
    DisplayName("Cache Provider"),
    RefreshProperties(RefreshProperties.All)]
    public string CacheProvider {
      get {
        return this._CacheProvider;
      }
      set {
        this._CacheProvider = value;
        SetValue("Cache Provider", value);
      }
    }

    /// <summary>
    /// Database, Password, Port, Server and User carry the MyBrowsable attribute; the other options
    /// do not.
    /// </summary>
    private string _Database;
    [CategoryAttribute("Authentication"),
    DefaultValueAttribute(""),
    DescriptionAttribute("The name of the MySQL database."),
    DisplayName("Database"),
    MyBrowsable(),
    RefreshProperties(RefreshProperties.All)]
    public string Database {
      get {
        return this._Database;
      }
      set {
        this._Database = value;
        SetValue("Database", value);
      }
    }

    private bool _IntegratedSecurity;
    [CategoryAttribute("Authentication"),
    DefaultValueAttribute(false),
    DescriptionAttribute("Whether or not to authenticate with Windows authentication."),
    DisplayName("Integrated Security"),
    RefreshProperties(RefreshProperties.All)]
    public bool IntegratedSecurity {
      get {
        return this._IntegratedSecurity;
      }
      set {
        this._IntegratedSecurity = value;
        SetValue("Integrated Security", value);
      }
    }

    private string _Location;
    [CategoryAttribute("Schema"),
    DefaultValueAttribute(""),
    DescriptionAttribute("A path to the directory that contains the schema files defining tables, views, and stored procedures."),
    DisplayName("Location"),
    Editor(typeof(FolderSelector), typeof(UITypeEditor)),
    RefreshProperties(RefreshProperties.All)]
    public string Location {
      get {
        return this._Location;
      }
      set {
        this._Location = value;
        SetValue("Location", value);
      }
    }

    private string _Logfile;
    [CategoryAttribute("Logging"),
    DefaultValueAttribute(""),
    DescriptionAttribute("A path to the log file."),
    DisplayName("Logfile"),
    Editor(typeof(FileSelector), typeof(UITypeEditor)),
    RefreshProperties(RefreshProperties.All)]
    public string Logfile {
      get {
        return this._Logfile;
      }
      set {
        this._Logfile = value;
        SetValue("Logfile", value);
      }
    }

    /// <summary>
    /// Kept as free text, not a number, so a value like "10MB" is stored unchanged.
    /// </summary>
    private string _MaxLogFileSize;
    [CategoryAttribute("Logging"),
    DefaultValueAttribute(""),
    DescriptionAttribute("A string specifying the maximum size in bytes for a log file (ex: 10MB).  When the limit is hit, a new log is created in the same folder with the date and time appended to the end."),
    DisplayName("Max Log File Size"),
    RefreshProperties(RefreshProperties.All)]
    public string MaxLogFileSize {
      get {
        return this._MaxLogFileSize;
      }
      set {
        this._MaxLogFileSize = value;
        SetValue("Max Log File Size", value);
      }
    }

    private bool _Offline;
    [CategoryAttribute("Caching"),
    DefaultValueAttribute(false),
    DescriptionAttribute("Use offline mode to get the data from the cache instead of the live source."),
    DisplayName("Offline"),
    RefreshProperties(RefreshProperties.All)]
    public bool Offline {
      get {
        return this._Offline;
      }
      set {
        this._Offline = value;
        SetValue("Offline", value);
      }
    }

    private string _Other;
    [CategoryAttribute(""),
    DefaultValueAttribute(""),
    DescriptionAttribute("The other parameters necessary to connect to a data source, such as username and password, when applicable."),
    DisplayName("Other"),
    RefreshProperties(RefreshProperties.All)]
    public string Other {
      get {
        return this._Other;
      }
      set {
        this._Other = value;
        SetValue("Other", value);
      }
    }

    private string _Password;
    [CategoryAttribute("Authentication"),
    DefaultValueAttribute(""),
    DescriptionAttribute("The password required for authentication with the MySQL server."),
    DisplayName("Password"),
    MyBrowsable(),
    PasswordPropertyText(true),
    RefreshProperties(RefreshProperties.All)]
    public string Password {
      get {
        return this._Password;
      }
      set {
        this._Password = value;
        SetValue("Password", value);
      }
    }

    /// <summary>
    /// A string field whose default "3306" is restored by both Clear and Remove.
    /// </summary>
    private string _Port;
    [CategoryAttribute("Authentication"),
    DefaultValueAttribute("3306"),
    DescriptionAttribute("The port of the MySQL server."),
    DisplayName("Port"),
    MyBrowsable(),
    RefreshProperties(RefreshProperties.All)]
    public string Port {
      get {
        return this._Port;
      }
      set {
        this._Port = value;
        SetValue("Port", value);
      }
    }

    private string _PseudoColumns;
    [CategoryAttribute(""),
    DefaultValueAttribute(""),
    DescriptionAttribute("Indicates whether or not to include pseudo columns as columns to the table."),
    DisplayName("Pseudo Columns"),
    RefreshProperties(RefreshProperties.All)]
    public string PseudoColumns {
      get {
        return this._PseudoColumns;
      }
      set {
        this._PseudoColumns = value;
        SetValue("Pseudo Columns", value);
      }
    }

    private string _QueryCache;
    [CategoryAttribute("Caching"),
    DefaultValueAttribute(""),
    DescriptionAttribute("The time duration, in seconds, for which the in-memory cached data is reused."),
    DisplayName("Query Cache"),
    RefreshProperties(RefreshProperties.All)]
    public string QueryCache {
      get {
        return this._QueryCache;
      }
      set {
        this._QueryCache = value;
        SetValue("Query Cache", value);
      }
    }

    /// <summary>
    /// One of the two options whose default is true; Clear and Remove restore true for it.
    /// </summary>
    private bool _QueryPassthrough;
    [CategoryAttribute(""),
    DefaultValueAttribute(true),
    DescriptionAttribute("This option passes the query to MySQL as-is."),
    DisplayName("Query Passthrough"),
    RefreshProperties(RefreshProperties.All)]
    public bool QueryPassthrough {
      get {
        return this._QueryPassthrough;
      }
      set {
        this._QueryPassthrough = value;
        SetValue("Query Passthrough", value);
      }
    }

    private bool _Readonly;
    [CategoryAttribute(""),
    DefaultValueAttribute(false),
    DescriptionAttribute("You can use this property to enforce read-only access to MySQL from the provider."),
    DisplayName("Readonly"),
    RefreshProperties(RefreshProperties.All)]
    public bool Readonly {
      get {
        return this._Readonly;
      }
      set {
        this._Readonly = value;
        SetValue("Readonly", value);
      }
    }

    private string _RTK;
    [CategoryAttribute(""),
    DefaultValueAttribute(""),
    DescriptionAttribute("The runtime key used for licensing."),
    DisplayName("RTK"),
    RefreshProperties(RefreshProperties.All)]
    public string RTK {
      get {
        return this._RTK;
      }
      set {
        this._RTK = value;
        SetValue("RTK", value);
      }
    }

    private string _Server;
    [CategoryAttribute("Authentication"),
    DefaultValueAttribute(""),
    DescriptionAttribute("The host name or IP address of the server."),
    DisplayName("Server"),
    MyBrowsable(),
    RefreshProperties(RefreshProperties.All)]
    public string Server {
      get {
        return this._Server;
      }
      set {
        this._Server = value;
        SetValue("Server", value);
      }
    }

    /// <summary>
    /// The other option that defaults to true.
    /// </summary>
    private bool _SupportEnhancedSQL;
    [CategoryAttribute(""),
    DefaultValueAttribute(true),
    DescriptionAttribute("If set to true, the provider will cache the entire table in memory and issue the current query against the memory cache. Allows queries with aggregate functions that are otherwise unsupported. The entire memory cache is discarded after the query is executed, unlike QueryCache."),
    DisplayName("Support Enhanced SQL"),
    RefreshProperties(RefreshProperties.All)]
    public bool SupportEnhancedSQL {
      get {
        return this._SupportEnhancedSQL;
      }
      set {
        this._SupportEnhancedSQL = value;
        SetValue("Support Enhanced SQL", value);
      }
    }

    private string _Tables;
    [CategoryAttribute("Schema"),
    DefaultValueAttribute(""),
    DescriptionAttribute("Comma-separated list of tables to be listed. For example: Tables=TableA,TableB,TableC."),
    DisplayName("Tables"),
    RefreshProperties(RefreshProperties.All)]
    public string Tables {
      get {
        return this._Tables;
      }
      set {
        this._Tables = value;
        SetValue("Tables", value);
      }
    }

    private string _User;
    [CategoryAttribute("Authentication"),
    DefaultValueAttribute(""),
    DescriptionAttribute("The user to authenticate when connecting to MySQL."),
    DisplayName("User"),
    MyBrowsable(),
    RefreshProperties(RefreshProperties.All)]
    public string User {
      get {
        return this._User;
      }
      set {
        this._User = value;
        SetValue("User", value);
      }
    }

    /// <summary>
    /// A string field whose default "1" is restored by both Clear and Remove.
    /// </summary>
    private string _Verbosity;
    [CategoryAttribute("Logging"),
    DefaultValueAttribute("1"),
    DescriptionAttribute("The verbosity level that determines the amount of detail included in the log file."),
    DisplayName("Verbosity"),
    RefreshProperties(RefreshProperties.All)]
    public string Verbosity {
      get {
        return this._Verbosity;
      }
      set {
        this._Verbosity = value;
        SetValue("Verbosity", value);
      }
    }
#endregion

#region Internal plumbing                         
    /// <summary>
    /// Read and write are routed through TryGetValue and TrySetValue, and an unknown name becomes
    /// an ArgumentException.
    /// </summary>
    public override object this[string key] {
      get {
        // Only the 24 typed names can be read here; names accepted through the extra-property list
        // on write are not looked up, so reading one throws.
        object value = null;

        // A found value comes back boxed in its property's type, so bool options return a bool
        // rather than its text.
        if (TryGetValue(key, out value))
          return value;
        else
          throw InvalidKeyword(key);
      }
      set {
        // TrySetValue converts the value and calls the typed setter, which in turn writes the base
        // store.
        if (!TrySetValue(key, value))
          throw InvalidKeyword(key);
      }
    }
    
    /// <summary>
    /// Resets all 24 fields to the same defaults as their DefaultValueAttribute and drops the
    /// extra-property map; the list of allowed extra names is kept.
    /// </summary>
    public override void Clear() {
      this._AutoCache = false;
      this._CacheConnection = "";
      this._CacheLocation = "";
      this._CacheMetadata = false;
      this._CacheProvider = "";
      this._Database = "";
      this._IntegratedSecurity = false;
      this._Location = "";
      this._Logfile = "";
      this._MaxLogFileSize = "";
      this._Offline = false;
      this._Other = "";
      this._Password = "";
      this._Port = "3306";
      this._PseudoColumns = "";
      this._QueryCache = "";
      this._QueryPassthrough = true;
      this._Readonly = false;
      this._RTK = "";
      this._Server = "";
      this._SupportEnhancedSQL = true;
      this._Tables = "";
      this._User = "";
      this._Verbosity = "1";

      // Nulled rather than emptied; the UndocumentedProperties getter creates a fresh dictionary
      // on its next use.
      _undocumentedProperties = null;
    }

    /// <summary>
    /// Lists names in their spaced display form, the same form SetValue uses as base keys.
    /// </summary>
    public override ICollection Keys {
    get {
      // The list is built once per instance and is never invalidated, which holds because the set
      // of known names is fixed.
      if (this._validKeyWords == null) {
        var keys = new List<string>();
  
        keys.Add("Auto Cache");
        keys.Add("Cache Connection");
        keys.Add("Cache Location");
        keys.Add("Cache Metadata");
        keys.Add("Cache Provider");
        keys.Add("Database");
        keys.Add("Integrated Security");
        keys.Add("Location");
        keys.Add("Logfile");
        keys.Add("Max Log File Size");
        keys.Add("Offline");
        keys.Add("Other");
        keys.Add("Password");
        keys.Add("Port");
        keys.Add("Pseudo Columns");
        keys.Add("Query Cache");
        keys.Add("Query Passthrough");
        keys.Add("Readonly");
        keys.Add("RTK");
        keys.Add("Server");
        keys.Add("Support Enhanced SQL");
        keys.Add("Tables");
        keys.Add("User");
        keys.Add("Verbosity");

        // Wrapped read-only so callers cannot add or remove entries from the cached list.
        this._validKeyWords = new ReadOnlyCollection<string>(keys.ToArray());;
      }
      return this._validKeyWords;
    }
  }
    
    /// <summary>
    /// Unlike TryGetValue, this compares against the spaced display names without stripping
    /// whitespace, so "AutoCache" matches no branch and returns false.
    /// </summary>
    public override bool Remove(string key) {
      // The base store is touched only in the branch whose name matches; if base.Remove returns
      // false there, the field is left unchanged and the later branches cannot match, so the call
      // returns false.
      if (this._comparer.Compare(key, "Auto Cache") == 0 && base.Remove(key)) {
        this._AutoCache = false;
        return true;
      } else if (this._comparer.Compare(key, "Cache Connection") == 0 && base.Remove(key)) {
        this._CacheConnection = "";
        return true;
      } else if (this._comparer.Compare(key, "Cache Location") == 0 && base.Remove(key)) {
        this._CacheLocation = "";
        return true;
      } else if (this._comparer.Compare(key, "Cache Metadata") == 0 && base.Remove(key)) {
        this._CacheMetadata = false;
        return true;
      } else if (this._comparer.Compare(key, "Cache Provider") == 0 && base.Remove(key)) {
        this._CacheProvider = "";
        return true;
      } else if (this._comparer.Compare(key, "Database") == 0 && base.Remove(key)) {
        this._Database = "";
        return true;
      } else if (this._comparer.Compare(key, "Integrated Security") == 0 && base.Remove(key)) {
        this._IntegratedSecurity = false;
        return true;
      } else if (this._comparer.Compare(key, "Location") == 0 && base.Remove(key)) {
        this._Location = "";
        return true;
      } else if (this._comparer.Compare(key, "Logfile") == 0 && base.Remove(key)) {
        this._Logfile = "";
        return true;
      } else if (this._comparer.Compare(key, "Max Log File Size") == 0 && base.Remove(key)) {
        this._MaxLogFileSize = "";
        return true;
      } else if (this._comparer.Compare(key, "Offline") == 0 && base.Remove(key)) {
        this._Offline = false;
        return true;
      } else if (this._comparer.Compare(key, "Other") == 0 && base.Remove(key)) {
        this._Other = "";
        return true;
      } else if (this._comparer.Compare(key, "Password") == 0 && base.Remove(key)) {
        this._Password = "";
        return true;
      } else if (this._comparer.Compare(key, "Port") == 0 && base.Remove(key)) {
        // Removing "Port" puts the field back to "3306", its default, not to an empty string.
        this._Port = "3306";
        return true;
      } else if (this._comparer.Compare(key, "Pseudo Columns") == 0 && base.Remove(key)) {
        this._PseudoColumns = "";
        return true;
      } else if (this._comparer.Compare(key, "Query Cache") == 0 && base.Remove(key)) {
        this._QueryCache = "";
        return true;
      } else if (this._comparer.Compare(key, "Query Passthrough") == 0 && base.Remove(key)) {
        // Bool options that default to true go back to true on removal.
        this._QueryPassthrough = true;
        return true;
      } else if (this._comparer.Compare(key, "Readonly") == 0 && base.Remove(key)) {
        this._Readonly = false;
        return true;
      } else if (this._comparer.Compare(key, "RTK") == 0 && base.Remove(key)) {
        this._RTK = "";
        return true;
      } else if (this._comparer.Compare(key, "Server") == 0 && base.Remove(key)) {
        this._Server = "";
        return true;
      } else if (this._comparer.Compare(key, "Support Enhanced SQL") == 0 && base.Remove(key)) {
        this._SupportEnhancedSQL = true;
        return true;
      } else if (this._comparer.Compare(key, "Tables") == 0 && base.Remove(key)) {
        this._Tables = "";
        return true;
      } else if (this._comparer.Compare(key, "User") == 0 && base.Remove(key)) {
        this._User = "";
        return true;
      } else if (this._comparer.Compare(key, "Verbosity") == 0 && base.Remove(key)) {
        this._Verbosity = "1";
        return true;
      } else
      return false;
    }
    
    /// <summary>
    /// Only builds the exception; callers decide to throw it.
    /// </summary>
    private Exception InvalidKeyword(string keyword) {
      // The bad name is quoted in the message, so an unknown name "foo" reads as Keyword not
      // supported: 'foo'.
      return new ArgumentException(DataProvider.ErrorFactory3.Format("Keyword not supported: '{0}'", new object[] { keyword }));
    }
    
    /// <summary>
    /// Calls the base indexer directly, bypassing this class's override, so the write lands in the
    /// store without looping back through TrySetValue.
    /// </summary>
    private void SetValue(string key, object value) {
      // Every value becomes text, so bool options are stored as "True" or "False".
      base[key] = Convert.ToString(value);
    }
    
    /// <summary>
    /// Accepts both the spaced display form and the joined form: "Max Log File Size" becomes
    /// "MaxLogFileSize" and matches "maxlogfilesize" without regard to case.
    /// </summary>
    public override bool TryGetValue(string key, out object value) {
      // Every whitespace run is removed, including runs inside the name, before any comparison.
      key = Regex.Replace(key, @"\s+", string.Empty);
      // Left null on a miss, and the method then returns false.
      value = null;

      if (this._comparer.Compare(key, "autocache") == 0) {
        value = this.AutoCache;
        return true;
      } else if (this._comparer.Compare(key, "cacheconnection") == 0) {
        value = this.CacheConnection;
        return true;
      } else if (this._comparer.Compare(key, "cachelocation") == 0) {
        value = this.CacheLocation;
        return true;
      } else if (this._comparer.Compare(key, "cachemetadata") == 0) {
        value = this.CacheMetadata;
        return true;
      } else if (this._comparer.Compare(key, "cacheprovider") == 0) {
        value = this.CacheProvider;
        return true;
      } else if (this._comparer.Compare(key, "database") == 0) {
        value = this.Database;
        return true;
      } else if (this._comparer.Compare(key, "integratedsecurity") == 0) {
        value = this.IntegratedSecurity;
        return true;
      } else if (this._comparer.Compare(key, "location") == 0) {
        value = this.Location;
        return true;
      } else if (this._comparer.Compare(key, "logfile") == 0) {
        value = this.Logfile;
        return true;
      } else if (this._comparer.Compare(key, "maxlogfilesize") == 0) {
        value = this.MaxLogFileSize;
        return true;
      } else if (this._comparer.Compare(key, "offline") == 0) {
        value = this.Offline;
        return true;
      } else if (this._comparer.Compare(key, "other") == 0) {
        value = this.Other;
        return true;
      } else if (this._comparer.Compare(key, "password") == 0) {
        value = this.Password;
        return true;
      } else if (this._comparer.Compare(key, "port") == 0) {
        value = this.Port;
        return true;
      } else if (this._comparer.Compare(key, "pseudocolumns") == 0) {
        value = this.PseudoColumns;
        return true;
      } else if (this._comparer.Compare(key, "querycache") == 0) {
        value = this.QueryCache;
        return true;
      } else if (this._comparer.Compare(key, "querypassthrough") == 0) {
        value = this.QueryPassthrough;
        return true;
      } else if (this._comparer.Compare(key, "readonly") == 0) {
        value = this.Readonly;
        return true;
      } else if (this._comparer.Compare(key, "rtk") == 0) {
        value = this.RTK;
        return true;
      } else if (this._comparer.Compare(key, "server") == 0) {
        value = this.Server;
        return true;
      } else if (this._comparer.Compare(key, "supportenhancedsql") == 0) {
        value = this.SupportEnhancedSQL;
        return true;
      } else if (this._comparer.Compare(key, "tables") == 0) {
        value = this.Tables;
        return true;
      } else if (this._comparer.Compare(key, "user") == 0) {
        value = this.User;
        return true;
      } else if (this._comparer.Compare(key, "verbosity") == 0) {
        value = this.Verbosity;
        return true;
      } else
      return false;
    }
#endregion

    /// <summary>
    /// Values of accepted extra names, keyed by their lowercase, whitespace-free form; they are
    /// never written to the base store, so they do not appear in ConnectionString.
    /// </summary>
    private Dictionary<string, string> _undocumentedProperties;

    /// <summary>
    /// The allowed extra names; built on first use and not reset by Clear.
    /// </summary>
    private List<string> _providerUndocumentedPropertyList;

    /// <summary>
    /// Created on demand so the indexer setter can always write into it, including after Clear has
    /// nulled it.
    /// </summary>
    internal Dictionary<string, string> UndocumentedProperties {
      get {
        if (this._undocumentedProperties == null)
          this._undocumentedProperties = new Dictionary<string, string>();
        
        return this._undocumentedProperties;
      }
    }
    
    /// <summary>
    /// Combines the built-in names with a comma-separated list read from provider configuration;
    /// both are held in lowercase with no whitespace so they can be matched against the key
    /// TrySetValue normalizes.
    /// </summary>
    private List<string> ProviderUndocumentedPropertyList {
      get {
        if (this._providerUndocumentedPropertyList == null) {
          this._providerUndocumentedPropertyList = GetDefaultUndocumentedPropertyList();
          String userUndocumentedProperties = DataProvider.MySqlProviderOptions.OptionBuilder.GetConfigAsString(global::EvdeFen.Sql.DbOptions.UndocumentedProperties);
          
          // With no configured value, only the built-in names are allowed.
          if (string.IsNullOrEmpty(userUndocumentedProperties) == false) {
            String[] fields = DataProvider.ValueHelper.stringToArray(userUndocumentedProperties, true, ",");
            for (int i = 0; i < fields.Length; i++) {
              string currProp = fields[i];
              // A configured entry " Max Precision " becomes "maxprecision", the same form
              // TrySetValue produces from a key.
              string normalizeProp = System.Text.RegularExpressions.Regex.Replace(currProp.ToLower(), @"\s+", string.Empty);
              
              this._providerUndocumentedPropertyList.Add(normalizeProp);
            }
          }
        }
        return this._providerUndocumentedPropertyList;
      }
    }
    
    /// <summary>
    /// Returns a new list on every call, so names added from configuration go into this instance's
    /// copy only.
    /// </summary>
    private static List<string> GetDefaultUndocumentedPropertyList() {
      // "logfile" and "verbosity" also appear here but are matched first by their typed branches
      // in TrySetValue, so they never reach the extra-property dictionary.
      return new List<string>(new string[] {"allowreadonlycolumnsinupdate","cachecommandtimeout","cachetransactionsize","clientculture","culture","defaultcolumnsize","enablemultiplesyncs","executestoredprocforschema","ignoretypes","initiateoauth","logfile","maxlogsize","maxprecision","oauthsettingslocation","preloaddatalocation","replaceinvaliddateswithnull","replicateignoredeletederrors","replicateinterval","replicatestartdate","schemacacheduration","supportaccesslinkedmode","timeout","verbosity"});
    }
    
    /// <summary>
    /// Lowercases and strips whitespace before matching; the typed names compare without regard to
    /// case anyway, but the final List.Contains check is case-sensitive and needs the lowercase
    /// form.
    /// </summary>
    private bool TrySetValue(string key, object value) {
      key = Regex.Replace(key.ToLower(), @"\s+", string.Empty);

      if (this._comparer.Compare(key, "autocache") == 0) {
        // Convert.ToBoolean accepts true, false or text such as "True"; text like "yes" throws
        // FormatException instead of returning false.
        this.AutoCache = Convert.ToBoolean(value);
        return true;
      } else if (this._comparer.Compare(key, "cacheconnection") == 0) {
        // Convert.ToString turns a null value into an empty string.
        this.CacheConnection = Convert.ToString(value);
        return true;
      } else if (this._comparer.Compare(key, "cachelocation") == 0) {
        this.CacheLocation = Convert.ToString(value);
        return true;
      } else if (this._comparer.Compare(key, "cachemetadata") == 0) {
        this.CacheMetadata = Convert.ToBoolean(value);
        return true;
      } else if (this._comparer.Compare(key, "cacheprovider") == 0) {
        this.CacheProvider = Convert.ToString(value);
        return true;
      } else if (this._comparer.Compare(key, "database") == 0) {
        this.Database = Convert.ToString(value);
        return true;
      } else if (this._comparer.Compare(key, "integratedsecurity") == 0) {
        this.IntegratedSecurity = Convert.ToBoolean(value);
        return true;
      } else if (this._comparer.Compare(key, "location") == 0) {
        this.Location = Convert.ToString(value);
        return true;
      } else if (this._comparer.Compare(key, "logfile") == 0) {
        this.Logfile = Convert.ToString(value);
        return true;
      } else if (this._comparer.Compare(key, "maxlogfilesize") == 0) {
        this.MaxLogFileSize = Convert.ToString(value);
        return true;
      } else if (this._comparer.Compare(key, "offline") == 0) {
        this.Offline = Convert.ToBoolean(value);
        return true;
      } else if (this._comparer.Compare(key, "other") == 0) {
        this.Other = Convert.ToString(value);
        return true;
      } else if (this._comparer.Compare(key, "password") == 0) {
        this.Password = Convert.ToString(value);
        return true;
      } else if (this._comparer.Compare(key, "port") == 0) {
        this.Port = Convert.ToString(value);
        return true;
      } else if (this._comparer.Compare(key, "pseudocolumns") == 0) {
        this.PseudoColumns = Convert.ToString(value);
        return true;
      } else if (this._comparer.Compare(key, "querycache") == 0) {
        this.QueryCache = Convert.ToString(value);
        return true;
      } else if (this._comparer.Compare(key, "querypassthrough") == 0) {
        this.QueryPassthrough = Convert.ToBoolean(value);
        return true;
      } else if (this._comparer.Compare(key, "readonly") == 0) {
        this.Readonly = Convert.ToBoolean(value);
        return true;
      } else if (this._comparer.Compare(key, "rtk") == 0) {
        this.RTK = Convert.ToString(value);
        return true;
      } else if (this._comparer.Compare(key, "server") == 0) {
        this.Server = Convert.ToString(value);
        return true;
      } else if (this._comparer.Compare(key, "supportenhancedsql") == 0) {
        this.SupportEnhancedSQL = Convert.ToBoolean(value);
        return true;
      } else if (this._comparer.Compare(key, "tables") == 0) {
        this.Tables = Convert.ToString(value);
        return true;
      } else if (this._comparer.Compare(key, "user") == 0) {
        this.User = Convert.ToString(value);
        return true;
      } else if (this._comparer.Compare(key, "verbosity") == 0) {
        this.Verbosity = Convert.ToString(value);
        return true;
      } else if (this.ProviderUndocumentedPropertyList.Contains(key)) {
        // A repeated name overwrites the earlier value, and the value is kept as text.
        this.UndocumentedProperties[key] = Convert.ToString(value);
        return true;
      } else
      return false;
    }
  }
}
