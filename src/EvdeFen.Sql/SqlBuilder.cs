// Writes the SQL syntax tree back as SQL text for a dialect (MySQL backticks, Sqlite brackets).
using System;
using System.Text;
using DataProvider;

namespace EvdeFen.Sql {
    public class RebuildOptions {
        public static readonly RebuildOptions SQLite = new RebuildOptions("[{0}]", "@", false, true, false, false, false);
        public static readonly RebuildOptions MySQL = new RebuildOptions("`{0}`", "@", true, false, true, false, false);
        private readonly string identifierFormat, parameterPrefix;
        private readonly bool backtickQuotes, nvarchar, unsignedTypes, positionalParameters, rowLimit;
        private bool storesUpper, storesLower;

        public RebuildOptions(string identifierFormat, string parameterPrefix, bool backtickQuotes, bool nvarchar, bool unsignedTypes, bool positionalParameters, bool rowLimit) {
            this.identifierFormat = identifierFormat; this.parameterPrefix = parameterPrefix; this.backtickQuotes = backtickQuotes;
            this.nvarchar = nvarchar; this.unsignedTypes = unsignedTypes; this.positionalParameters = positionalParameters; this.rowLimit = rowLimit;
        }

        public void SetStoresUpperCaseIdentifiers(bool value) { storesUpper = value; }
        public void SetStoresLowercaseIdentifiers(bool value) { storesLower = value; }
        // backslash escapes and CONCAT() only for MySQL itself
        internal bool MySqlLiterals { get { return backtickQuotes && identifierFormat.StartsWith("`"); } }
        internal bool UsesPositionalParameters { get { return positionalParameters; } }
        internal string ParameterPrefix { get { return parameterPrefix; } }
        internal bool SupportsRowLimit { get { return rowLimit; } }

        public string QuoteIdentifier(string name) {
            if (name == null) return null;
            if (storesUpper) name = name.ToUpperInvariant(); else if (storesLower) name = name.ToLowerInvariant();
            int i = identifierFormat.IndexOf("{0}", StringComparison.Ordinal);
            string close = i < 0 ? "" : identifierFormat.Substring(i + 3);
            return string.Format(identifierFormat, close.Length > 0 ? name.Replace(close, close + close) : name);
        }
    }

    public class SqlBuilder {
        private RebuildOptions options;
        private IDialect dialect;
        private SqlStatement statement;
        private SqlCreateTableStatement create;
        private SqlCollection<SqlColumnDefinition> createColumns;
        private SqlTable table;
        private SqlCollection<SqlColumn> columns, values;
        private SqlConditionNode criteria;
        private bool criteriaSet, limitSet;
        private SqlExpression limit, offset;

        private SqlBuilder(RebuildOptions options) { this.options = options; }

        public static SqlBuilder CreateBuilder() { return new SqlBuilder(RebuildOptions.SQLite); }
        public static SqlBuilder CreateBuilder(string dialectName) {
            return new SqlBuilder(dialectName != null && dialectName.Equals("Sqlite", StringComparison.OrdinalIgnoreCase) ? RebuildOptions.SQLite : RebuildOptions.MySQL);
        }
        public static SqlBuilder CreateBuilder(IDialect dialect) { SqlBuilder b = new SqlBuilder(dialect.GetRebuildOptions()); b.dialect = dialect; return b; }

        public void SetBuildOptions(RebuildOptions value) { if (value != null) options = value; }
        public void SetStatement(SqlStatement value) { statement = value; }
        public void SetCreateStatement(SqlCreateTableStatement value) { create = value; }
        public void SetCreateColumns(SqlCollection<SqlColumnDefinition> value) { createColumns = value; }
        public void SetTable(SqlTable value) { table = value; }
        public void SetColumns(SqlCollection<SqlColumn> value) { columns = value; }
        public void SetValues(SqlCollection<SqlColumn> value) { values = value; }
        public void SetCriteria(SqlConditionNode value) { criteria = value; criteriaSet = true; }
        public void SetLimitOrTop(SqlExpression limitValue, SqlExpression offsetValue) { limit = limitValue; offset = offsetValue; limitSet = true; }

