/*
 * Executes an XML updategram by splitting it into sync blocks and running each block's commands as
 * SQL through newly created statements. A block with several commands runs in bulk mode. Bulk mode
 * needs bulk support enabled and a single operation type, and it ends with one combined update or
 * delete. An error does not stop later blocks: it is recorded as "Sync[n]: message", and after
 * every block has run a single ExecutionException reports all of them. Without errors, the result
 * carries the summed affected-row count.
 */
using System;
using EvdeFen.Sql;
namespace DataProvider {
  internal sealed class UpdategramStatement : StatementBase {
    protected internal override void StampExecutionTime() {
    }

    protected internal IResultSet ProcessResultSet(IResultSet rset) {
      return rset;
    }

    protected internal override IResultSet Execute() {
      SqlXmlStatement stmt = Query.GetXml();
      SyncBlockParser blocks = new SyncBlockParser(stmt.GetXmlString());
      SqlTextBuilder errors = new SqlTextBuilder();
      int i = 1;
      SyncBlock[] syncs = blocks.GetSyncBlocks();
      int rowsAffected = 0;
      // More than one block requires enablemultiplesyncs, which counts as true when the property
      // is unset.
      if (syncs.Length > 1 && !IsMultipleSyncEnabled()) {
        throw ErrorFactory3.Create("ExecutionException", "Multiple sync blocks were detected but EnableMultipleSyncs was set to false.", new object[0]);
      }

      foreach (SyncBlock block in syncs) {
        String errTempTableName = "";
        try {
          if (block.GetCount() > 1 && !MySqlProviderOptions.OptionBuilder.GetConfigAsBoolean(DbOptions.IsBulkModeSupport)) {
            throw ErrorFactory3.Create("ExecutionException", "Bulk operations are not supported.", new object[0]);
          }

          if (block.GetCount() > 1 && !block.IsConsistent()) {
            throw ErrorFactory3.Create("ExecutionException", "Mixing bulk operation types is not supported.", new object[0]);
          }

          bool bulk = (block.GetCount() > 1);
          for (int cnt = 0; cnt < block.GetCount(); cnt++) {
            String query = block.GetCommand(cnt).BuildCommand(bulk);
            TypedHashtable<String, String> parms = block.GetCommand(cnt).parameterMap;
            // Only bulk commands set the temp table name, so the drop in finally runs only for
            // bulk blocks. The name comes from the last command run.
            if (bulk) {
              errTempTableName = block.GetCommand(cnt).tableName + "#Temp";
            }

            NodeEnumerator attribs = parms.GetKeys();
            // Parameters is cleared for each command, so it holds only the current command's
            // values; the batch statement after the loop reuses the last command's set.
            Parameters.Clear();
            while (attribs.MoveNext()) {
              String key = (String)attribs.GetCurrent();
              Parameters.Add(new QueryParameter(key, (object)parms.Get(key)));
            }

            IResultSet irs = ExecSql(query, Parameters);
            // In bulk mode the per-command counts are ignored; only the final batch statement's
            // count is added.
            if (!bulk && irs.GetRowsAffected() > 0) {
              rowsAffected += irs.GetRowsAffected();
            }
          }

          // Execute any batch updates gathered
          if (block.GetCount() > 1) {
            String query = block.GetCommand(0).BuildUpdateOrDelete();
            IResultSet irs = ExecSql(query, Parameters);
            if (irs.GetRowsAffected() > 0) {
              rowsAffected += irs.GetRowsAffected();
            }
          }
        }
        catch (Exception e) {
          if (errors.GetLength() > 0) {
            errors.Append(Environment.NewLine);
          }

          errors.Append("Sync[" + i + "]: " + ValueHelper.GetExceptionMessage(e));
        }
        finally {
          // Delete the error temp table
          try {
            if (!ValueHelper.IsEmpty(errTempTableName)) {
              // A failure to drop the temp table is swallowed, so it cannot replace the block's
              // own error.
              ExecSql("DROP TABLE " + errTempTableName, Parameters);
            }
          }
          catch (Exception) {
          }
        }

        i++;
      }

      if (errors.GetLength() > 0) {
        throw ErrorFactory3.Create("ExecutionException", "Updategrams error: {0}", new object[] { errors.ToString() });
      }

      return new EmptyResultWrapper(rowsAffected);
    }

    /// <summary>
    /// Text the parser does not turn into a statement is run unchanged. Either way, a new command
    /// is made from the context and run with the given parameters.
    /// </summary>
    private IResultSet ExecSql(String query, ExpressionList<QueryParameter> inputs) {
      SqlParser parsed = SqlParser.Parse(query);  // SqlSyncBuilder writes [quoted] names: rebuild them in the server's dialect
      if (parsed.GetStatement() != null) {
        SqlBuilder builder = StatementBase.CreateSqlBuilder();
        builder.SetStatement(parsed.GetStatement());
        query = builder.Build();
      }
      StatementBase cmd = new StatementFactory().CreateCommand(Context, 1, query);
      IResultSet irs = cmd.ExecuteQuery2(inputs);
      return irs;
    }

    /// <summary>
    /// An unset or empty property gives true; any other value goes through ToBool with false as its
    /// fallback.
    /// </summary>
    private bool IsMultipleSyncEnabled() {
      String v = Context.GetConnectionProperty("enablemultiplesyncs");
      bool isMultipleSyncEnabled = true;
      if (v != null && v.Length > 0) {
        isMultipleSyncEnabled = ValueHelper.ToBool(v, false);
      }

      return isMultipleSyncEnabled;
    }
  }
}
