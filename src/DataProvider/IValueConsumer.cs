/*
 * Receives value bags one at a time through AddItem.
 */
namespace DataProvider {
	internal interface IValueConsumer {
		void AddItem(IValueBag item);
	}
}
