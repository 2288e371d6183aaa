/*
 * Tracks open connections by key in one static table shared through the single instance, and caps
 * how many may be registered at once. Every access to the table and the cap takes the MySync lock.
 */
using System;
namespace DataProvider {
  internal class ConnectionPool {
    public void RemoveConnection(String connectionKey) {
      lock (MySync) { ConnectionsLookup.Remove(connectionKey); }
    }

    public void AddConnection(String connectionKey, BaseConnection connection) {
      lock (MySync) {
        // The cap is checked before Put, so at the limit even a key already present is refused.
        if (ConnectionsLookup.GetCount() >= MaxConnections) throw ErrorFactory3.Create("ConnectionException", "Too many open connections. You have configured the provider to have no more than {0} connections open at a time. Ensure that connections are closed after use.", new object[] { MaxConnections });

        ConnectionsLookup.Put(connectionKey, connection);
      }
    }

    public static ConnectionPool GetInstance() {
      return SingleConnectionsAccess;
    }

    /// <summary>
    /// Lowering the cap removes no connection; it only affects later AddConnection calls.
    /// </summary>
    public static void SetMaxConnections(int maxConnections) {
      lock (MySync) { MaxConnections = maxConnections; }
    }

    static readonly TypedHashtable<String, BaseConnection> ConnectionsLookup = new TypedHashtable<String, BaseConnection>();
    static readonly Object MySync = new Object();
    static int MaxConnections = 255;
    static readonly ConnectionPool SingleConnectionsAccess = new ConnectionPool();
    ConnectionPool()
      : base() {
    }

  }
}
