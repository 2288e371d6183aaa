// Statements of the SQL syntax tree.
using System;
using DataProvider;

namespace EvdeFen.Sql {
    public abstract class SqlStatement : ISqlElement, ISqlCloneable {
        internal SqlTable table;
        internal SqlCollection<SqlColumn> columns = new SqlCollection<SqlColumn>();
        internal SqlConditionNode criteria;
        internal SqlCollection<SqlValueExpression> parameters = new SqlCollection<SqlValueExpression>();
        internal IDialect dialect;

        public virtual SqlTable GetTable() { return table; }
        public string GetTableName() { SqlTable t = GetTable(); return t == null || t.GetName() == null ? "" : t.GetName(); }
        public virtual SqlCollection<SqlColumn> GetColumns() { return columns; }
        public SqlConditionNode GetCriteria() { return criteria; }
        public SqlCollection<SqlValueExpression> GetParameterList() { return parameters; }
        public IDialect GetDialectProcessor() { return dialect; }
        public virtual bool IsJoinQuery() { return false; }

        internal virtual SqlCollection<SqlTable> AllTables() {
            SqlCollection<SqlTable> r = new SqlCollection<SqlTable>();
            for (SqlTable t = GetTable(); t != null; t = t.GetJoin() == null ? null : t.GetJoin().GetTable()) r.Add(t);
            return r;
        }

        public SqlTable GetResolvedTable(string name) {
            SqlTable byName = null;
            foreach (SqlTable t in AllTables()) {
                if (SqlExpression.Same(t.GetAlias(), name)) return t;
                if (byName == null && SqlExpression.Same(t.GetName(), name)) byName = t;
            }
            return byName;
        }

        public string GetResolvedTableName(string name) {
            SqlTable t = name == null ? null : GetResolvedTable(name);
            return t == null ? name : t.GetName();
        }

        public SqlColumn GetResolvedColumn(string tableName, string columnName) {
            foreach (SqlColumn c in GetColumns()) {
                if (!SqlExpression.Same(c.GetAlias(), columnName)) continue;
                if (tableName == null || c.GetTable() == null || SqlExpression.Same(c.GetTableName(), tableName)) return c;
            }
            return null;
        }

        public virtual void Accept(ISqlQueryVisitor visitor) {
            visitor.Visit(this);
            foreach (SqlTable t in AllTables()) visitor.Visit(t);
            foreach (SqlColumn c in GetColumns()) visitor.Visit(c);
            if (criteria != null) visitor.Visit(criteria);
        }

        public virtual object Clone() { return MemberwiseClone(); }

        internal virtual SqlStatement Rebuild(SqlTable t, SqlCollection<SqlColumn> cols, SqlConditionNode crit, SqlCollection<SqlExpression> groupBy, SqlConditionNode having, SqlCollection<SqlOrderSpec> orderBy) {
            SqlStatement s = (SqlStatement)MemberwiseClone();
            s.table = t; s.columns = cols; s.criteria = crit;
            return s;
        }
    }

    public class SqlQueryStatement : SqlStatement {
        internal SqlCollection<SqlTable> tables = new SqlCollection<SqlTable>();
        internal SqlCollection<SqlExpression> groupBy = new SqlCollection<SqlExpression>();
        internal SqlCollection<SqlOrderSpec> orderBy = new SqlCollection<SqlOrderSpec>();
        internal SqlConditionNode having;
        internal SqlExpression limit, offset;
        internal bool fromLast, distinct;

        public override SqlTable GetTable() { return tables.Size() > 0 ? tables.Get(0) : null; }
        public SqlCollection<SqlExpression> GetGroupBy() { return groupBy; }
        public SqlCollection<SqlOrderSpec> GetOrderBy() { return orderBy; }
        public SqlConditionNode GetHavingClause() { return having; }
        public SqlExpression GetLimitExpr() { return limit; }
        public SqlExpression GetOffsetExpr() { return offset; }
        public void SetLimitExpr(SqlExpression value) { limit = value; }
        public int GetLimit() { return limit == null ? -1 : limit.Evaluate().GetValueAsInt(-1); }
        public int GetOffset() { return offset == null ? -1 : offset.Evaluate().GetValueAsInt(-1); }
        public bool GetFromLast() { return fromLast; }
        public void SetFromLast(bool value) { fromLast = value; }
        public bool IsDistinct() { return distinct; }
        public override bool IsJoinQuery() { return tables.Size() > 1 || GetJoins().Size() > 0; }

