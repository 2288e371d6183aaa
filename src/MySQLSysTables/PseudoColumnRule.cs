/*
 * Holds a column name, a table name and a PseudoColumnMode together as one mutable record.
 */
namespace DataProvider {
    internal class PseudoColumnRule {
        public string ColumnName;
        public string TableName;
        public PseudoColumnMode Mode;
    }
}
