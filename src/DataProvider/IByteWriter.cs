/*
 * Accepts a slice of a byte array given by an offset and a count.
 */
namespace DataProvider {
	internal interface IByteWriter {
		void Write(byte[] data, int offset, int count);
	}
}
