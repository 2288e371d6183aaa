/*
 * Periodically purges expired tables from one QueryCache: a thread-pool timer fires immediately
 * and then every 15 seconds, and each tick drops each entry whose CacheEntry2 reports expiry.
 */
namespace DataProvider {
	internal sealed class CacheCleaner {

		//
		// public
		//

		public CacheCleaner (QueryCache cache) {
			this.cache = cache;
		}

		public void Start () {
			if (timer != null) {
				return;
			}

			// Start is idempotent, and QueryCache calls it on every AddEntry, so only the first
			// call creates a timer.
			timer = new System.Threading.Timer (OnTimer, null, 0, 15000);
		}

		//
		// private
		//

		private QueryCache cache;
		private System.Threading.Timer timer = null;

		private void RemoveExpired () {
			string[] names = cache.GetEntryNames ();

			foreach (string name in names) {
				CacheEntry2 entry = cache.GetEntry (name);
				if (entry != null && entry.IsExpired ()) {
					cache.DropTable (name);
				}
			}
		}

		private void OnTimer (object state) {
			RemoveExpired ();
		}

		public void Stop () {
			if (timer != null) {
				timer.Dispose ();
			}

			timer = null;
		}
	}
}
