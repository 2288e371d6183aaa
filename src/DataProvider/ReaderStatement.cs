/*
 * Shared base for reader-based statements. Subclasses open a data reader on a DatabaseCache with
 * OpenQueryReader or OpenCommandReader, then pass it to BuildResultSet, which resolves column
 * metadata and wraps the reader in a CacheResultSet. Each of these three helpers releases the
 * cache connection and rethrows through ErrorFactory.K when a step fails. ProcessResultSet
 * registers a QueryResultContext holding the first result set as the context's event listener.
 */
namespace DataProvider {
    using System;
    using System.Data;
    using EvdeFen.Sql;

    internal abstract class ReaderStatement : StatementBase {
        protected internal override IResultSet ProcessResultSet(IResultSet a) {
            a = base.ProcessResultSet(a);
            var f = this.GetTable2();
            var g = new QueryResultContext(this.Context, f == null ? null : f.GetName(), this.Query);
            g.SetFirstResultSet(a);
            this.Context.SetEventListener(g);
            var m = a;
            return m;
        }

        protected internal IDataReader OpenQueryReader(DatabaseCache a, string b, int g) {
            try {
                a.OpenConnection();
                // KeyInfo is always added to the converted behavior, so the reader also returns
                // column and primary key information for the schema step.
                var j = a.ExecuteReader(b, SqlUtilities.ToCommandBehavior(g) | CommandBehavior.KeyInfo, this.Parameters);
                return j;
            }
            catch (Exception e) {
                a.ReleaseConnection();
                throw ErrorFactory.K(e);
            }
        }

        protected internal IDataReader OpenCommandReader(DatabaseCache a, string b, int g) {
            try {
                a.OpenConnection();
                var j = a.ExecuteBatchReader(b, SqlUtilities.ToCommandBehavior(g) | CommandBehavior.KeyInfo, this.Parameters);
                return j;
            }
            catch (Exception f) {
                a.ReleaseConnection();
                throw ErrorFactory.K(f);
            }
        }

        protected internal CacheResultSet BuildResultSet(DatabaseCache a, string b, IDataReader g) {
            try {
                SchemaTableVisitor f = new SchemaTableVisitor(this.Context, a, g, b);
                // A placeholder SELECT is built from the reader's column schema and then visited
                // by the same visitor before the result set is created.
                SqlParser i = SqlColumnMetadataResolver.BuildDummySelect(f.GetColumnSchema());
                SqlStatement j = i.GetSelect();
                j.Accept(f);
                return new CacheResultSet(a, g, j, this.Context);
            }
            catch (Exception e) {
                a.ReleaseConnection();
                throw ErrorFactory.K(e);
            }
        }
    }
}
