/*
 * Two sort directions: Asc is 0 and Desc is 1.
 */
namespace EvdeFen.Sql {
    public enum SortOrder {
        Asc, Desc
    }
}