        public string Build() {
            StringBuilder sb = new StringBuilder();
            if (create != null) WriteCreate(sb, create, table ?? create.GetTable(), createColumns ?? create.GetColumnDefinitions());
            else WriteStatement(sb, statement, true);
            return sb.ToString();
        }

        public string Build(SqlStatement stmt) {
            StringBuilder sb = new StringBuilder();
            WriteStatement(sb, stmt, false);
            return sb.ToString();
        }

        public string BuildColumns(SqlCollection<SqlColumn> cols) { StringBuilder sb = new StringBuilder(); WriteColumns(sb, cols); return sb.ToString(); }
        public string BuildCriteria(SqlConditionNode node) { StringBuilder sb = new StringBuilder(); WriteExpr(sb, node); return sb.ToString(); }
        public string BuildExpr(SqlExpression expr) { StringBuilder sb = new StringBuilder(); WriteExpr(sb, expr); return sb.ToString(); }

        private string Q(string name) { return options.QuoteIdentifier(name); }
        private string Escape(string text) { text = text.Replace("'", "''"); return options.MySqlLiterals ? text.Replace("\\", "\\\\") : text; }

        private void WriteStatement(StringBuilder sb, SqlStatement s, bool overrides) {
            SqlTable t = overrides && table != null ? table : s.GetTable();
            SqlCollection<SqlColumn> cols = overrides && columns != null ? columns : s.GetColumns();
            SqlConditionNode crit = overrides && criteriaSet ? criteria : s.GetCriteria();
            if (s is SqlSelectIntoStatement) {
                SqlSelectIntoStatement into = (SqlSelectIntoStatement)s;
                WriteSelect(sb, into.GetSelectStatement(), t, cols, crit, false, into);
            } else if (s is SqlGetDeletedStatement) {
                sb.Append("GETDELETED FROM ");
                WriteTable(sb, t);
                WriteWhere(sb, crit);
            } else if (s is SqlUnionStatement) {
                WriteStatement(sb, ((SqlUnionStatement)s).first, false);
                sb.Append(((SqlUnionStatement)s).type == UnionType.UNION_ALL ? " UNION ALL " : " UNION ");
                WriteStatement(sb, ((SqlUnionStatement)s).second, false);
            } else if (s is SqlQueryStatement) {
                WriteSelect(sb, (SqlQueryStatement)s, t, cols, crit, overrides, null);
            } else if (s is SqlInsertStatement) {
                SqlInsertStatement ins = (SqlInsertStatement)s;
                sb.Append(s is SqlUpsertStatement ? "UPSERT INTO " : "INSERT INTO ");
                WriteTable(sb, t);
                if (cols.Size() > 0 && cols.Get(0).GetColumnName() != null) {
                    sb.Append(" (");
                    for (int i = 0; i < cols.Size(); i++) sb.Append(i > 0 ? ", " : "").Append(Q(cols.Get(i).GetColumnName()));
                    sb.Append(")");
                }
                if (ins.GetSelect() != null && !(overrides && values != null)) { sb.Append(" "); WriteStatement(sb, ins.GetSelect(), false); return; }
                SqlCollection<SqlColumn> vals = overrides && values != null ? values : cols;
                sb.Append(" VALUES (");
                for (int i = 0; i < vals.Size(); i++) { if (i > 0) sb.Append(", "); WriteExpr(sb, vals.Get(i).GetValueExpr()); }
                sb.Append(")");
                if (vals == s.GetColumns()) foreach (SqlExpressionList row in ins.rows) { sb.Append(", "); WriteExpr(sb, row); }
            } else if (s is SqlUpdateStatement) {
                sb.Append("UPDATE ");
                WriteTable(sb, t);
                sb.Append(" SET ");
                for (int i = 0; i < cols.Size(); i++) {
                    SqlColumn c = cols.Get(i);
                    sb.Append(i > 0 ? ", " : "").Append(Q(c.GetColumnName())).Append(" = ");
                    WriteExpr(sb, c.GetValueExpr());
                }
                WriteWhere(sb, crit);
            } else if (s is SqlDeleteStatement) {
                sb.Append("DELETE FROM ");
                WriteTable(sb, t);
                WriteWhere(sb, crit);
            } else if (s is SqlExecStatement) {
                sb.Append(((SqlExecStatement)s).call ? "CALL " : "EXEC ").Append(FullName(t));
                if (((SqlExecStatement)s).call) {
                    sb.Append("(");
                    for (int i = 0; i < cols.Size(); i++) { if (i > 0) sb.Append(", "); WriteExpr(sb, cols.Get(i).GetValueExpr()); }
                    sb.Append(")");
                } else for (int i = 0; i < cols.Size(); i++) {
                    sb.Append(i > 0 ? ", " : " ").Append(cols.Get(i).GetColumnName()).Append(" = ");
                    WriteExpr(sb, cols.Get(i).GetValueExpr());
                }
            } else if (s is SqlCreateTableStatement) {
                SqlCreateTableStatement c = (SqlCreateTableStatement)s;
                WriteCreate(sb, c, t, overrides && createColumns != null ? createColumns : c.GetColumnDefinitions());
            } else if (s is SqlDropStatement) {
                sb.Append("DROP TABLE ").Append(((SqlDropStatement)s).GetDropIfExist() ? "IF EXISTS " : "");
                WriteTable(sb, t);
            } else if (s is SqlCacheStatement) {
                WriteCache(sb, (SqlCacheStatement)s);
            } else if (s is SqlQueryCacheStatement) {
                sb.Append(s is SqlMetaQueryStatement ? "META " : s is SqlMemoryQueryStatement ? "MEMORY " : s is SqlLoadMemoryQueryStatement ? "LOAD MEMORY " : "QUERY CACHE ").Append(((SqlQueryCacheStatement)s).GetQuery());
            } else if (s is SqlResetStatement) {
                SqlResetStatement r = (SqlResetStatement)s;
                sb.Append(r.GetResetSchemaCache() ? "RESET SCHEMA CACHE" : "RESET MAXCONNECTIONS " + r.GetMaxConnections());
            } else if (s is SqlCommitStatement) {
                sb.Append("COMMIT");
            } else if (s is SqlXmlStatement) {
                sb.Append(((SqlXmlStatement)s).GetXmlString());
            }
        }

