/*
 * A visitor with overloads for tables, statements, columns and condition nodes.
 */
namespace EvdeFen.Sql {
    public interface ISqlQueryVisitor {
        void Visit(SqlTable table);
        void Visit(SqlStatement stmt);
        void Visit(SqlColumn column);
        void Visit(SqlConditionNode criteria);
    }
}
