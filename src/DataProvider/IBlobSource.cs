/*
 * The counterpart of IBlobReader for private blobs, adding one private BigNumber value.
 */
namespace DataProvider {
	internal interface IBlobSource : IBlobProvider, IPrivateBlob, IByteSource {
		BigNumber GetPrivateValue();
	}
}
