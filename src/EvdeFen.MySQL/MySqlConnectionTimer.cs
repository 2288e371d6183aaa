/*
 * Records the local clock time at which each instance is created.
 */
using System;

namespace DataProvider {
  internal class MySqlConnectionTimer {
    private DateTime createdAt;

    public MySqlConnectionTimer() {
      createdAt = DateTime.Now;
    }
  }
}
