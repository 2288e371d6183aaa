/*
 * Runs a SELECT-style statement by picking the cheapest result it can: a metadata-only empty
 * result, a cached result, a single synthetic row, or the subclass's real data fetch through
 * ExecuteDataQuery. Execute tries these in a fixed order, and it reads the query cache only after
 * the schema-only and HasResults checks have passed. PrepareStatement2 expands wildcards and
 * resolves column metadata for the empty and synthetic results. WrapForAutoCache works on its own:
 * it turns a live result into a proxy that streams rows into a DatabaseCache table while they are
 * read.
 */
using System;
using EvdeFen.Sql;

namespace DataProvider {
  internal abstract class CacheableQuery : StatementBase {
    /// <summary>
    /// Subclasses supply the real data fetch. Execute calls it only when no cheaper path applies.
    /// </summary>
    protected internal abstract IResultSet ExecuteDataQuery();

    public void SetCacheEnabled(bool enabled) {
      CacheEnabled = enabled;
    }

    /// <summary>
    /// Must pass before Execute. It throws when no context is attached, and throws a different
    /// error when the context is not connected.
    /// </summary>
    protected internal override void ValidateExecution() {
      if (Context == null) {
        throw ErrorFactory.Create(240);
      }
      if (!Context.IsConnected()) {
        throw ErrorFactory.Create(201);
      }
    }

    protected internal override IResultSet Execute() {
      IResultSet results;
      SqlParser parser;
      // When Behavior carries the second cache flag and schema-only queries are not supported,
      // this returns an empty row list that carries only the prepared statement's column metadata,
      // so no data is fetched.
      if (CacheFlags.HasFlagTwo(Behavior) && !MySqlProviderOptions.OptionBuilder.GetConfigAsBoolean(DbOptions.SupportSchemaOnlyQuery, false)) {
        parser = PrepareStatement2();
        results = new QueryResultSet(new ExpressionList<IValueBag>(), parser.GetStatement(), Context, this);
      } else if (HasResults) {
        parser = PrepareStatement2();
        results = new QueryResultSet(new ExpressionList<IValueBag>(), parser.GetStatement(), Context, this);
      } else {
        if (CacheEnabled && CanUseCache()) {
          try {
            IResultSet cached = ReadFromCache();
            if (cached != null) return cached;
          } catch (System.Exception ex) {
            Context.WriteLog(MessageCatalog.Format("Cache failed: {0}", ValueHelper.GetErrorMessage(ex)), 1);
          }
        }

        // Unless tableless queries are supported, a SELECT whose table name is empty gets one
        // synthetic row, with column X set to "X", and makes no round trip.
        if (!MySqlProviderOptions.OptionBuilder.GetConfigAsBoolean(DbOptions.SupportNoTableQuery, false)
          && Query.GetSelect() != null
          && Query.GetSelect().GetTableName().Equals("")) {
          ExpressionList<IValueBag> rowRecord = new ExpressionList<IValueBag>();
          IValueBag row = OptionsFactory.CreateDefaultRow();
          row.SetValue("X", "X");
          rowRecord.Add(row);
          parser = PrepareStatement2();
          results = new QueryResultSet(rowRecord, parser.GetStatement(), Context, this);
        } else {
          results = ExecuteDataQuery();
        }
      }

      return results;
    }

