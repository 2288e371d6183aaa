// Columns, tables and joins of the SQL syntax tree.
using System;
using DataProvider;

namespace EvdeFen.Sql {
    public abstract class SqlColumn : SqlExpression {
        protected string name, alias;
        protected SqlTable table;
        protected SqlExpression expr;
        private SqlColumnMeta metadata;

        public string GetColumnName() { return name; }
        public virtual string GetAlias() { return alias ?? name; }
        public bool HasAlias() { return !string.IsNullOrEmpty(alias); }
        public SqlTable GetTable() { return table; }
        public string GetTableName() { return table == null ? null : table.GetName(); }
        public virtual SqlExpression GetExpr() { return expr; }
        public SqlExpression GetValueExpr() { return expr; }
        public string GetValueParameterName() { return IsValueParameter() ? ((SqlValueExpression)expr).GetParameterName() : null; }
        public bool IsValueParameter() { return expr is SqlValueExpression && ((SqlValueExpression)expr).IsParameter(); }
        public SqlValue EvaluateValue() { return expr == null ? new SqlValue(SqlValueType.NULL, null) : expr.Evaluate(); }
        public SqlColumnMeta GetMetadata() { return metadata; }
        public void SetMetadata(SqlColumnMeta meta) { metadata = meta; }
        public override void Accept(ISqlQueryVisitor visitor) { visitor.Visit(this); }

        public override bool Equals(object obj) {
            string s = obj as string;
            return s != null ? Same(s, name) : ReferenceEquals(this, obj);
        }

        public override int GetHashCode() { return base.GetHashCode(); }
    }

    public class SqlGeneralColumn : SqlColumn {
        public SqlGeneralColumn(string name) : this((SqlTable)null, name, (string)null, null) { }
        public SqlGeneralColumn(string name, string alias) : this((SqlTable)null, name, alias, null) { }
        public SqlGeneralColumn(string name, SqlExpression value) : this((SqlTable)null, name, (string)null, value) { }
        public SqlGeneralColumn(SqlTable table, string name) : this(table, name, (string)null, null) { }
        public SqlGeneralColumn(SqlTable table, string name, string alias) : this(table, name, alias, null) { }
        public SqlGeneralColumn(SqlTable table, string name, SqlExpression value) : this(table, name, (string)null, value) { }
        public SqlGeneralColumn(SqlTable table, string name, string alias, SqlExpression value) {
            this.table = table; this.name = name; this.alias = alias; expr = value;
        }

        public override string ToString() { return (table == null ? "" : table.GetAlias() + ".") + name; }
    }

    public class SqlWildcardColumn : SqlGeneralColumn {
        public SqlWildcardColumn() : base("*") { }
        public SqlWildcardColumn(SqlTable table) : base(table, "*") { }
    }

    public class SqlConstantColumn : SqlColumn {
        public SqlConstantColumn(string alias, SqlValueExpression value) { this.alias = alias; expr = value; name = alias; }
        public override string GetAlias() { return alias; }
        public override bool IsEvaluatable() { return expr.IsEvaluatable(); }
        public override SqlValue Evaluate() { return expr.Evaluate(); }
    }

    public class SqlFormulaColumn : SqlColumn {
        private readonly SqlCollection<SqlExpression> parameters;
        public SqlFormulaColumn(string name, SqlCollection<SqlExpression> parameters) : this(name, null, parameters) { }
        public SqlFormulaColumn(string name, string alias, SqlCollection<SqlExpression> parameters) {
            this.name = name; this.alias = alias; this.parameters = parameters ?? new SqlCollection<SqlExpression>();
        }
        public SqlCollection<SqlExpression> GetParameters() { return parameters; }
        public override object Clone() {
            SqlFormulaColumn c = new SqlFormulaColumn(name, alias, new SqlCollection<SqlExpression>(parameters));
            c.table = table; c.SetMetadata(GetMetadata());
            return c;
        }
    }

    public class SqlOperationColumn : SqlColumn {
        public SqlOperationColumn(string alias, SqlOperationExpression operation) { this.alias = alias; expr = operation; name = alias; }
        public override string GetAlias() { return alias; }
        public override bool IsEvaluatable() { return expr.IsEvaluatable(); }
        public override SqlValue Evaluate() { return expr.Evaluate(); }
    }

    public class SqlSubQueryColumn : SqlColumn {
        public SqlSubQueryColumn(string alias, SqlSubQueryExpression query) { this.alias = alias; expr = query; name = alias; }
        public override string GetAlias() { return alias; }
    }

    public class SqlColumnMeta {
        private readonly ColumnInfo info;
        public bool EvaluateConstant, EvaluateFormula;
        public IFormula Formula;
        public string OriginalName;
        public SqlValue SqlConstant;
        public SqlColumnMeta(ColumnInfo info) { this.info = info; }
        public ColumnInfo GetInfo() { return info; }
    }

