// Expressions, conditions and ORDER BY items of the SQL syntax tree.
using System;
using System.Globalization;
using System.Text.RegularExpressions;
using DataProvider;

namespace EvdeFen.Sql {
    public abstract class SqlExpression : ISqlElement, ISqlCloneable {
        internal static readonly SqlValue Unknown = new SqlValue(SqlValueType.UNKNOWN, null);
        public virtual SqlValue Evaluate() { return Unknown; }
        public virtual bool IsEvaluatable() { return false; }
        public virtual void Accept(ISqlQueryVisitor visitor) { }
        public virtual object Clone() { return MemberwiseClone(); }
        public override string ToString() { return SqlBuilder.CreateBuilder().BuildExpr(this); }
        internal static bool Same(string a, string b) { return string.Equals(a, b, StringComparison.OrdinalIgnoreCase); }
    }

    public class SqlValueExpression : SqlExpression {
        internal readonly SqlValueType type;
        internal readonly string text;
        internal readonly string parameter;
        private SqlValue bound;

        public SqlValueExpression(string parameterName) { parameter = parameterName; type = SqlValueType.UNKNOWN; }
        public SqlValueExpression(SqlValueType type, string value) { this.type = value == null ? SqlValueType.NULL : type; text = value; }

        public bool IsParameter() { return parameter != null; }
        public override string ToString() { return parameter ?? text ?? "NULL"; }
        public string GetParameterName() { return parameter; }
        public object GetParameterValue() { return bound == null ? null : bound.GetOriginalValue(); }
        public int GetParameterDataType() { return bound == null ? 16 : bound.GetDataType(); }
        public void UpdateValue(SqlValue value) { bound = value; }
        public override bool IsEvaluatable() { return parameter == null || bound != null; }