    /// <summary>
    /// Returns the input unchanged when there is no cache, no SELECT or no table name. Otherwise it
    /// returns a proxy that passes each row to cache.Apply and calls FinishCache when reading ends.
    /// </summary>
    protected internal IResultSet WrapForAutoCache(DatabaseCache cache, IResultSet results) {
      if (cache != null && Query.GetSelect() != null && !ValueHelper.IsEmpty(Query.GetSelect().GetTableName())) {
        string tableName = ColumnMetadataFactory.StripTableSuffix(Query.GetSelect().GetTableName());
        // Expands SELECT * from the result's own columns, so the cache statement lists the same
        // columns in the same order as the metadata copied below.
        SqlParser cacheParser = SqlParser.Parse("SELECT * FROM [" + tableName + "]");
        cacheParser = WildcardExpander.ExpandWithResult(cacheParser, results);

        ColumnInfo[] metadata = results.GetMetadata();
        for (int i = 0; i < metadata.Length; i++) {
          SqlColumn column = cacheParser.GetSelect().GetColumns().Get(i);
          SqlColumnMeta columnMeta = new SqlColumnMeta(metadata[i]);
          column.SetMetadata(columnMeta);
        }

        bool allColumns = false;
        allColumns = ColumnMetadataFactory.ColumnsMatchTableSchema(results.GetMetadata(), Context, cacheParser.GetSelect());
        bool cachePartial = Context.GetBooleanProperty("cachepartial", false);
        bool dropTable = cache.GetOptions().IsDropTable();
        bool alterTable = cache.GetOptions().IsAlterTable();
        bool truncateTable = cache.GetOptions().IsTruncateTable();
        // Caching needs either the table's full column set or the cachepartial connection
        // property. Otherwise the method throws with guidance text.
        if (allColumns || cachePartial) {
          // The drop comes before BeginCache, so the cache table is rebuilt from this result's
          // metadata.
          if (dropTable) {
            cache.DropTable(tableName);
          }
          cache.BeginCache(tableName, cacheParser.GetStatement(), results.GetMetadata(), truncateTable, alterTable, null);
          try {
            return new ProxyResultSet(results, r => cache.Apply(r), done => cache.FinishCache(done));
          } catch (System.Exception) {
            cache.FinishCache(false);
          }
        } else {
          throw ErrorFactory.CreateWithMessage(500, ErrorFactory3.FormatMessage("The AutoCache property can only be used for queries that cache all columns (not a projection). To cache partially, set CachePartial=True in addition to AutoCache."));
        }
      }

      return results;
    }

    /// <summary>
    /// A null return means a cache miss, and Execute then falls through to the other paths.
    /// </summary>
    protected internal IResultSet ReadFromCache() {
      CacheManager cacheManager = Context.GetSchemaCache();
      QueryCache queryCache = cacheManager.QueryCache;
      IResultSet results = queryCache.GetResultSet(this);
      return results;
    }

    /// <summary>
    /// Column maps load first because both wildcard expansion and the metadata resolver read
    /// ColumnMaps.
    /// </summary>
    protected internal SqlParser PrepareStatement2() {
      GetColumnMaps();
      SqlParser parser = Query;
      SqlCollection<SqlColumn> cols = Query.GetStatement().GetColumns();
      if (Query.GetSelect() != null && Query.GetSelect().IsAsteriskQuery()) {
        parser = WildcardExpander.ExpandParser(Query, this);
      }

      // Resolution runs only when the first column has no metadata yet.
      if (cols.Size() > 0 && cols.Get(0).GetMetadata() == null) {
        SqlTable table = this.Table;
        if (table == null) {
          table = new SqlTable("");
        }

        if (table != null && table.GetName() != null) {
          FormulaRegistry provider = new FormulaRegistry(Context);
          provider.Register(Query, ColumnMaps);
          SqlColumnMetadataResolver visitor = new SqlColumnMetadataResolver(Context, provider, table.GetCatalog(), table.GetSchema(), table.GetName(), ColumnMaps);
          parser.GetStatement().Accept(visitor);
        }
      }

      return parser;
    }

    /// <summary>
    /// The cache is usable only when a query cache exists, offline is off, the second cache flag is
    /// absent, the statement is a SELECT and it has no joins.
    /// </summary>
    protected internal bool CanUseCache() {
      bool offline = Context.GetBooleanProperty("offline", false);
      CacheManager cacheManager = Context.GetSchemaCache();
      bool usable = cacheManager.QueryCache != null && !offline && !CacheFlags.HasFlagTwo(Behavior) && Query.GetSelect() != null && !(Query.GetSelect().GetJoins().Size() > 0);
      return usable;
    }

    /// <summary>
    /// Starts as true. SetCacheEnabled changes it, and Execute checks it before CanUseCache.
    /// </summary>
    protected internal bool CacheEnabled = true;

    protected CacheableQuery() {
    }
  }
}
