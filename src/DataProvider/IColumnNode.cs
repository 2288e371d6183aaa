/*
 * A column expression node bound to a SqlTable, with a position and a column index. It can be
 * copied from another node, compared, derived at an offset from a resolver column entry, and
 * rendered as SQL text.
 */
using System;
using EvdeFen.Sql;

namespace DataProvider {
  internal interface IColumnNode : IStatementNode, IExprNode, IListItem {
    SqlTable GetTable();
    void SetTable(SqlTable table);
    string GetName2();
    SqlExpression GetExpression();
    bool IsConstantExpression();
    void SetPosition(int position);
    int GetPosition();
    void ApplyColumnInfo(int index, ColumnInfo info);
    void CopyFrom(IColumnNode other);
    IColumnNode Derive(int offset, SelectResolver.ColumnIndex.ColumnEntry entry);
    Boolean Equals(IColumnNode other);
    int GetColumnIndex();
    SelectResolver.ColumnIndex.ColumnEntry GetSourceRef();
    string ToSqlText();
  }
}