        private void WriteCache(StringBuilder sb, SqlCacheStatement s) {
            sb.Append(s is SqlReplicateStatement ? "REPLICATE" : "CACHE");
            if (s.IsTransactionStatement()) {
                sb.Append(s.GetOpenTransaction() ? " OPEN" : s.GetCommitTransaction() ? " COMMIT" : " ROLLBACK").Append(" TRANSACTION ");
                WriteExpr(sb, new SqlValueExpression(SqlValueType.STRING, s.GetTransactionId()));
                return;
            }
            if (s.IsRenameStatement()) { sb.Append(" RENAME "); WriteTable(sb, s.table); sb.Append(" TO ").Append(Q(s.GetRenameTo())); return; }
            if (s.table != null) { sb.Append(" "); WriteTable(sb, s.table); }
            string opts = (s.GetTruncate() ? ", TRUNCATE" : "") + (s.GetAutoCommit() ? ", AUTOCOMMIT" : "") + (s.GetSchemaOnly() ? ", SCHEMAONLY" : "")
                + (s.GetDropExisting() ? ", DROPEXISTING" : "") + (s.GetAlterSchema() ? ", ALTERSCHEMA" : "") + (s.GetContinueOnError() ? ", CONTINUEONERROR" : "")
                + (s.GetSkipDeleted() ? ", SKIPDELETED" : "") + (s.GetTransactionId() != null ? ", TRANSACTIONID = '" + s.GetTransactionId().Replace("'", "''") + "'" : "");
            if (opts.Length > 0) sb.Append(" WITH ").Append(opts.Substring(2));
            if (s.GetCacheStatement() != null) { sb.Append(" "); WriteStatement(sb, s.GetCacheStatement(), false); }
        }

