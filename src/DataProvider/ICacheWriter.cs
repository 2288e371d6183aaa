/*
 * Executes against a ScriptContext and, separately, writes output to a CodeWriter.
 */
using EvdeFen.Sql;
namespace DataProvider {
  internal interface ICacheWriter {
    void Execute(ScriptContext context);
    void WriteOutput(CodeWriter writer);
  }
}
