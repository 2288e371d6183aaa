/*
 * Receives a batch of rows as an IValueBag array.
 */
namespace DataProvider {
	internal interface IRowListReceiver {
    void ReceiveRows(IValueBag[] rows);
	}
}