        private void WriteCreate(StringBuilder sb, SqlCreateTableStatement c, SqlTable t, SqlCollection<SqlColumnDefinition> defs) {
            sb.Append("CREATE TABLE ").Append(c.GetCreateIfNotExists() ? "IF NOT EXISTS " : "");
            WriteTable(sb, t);
            sb.Append(" (");
            string keys = "";
            for (int i = 0; i < defs.Size(); i++) {
                SqlColumnDefinition d = defs.Get(i);
                sb.Append(i > 0 ? ", " : "").Append(Q(d.ColumnName)).Append(" ").Append(string.IsNullOrEmpty(d.DataType) ? "VARCHAR" : d.DataType);
                bool size = !string.IsNullOrEmpty(d.ColumnSize) && d.ColumnSize != "-1" && d.ColumnSize != "0";
                if (size) sb.Append("(").Append(d.ColumnSize).Append(!string.IsNullOrEmpty(d.Scale) && d.Scale != "-1" && d.Scale != "0" ? "," + d.Scale : "").Append(")");
                if (!d.IsNullable) sb.Append(" NOT NULL");
                if (d.DefaultValue != null) { sb.Append(" DEFAULT "); WriteExpr(sb, new SqlValueExpression(SqlValueType.STRING, d.DefaultValue)); }
                if (!string.IsNullOrEmpty(d.AutoIncrement)) sb.Append(" ").Append(d.AutoIncrement);
                if (d.IsKey) keys += (keys.Length > 0 ? ", " : "") + Q(d.ColumnName);
            }
            if (keys.Length > 0) sb.Append(", PRIMARY KEY (").Append(keys).Append(")");
            sb.Append(")");
        }

        private void WriteSelect(StringBuilder sb, SqlQueryStatement s, SqlTable first, SqlCollection<SqlColumn> cols, SqlConditionNode crit, bool overrides, SqlSelectIntoStatement into) {
            sb.Append("SELECT ");
            if (s.IsDistinct()) sb.Append("DISTINCT ");
            WriteColumns(sb, cols);
            if (into != null) {
                sb.Append(" INTO ");
                WriteTable(sb, into.GetSelectIntoTable());
                if (into.GetSelectIntoDatabase() != null) { sb.Append(" IN "); WriteExpr(sb, new SqlValueExpression(SqlValueType.STRING, into.GetSelectIntoDatabase())); }
            }
            SqlCollection<SqlTable> tables = s.tables;
            if (first != null || tables.Size() > 0) {
                sb.Append(s.GetFromLast() ? " FROM LAST " : " FROM ");
                for (int i = 0; i < Math.Max(1, tables.Size()); i++) {
                    if (i > 0) sb.Append(", ");
                    WriteTable(sb, i == 0 && first != null ? first : tables.Get(i));
                }
            }
            WriteWhere(sb, crit);
            if (s.GetGroupBy().Size() > 0) {
                sb.Append(" GROUP BY ");
                for (int i = 0; i < s.GetGroupBy().Size(); i++) { if (i > 0) sb.Append(", "); WriteExpr(sb, s.GetGroupBy().Get(i)); }
            }
            if (s.GetHavingClause() != null) { sb.Append(" HAVING "); WriteExpr(sb, s.GetHavingClause()); }
            if (s.GetOrderBy().Size() > 0) {
                sb.Append(" ORDER BY ");
                for (int i = 0; i < s.GetOrderBy().Size(); i++) {
                    SqlOrderSpec o = s.GetOrderBy().Get(i);
                    if (i > 0) sb.Append(", ");
                    SqlColumn aliased = o.GetExpr() as SqlColumn;  // a select-list column the ORDER BY named by its alias
                    if (aliased != null && aliased.HasAlias() && s.GetColumns().IndexOf(aliased) >= 0) sb.Append(Q(aliased.GetAlias())); else WriteExpr(sb, o.GetExpr());
                    sb.Append(o.GetOrder() == SortOrder.Desc ? " DESC" : " ASC");
                    if (o.HasNulls()) sb.Append(o.IsNullsFirst() ? " NULLS FIRST" : " NULLS LAST");
                }
            }
            SqlExpression lim = overrides && limitSet ? limit : s.GetLimitExpr(), off = overrides && limitSet ? offset : s.GetOffsetExpr();
            if (!options.SupportsRowLimit && (lim != null || off != null)) { // a dialect that supports row limits (Postgres) appends them itself
                sb.Append(" LIMIT ");
                if (lim != null) WriteExpr(sb, lim); else sb.Append(options == RebuildOptions.SQLite ? "-1" : "18446744073709551615");
                if (off != null) { sb.Append(" OFFSET "); WriteExpr(sb, off); }
            }
        }

