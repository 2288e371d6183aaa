/*
 * Exposes three BigNumber values through three parameterless getters.
 */
namespace DataProvider {
	internal interface IBlobHandleSet {
		BigNumber GetP();
		BigNumber GetQ();
		BigNumber GetG();
	}
}
