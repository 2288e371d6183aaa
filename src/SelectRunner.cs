/*
 * Runs a select query described by an ISchemaWriter and writes the resulting rows back through
 * ProviderHelpers. With no source it uses the connection the expression supplies; with a source it
 * builds, initializes and opens its own connection and closes it afterward. Any failure, including
 * one during cleanup, comes out as a ProviderException tagged "select".
 */
using System;
using System.Data.Common;
using System.Data.SqlTypes;
using EvdeFen.Sql;

namespace DataProvider
{
    class SelectRunner
    {
        public static void SelectFromSource(SessionInitializer dat, ISchemaWriter expression, string source)
        {
            // The query text comes from the "query" setting and its parameters are read from the
            // same expression.
            ExecuteSelectQuery(dat, expression, source, expression.GetString("query"), ProviderHelpers.ReadParameters(expression));
        }
        public static void ExecuteSelectQuery(SessionInitializer dat, ISchemaWriter expression, string source, string query, ExpressionList<QueryParameter> parameters)
        {
            BaseConnection db = null;
            IResultSet rs = null;

            // Set only when this method opened the connection itself, so only that connection is
            // closed; one taken from the expression is left open.
            bool created = false;
            System.Exception fromCloseError = null;

            try
            {
                if ((source == null) || (source.Length <= 0))
                {
                    db = ProviderHelpers.GetConnection(expression);
                }
                else
                {
                    db = ProviderHelpers.BuildConnectionProperties(source);
                    dat.Initialize(db);
                    db.Open();
                    created = true;
                }

                // When "includepks" parses as true, key column info is collected into idCols
                // during the query and passed to WriteRows; otherwise idCols stays null.
                bool subschema = BoolParser.W(expression.GetString("includepks"));

                NodeList idCols = null;
                if (subschema)
                {
                    idCols = new NodeList();
                    rs = ProviderHelpers.ExecuteQuery(db, query, parameters, 1, idCols);
                }
                else
                {
                    rs = ProviderHelpers.ExecuteQuery(db, query, parameters, 1);
                }

                ProviderHelpers.WriteRows(rs, expression, idCols);
            }
            catch(System.Exception e)
            {
                throw new ProviderException("select", e.Message);
            }
            finally
            {
                try
                {
                    if (rs != null)
                        rs.Close();
                }
                catch (System.Exception e)
                {
                    fromCloseError = e;
                }

                try
                {
                    if ((created) && (db != null))
                        db.Close();
                }
                catch (System.Exception e)
                {
                    // If both closes fail, this later error replaces the one from closing the
                    // result set.
                    fromCloseError = e;
                }
            }
            // Reached only when the main work succeeded, so a cleanup error is reported after both
            // close attempts have run.
            if (fromCloseError != null)
            {
                throw new ProviderException("select", fromCloseError.Message);
            }
        }
    }
}
