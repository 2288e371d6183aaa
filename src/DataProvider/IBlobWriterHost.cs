/*
 * A private blob with encoded bytes, a modulus and a private exponent.
 */
namespace DataProvider {
	internal interface IBlobWriterHost : IPrivateBlob, IByteSource, IStreamHolder {
		BigNumber GetPrivateExponent();
	}
}
