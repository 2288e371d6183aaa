/*
 * Unknown is 0, so a default-initialized value is neither And nor Or.
 */
namespace EvdeFen.Sql {    
    public enum SqlLogicalOperator {
        Unknown,
        And,
        Or
    }
}
