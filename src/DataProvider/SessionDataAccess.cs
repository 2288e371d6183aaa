/*
 * Runs SQL for a session against a DatabaseCache, returning result sets or update counts through
 * the IDataAccess contract. ExecuteQuery turns the cache off and applies the options, opens the
 * connection and translates the parsed query. It then either opens a reader wrapped in a
 * CacheResultSet or runs a non-query. The cache connection is released in a finally block.
 * Transactions, catalogs, schemas, tables, views and procedures are stubs that return nothing or
 * empty arrays. GetColumns reads metadata by running a schema-only query.
 */
using System;

using EvdeFen.Sql;

namespace DataProvider
{
    ///<summary>DataNode object.</summary>
    internal class SessionDataAccess : IDataAccess, IDataNode
    {

        /// <summary>
        /// Supplies options, query translation and the open/release connection calls used by every
        /// operation here.
        /// </summary>
        private DatabaseCache cache;
        private BaseConnection connection;

        public SessionDataAccess(BaseConnection pConnection, DatabaseCache pConn)
        {
            connection = pConnection;
            cache = pConn;
        }

        public DbOption GetDbOption()
        {
            DbOption vOption = connection.CreateDbOption();
            return vOption;
        }

        /// <summary>
        /// The node hierarchy is not kept: SetParent ignores its argument, and GetParent returns
        /// null.
        /// </summary>
        public void SetParent(IDataNode pParent)
        {
        }

        public IDataNode GetParent()
        {
            IDataNode vParent = null;
            return vParent;
        }

        public void SetConnection(IDataConnection pConnection)
        {
            connection = (BaseConnection)pConnection;
        }

        /// <summary>
        /// The session always reports auto-commit, and the transaction methods below do nothing.
        /// </summary>
        public bool GetAutoCommit()
        {
            bool vAuto = true;
            return vAuto;
        }

        public void SetAutoCommit(bool pAuto)
        {
        }

        public void BeginTransaction()
        {
        }

        public void CommitTransaction()
        {
        }

        public void RollbackTransaction()
        {
        }

        public int GetIsolationLevel()
        {
            int vLevel = 0;
            return vLevel;
        }

        public void SetIsolationLevel(int pLevel)
        {
        }

        public String[] GetCatalogs()
        {
            string[] vCatalogs = new string[0];
            return vCatalogs;
        }

        public SchemaInfo[] GetSchemas(String pCatalog)
        {
            SchemaInfo[] vSchemas = new SchemaInfo[0];
            return vSchemas;
        }

        public TableInfo[] GetTables(String pCatalog, String pSchema)
        {
            TableInfo[] vTables = new TableInfo[0];
            return vTables;
        }

        public TableInfo[] GetViews(String pCatalog, String pSchema)
        {
            TableInfo[] vViews = new TableInfo[0];
            return vViews;
        }

        public ColumnInfo[] GetColumns(String pCatalog, String pSchema, String pTable)
        {
            // Brackets the table name and doubles any "]" inside it, so "a]b" becomes "[a]]b]"; a
            // null table name yields "[]".
            SqlParser vParser = SqlParser.Parse("SELECT * FROM [" + (pTable ?? "").Replace("]", "]]") + "]");
            // Flag 2 is CommandBehavior.SchemaOnly. ExecuteSelect ORs in KeyInfo (4), so the
            // reader runs with 6 and returns column metadata without rows.
            IResultSet vRs = ExecuteQuery(new SQLQuery(vParser, 1), null, 2);
            try
            {
                return vRs.GetMetadata();
            }
            finally
            {
                vRs.Close();
            }
        }

        public SpInfo[] GetProcedures(String pCatalog, String pSchema)
        {
            SpInfo[] vSps = new SpInfo[0];
            return vSps;
        }

        public SpParameterInfo[] GetProcedureParameters(String pCatalog, String pSchema, String pProcedure)
        {
            SpParameterInfo[] vParameters = new SpParameterInfo[0];
            return vParameters;
        }

        public IResultSet PrepareQuery(SQLQuery pQuery)
        {
            IResultSet vResult = null;
            return vResult;
        }

