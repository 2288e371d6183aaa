/*
 * Caches SELECT results in a local SQLite database so that repeated queries on a table can be
 * answered from it. Named QueryCache instances live in a static registry; each owns a lazily
 * opened DatabaseCache, a map from lower-cased table name to CacheEntry2 (creation time and
 * timeout), and a CacheCleaner that drops expired tables. Execute with mode 1 drops a table; any
 * other mode goes through PrepareCache, which reuses a fresh table or refills it via FillCache,
 * and then ReadFromCache runs the query against SQLite and wraps the rows in a QueryResultSet.
 * Reset closes the database and forgets all entries.
 */
namespace DataProvider { using EvdeFen.Sql;
	using System;
	using System.Collections.Generic;

	internal sealed class QueryCache {

		//
		// public
		//

		public static QueryCache Find (string name) {
			lock (caches) {
				return caches.Get (name);
			}
		}

		/// <summary>
		/// A fixed timeout replaces the manager's query cache limit for this instance; -1 means
		/// entries never become stale.
		/// </summary>
		public void SetFixedTimeout (int seconds) {
			fixedTimeout = seconds;
			useDefaultTimeout = false;
		}

		/// <summary>
		/// Checks and inserts under the registry lock, so concurrent callers with the same name get
		/// the same instance.
		/// </summary>
		public static QueryCache GetOrCreate (string name) {
			lock (caches) {
				if (caches.ContainsKey (name)) {
					return caches.Get (name);
				} else {
					QueryCache cache = new QueryCache ();
					caches.Put (name, cache);
					return cache;
				}
			}
		}

		public void DropTable (string table) {
			try {
				RunLocked (1, table);
			} catch (Exception) { } // catch any exception due to concurrency
		}

		public string[] GetEntryNames () {
			ExpressionList<string> names = new ExpressionList<string> ();
			NodeEnumerator keys = entries.GetKeys ();
			while (keys.MoveNext ()) {
				names.Add ((string) keys.GetCurrent ());
			}
			return names.ToTypedArray (typeof (string));
		}

		public CacheEntry2 GetEntry (string table) {
			CacheEntry2 entry = entries.Get (table.ToLower ());
			return entry;
		}

		public IResultSet GetResultSet (StatementBase statement) {
			IResultSet result = Execute (0, statement);
			return result;
		}

		public IResultSet Execute (int mode, StatementBase statement) {
			// presumes that select is a non-correlated 
			// (select w/o any expression references)
			// with regards to cache policy
			if (UsesServerSideFunctions (statement)) {
				return null;
			}

			object result = RunLocked (mode, statement);
			return result == null ? null : (IResultSet) result;
		}

		private bool UsesServerSideFunctions (StatementBase statement) {
			SqlQueryStatement select = statement.GetQuery ().GetSelect ();
			if (select != null) {
				string[] functions = statement.GetContext ().CreateDbOption ().GetServerSideFunctions ();
				// Each function name is looked up among the select's columns, and one match is
				// enough.
				foreach (string function in functions) {
					SqlCollection<SqlColumn> columns = select.GetColumns (function, null);
					if (columns != null && columns.Size () > 0) {
						return true;
					}
				}
			}

			return false;
		}

		public bool IsCached (string table) {
			// Keys are lower-cased, so lookups ignore the case of the table name.
			bool cached = entries.ContainsKey (table.ToLower ());
			return cached;
		}

		//
		// private
		//

		private static object SyncLock = new object ();

		private bool useDefaultTimeout = true;
		private int fixedTimeout = -1;
		private static TypedHashtable<string, QueryCache> caches = new TypedHashtable<string, QueryCache> ();
		private TypedHashtable<string, CacheEntry2> entries = new TypedHashtable<string, CacheEntry2> ();

		private CacheCleaner cleaner = null;
		private DatabaseCache database = null;