    public class SqlColumnDefinition {
        public string ColumnName, DataType, ColumnSize, Scale, DefaultValue, AutoIncrement;
        public bool IsKey, IsNullable = true;

        public string GetDataTypeAsMIRORELType() {
            string t = (DataType ?? "").ToLowerInvariant();
            switch (t) {
                case "int": case "integer": case "mediumint": case "smallint": case "tinyint": return "int";
                case "bigint": case "long": return "long";
                case "bit": case "bool": case "boolean": return "bool";
                case "float": case "real": case "double": return "double";
                case "decimal": case "numeric": case "money": return "decimal";
                case "date": return "date";
                case "time": return "time";
                case "datetime": case "timestamp": case "datetime2": return "datetime";
                case "binary": case "varbinary": case "blob": case "longblob": return "binary";
                default: return "string";
            }
        }
    }

    public class SqlJoin : ISqlCloneable {
        private readonly JoinType type;
        private readonly SqlTable table;
        private readonly SqlConditionNode condition;
        private readonly bool each, outer;
        public SqlJoin(JoinType type, SqlTable table, SqlConditionNode condition) : this(type, table, condition, false, false) { }
        public SqlJoin(JoinType type, SqlTable table, SqlConditionNode condition, bool each, bool outer) {
            this.type = type; this.table = table; this.condition = condition; this.each = each; this.outer = outer;
        }
        public JoinType GetJoinType() { return type; }
        public SqlTable GetTable() { return table; }
        public SqlConditionNode GetCondition() { return condition; }
        public bool IsEach() { return each; }
        public bool HasOuter() { return outer; }
        public object Clone() { return new SqlJoin(type, table == null ? null : (SqlTable)table.Clone(), condition, each, outer); }
    }

    public class SqlTable : ISqlElement, ISqlCloneable {
        private readonly string catalog, schema, name, alias;
        private readonly SqlJoin join;
        private readonly SqlTable nestedJoin;
        private readonly SqlQueryStatement query;
        private readonly SqlFormulaColumn function;

        public SqlTable(string name) : this(null, null, name, null) { }
        public SqlTable(string name, string alias) : this(null, null, name, alias) { }
        public SqlTable(string catalog, string schema, string name) : this(catalog, schema, name, null) { }
        public SqlTable(string catalog, string schema, string name, string alias) : this(catalog, schema, name, alias, null) { }
        public SqlTable(string catalog, string schema, string name, string alias, SqlJoin join) : this(catalog, schema, name, alias, join, null, null, null) { }
        public SqlTable(string catalog, string schema, string name, string alias, SqlJoin join, SqlTable nestedJoin, SqlQueryStatement query, SqlFormulaColumn function) {
            this.catalog = catalog; this.schema = schema; this.name = name; this.alias = alias;
            this.join = join; this.nestedJoin = nestedJoin; this.query = query; this.function = function;
        }

        public string GetCatalog() { return catalog; }
        public string GetSchema() { return schema; }
        public string GetName() { return name; }
        public string GetAlias() { return string.IsNullOrEmpty(alias) ? name : alias; }
        public bool HasAlias() { return !string.IsNullOrEmpty(alias) && alias != name; }
        public SqlJoin GetJoin() { return join; }
        public bool HasJoin() { return join != null; }
        public SqlTable GetNestedJoin() { return nestedJoin; }
        public bool IsNestedJoinTable() { return nestedJoin != null; }
        public SqlQueryStatement GetQuery() { return query; }
        public bool IsNestedQueryTable() { return query != null; }
        public SqlFormulaColumn GetTableValueFunction() { return function; }
        internal SqlTable WithJoin(SqlJoin j) { return new SqlTable(catalog, schema, name, alias, j, nestedJoin, query, function); }
        internal SqlTable WithFunction(SqlFormulaColumn f) { return f == null ? this : new SqlTable(catalog, schema, name, alias, join, nestedJoin, query, f); }

        public SqlTable Resolve() {
            if (catalog != null || schema != null || name == null || query != null || name.IndexOf('.') < 0) return this;
            string[] p = name.Split('.');
            return p.Length == 2 ? new SqlTable(p[0], null, p[1], alias, join) : new SqlTable(p[p.Length - 3], p[p.Length - 2], p[p.Length - 1], alias, join);
        }

        public string GetFullName() { return GetFullName('\0', '\0'); }
        public string GetFullName(char quote) { return GetFullName(quote, quote); }
        public string GetFullName(char open, char close) {
            string r = "";
            foreach (string part in new string[] { catalog, schema, name }) {
                if (string.IsNullOrEmpty(part)) continue;
                r += (r.Length > 0 ? "." : "") + (open == '\0' ? part : open + part.Replace(close.ToString(), close.ToString() + close) + close);
            }
            return r;
        }

        public void Accept(ISqlQueryVisitor visitor) { visitor.Visit(this); }
        public object Clone() { return new SqlTable(catalog, schema, name, alias, join == null ? null : (SqlJoin)join.Clone(), nestedJoin, query, function); }
    }
}
