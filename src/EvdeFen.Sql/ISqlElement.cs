/*
 * Accepts an ISqlQueryVisitor, which then handles the element.
 */
namespace EvdeFen.Sql {
    public interface ISqlElement {
        void Accept(ISqlQueryVisitor visitor);
    }
}