		private QueryCache () {
			cleaner = new CacheCleaner (this);
		}
		private bool FillCache (int mode, StatementBase statement, int timeout) {
			if (this.database == null) {
				return false;
			}

			SqlParser parser = statement.GetQuery ();
			if (parser.GetSelect () == null) {
				return false;
			}

			try {
				this.database.OpenConnection ();

				string table = parser.GetSelect ().GetTable ().GetName ();

				// for this table, create a new logical "table", ensuring
				// that all columns we care about are selected.
				SqlParser cacheParser = null;
				ExpressionList<QueryParameter> parameters = null;
				// Modes 2 and 3 cache the statement itself with its parameters; other modes copy
				// the whole table, e.g. "CACHE WITH TRUNCATE SELECT * FROM [Orders]".
				if ((mode == 2) || (mode == 3)) {
					cacheParser = SqlParser.Parse ("CACHE " + SqlBuilder.CreateBuilder ().Build (parser.GetStatement ()));
					parameters = statement.GetCommandParameters ();
				} else {
					cacheParser = SqlParser.Parse ("CACHE WITH TRUNCATE SELECT * FROM [" + table + "]");
				}

				IResultSet result = null;
				int rows = 0;
				try {
					CacheManager manager = statement.GetContext ().GetSchemaCache ();
					// Mode 3 goes through ExecuteCacheSelect, and all other modes go through
					// ExecuteCacheStatement.
					if (mode == 3) {
						result = manager.ExecuteCacheSelect (this.database, cacheParser.GetCache (), parameters);
					} else {
						result = manager.ExecuteCacheStatement (this.database, cacheParser.GetCache (), parameters);
					}

					rows = result.GetRowsAffected ();
				} finally {
					if (result != null) {
						try {
							result.Close ();
						} catch (Exception) { }
					}
				}

				// An empty result is not kept: the table is dropped and PrepareCache reports
				// failure.
				if (rows <= 0) {
					RemoveTable (table);
					return false;
				} else {
					AddEntry (table, timeout);
				}
				return true;
			} finally {
				try {
					this.database.ReleaseConnection ();
				} catch (Exception) { }
			}
		}

		private void AddEntry (string table, int timeout) {
			entries.Put (table.ToLower (), new CacheEntry2 (timeout));
			// Start does nothing once the timer is running, so every add after the first only
			// records the entry.
			this.cleaner.Start ();
		}

		private object RunLocked (int mode, object argument) {
			int action = mode;

			// SyncLock is static, so cache work is serialised across all named instances, not just
			// this one.
			lock (SyncLock) {
				if (action != 1) {
				} else {
					string table = (string) argument;
					RemoveTable (table);
					return null;
				}

				return ReadFromCache (mode, argument);
			}
		}

		private object ReadFromCache (int mode, object argument) {
			StatementBase statement = (StatementBase) argument;
			SqlParser parser = statement.GetQuery ();
			string table = parser.GetSelect ().GetTableName ();
			BaseConnection connection = statement.GetContext ();

			if (!PrepareCache (statement, mode)) {
				return null;
			}

			try {
				try {
					this.database.OpenConnection ();
					// by reencoding the query, we get names in the form "A as B" correctly quoted ("A as [B]")
					if (parser.GetSelect ().IsAsteriskQuery ()) parser = WildcardExpander.ExpandParser (parser, statement);
					string sql = SqlBuilder.CreateBuilder ("Sqlite").Build (parser.GetStatement ());
					System.Data.IDataReader reader = this.database.ExecuteReader (sql, (System.Data.CommandBehavior) statement.GetBehavior (), statement.GetCommandParameters ());
					ExpressionList<IValueBag> rows = CacheManager.ReadRows (reader, connection);

					// Result column metadata is resolved against the source connection's columns
					// for the table, not against the SQLite schema.
					ColumnInfoCollection columns = connection.FilterColumns (null, null, table, false, true);
					SqlColumnMetadataResolver resolver = new SqlColumnMetadataResolver (connection, (IFormulaResolver) null, columns);
					parser.GetStatement ().Accept (resolver);

					if (rows != null) {
						return new QueryResultSet (rows, parser.GetStatement (), connection, statement);
					}
				} catch (Exception) {
					// Any failure while reading drops the cached table and falls through to return
					// null.
					RemoveTable (table);
				}
			} finally {
				if (this.database != null) {
					this.database.ReleaseConnection ();
				}
			}

