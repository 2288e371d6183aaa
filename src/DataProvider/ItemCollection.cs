/*
 * AddItem marks each item writable, which requires a CacheRowWriter or throws, then appends it to
 * the list GetItems returns.
 */
namespace DataProvider {
internal class ItemCollection : IValueConsumer {
	public void AddItem(IValueBag progressListener) {
		((CacheRowWriter) progressListener).SetWritable(true);
		this.listeners.Add(progressListener);

		__count++;
	}
	
  internal ExpressionList<IValueBag> GetItems() {
    return this.listeners;
  }
  
  private ExpressionList<IValueBag> listeners = new ExpressionList<IValueBag>();

  private int __count = 0;
}

}
