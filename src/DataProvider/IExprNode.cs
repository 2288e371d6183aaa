/*
 * An expression tree node that reaches its parent and its children and can replace one child with
 * another. It reports boolean traits such as condition, inversion, grouping and ordering, and
 * holds a row index. It binds parameters from an IQueryContext and resolves values or sources
 * against a row.
 */
using System;
using EvdeFen.Sql;
namespace DataProvider {
	internal interface IExprNode {
    string GetDisplayName();
    IExprNode GetParentNode();
    void ReplaceChild(IStatementNode oldChild, IStatementNode newChild);
		ExpressionList<IStatementNode> GetChildren();
		Boolean HasExpression();
		Boolean IsCondition();
    Boolean IsInverted();
    Boolean HasTableReference();
    Boolean IsScoped();
		Boolean IsGrouped();
    Boolean IsOrdered();
		string GetColumnAlias();
		string GetTableAlias();
		int GetRowIndex();
		void SetRowIndex(int index);
		ColumnInfo GetColumnInfoAt(int index);
		void BindParameter(IQueryContext context);
		IListItem ResolveValue(IExprList row);
		IListItem ResolveSource(IExprList row);
    IExprNode[] GetNodesAsArray();
	}
}
