/*
 * Provides an overridable hook that receives a connection; the base version does nothing.
 */
namespace DataProvider {
	internal class SessionInitializer {
		public virtual void Initialize(BaseConnection connection) {
		}
	}
}
