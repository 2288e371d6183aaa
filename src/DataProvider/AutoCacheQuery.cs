/*
 * Prepares, rewrites and runs a query through the context's data access, then records its results
 * for later statements. Prepare resolves the table, lets RewriteQuery simplify or normalize the
 * query, and re-resolves the table when the query changed before expanding asterisks.
 * InitializeExecution checks SELECT joins against the join-support option. ProcessResultSet can
 * wrap results for auto-caching, then stores them as the first result set of the context's
 * QueryResultContext, creating and registering one when none exists.
 */
using System;
using EvdeFen.Sql;

namespace DataProvider {
  internal class AutoCacheQuery : CacheableQuery {
    protected internal override void Prepare() {
      base.Prepare();
      this.Table = GetTable2();
      // RewriteQuery may replace the query through SetQuery, so the table resolved from the old
      // statement is looked up again.
      if (RewriteQuery()) {
        this.Table = GetTable2();
      }

      // Asterisk expansion and statement modification run only for select, insert, update, delete
      // and upsert statements; any other statement kind passes through unchanged.
      if (Query.GetSelect() != null || Query.GetInsert() != null || Query.GetUpdate() != null || Query.GetDelete() != null || Query.GetUpsert() != null) {
        new AsteriskExpander(Context).Modify(Query);
        new StatementModifier().Modify(Query);
      }
    }

    protected internal override void InitializeExecution() {
      base.InitializeExecution();
      // Only joins in the SELECT part are checked, and error code 402 goes to ErrorFactory.Create
      // only when join support is configured off.
      if (Query.GetSelect() != null && Query.GetSelect().GetJoins().Size() > 0 && !MySqlProviderOptions.OptionBuilder.GetConfigAsBoolean(DbOptions.IsJoinSupport)) {
        ErrorFactory.Create(402);
      }
    }

    protected internal override void StampExecutionTime() {
      base.StampExecutionTime();
    }

    protected internal override IResultSet ProcessResultSet(IResultSet results) {
      results = base.ProcessResultSet(results);
      CacheManager cacheManager = Context.GetSchemaCache();
      // The property defaults to false, so results are wrapped only when "autocache" is set on the
      // context.
      if (Context.GetBooleanProperty("autocache", false)) {
        results = WrapForAutoCache(cacheManager.ActiveDatabase, results);
      }

      QueryResultContext resultContext = Context.GetListener();
      // The listener is created once per context, with a null table name when no table was
      // resolved, and registered so later statements on the same context can read these rows.
      if (resultContext == null) {
        string tableName = this.Table == null ? null : this.Table.GetName();
        resultContext = new QueryResultContext(Context, tableName, Query);
        Context.SetEventListener(resultContext);
      }
      resultContext.SetFirstResultSet(results);

      return results;
    }

    protected internal override IResultSet ExecuteDataQuery() {
      IDataAccess dataAccess = Context.GetDataAccess();
      SQLQuery sqlQuery = new SQLQuery(Query, GetCommandType());
      int behavior = GetBehavior();
      IResultSet results = dataAccess.ExecuteQuery(sqlQuery, Parameters, behavior);
      return results;
    }

    /// <summary>
    /// Returns true when the query or its statement was replaced, which tells Prepare to resolve
    /// the table again.
    /// </summary>
    private bool RewriteQuery() {
      bool modified = false;
      if (Query.GetSelect() != null) {
        SqlNormalizer.AssignColumnAliases(Query.GetSelect().GetColumns());
      }

      if (Query.GetSelect() != null && Query.GetSelect().GetCriteria() != null) {
        SqlValue value = Query.GetSelect().GetCriteria().Evaluate();
        // A WHERE clause that evaluates to boolean false leaves the query text as is and only sets
        // Behavior to 2.
        if (value.GetValueType() == SqlValueType.BOOLEAN && !value.GetValueAsBool(true)) {
          Behavior = 2;
        } else if (value.Equals(true)) {
          SqlBuilder builder = SqlBuilder.CreateBuilder();
          builder.SetStatement(Query.GetSelect());
          builder.SetCriteria(null);
          SetQuery(SqlParser.Parse(builder.Build()));
          modified = true;
        }
      }

      NormalizationOption option = LoadNormalizationOptions();
      if (option != null) {
        SqlStatement statement = Query.GetStatement();
        try {
          Query.Normalize(option);
        } catch (System.Exception ex) {
          Context.WriteLog(MessageCatalog.Format("Warning: {0}", ValueHelper.GetErrorMessage(ex)), 2);
        }
        // Reference comparison detects whether Normalize swapped in a new statement object.
        if (statement != Query.GetStatement()) {
          modified = true;
        }
      }

      // Table here is still the one Prepare resolved before calling RewriteQuery.
      if (MySqlProviderOptions.OptionBuilder.GetConfigAsBoolean(DbOptions.ExpandAsteriskColumn, false) && this.Table != null && !ValueHelper.IsEmpty(this.Table.GetName())) {
        SqlParser parser = WildcardExpander.ExpandParser(Query, this);
        if (!parser.Equals(Query)) {
          modified = true;
          SetQuery(parser);
        }
      }

      return modified;
    }
  }
}
