/*
 * A growable byte buffer: it appends a slice, copies out an array and reports its length.
 */
namespace DataProvider {
	internal interface IBufferReader {
		void Append(byte[] data, int offset, int count);
		byte[] ToArray();
		long GetLength();
	}
}