			return null;
		}

		private void RemoveTable (string table) {
			if (this.database != null) {
				if (entries.ContainsKey (table.ToLower ())) {
					try {
						string sql = "DROP TABLE [" + table + "]";
						this.database.ExecuteNonQuery (sql, null);
					} catch (Exception) {
						// A failed DROP resets the whole cache, closing the database and clearing
						// all entries.
						Reset ();
					}

					entries.Remove (table.ToLower ());
				}

				// Removing the last entry also closes the database, and the next query opens a new
				// one.
				if (entries.GetCount () <= 0) {
					Reset ();
				}
			}
		}

		private bool PrepareCache (StatementBase statement, int mode) {
			SqlQueryStatement select = statement.GetQuery ().GetSelect ();
			BaseConnection connection = statement.GetContext ();
			CacheManager manager = connection.GetSchemaCache ();

			// Determine if the Table Cache should be created/updated
			int timeout = (useDefaultTimeout) ? manager.GetQueryCacheLimit () : fixedTimeout;
			if ((mode == 0) && IsCached (select.GetTableName ())) {
				// Verify valid cache
				CacheEntry2 entry = GetEntry (select.GetTableName ());
				if (entry.IsOlderThan (timeout)) {
					// The cache is expired
					RemoveTable (select.GetTableName ()); // Clean out old data
				} else {
					return true;
				}
			} // lets pump in data! (and then read it)

			//
			// Get the connection
			//

			string location = connection.GetConnectionProperty ("QueryCacheLocation");
			// Without a QueryCacheLocation property, the database is opened in memory.
			if ((location == null) || (location.Length <= 0)) {
				// default to connection instance
				location = ":memory:";
			}

			try {
				if (this.database == null) {
					this.database = new DatabaseCache ("Community.CsharpSqlite.SQLiteClient.SqliteConnection",
								"data source=file:" + location);
					this.database.OpenConnection ();
					this.database.Logger = connection;
				}
			} catch (Exception) {
				// A failed open resets state before raising the connection error, so the next call
				// tries again from scratch.
				Reset ();

				throw ErrorFactory3.Create ("ConnectionException",
					"Unable to establish a connection. The following drivers are supported with QueryCache: [{0}].",
					new Object [] {"Community.CsharpSqlite.SQLiteClient.SqliteConnection"});
			}

			bool filled = FillCache (mode, statement, timeout);

			return filled;
		}

		private void Reset () {
			try {
				if (this.database != null) {
					this.database.Disconnect ();
				}
			} catch (Exception) {
			}

			this.database = null;
			this.cleaner.Stop ();

			entries.Clear ();
		}
	}

	internal sealed class CacheEntry2 {

		//
		// public
		//

		public bool IsExpired () {
			// A timeout of -1 never expires; otherwise, with a timeout of 30, the entry expires
			// once more than 30000 ms have passed since creation.
			if (timeout == -1) {
				return false;
			}
			long now = SystemUtil.UnixTimeMillis ();
			return ((now - created) > (timeout * 1000));
		}

		public bool IsOlderThan (int seconds) {
			if (seconds == -1) {
				return false;
			} else {
				long now = SystemUtil.UnixTimeMillis ();
				return ((now - created) > (seconds * 1000));
			}
		}

		//
		// private
		//

		private long created;
		private int timeout;

		public CacheEntry2 (int seconds) {
			created = SystemUtil.UnixTimeMillis ();
			timeout = seconds;
		}
	}
}
