/*
 * Maps an acceptor and a context to a result; IAcceptor.Accept passes mappers to nodes.
 */
namespace DataProvider {
	internal interface IMapper<TResult, TContext> {
		TResult Execute222(IAcceptor<TContext> node, TContext context);
	}
}