        private void WriteWhere(StringBuilder sb, SqlConditionNode crit) {
            if (crit != null) { sb.Append(" WHERE "); WriteExpr(sb, crit); }
        }

        private string FullName(SqlTable t) {
            string r = "";
            foreach (string part in new string[] { t.GetCatalog(), t.GetSchema(), t.GetName() })
                if (!string.IsNullOrEmpty(part)) r += (r.Length > 0 ? "." : "") + Q(part);
            return r;
        }

        private string Qualifier(SqlTable t) { return t.HasAlias() ? Q(t.GetAlias()) : FullName(t); }

        private void WriteTable(StringBuilder sb, SqlTable t) {
            if (t == null) return;
            WritePrimary(sb, t);
            for (SqlJoin j = t.GetJoin(); j != null; j = j.GetTable().GetJoin()) {
                switch (j.GetJoinType()) {
                    case JoinType.COMMA: sb.Append(", "); break;
                    case JoinType.INNER: sb.Append(" INNER JOIN "); break;
                    case JoinType.CROSS: sb.Append(" CROSS JOIN "); break;
                    case JoinType.NATURAL: sb.Append(" NATURAL JOIN "); break;
                    default: sb.Append(" ").Append(j.GetJoinType()).Append(j.HasOuter() ? " OUTER JOIN " : " JOIN "); break;
                }
                WritePrimary(sb, j.GetTable());
                if (j.GetCondition() != null) { sb.Append(" ON "); WriteExpr(sb, j.GetCondition()); }
            }
        }

        private void WritePrimary(StringBuilder sb, SqlTable t) {
            bool nested = t.IsNestedQueryTable() || t.IsNestedJoinTable();
            if (t.IsNestedQueryTable()) { sb.Append("("); WriteStatement(sb, t.GetQuery(), false); sb.Append(")"); }
            else if (t.IsNestedJoinTable()) { sb.Append("("); WriteTable(sb, t.GetNestedJoin()); sb.Append(")"); }
            else {
                sb.Append(FullName(t));
                if (t.GetTableValueFunction() != null) WriteArguments(sb, t.GetTableValueFunction());
            }
            if (t.HasAlias() || (nested && !string.IsNullOrEmpty(t.GetAlias()))) sb.Append(" AS ").Append(Q(t.GetAlias()));
        }

        private void WriteColumns(StringBuilder sb, SqlCollection<SqlColumn> cols) {
            for (int i = 0; i < cols.Size(); i++) {
                SqlColumn c = cols.Get(i);
                if (i > 0) sb.Append(", ");
                WriteExpr(sb, c);
                if (c is SqlWildcardColumn) continue;
                bool alias = c is SqlGeneralColumn ? c.HasAlias() && !SqlExpression.Same(c.GetAlias(), c.GetColumnName()) : c.GetAlias() != null && !(c is SqlFormulaColumn && !c.HasAlias());
                if (alias) sb.Append(" AS ").Append(Q(c.GetAlias()));
            }
        }

