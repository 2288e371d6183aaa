/*
 * Evaluates one SQL comparison criterion, such as equality, ordering, IS NULL, LIKE or IN, against
 * two operand values as a node in an expression tree. The constructor picks one comparison
 * strategy from the criterion's operator and records the joined table's alias and an inversion
 * flag. BindParameter binds the base node and then initializes the strategy, which for LIKE
 * compiles the right operand into a regular expression. ComputeValue and ComputeRow both delegate
 * to the strategy, whose Evaluate applies a shared SQL null rule before the operator-specific
 * comparison.
 */
using System;
using System.Text.RegularExpressions;
using EvdeFen.Sql;

namespace DataProvider
{
    /// <summary>
    /// Base for condition nodes: a named binary expression whose CreateColumnInfo returns null.
    /// </summary>
    internal abstract class ConditionNodeBase : BinaryExpression, IExprNode
    {
        public ConditionNodeBase(string name, IExprNode parent) : base(name, parent)
        {
        }

        protected override ColumnInfo CreateColumnInfo()
        {
            return null;
        }
    }

    /// <summary>
    /// Comparison node for one SqlCriteria; the base node is named with the operator text from
    /// GetOperatorAsString.
    /// </summary>
    internal class CriteriaConditionNode : ConditionNodeBase, IExprNode, IConditionHolder
    {
        private SqlCriteria criteria;
        /// <summary>
        /// Chosen once in the constructor from the operator and used for every evaluation; never
        /// null, because operators that match no branch get UnsupportedStrategy.
        /// </summary>
        private ComparisonStrategy strategy;
        /// <summary>
        /// Alias of the joined table, or null when there is no join or the join has no table; a
        /// non-null value makes HasTableReference true.
        /// </summary>
        private string tableAlias;
        /// <summary>
        /// Inversion requested by the creator, ORed with the base node's own inversion in
        /// IsInverted.
        /// </summary>
        private bool inverted;

        public CriteriaConditionNode(SqlCriteria criteria, IExprNode parent, SqlJoin join, bool inverted)
            : base(criteria.GetOperatorAsString(), parent)
        {
            this.criteria = criteria;
            SqlTable table = join == null ? null : join.GetTable();
            tableAlias = table == null ? null : table.GetAlias();
            this.inverted = inverted;
            ComparisonType op = this.criteria.GetOperator();
            // CONTAINS shares the plain equality strategy, so it is true only when CompareTo2
            // returns 0.
            if (op.Equals(ComparisonType.EQUAL) || op.Equals(ComparisonType.CONTAINS))
            {
                strategy = new EqualStrategy();
            }
            else if (op.Equals(ComparisonType.BIGGER))
            {
                strategy = new GreaterThanStrategy();
            }
            else if (op.Equals(ComparisonType.BIGGER_EQUAL))
            {
                strategy = new GreaterEqualStrategy();
            }
            else if (op.Equals(ComparisonType.SMALLER))
            {
                strategy = new LessThanStrategy();
            }
            else if (op.Equals(ComparisonType.SMALLER_EQUAL))
            {
                strategy = new LessEqualStrategy();
            }
            else if (op.Equals(ComparisonType.NOT_EQUAL))
            {
                strategy = new NotEqualStrategy();
            }
            else if (op.Equals(ComparisonType.IS))
            {
                // IS maps to an equality comparison that does not short-circuit on nulls, so a
                // null left against a null right still goes through CompareTo2.
                strategy = new IsNullStrategy();
            }
            else if (op.Equals(ComparisonType.IS_NOT))
            {
                strategy = new IsNotNullStrategy();
            }
            else if (op.Equals(ComparisonType.LIKE))
            {
                strategy = new LikeStrategy();
            }
            else if (op.Equals(ComparisonType.IN))
            {
                strategy = new InStrategy();
            }
            else if (op.Equals(ComparisonType.NOT_IN))
            {
                strategy = new NotInStrategy();
            }
            else
            {
                strategy = new UnsupportedStrategy();
            }
        }

        public ComparisonType GetComparisonType()
        {
            return criteria.GetOperator();
        }

        public override void BindParameter(IQueryContext context)
        {
            // The base binding runs first; the strategy's Initialize then reads the operand nodes,
            // and LikeStrategy reads the right operand's value at that point.
            base.BindParameter(context);
            strategy.Initialize(this, context, GetLeft(), GetRight());
        }

        public override bool IsCondition()
        {
            return true;
        }

        public override bool IsInverted()
        {
            return base.IsInverted() || inverted;
        }

        /// <summary>
        /// Only a null alias means no reference here; an empty-string alias still counts, unlike in
        /// LogicalConditionNode.
        /// </summary>
        public override bool HasTableReference()
        {
            return tableAlias != null || base.HasTableReference();
        }