        public override SqlValue Evaluate() {
            if (parameter != null) return bound ?? Unknown;
            if (type == SqlValueType.NUMBER) {
                long l; double d;
                if (long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out l)) return new SqlValue(type, l >= int.MinValue && l <= int.MaxValue ? (object)(int)l : l);
                if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out d)) return new SqlValue(type, d);
            }
            if (type == SqlValueType.BOOLEAN) return new SqlValue(type, Same(text, "true") || text == "1");
            return new SqlValue(type, text);
        }
    }

    public class SqlOperationExpression : SqlExpression {
        private readonly SqlOperationType op;
        private readonly SqlExpression left, right;
        public SqlOperationExpression(SqlOperationType op, SqlExpression left, SqlExpression right) { this.op = op; this.left = left; this.right = right; }
        public SqlOperationType GetOperator() { return op; }
        public SqlExpression GetLeft() { return left; }
        public SqlExpression GetRight() { return right; }
        public override bool IsEvaluatable() { return left != null && right != null && left.IsEvaluatable() && right.IsEvaluatable(); }

        public override SqlValue Evaluate() {
            SqlValue l = left.Evaluate(), r = right.Evaluate();
            if (l.GetValueType() == SqlValueType.UNKNOWN || r.GetValueType() == SqlValueType.UNKNOWN) return Unknown;
            if (l.GetValueType() == SqlValueType.NULL || r.GetValueType() == SqlValueType.NULL) return new SqlValue(SqlValueType.NULL, null);
            double a = l.GetValueAsDouble(double.NaN), b = r.GetValueAsDouble(double.NaN);
            bool numeric = !double.IsNaN(a) && !double.IsNaN(b) && l.GetValueType() != SqlValueType.BOOLEAN && r.GetValueType() != SqlValueType.BOOLEAN;
            if (op == SqlOperationType.CONCAT || (op == SqlOperationType.PLUS && !numeric))
                return new SqlValue(SqlValueType.STRING, l.GetValueAsString("") + r.GetValueAsString(""));
            if (!numeric) throw new ProviderException("sql:operation", "Cannot apply the operator " + op + " to '" + l + "' and '" + r + "'.");
            switch (op) {
                case SqlOperationType.PLUS: return Number(a + b);
                case SqlOperationType.MINUS: return Number(a - b);
                case SqlOperationType.MULTIPLY: return Number(a * b);
                case SqlOperationType.DIVIDE: return b == 0 ? new SqlValue(SqlValueType.NULL, null) : Number(a / b);
                default: return b == 0 ? new SqlValue(SqlValueType.NULL, null) : Number(a % b);
            }
        }

        private static SqlValue Number(double d) {
            return new SqlValue(SqlValueType.NUMBER, d == Math.Floor(d) && Math.Abs(d) < 9e15 ? (object)(long)d : d);
        }
    }

    public class SqlSubQueryExpression : SqlExpression {
        private readonly SqlQueryStatement query;
        public SqlSubQueryExpression(SqlQueryStatement query) { this.query = query; }
        public SqlQueryStatement GetQuery() { return query; }
    }

    public class SqlExpressionList : SqlExpression {
        private readonly SqlExpression[] list;
        public SqlExpressionList(SqlExpression[] list) { this.list = list; }
        public SqlExpression[] GetExprList() { return list; }
        public override bool IsEvaluatable() { return Array.TrueForAll(list, e => e.IsEvaluatable()); }
    }

    public abstract class SqlConditionNode : SqlExpression {
        internal static SqlValue Bool(bool b) { return new SqlValue(SqlValueType.BOOLEAN, b); }
        internal static int Known(SqlValue v) { return v.GetValueType() != SqlValueType.BOOLEAN ? -1 : v.GetValueAsBool(false) ? 1 : 0; }
    }

    public class SqlCondition : SqlConditionNode {
        private readonly SqlExpression left, right;
        private readonly SqlLogicalOperator op;
        public SqlCondition(SqlExpression left, SqlLogicalOperator op, SqlExpression right) { this.left = left; this.op = op; this.right = right; }
        public SqlExpression GetLeft() { return left; }
        public SqlExpression GetRight() { return right; }
        public SqlLogicalOperator GetLogicOp() { return op; }
        public override bool IsEvaluatable() { return left.IsEvaluatable() && right.IsEvaluatable(); }

        public override SqlValue Evaluate() {
            int l = Known(left.Evaluate()), r = Known(right.Evaluate());
            int hit = op == SqlLogicalOperator.Or ? 1 : 0;
            if (l == hit || r == hit) return Bool(hit == 1);
            return l == -1 || r == -1 ? Unknown : Bool(hit != 1);
        }
    }

    public class SqlConditionNot : SqlConditionNode {
        private readonly SqlExpression condition;
        public SqlConditionNot(SqlExpression condition) { this.condition = condition; }
        public SqlExpression GetCondition() { return condition; }
        public override bool IsEvaluatable() { return condition.IsEvaluatable(); }
        public override SqlValue Evaluate() { int v = Known(condition.Evaluate()); return v == -1 ? Unknown : Bool(v == 0); }
    }

    public class SqlConditionExists : SqlConditionNode {
        private readonly SqlQueryStatement query;
        public SqlConditionExists(SqlQueryStatement query) { this.query = query; }
        public SqlQueryStatement GetSubQuery() { return query; }
    }

    public class SqlCriteria : SqlConditionNode {
        private readonly SqlExpression left, right;
        private readonly ComparisonType op;
        private readonly string customOp, escape;

        public SqlCriteria(SqlExpression left, ComparisonType op, SqlExpression right) : this(left, op, null, right, null) { }
        public SqlCriteria(SqlExpression left, string customOp, SqlExpression right) : this(left, ComparisonType.CUSTOM, customOp, right, null) { }
        public SqlCriteria(SqlExpression left, ComparisonType op, string customOp, SqlExpression right) : this(left, op, customOp, right, null) { }
        public SqlCriteria(SqlExpression left, ComparisonType op, string customOp, SqlExpression right, string escape) {
            this.left = left; this.op = op; this.customOp = customOp; this.right = right; this.escape = escape;
        }

        public SqlExpression GetLeft() { return left; }
        public SqlExpression GetRight() { return right; }
        public ComparisonType GetOperator() { return op; }
        public string GetCustomOp() { return customOp; }
        public string GetEscape() { return escape; }
        public bool IsLeftParameter() { return IsParameter(left); }
        public bool IsRightParameter() { return IsParameter(right); }
        private static bool IsParameter(SqlExpression e) { return e is SqlValueExpression && ((SqlValueExpression)e).IsParameter(); }

        public string GetResolvedLeftName() {
            SqlColumn c = left as SqlColumn;
            return c == null ? null : c.GetColumnName();
        }

        public string GetOperatorAsString() {
            switch (op) {
                case ComparisonType.EQUAL: return "=";
                case ComparisonType.NOT_EQUAL: return "<>";
                case ComparisonType.BIGGER: return ">";
                case ComparisonType.BIGGER_EQUAL: return ">=";
                case ComparisonType.SMALLER: return "<";
                case ComparisonType.SMALLER_EQUAL: return "<=";
                case ComparisonType.IS: return "IS";
                case ComparisonType.IS_NOT: return "IS NOT";
                case ComparisonType.LIKE: return "LIKE";
                case ComparisonType.IN: return "IN";
                case ComparisonType.NOT_IN: return "NOT IN";
                case ComparisonType.CONTAINS: return "CONTAINS";
                default: return customOp;
            }
        }

        public override bool IsEvaluatable() { return left != null && right != null && left.IsEvaluatable() && right.IsEvaluatable(); }

        public override SqlValue Evaluate() {
            if (!IsEvaluatable()) return Unknown;
            SqlValue l = left.Evaluate();
            if (op == ComparisonType.IN || op == ComparisonType.NOT_IN) {
                SqlExpressionList list = right as SqlExpressionList;
                if (list == null) return Unknown;
                bool found = Array.Exists(list.GetExprList(), e => Compare(l, e.Evaluate()) == 0);
                return Bool(found == (op == ComparisonType.IN));
            }
            SqlValue r = right.Evaluate();
            bool lnull = l.GetValueType() == SqlValueType.NULL, rnull = r.GetValueType() == SqlValueType.NULL;
            if (op == ComparisonType.IS) return Bool(lnull == rnull);
            if (op == ComparisonType.IS_NOT) return Bool(lnull != rnull);
            if (lnull || rnull) return Bool(false);
            if (op == ComparisonType.LIKE) return Bool(Like(l.GetValueAsString(""), r.GetValueAsString(""), escape));
            int c = Compare(l, r);
            switch (op) {
                case ComparisonType.EQUAL: return Bool(c == 0);
                case ComparisonType.NOT_EQUAL: return Bool(c != 0);
                case ComparisonType.BIGGER: return Bool(c > 0);
                case ComparisonType.BIGGER_EQUAL: return Bool(c >= 0);
                case ComparisonType.SMALLER: return Bool(c < 0);
                case ComparisonType.SMALLER_EQUAL: return Bool(c <= 0);
                default: return Unknown;
            }
        }

        internal static int Compare(SqlValue l, SqlValue r) {
            double a = l.GetValueAsDouble(double.NaN), b = r.GetValueAsDouble(double.NaN);
            if (!double.IsNaN(a) && !double.IsNaN(b)) return a.CompareTo(b);
            return string.Compare(l.GetValueAsString(""), r.GetValueAsString(""), StringComparison.OrdinalIgnoreCase);
        }

        internal static bool Like(string value, string pattern, string escape) {
            var re = new System.Text.StringBuilder("^");
            for (int i = 0; i < pattern.Length; i++) {
                char ch = pattern[i];
                if (!string.IsNullOrEmpty(escape) && ch == escape[0] && i + 1 < pattern.Length) re.Append(Regex.Escape(pattern[++i].ToString()));
                else if (ch == '%') re.Append(".*");
                else if (ch == '_') re.Append('.');
                else re.Append(Regex.Escape(ch.ToString()));
            }
            return Regex.IsMatch(value, re.Append('$').ToString(), RegexOptions.IgnoreCase | RegexOptions.Singleline);
        }
    }

    public class SqlConditionInSelect : SqlCriteria {
        private readonly SqlQueryStatement query;
        private readonly bool all;
        public SqlConditionInSelect(SqlExpression left, SqlQueryStatement query, bool all, ComparisonType op)
            : base(left, op, new SqlSubQueryExpression(query)) { this.query = query; this.all = all; }
        public SqlQueryStatement GetRightQuery() { return query; }
        public bool IsAll() { return all; }
        public override bool IsEvaluatable() { return false; }
    }

    public class SqlOrderSpec : ISqlCloneable {
        private readonly SqlExpression expr;
        private readonly SortOrder order;
        private readonly bool nullsFirst, hasNulls;
        public SqlOrderSpec(SqlExpression expr, SortOrder order, bool nullsFirst, bool hasNulls) { this.expr = expr; this.order = order; this.nullsFirst = nullsFirst; this.hasNulls = hasNulls; }
        public SqlExpression GetExpr() { return expr; }
        public SortOrder GetOrder() { return order; }
        public bool IsNullsFirst() { return nullsFirst; }
        public bool HasNulls() { return hasNulls; }
        public string GetResolvedColumnName() { return expr is SqlColumn ? ((SqlColumn)expr).GetColumnName() : expr.ToString(); }
        public object Clone() { return MemberwiseClone(); }
    }
}
