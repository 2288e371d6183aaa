/*
 * Has the same three members as IBufferReader, but the two interfaces are unrelated types.
 */
namespace DataProvider {
	internal interface IBufferSource {
		void Append(byte[] data, int offset, int count);
		byte[] ToArray();
		long GetLength();
	}
}
