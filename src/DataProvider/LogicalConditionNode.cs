/*
 * Represents an AND or OR condition in an expression tree, combining the already evaluated left
 * and right child results with BoolValue's logical operations. Row evaluation uses the same rule
 * as value evaluation. It keeps the alias of the join's table so table-reference checks can see
 * it, and merges its own inversion flag with the base one.
 */
using EvdeFen.Sql;

namespace DataProvider
{
    internal class LogicalConditionNode : ConditionNodeBase, IExprNode, IConditionHolder
    {
        private SqlCondition condition;
        private string tableAlias;
        private bool inverted;

        public LogicalConditionNode(SqlCondition condition, IExprNode parent, SqlJoin join, bool inverted)
            : base("LOGICAL", parent)
        {
            this.condition = condition;
            // A null join or table leaves the alias null, so HasTableReference falls back to the
            // base check.
            SqlTable table = join == null ? null : join.GetTable();
            tableAlias = table == null ? null : table.GetAlias();
            this.inverted = inverted;
        }

        public SqlLogicalOperator GetLogicOperator()
        {
            return condition.GetLogicOp();
        }

        protected override IListItem ComputeValue(IListItem left, IListItem right)
        {
            IListItem result;
            if (condition.GetLogicOp() == SqlLogicalOperator.And)
            {
                result = BoolValue.LogicalAnd(left, right);
            }
            else if (condition.GetLogicOp() == SqlLogicalOperator.Or)
            {
                result = BoolValue.LogicalOr(left, right);
            }
            else
            {
                // Any operator other than And or Or trips the assertion; if execution continues,
                // the result is Unknown.
                Assertion.Assert(false, string.Concat("Not expected logical operator ", condition.GetLogicOp()));
                result = BoolValue.Unknown;
            }
            return result;
        }

        protected override IListItem ComputeRow(IListItem left, IListItem right)
        {
            return ComputeValue(left, right);
        }

        public override bool IsInverted()
        {
            // Either flag marks the node inverted; two flags set at once do not cancel.
            return base.IsInverted() || inverted;
        }

        public override bool IsCondition()
        {
            return true;
        }

        public override bool HasTableReference()
        {
            // An empty alias counts as no table reference.
            return !StringUtil.IsNullOrEmpty(tableAlias) || base.HasTableReference();
        }

        public override string GetTableAlias()
        {
            return tableAlias;
        }

        public SqlConditionNode GetConditionNode()
        {
            return condition;
        }
    }
}
