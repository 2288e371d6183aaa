/*
 * Writes a string at an integer index, or removes that index.
 */
namespace DataProvider {
	internal interface IIndexWriter {
		void WriteEntry(int index, string value);
		void Remove(int index);
	}
}
