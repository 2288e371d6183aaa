/*
 * An expression node and list item that reports whether it is a pseudo-column.
 */
using System;
namespace DataProvider {
	internal interface IStatementNode : IExprNode, IListItem {
		Boolean IsPseudoColumn();
	}
}
