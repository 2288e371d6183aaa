/*
 * Eight join kinds with implicit values, from LEFT at 0 to NONE at 7.
 */
namespace EvdeFen.Sql {
    public enum JoinType {
        LEFT,
        RIGHT,
        FULL,
        INNER,
        CROSS,
        NATURAL,
        COMMA,
        NONE,
    }
}
