/*
 * Exposes a current value and old and new values, all as objects.
 */
namespace DataProvider {
	internal interface IValueSource {
		object GetValue();
		object GetOldValue();
		object GetNewValue();
	}
}