        public bool IsAsteriskQuery() {
            foreach (SqlColumn c in columns) if (c is SqlWildcardColumn) return true;
            return false;
        }

        public SqlCollection<SqlJoin> GetJoins() {
            SqlCollection<SqlJoin> r = new SqlCollection<SqlJoin>();
            foreach (SqlTable t in tables)
                for (SqlJoin j = t.GetJoin(); j != null; j = j.GetTable().GetJoin()) r.Add(j);
            return r;
        }

        internal override SqlCollection<SqlTable> AllTables() {
            SqlCollection<SqlTable> r = new SqlCollection<SqlTable>();
            foreach (SqlTable first in tables)
                for (SqlTable t = first; t != null; t = t.GetJoin() == null ? null : t.GetJoin().GetTable()) r.Add(t);
            return r;
        }

        public SqlCollection<SqlColumn> GetColumns(string function, SqlCollection<SqlColumn> result) {
            if (result == null) result = new SqlCollection<SqlColumn>();
            foreach (SqlColumn c in columns) CollectFormulas(c, function, result);
            return result;
        }

        private static void CollectFormulas(SqlExpression e, string function, SqlCollection<SqlColumn> result) {
            SqlFormulaColumn f = e as SqlFormulaColumn;
            if (f != null) {
                if (SqlExpression.Same(f.GetColumnName(), function)) result.Add(f);
                foreach (SqlExpression p in f.GetParameters()) CollectFormulas(p, function, result);
            } else if (e is SqlOperationColumn || e is SqlOperationExpression) {
                SqlOperationExpression o = (e as SqlOperationExpression) ?? (SqlOperationExpression)((SqlColumn)e).GetExpr();
                CollectFormulas(o.GetLeft(), function, result);
                CollectFormulas(o.GetRight(), function, result);
            }
        }

        internal override SqlStatement Rebuild(SqlTable t, SqlCollection<SqlColumn> cols, SqlConditionNode crit, SqlCollection<SqlExpression> group, SqlConditionNode hav, SqlCollection<SqlOrderSpec> order) {
            SqlQueryStatement s = (SqlQueryStatement)base.Rebuild(t, cols, crit, group, hav, order);
            s.tables = new SqlCollection<SqlTable>(tables);
            if (t != null && s.tables.Size() > 0) s.tables.Set(0, t);
            s.groupBy = group; s.having = hav; s.orderBy = order;
            return s;
        }
    }

    public class SqlSelectStatement : SqlQueryStatement {
        internal SqlSelectStatement() { }

        public SqlSelectStatement(SqlCollection<SqlColumn> columns, SqlConditionNode having, SqlConditionNode criteria, SqlCollection<SqlOrderSpec> orderBy, SqlCollection<SqlExpression> groupBy, SqlTable table, SqlCollection<SqlValueExpression> parameters, bool fromLast, SqlExpression limit, SqlExpression offset, bool distinct, IDialect dialect)
            : this(columns, having, criteria, orderBy, groupBy, One(table), parameters, fromLast, limit, offset, distinct, dialect) { }

        public SqlSelectStatement(SqlCollection<SqlColumn> columns, SqlConditionNode having, SqlConditionNode criteria, SqlCollection<SqlOrderSpec> orderBy, SqlCollection<SqlExpression> groupBy, SqlCollection<SqlTable> tables, SqlCollection<SqlValueExpression> parameters, bool fromLast, SqlExpression limit, SqlExpression offset, bool distinct, IDialect dialect) {
            this.columns = columns ?? new SqlCollection<SqlColumn>();
            this.having = having; this.criteria = criteria;
            this.orderBy = orderBy ?? new SqlCollection<SqlOrderSpec>();
            this.groupBy = groupBy ?? new SqlCollection<SqlExpression>();
            this.tables = tables ?? new SqlCollection<SqlTable>();
            this.parameters = parameters ?? new SqlCollection<SqlValueExpression>();
            this.fromLast = fromLast; this.limit = limit; this.offset = offset; this.distinct = distinct; this.dialect = dialect;
        }

        private static SqlCollection<SqlTable> One(SqlTable t) {
            SqlCollection<SqlTable> r = new SqlCollection<SqlTable>();
            if (t != null) r.Add(t);
            return r;
        }

        public SqlCollection<SqlTable> GetTables() { return tables; }
    }

    public class SqlGetDeletedStatement : SqlQueryStatement { }

    // a union has no table of its own: the client-side engine has no code for it and hands it to the server
    public class SqlUnionStatement : SqlQueryStatement {
        internal SqlQueryStatement first, second;
        internal UnionType type;
    }