        /// <summary>
        /// Disables the cache and applies the options before opening the connection. It then picks
        /// the select or non-query path through IsQuery.
        /// </summary>
        public virtual IResultSet ExecuteQuery(SQLQuery pQuery,
                                               ExpressionList<QueryParameter> pParams,
                                               int pReturnFlag)
        {

            BaseConnection vConn = connection;

            DatabaseCache vAccess = cache;
            ProviderOptions2 vOption = vAccess.GetOptions();

            // The options object is changed and then passed back through ApplyOptions, so the
            // cache-off setting takes effect for this call.
            vOption.SetCacheEnabled(false);
            vAccess.ApplyOptions(vOption);

            // Open a connection and set the necessary options.
            vAccess.OpenConnection();

            try
            {
                SqlParser vParser = pQuery.GetQuery();
                // Translation happens before the select decision, so both paths run the
                // provider-specific SQL text.
                string input = vAccess.TranslateQuery(vParser);

                bool vSelect = IsQuery(vParser, vConn);

                if (vSelect)
                {
                    IResultSet vRs = ExecuteSelect(vAccess, vConn, input, vParser.GetStatement().GetTableName(), pParams, pReturnFlag);

                    return vRs;
                }
                else
                {
                    int vUpdateCount = vAccess.ExecuteNonQuery(input, pParams);


                    // Non-queries return only the affected-row count, wrapped as a result.
                    return new EmptyResultWrapper(vUpdateCount);
                }
            }
            finally
            {
                // The finally block releases the connection on both paths, including after a
                // select has handed its reader to a CacheResultSet.
                vAccess.ReleaseConnection();
            }
        }

        /// <summary>
        /// Opens a data reader, resolves column metadata against the target table, and returns a
        /// CacheResultSet that holds the access, the reader and the resolved statement.
        /// </summary>
        private static CacheResultSet ExecuteSelect(DatabaseCache pAccess,
                                                 BaseConnection pConn,
                                                 string pQuery,
                                                 string pTableName,
                                                 ExpressionList<QueryParameter> pParams,
                                                 int pReturnFlag)
        {
            try
            {
                pAccess.OpenConnection();
                // KeyInfo is always added to the caller's CommandBehavior flags, so key columns
                // are reported in the schema.
                System.Data.IDataReader vRealRs = pAccess.ExecuteReader(pQuery, (System.Data.CommandBehavior)(pReturnFlag | (int)System.Data.CommandBehavior.KeyInfo), pParams);

                SchemaTableVisitor vComparator = new SchemaTableVisitor(pConn, pAccess, vRealRs, pTableName);

                // A placeholder SELECT is built from the reader's column schema. The comparator
                // then visits it, tying the reader's columns to the named table.
                SqlParser vParser = SqlColumnMetadataResolver.BuildDummySelect(vComparator.GetColumnSchema());
                SqlStatement vStmt = vParser.GetSelect();
                vStmt.Accept(vComparator);

                return new CacheResultSet(pAccess, vRealRs, vStmt, pConn);
            }
            catch (System.Exception vEx)
            {
                // On failure the connection is released before the exception is rethrown.
                pAccess.ReleaseConnection();

                throw vEx;
            }
        }

        /// <summary>
        /// Passthrough connections treat every statement as a query. Otherwise a select,
        /// GetDeleted, meta or memory query counts as one.
        /// </summary>
        private static bool IsQuery(SqlParser pParser, BaseConnection pConn)
        {
            if (pConn.UsesQueryPassthrough())
            {
                return true;
            }

            return pParser.GetSelect() != null || pParser.GetGetDeleted() != null || pParser.GetMetaQuery() != null || pParser.GetMemoryQuery() != null;
        }

        public void TestConnection()
        {
           
        }

        public void Connect()
        {
            cache.OpenConnection();
        }

        public void Disconnect()
        {
            cache.ReleaseConnection();
        }



        /// <summary>
        /// Quotes with the cache driver's rule when both the cache and the driver exist; otherwise
        /// it wraps the name in square brackets.
        /// </summary>
        public string QuoteName(string pObject)
        {
            if (cache != null && cache.GetDriver() != null)
            {
                return cache.GetDriver().QuoteIdentifier2(pObject);
            }
            else
            {
                return "[" + pObject + "]";
            }
        }
    }

}
