// Base visitor that rewrites the clauses of a parsed statement (see FormulaAliasModifier, ParameterizingModifier).
using System;

namespace EvdeFen.Sql {
    public class SqlModifier {
        public enum CLAUSE_TYPE { NONE, TABLE, COLUMNS, CRITERIA, GROUPBY, HAVING, ORDERBY }
        protected CLAUSE_TYPE _clause = CLAUSE_TYPE.NONE;
        protected SqlStatement _statement;

        public bool Modify(SqlParser parser) {
            SqlStatement s = parser.GetStatement();
            if (s == null) return false;
            _statement = s;
            SqlQueryStatement q = s as SqlQueryStatement;
            _clause = CLAUSE_TYPE.TABLE;
            SqlTable table = s.GetTable() == null ? null : Visit(s.GetTable());
            _clause = CLAUSE_TYPE.COLUMNS;
            SqlCollection<SqlColumn> columns = Visit(s.GetColumns());
            _clause = CLAUSE_TYPE.CRITERIA;
            SqlConditionNode criteria = VisitCondition(s.GetCriteria());
            SqlCollection<SqlExpression> groupBy = null;
            SqlConditionNode having = null;
            SqlCollection<SqlOrderSpec> orderBy = null;
            if (q != null) {
                _clause = CLAUSE_TYPE.GROUPBY;
                groupBy = Visit(q.GetGroupBy());
                _clause = CLAUSE_TYPE.HAVING;
                having = VisitCondition(q.GetHavingClause());
                _clause = CLAUSE_TYPE.ORDERBY;
                orderBy = Visit(q.GetOrderBy());
            }
            _clause = CLAUSE_TYPE.NONE;
            bool changed = table != s.GetTable() || columns != s.GetColumns() || criteria != s.GetCriteria()
                || (q != null && (groupBy != q.GetGroupBy() || having != q.GetHavingClause() || orderBy != q.GetOrderBy()));
            if (changed) parser.SetStatement(s.Rebuild(table, columns, criteria, groupBy, having, orderBy));
            return changed;
        }

        protected virtual SqlTable Visit(SqlTable table) { return table; }
        protected virtual SqlColumn Visit(SqlColumn column) { return column; }
        protected virtual SqlOrderSpec Visit(SqlOrderSpec it) { return it; }

        protected virtual SqlCollection<P> Visit<P>(SqlCollection<P> t) {
            SqlCollection<P> result = new SqlCollection<P>();
            bool changed = false;
            foreach (P entry in t) {
                object n = entry is SqlColumn ? Visit((SqlColumn)(object)entry) : entry is SqlOrderSpec ? (object)Visit((SqlOrderSpec)(object)entry) : entry;
                changed |= !ReferenceEquals(n, entry);
                if (n != null) result.Add((P)n);
            }
            return changed ? result : t;
        }

        private SqlExpression VisitExpr(SqlExpression e) {
            return e is SqlColumn ? Visit((SqlColumn)e) : e is SqlConditionNode ? VisitCondition((SqlConditionNode)e) : e;
        }

        private SqlConditionNode VisitCondition(SqlConditionNode node) {
            if (node is SqlConditionInSelect || node is SqlConditionExists || node == null) return node;
            if (node is SqlCriteria) {
                SqlCriteria c = (SqlCriteria)node;
                SqlExpression l = VisitExpr(c.GetLeft()), r = VisitExpr(c.GetRight());
                return l == c.GetLeft() && r == c.GetRight() ? node : new SqlCriteria(l, c.GetOperator(), c.GetCustomOp(), r, c.GetEscape());
            }
            if (node is SqlCondition) {
                SqlCondition c = (SqlCondition)node;
                SqlExpression l = VisitExpr(c.GetLeft()), r = VisitExpr(c.GetRight());
                return l == c.GetLeft() && r == c.GetRight() ? node : new SqlCondition(l, c.GetLogicOp(), r);
            }
            if (node is SqlConditionNot) {
                SqlConditionNot n = (SqlConditionNot)node;
                SqlExpression inner = VisitExpr(n.GetCondition());
                return inner == n.GetCondition() ? node : new SqlConditionNot(inner);
            }
            return node;
        }
    }

    public sealed class NormalizationOption {
        private readonly System.Collections.Generic.HashSet<NormalizationOptions> set;
        public NormalizationOption(NormalizationOptionBuilder builder) { set = new System.Collections.Generic.HashSet<NormalizationOptions>(builder.Enabled()); }
        private bool Has(NormalizationOptions o) { return set.Contains(o); }
        public bool NormalizeImplicitCommaJoin() { return Has(NormalizationOptions.ImplicitCommaJoin); }
        public bool NormalizeImplicitNaturalJoin() { return Has(NormalizationOptions.ImplicitNaturalJoin); }
        public bool NormalizeImplicitCrossJoin() { return Has(NormalizationOptions.ImplicitCrossJoin); }
        public bool NormalizeTableExprWithQuery() { return Has(NormalizationOptions.TableExprWithQuery); }
        public bool NormalizeCriteriaWithSubQuery() { return Has(NormalizationOptions.CriteriaWithSubQuery); }
        public bool NormalizeCriteriaWithNot() { return Has(NormalizationOptions.CriteriaWithNot); }
        public bool NormalizeCriteria() { return Has(NormalizationOptions.Criteria); }
        public bool NormalizeUnnecessaryTableAlias() { return Has(NormalizationOptions.UnnecessaryTableAlias); }
        public bool NormalizeFixUniqueAlias() { return Has(NormalizationOptions.FixUniqueAlias); }
        public bool NormalizeCriteriaInJoin() { return Has(NormalizationOptions.CriteriaInJoin); }
        public bool NormalizeOperationExpression() { return Has(NormalizationOptions.OperationExpression); }
    }

    public class NormalizationOptionBuilder {
        private readonly System.Collections.Generic.Dictionary<NormalizationOptions, bool> options = new System.Collections.Generic.Dictionary<NormalizationOptions, bool>();
        public NormalizationOptionBuilder Config(NormalizationOptions option, bool value) { options[option] = value; return this; }
        public NormalizationOption Build() { return new NormalizationOption(this); }
        internal System.Collections.Generic.IEnumerable<NormalizationOptions> Enabled() {
            foreach (var kv in options) if (kv.Value) yield return kv.Key;
        }
    }
}