        private void WriteArguments(StringBuilder sb, SqlFormulaColumn f) {
            sb.Append("(");
            for (int i = 0; i < f.GetParameters().Size(); i++) { if (i > 0) sb.Append(", "); WriteExpr(sb, f.GetParameters().Get(i)); }
            sb.Append(")");
        }

        private void WriteOperand(StringBuilder sb, SqlExpression e) {
            bool wrap = e is SqlOperationExpression || e is SqlOperationColumn || (e is SqlCondition);
            if (wrap) sb.Append("(");
            WriteExpr(sb, e);
            if (wrap) sb.Append(")");
        }

        private void WriteExpr(StringBuilder sb, SqlExpression e) {
            if (e == null) { sb.Append("NULL"); return; }
            if (e is SqlValueExpression) {
                SqlValueExpression v = (SqlValueExpression)e;
                if (v.IsParameter()) {
                    string n = v.GetParameterName();
                    sb.Append(options.UsesPositionalParameters || n == "?" ? "?" : options.ParameterPrefix + n.Substring(1));
                }
                else if (v.type == SqlValueType.NULL) sb.Append("NULL");
                else if (v.type == SqlValueType.STRING || v.type == SqlValueType.DATETIME) sb.Append("'").Append(Escape(v.text)).Append("'");
                else if (v.type == SqlValueType.BOOLEAN) sb.Append(v.Evaluate().GetValueAsBool(false) ? "TRUE" : "FALSE");
                else sb.Append(v.text);
            } else if (e is SqlWildcardColumn) {
                SqlColumn c = (SqlColumn)e;
                if (c.GetTable() != null) sb.Append(Qualifier(c.GetTable())).Append(".");
                sb.Append("*");
            } else if (e is SqlGeneralColumn) {
                SqlColumn c = (SqlColumn)e;
                if (dialect != null) { string w = dialect.WriteColumn(c); if (!string.IsNullOrEmpty(w)) { sb.Append(w); return; } }
                if (c.GetColumnName() != null && c.GetColumnName().StartsWith("@@")) { sb.Append(c.GetColumnName()); return; }
                if (c.GetTable() != null) sb.Append(Qualifier(c.GetTable())).Append(".");
                sb.Append(Q(c.GetColumnName()));
            } else if (e is SqlFormulaColumn) {
                SqlFormulaColumn f = (SqlFormulaColumn)e;
                string name = f.GetColumnName();
                if (name == "CASE") {
                    SqlCollection<SqlExpression> a = f.GetParameters();
                    sb.Append("CASE");
                    for (int i = 0; i + 1 < a.Size(); i += 2) { sb.Append(" WHEN "); WriteExpr(sb, a.Get(i)); sb.Append(" THEN "); WriteExpr(sb, a.Get(i + 1)); }
                    if (a.Size() % 2 == 1) { sb.Append(" ELSE "); WriteExpr(sb, a.Get(a.Size() - 1)); }
                    sb.Append(" END");
                } else if (name.Equals("COUNT_DISTINCT", StringComparison.OrdinalIgnoreCase)) { sb.Append("COUNT(DISTINCT "); WriteExpr(sb, f.GetParameters().Get(0)); sb.Append(")"); }
                else if (name.Equals("CAST", StringComparison.OrdinalIgnoreCase) && f.GetParameters().Size() == 2 && f.GetParameters().Get(1) is SqlValueExpression) {
                    sb.Append("CAST("); WriteExpr(sb, f.GetParameters().Get(0)); sb.Append(" AS ").Append(((SqlValueExpression)f.GetParameters().Get(1)).text).Append(")");
                } else if (name == "INTERVAL" && f.GetParameters().Size() == 2 && f.GetParameters().Get(1) is SqlValueExpression && ((SqlValueExpression)f.GetParameters().Get(1)).type == SqlValueType.UNKNOWN) {
                    sb.Append("INTERVAL "); WriteOperand(sb, f.GetParameters().Get(0)); sb.Append(" ").Append(((SqlValueExpression)f.GetParameters().Get(1)).text);
                } else { sb.Append(name); WriteArguments(sb, f); }
            } else if (e is SqlConstantColumn || e is SqlOperationColumn || e is SqlSubQueryColumn) {
                WriteExpr(sb, ((SqlColumn)e).GetExpr());
            } else if (e is SqlOperationExpression) {
                SqlOperationExpression o = (SqlOperationExpression)e;
                if (o.GetOperator() == SqlOperationType.CONCAT && options.MySqlLiterals) {
                    sb.Append("CONCAT("); WriteExpr(sb, o.GetLeft()); sb.Append(", "); WriteExpr(sb, o.GetRight()); sb.Append(")");
                    return;
                }
                WriteOperand(sb, o.GetLeft());
                string op;
                switch (o.GetOperator()) {
                    case SqlOperationType.CONCAT: op = " || "; break;
                    case SqlOperationType.PLUS: op = " + "; break;
                    case SqlOperationType.MINUS: op = " - "; break;
                    case SqlOperationType.MULTIPLY: op = " * "; break;
                    case SqlOperationType.DIVIDE: op = " / "; break;
                    default: op = " % "; break;
                }
                sb.Append(op);
                WriteOperand(sb, o.GetRight());
            } else if (e is SqlSubQueryExpression) {
                sb.Append("("); WriteStatement(sb, ((SqlSubQueryExpression)e).GetQuery(), false); sb.Append(")");
            } else if (e is SqlExpressionList) {
                SqlExpression[] list = ((SqlExpressionList)e).GetExprList();
                sb.Append("(");
                for (int i = 0; i < list.Length; i++) { if (i > 0) sb.Append(", "); WriteExpr(sb, list[i]); }
                sb.Append(")");
            } else if (e is SqlCondition) {
                SqlCondition c = (SqlCondition)e;
                WriteLogical(sb, c.GetLeft(), c.GetLogicOp());
                sb.Append(c.GetLogicOp() == SqlLogicalOperator.Or ? " OR " : " AND ");
                WriteLogical(sb, c.GetRight(), c.GetLogicOp());
            } else if (e is SqlConditionNot) {
                sb.Append("NOT ("); WriteExpr(sb, ((SqlConditionNot)e).GetCondition()); sb.Append(")");
            } else if (e is SqlConditionExists) {
                sb.Append("EXISTS ("); WriteStatement(sb, ((SqlConditionExists)e).GetSubQuery(), false); sb.Append(")");
            } else if (e is SqlConditionInSelect) {
                SqlConditionInSelect c = (SqlConditionInSelect)e;
                WriteExpr(sb, c.GetLeft());
                bool isIn = c.GetOperator() == ComparisonType.IN || c.GetOperator() == ComparisonType.NOT_IN;
                sb.Append(" ").Append(c.GetOperatorAsString()).Append(isIn ? " (" : c.IsAll() ? " ALL (" : " ANY (");
                WriteStatement(sb, c.GetRightQuery(), false);
                sb.Append(")");
            } else if (e is SqlCriteria) {
                SqlCriteria c = (SqlCriteria)e;
                WriteOperand(sb, c.GetLeft());
                sb.Append(" ").Append(c.GetOperatorAsString()).Append(" ");
                WriteOperand(sb, c.GetRight());
                if (c.GetEscape() != null) { sb.Append(" ESCAPE "); WriteExpr(sb, new SqlValueExpression(SqlValueType.STRING, c.GetEscape())); }
            }
        }

        private void WriteLogical(StringBuilder sb, SqlExpression e, SqlLogicalOperator parent) {
            bool wrap = e is SqlCondition && ((SqlCondition)e).GetLogicOp() != parent;
            if (wrap) sb.Append("(");
            WriteExpr(sb, e);
            if (wrap) sb.Append(")");
        }
    }
}
