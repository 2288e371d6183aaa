/*
 * Parses statements and columns from a SqlLexer, builds text from either, and supplies rebuild
 * options and custom comparison operators.
 */
using DataProvider;

namespace EvdeFen.Sql {
    public interface IDialect {
        RebuildOptions GetRebuildOptions();
        SqlStatement Parse(SqlLexer tokenizer);
        SqlColumn ReadColumn(SqlLexer tokenizer);        
        string Build(SqlStatement stmt);
        string WriteColumn(SqlColumn column);
        string GetCustomCompareOp(SqlLexer tokenizer);
    }
}
