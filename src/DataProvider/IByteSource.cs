/*
 * A single accessor that returns the object's encoded form as a byte array.
 */
namespace DataProvider {
	internal interface IByteSource {
		byte[] GetEncoded();
	}
}
