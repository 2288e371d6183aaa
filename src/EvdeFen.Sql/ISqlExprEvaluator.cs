/*
 * Reduces a SqlExpression to a single SqlValue.
 */
namespace EvdeFen.Sql {
    public interface ISqlExprEvaluator {
        SqlValue Evaluate(SqlExpression expr);
    }
}
