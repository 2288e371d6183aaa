/*
 * A blob with provider parameters and encoded bytes, plus one public BigNumber value.
 */
namespace DataProvider {
	internal interface IBlobReader : IBlobProvider, IPublicBlob, IByteSource {
		BigNumber GetPublicValue();
	}
}
