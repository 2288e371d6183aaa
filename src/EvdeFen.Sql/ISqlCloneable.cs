/*
 * Returns a copy as an untyped object, like ICloneable but declared separately.
 */
namespace EvdeFen.Sql {
    public interface ISqlCloneable {
        object Clone();
    }
}
