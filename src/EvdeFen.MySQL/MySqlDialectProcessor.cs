/*
 * Registered with SqlParser by MySqlProviderOptions, this lets the parser take a name starting
 * with @@ as a general column; WriteColumn never writes anything.
 */
using EvdeFen.Sql;

namespace DataProvider {
  internal sealed class MySqlDialectProcessor : BaseDialect {
    public override SqlColumn ReadColumn(SqlLexer reader) {
      int position = reader.GetPosition();
      string name = reader.h();
      if (name.StartsWith("@@")) {
        return new SqlGeneralColumn(name);
      }
      // Before null is returned, the position saved above is handed back to the reader.
      reader.h(position);
      return null;
    }

    public override string WriteColumn(SqlColumn column) { return null; }
  }
}