        public override string GetTableAlias()
        {
            return tableAlias;
        }

        public SqlConditionNode GetConditionNode()
        {
            return criteria;
        }

        /// <summary>
        /// Rows and scalar values are evaluated identically through the strategy.
        /// </summary>
        protected override IListItem ComputeValue(IListItem left, IListItem right)
        {
            return strategy.Evaluate(left, right);
        }

        protected override IListItem ComputeRow(IListItem left, IListItem right)
        {
            return ComputeValue(left, right);
        }

        /// <summary>
        /// Backslash, the character SpecialChars.Replace puts before each escaped metacharacter;
        /// LikeStrategy looks for it to undo the escape on brackets and caret.
        /// </summary>
        private static char EscapeChar = '\\';
        /// <summary>
        /// Matches the regex metacharacters braces, parentheses, square brackets, dot, plus, star,
        /// question mark, caret, dollar and pipe; percent and underscore are not in the set, so
        /// they survive escaping.
        /// </summary>
        private static Regex SpecialChars = new Regex("[\\{\\}\\(\\)\\[\\]\\.\\+\\*\\?\\^\\$\\|]");

        /// <summary>
        /// Template for one operator: Evaluate applies the always-true shortcut and the null rule,
        /// while subclasses supply the comparison and may override the null test and Prepare.
        /// </summary>
        private abstract class ComparisonStrategy
        {
            /// <summary>
            /// Set by Initialize; stays false until then.
            /// </summary>
            private bool alwaysTrue = false;

            protected abstract BoolValue EvaluateComparison(IListItem left, IListItem right);

            /// <summary>
            /// Default SQL null rule: a null on either side makes the comparison Unknown.
            /// </summary>
            protected virtual bool HasNullOperand(IListItem left, IListItem right)
            {
                return left.IsNull() || right.IsNull();
            }

            /// <summary>
            /// Order matters: the always-true shortcut wins even over null operands, then nulls
            /// give Unknown, and only the remaining pairs reach EvaluateComparison.
            /// </summary>
            public ScalarValue Evaluate(IListItem left, IListItem right)
            {
                ScalarValue result;
                if (alwaysTrue)
                {
                    result = BoolValue.True;
                }
                else if (HasNullOperand(left, right))
                {
                    result = BoolValue.Unknown;
                }
                else
                {
                    result = EvaluateComparison(left, right);
                }
                return result;
            }

            public void Initialize(IStatementNode owner, IQueryContext context, IStatementNode left, IStatementNode right)
            {
                // Prepare runs before the flag is computed, so if Prepare throws (LIKE without a
                // pattern) alwaysTrue is left unchanged.
                Prepare(context, left, right);
                // Example: with a pseudo-column on either side, no table reference on the owner
                // and no inversion, every later Evaluate returns True; a table reference or an
                // inversion keeps normal evaluation.
                alwaysTrue = (left.IsPseudoColumn() || right.IsPseudoColumn()) && (!owner.HasTableReference() && !owner.IsInverted());
            }

            public virtual void Prepare(IQueryContext context, IStatementNode left, IStatementNode right)
            {
            }
        }

        private sealed class GreaterThanStrategy : ComparisonStrategy
        {
            protected override BoolValue EvaluateComparison(IListItem left, IListItem right)
            {
                // The ordering strategies map the sign of CompareTo2 to True or False; a result of
                // -3 gives False here and True in LessThanStrategy.
                return left.CompareTo2(right) > 0 ? BoolValue.True : BoolValue.False;
            }
        }

        private sealed class GreaterEqualStrategy : ComparisonStrategy
        {
            protected override BoolValue EvaluateComparison(IListItem left, IListItem right)
            {
                return left.CompareTo2(right) >= 0 ? BoolValue.True : BoolValue.False;
            }
        }

        private class EqualStrategy : ComparisonStrategy
        {
            protected override BoolValue EvaluateComparison(IListItem left, IListItem right)
            {
                return left.CompareTo2(right) == 0 ? BoolValue.True : BoolValue.False;
            }
        }

        private sealed class NotEqualStrategy : ComparisonStrategy
        {
            protected override BoolValue EvaluateComparison(IListItem left, IListItem right)
            {
                // Inverse of EqualStrategy for non-null operands; nulls still give Unknown through
                // Evaluate.
                return left.CompareTo2(right) == 0 ? BoolValue.False : BoolValue.True;
            }
        }

        private sealed class LessThanStrategy : ComparisonStrategy
        {
            protected override BoolValue EvaluateComparison(IListItem left, IListItem right)
            {
                return left.CompareTo2(right) < 0 ? BoolValue.True : BoolValue.False;
            }
        }

        private sealed class LessEqualStrategy : ComparisonStrategy
        {
            protected override BoolValue EvaluateComparison(IListItem left, IListItem right)
            {
                return left.CompareTo2(right) <= 0 ? BoolValue.True : BoolValue.False;
            }
        }

