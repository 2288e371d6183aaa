/*
 * Declares a node that accepts a mapper of any result type and returns an inner node.
 */
namespace DataProvider {
	internal interface IAcceptor<TContext> {
		void Accept<TResult>(IMapper<TResult,TContext> mapper);
		IAcceptor<TContext> GetInner();
	}
}
