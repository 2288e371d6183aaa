/*
 * Keeps one static object that is shared by all instances of the class.
 */
using System;

namespace DataProvider {
	internal class LockHolder {
		public LockHolder() {
		}

		private static Object syncRoot = new Object();
	}
}
