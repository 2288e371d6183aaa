/*
 * Has the same two members as IIndexWriter, but the two interfaces are unrelated types.
 */
namespace DataProvider {
	internal interface IIntWriter {
		void WriteEntry(int index, string value);
		void Remove(int index);
	}
}