        /// <summary>
        /// Example: null IS null skips the null shortcut and is True only if CompareTo2 reports 0
        /// for the two values.
        /// </summary>
        private sealed class IsNullStrategy : EqualStrategy
        {
            protected override bool HasNullOperand(IListItem left, IListItem right)
            {
                return false;
            }
        }

        private sealed class IsNotNullStrategy : ComparisonStrategy
        {
            protected override bool HasNullOperand(IListItem left, IListItem right)
            {
                return false;
            }

            /// <summary>
            /// Only the left operand is tested and the right is ignored; a null left gives False
            /// rather than Unknown.
            /// </summary>
            protected override BoolValue EvaluateComparison(IListItem left, IListItem right)
            {
                return left.IsNull() ? BoolValue.False : BoolValue.True;
            }
        }

        private sealed class LikeStrategy : ComparisonStrategy
        {
            /// <summary>
            /// Compiled in Prepare; EvaluateComparison relies on Prepare having run first.
            /// </summary>
            private Regex pattern;

            private string EscapeRegex(string text)
            {
                return SpecialChars.Replace(text, "\\$0");
            }

            /// <summary>
            /// Metacharacters are escaped first, so a literal dot or plus in the LIKE text stays
            /// literal; then % becomes .* and _ becomes ., and the escape on [, ] and ^ is undone
            /// so bracket classes work. Example: a.%[bc]_ becomes a\.%\[bc\]_, then a\..*\[bc\].,
            /// then ^a\..*[bc].$ anchored to the whole value.
            /// </summary>
            private string ToRegexPattern(string text)
            {
                text = EscapeRegex(text);
                text = text.Replace("%", ".*");
                text = text.Replace("_", ".");
                text = text.Replace(EscapeChar + "[", "[");
                text = text.Replace(EscapeChar + "]", "]");
                text = text.Replace(EscapeChar + "^", "^");
                return "^" + text + "$";
            }

            public override void Prepare(IQueryContext context, IStatementNode left, IStatementNode right)
            {
                // The pattern must be a present, non-null right operand; otherwise preparation
                // throws before the strategy is ever evaluated.
                if (!(right.HasExpression() && !((IListItem)right).IsNull()))
                {
                    throw new Exception("Absent LIKE pattern");
                }
                string value = ((IListItem)right).GetValue().ToString();
                string regexPattern = ToRegexPattern(value);
                // Matching ignores case.
                pattern = new Regex(regexPattern, RegexOptions.IgnoreCase);
            }

            /// <summary>
            /// Only a null left value gives Unknown; the right side was already checked in Prepare.
            /// </summary>
            protected override bool HasNullOperand(IListItem left, IListItem right)
            {
                return left.IsNull();
            }

            protected override BoolValue EvaluateComparison(IListItem left, IListItem right)
            {
                // The left value is matched through its ToString text.
                return pattern.IsMatch(left.GetValue().ToString()) ? BoolValue.True : BoolValue.False;
            }
        }

        /// <summary>
        /// IN skips the generic null rule: a null left gives False instead of Unknown, and list
        /// entries are compared whatever their value.
        /// </summary>
        private class InStrategy : ComparisonStrategy
        {
            protected override bool HasNullOperand(IListItem left, IListItem right)
            {
                return false;
            }

            /// <summary>
            /// Linear scan of the right operand's items with CompareTo2; a right side that is not a
            /// CompositeExpression contains nothing, so IN gives False and NOT IN gives True.
            /// </summary>
            protected bool ContainsValue(IListItem value, IListItem list)
            {
                if (!(list is CompositeExpression))
                {
                    return false;
                }
                using (var enumerator = ((CompositeExpression)list).GetEnumerator2())
                {
                    while (enumerator.MoveNext())
                    {
                        if (enumerator.Current.CompareTo2(value) == 0)
                        {
                            return true;
                        }
                    }
                }
                return false;
            }

            protected override BoolValue EvaluateComparison(IListItem left, IListItem right)
            {
                return left.IsNull() || !ContainsValue(left, right) ? BoolValue.False : BoolValue.True;
            }
        }

        private sealed class NotInStrategy : InStrategy
        {
            protected override BoolValue EvaluateComparison(IListItem left, IListItem right)
            {
                // Example: 3 NOT IN (1, 2) is True, 2 NOT IN (1, 2) is False, and a null left is
                // False.
                return left.IsNull() || ContainsValue(left, right) ? BoolValue.False : BoolValue.True;
            }
        }

        private sealed class UnsupportedStrategy : ComparisonStrategy
        {
            protected override BoolValue EvaluateComparison(IListItem left, IListItem right)
            {
                return BoolValue.Unknown;
            }
        }
    }
}
