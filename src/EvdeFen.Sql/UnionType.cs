/*
 * Four set operations; UNION is 0 and is therefore the default value.
 */
namespace EvdeFen.Sql {
    public enum UnionType {
        UNION,
        UNION_ALL,
        EXCEPT,
        INTERSECT,
    }
}
