/*
 * A public blob with encoded bytes, a modulus and a public exponent.
 */
namespace DataProvider {
	internal interface IBlobStore : IPublicBlob, IByteSource, IStreamHolder {
		BigNumber GetPublicExponent();
	}
}
