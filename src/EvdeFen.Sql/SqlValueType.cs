/*
 * Value kinds; UNKNOWN is 0, so the default value is distinct from NULL.
 */
namespace EvdeFen.Sql {
    public enum SqlValueType {
        UNKNOWN,
        NULL,
        STRING,
        BOOLEAN,
        NUMBER,
        DATETIME
    }
}
