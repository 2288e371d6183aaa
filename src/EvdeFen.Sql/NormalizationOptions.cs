/*
 * Eleven normalization options with sequential values from 0 to 10, covering implicit joins, table
 * expressions, criteria forms, aliases and operation expressions.
 */
namespace EvdeFen.Sql {
    /// <summary>
    /// Flags to be used in SqlParser#Normalize(int,Boolean)
    /// </summary>
    public enum NormalizationOptions {
        ImplicitCommaJoin,
        ImplicitNaturalJoin,
        ImplicitCrossJoin,
        TableExprWithQuery,
        CriteriaWithSubQuery,
        CriteriaWithNot,
        Criteria,
        UnnecessaryTableAlias,
        FixUniqueAlias,
        CriteriaInJoin,
        OperationExpression
    }
}
