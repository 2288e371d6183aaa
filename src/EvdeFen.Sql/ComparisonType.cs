namespace EvdeFen.Sql {
    public enum ComparisonType {
        EQUAL, NOT_EQUAL, BIGGER, BIGGER_EQUAL, SMALLER, SMALLER_EQUAL, IS, IS_NOT, LIKE, IN, NOT_IN, FALSE, CUSTOM, CONTAINS
    }
}