    public class SqlInsertStatement : SqlStatement {
        internal SqlQueryStatement select;
        internal System.Collections.Generic.List<SqlExpressionList> rows = new System.Collections.Generic.List<SqlExpressionList>();
        public SqlInsertStatement(SqlTable table) { this.table = table; }
        public SqlQueryStatement GetSelect() { return select; }
    }

    public class SqlUpsertStatement : SqlInsertStatement {
        public SqlUpsertStatement(SqlTable table) : base(table) { }
    }

    public class SqlUpdateStatement : SqlStatement {
        internal SqlQueryStatement select;
        public SqlQueryStatement GetSelect() { return select; }
    }

    public class SqlDeleteStatement : SqlStatement {
        internal SqlQueryStatement select;
        public SqlQueryStatement GetSelect() { return select; }
    }

    public class SqlExecStatement : SqlStatement {
        internal bool call;
        public string GetSPName() { return GetTable() == null ? null : GetTable().GetFullName(); }
    }

    public class SqlSelectIntoStatement : SqlStatement {
        internal SqlSelectStatement select;
        internal SqlTable into;
        internal string database;
        public SqlSelectStatement GetSelectStatement() { return select; }
        public SqlTable GetSelectIntoTable() { return into; }
        public string GetSelectIntoDatabase() { return database; }
        public override SqlTable GetTable() { return select.GetTable(); }
        public override SqlCollection<SqlColumn> GetColumns() { return select.GetColumns(); }
    }

    public class SqlCreateTableStatement : SqlStatement {
        internal SqlCollection<SqlColumnDefinition> definitions = new SqlCollection<SqlColumnDefinition>();
        internal bool ifNotExists;
        public SqlCreateTableStatement(SqlTable table) { this.table = table; }
        public SqlCollection<SqlColumnDefinition> GetColumnDefinitions() { return definitions; }
        public bool GetCreateIfNotExists() { return ifNotExists; }
    }

    public class SqlDropStatement : SqlStatement {
        internal bool ifExists;
        public bool GetDropIfExist() { return ifExists; }
    }

    public class SqlCacheStatement : SqlStatement {
        internal SqlQueryStatement inner;
        internal bool truncate, autoCommit, schemaOnly, dropExisting, alterSchema, continueOnError, skipDeleted;
        internal bool openTransaction, commitTransaction, rollbackTransaction;
        internal string transactionId, renameTo;

        public SqlQueryStatement GetCacheStatement() { return inner; }
        public override SqlTable GetTable() { return table ?? (inner == null ? null : inner.GetTable()); }
        public override SqlCollection<SqlColumn> GetColumns() { return inner == null ? columns : inner.GetColumns(); }
        public bool GetTruncate() { return truncate; }
        public bool GetAutoCommit() { return autoCommit; }
        public bool GetSchemaOnly() { return schemaOnly; }
        public bool GetDropExisting() { return dropExisting; }
        public bool GetAlterSchema() { return alterSchema; }
        public bool GetContinueOnError() { return continueOnError; }
        public bool GetSkipDeleted() { return skipDeleted; }
        public bool GetOpenTransaction() { return openTransaction; }
        public bool GetCommitTransaction() { return commitTransaction; }
        public bool GetRollbackTransaction() { return rollbackTransaction; }
        public bool IsTransactionStatement() { return openTransaction || commitTransaction || rollbackTransaction; }
        public string GetTransactionId() { return transactionId; }
        public bool IsRenameStatement() { return renameTo != null; }
        public string GetRenameTo() { return renameTo; }
    }

    public class SqlReplicateStatement : SqlCacheStatement { }

    public class SqlQueryCacheStatement : SqlStatement {
        internal string query;
        public string GetQuery() { return query; }
    }

    public class SqlMetaQueryStatement : SqlQueryCacheStatement { }
    public class SqlMemoryQueryStatement : SqlQueryCacheStatement { }
    public class SqlLoadMemoryQueryStatement : SqlQueryCacheStatement { }

    public class SqlResetStatement : SqlStatement {
        internal bool schemaCache;
        internal int maxConnections;
        public bool GetResetSchemaCache() { return schemaCache; }
        public int GetMaxConnections() { return maxConnections; }
    }

    public class SqlCommitStatement : SqlStatement { }

    public class SqlXmlStatement : SqlStatement {
        internal string xml;
        public string GetXmlString() { return xml; }
    }
}
