/*
 * Concatenation plus five arithmetic operators, with CONCAT as the default value 0.
 */
namespace EvdeFen.Sql {
    public enum SqlOperationType {
        CONCAT,
        PLUS,
        MINUS,
        MULTIPLY,
        DIVIDE,
        MODULUS
    }
}
