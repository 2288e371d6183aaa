/*
 * An expression list item that can be bound to a ValueSet slot and reports two boolean traits.
 */
using System;
namespace DataProvider {
	internal interface IAggregate : IStatementNode, IExprNode, IListItem {
    void SetAccumulator(ValueSet accumulator, int index);
		Boolean IsAverage();
		Boolean IsCountFunction();
	}
}
