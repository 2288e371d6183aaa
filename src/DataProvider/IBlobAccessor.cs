/*
 * Combines four blob interfaces and adds six BigNumber getters, so an implementer also supplies
 * the inherited public exponent and modulus.
 */
namespace DataProvider {
	internal interface IBlobAccessor : IBlobStore, IPublicBlob, IByteSource, IStreamHolder {
		BigNumber GetFirstPrime();
		BigNumber GetSecondPrime();
		BigNumber GetFirstExponent();
		BigNumber GetSecondExponent();
		BigNumber GetCoefficient();
		BigNumber GetPrivateExponent();
	}
}
