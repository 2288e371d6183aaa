/*
 * Wraps another data access object, passing transaction, connection and query calls straight to it
 * and returning fixed defaults when there is none. Schema metadata (tables, views, columns,
 * procedures and procedure parameters) is also kept in a separate cache database, reached through
 * the connection's schema cache settings. Each metadata call opens a cache session and tries to
 * select matching rows from a named cache table. On a miss it asks the inner access and writes
 * that result into the cache table, creating the table first if needed. The session is closed in a
 * finally block, and cache errors are swallowed by dropping the affected table.
 */
using System;
using CData;
using EvdeFen.Sql;
namespace DataProvider
{
	/// <summary>
	/// A data access module must implement the IDataAccess and IDataNode interface. 
	/// </summary>
	internal class CachingDataAccess : IDataAccess, IDataNode
	{
		/// <summary>
		/// Stored as BaseConnection, so passing any other IDataConnection fails the cast; the
		/// schema cache settings and identifier-case properties are read from it.
		/// </summary>
		private BaseConnection connection;
		/// <summary>
		/// When null, each pass-through method does nothing or returns a default: true, 0, an empty
		/// array or null.
		/// </summary>
		private IDataAccess innerAccess;
		private IDataNode parent;
		public CachingDataAccess(IDataConnection connection, IDataAccess innerAccess) : base()
		{
			this.connection = ((BaseConnection)(connection));
			this.innerAccess = innerAccess;
		}
		public virtual void SetParent(IDataNode node)
		{
			parent = node;
		}
		public virtual IDataNode GetParent()
		{
			IDataNode node = parent;
			return node;
		}
		/// <summary>
		/// Each call asks the connection for a fresh option object.
		/// </summary>
		public virtual DbOption GetDbOption()
		{
			DbOption result = connection.CreateDbOption();
			return result;
		}
		public virtual void SetConnection(IDataConnection connection)
		{
			this.connection = ((BaseConnection)(connection));
		}
		public virtual bool GetAutoCommit()
		{
			bool result;
			if (innerAccess != null)
			{
				result = innerAccess.GetAutoCommit();
			}
			else
			{
				// With no inner access, auto-commit is reported as on.
				result = true;
			}
			
			return result;
		}
		public virtual void SetAutoCommit(bool autoCommit)
		{
			if (innerAccess != null)
			{
				innerAccess.SetAutoCommit(autoCommit);
			}
			
		}
		public virtual void BeginTransaction()
		{
			if (innerAccess != null)
			{
				innerAccess.BeginTransaction();
			}
			
		}
		public virtual void CommitTransaction()
		{
			if (innerAccess != null)
			{
				innerAccess.CommitTransaction();
			}
			
		}
		public virtual void RollbackTransaction()
		{
			if (innerAccess != null)
			{
				innerAccess.RollbackTransaction();
			}
			
		}
		public virtual int GetIsolationLevel()
		{
			int result;
			if (innerAccess != null)
			{
				result = innerAccess.GetIsolationLevel();
			}
			else
			{
				result = 0;
			}
			
			return result;
		}
		public virtual void SetIsolationLevel(int level)
		{
			if (innerAccess != null)
			{
				innerAccess.SetIsolationLevel(level);
			}
			
		}
		public virtual string[] GetCatalogs()
		{
			string[] result;
			if (innerAccess != null)
			{
				result = innerAccess.GetCatalogs();
			}
			else
			{
				// An empty array rather than null, so callers can iterate without a check.
				result = new string[0];
			}
			
			return result;
		}
		public virtual SchemaInfo[] GetSchemas(string catalog)
		{
			SchemaInfo[] result;
			if (innerAccess != null)
			{
				result = innerAccess.GetSchemas(catalog);
			}
			else
			{
				result = new SchemaInfo[0];
			}
			
			return result;
		}
		/// <summary>
		/// Example: catalog "main" and schema null give the filter catalogname='main' against
		/// sys_tables. A cache read that yields no rows counts as a miss, so an empty inner result
		/// is fetched again on every call; WriteCache skips zero-length arrays.
		/// </summary>
		public virtual TableInfo[] GetTables(String catalog, String schema)
		{
			CacheManager cache = connection.GetSchemaCache();
			// A null session is tolerated: LoadFromCache returns false and WriteCache returns at
			// once, so the call falls back to the inner access without caching.
			DatabaseSession session = OpenCacheSession(cache.GetCacheProvider(), cache.GetCacheConnectionString());
			TableInfo[] result = null;
			try
			{
				RecordMapper mapper = new TableInfoMapper();
				if (LoadFromCache(session, "sys_tables", SchemaFilter(catalog, schema)))
				{
					result = ReadTables(session, mapper);
				}
				
				// Null here means no cache table, no matching rows, or a failed read.
				if (result == null)
				{
					result = innerAccess.GetTables(catalog, schema);
					WriteCache(session, "sys_tables", mapper, result);
				}
				
			}
			finally
			{
				if (session != null)
					session.Close();
			}
			return result;
		}
		public virtual TableInfo[] GetViews(String catalog, String schema)
		{
			CacheManager cache = connection.GetSchemaCache();
			DatabaseSession session = OpenCacheSession(cache.GetCacheProvider(), cache.GetCacheConnectionString());
			TableInfo[] result = null;
			try
			{
				RecordMapper mapper = new TableInfoMapper();
				if (LoadFromCache(session, "sys_views", SchemaFilter(catalog, schema)))
				{
					result = ReadTables(session, mapper);
				}
				
				if (result == null)
				{
					result = innerAccess.GetViews(catalog, schema);
					WriteCache(session, "sys_views", mapper, result);
				}
				
			}
			finally
			{
				if (session != null)
					session.Close();
			}
			return result;
		}
		public virtual ColumnInfo[] GetColumns(String catalog, String schema, String tableName)
		{
			CacheManager cache = connection.GetSchemaCache();
			DatabaseSession session = OpenCacheSession(cache.GetCacheProvider(), cache.GetCacheConnectionString());
			ColumnInfo[] result = null;
			try
			{
				RecordMapper mapper = new ColumnInfoMapper();
				// Only the table name filters cached columns; catalog and schema are ignored.
				// Quotes are doubled, so O'Neil becomes tablename='O''Neil'. A null name
				// concatenates as empty, giving tablename=''.
				if (LoadFromCache(session, "sys_tablecolumns", "tablename='" + (tableName == null ? null : tableName.Replace("'", "''")) + "'"))
				{
					result = ReadColumns(session, mapper);
				}
				
				if (result == null)
				{
					result = innerAccess.GetColumns(catalog, schema, tableName);
					WriteCache(session, "sys_tablecolumns", mapper, result);
				}
				
			}
			finally
			{
				if (session != null)
					session.Close();
			}
			return result;
		}
		public virtual SpInfo[] GetProcedures(String catalog, String schema)
		{
			CacheManager cache = connection.GetSchemaCache();
			DatabaseSession session = OpenCacheSession(cache.GetCacheProvider(), cache.GetCacheConnectionString());
			SpInfo[] result = null;
			try
			{
				RecordMapper mapper = new SpInfoMapper();
				if (LoadFromCache(session, "sys_sps", SchemaFilter(catalog, schema)))
				{
					result = ReadProcedures(session, mapper);
				}
				
				if (result == null)
				{
					result = innerAccess.GetProcedures(catalog, schema);
					WriteCache(session, "sys_sps", mapper, result);
				}
				
			}
			finally
			{
				if (session != null)
					session.Close();
			}
			return result;
		}
		public virtual SpParameterInfo[] GetProcedureParameters(String catalog, String schema, string procedureName)
		{
			CacheManager cache = connection.GetSchemaCache();
			DatabaseSession session = OpenCacheSession(cache.GetCacheProvider(), cache.GetCacheConnectionString());
			SpParameterInfo[] result = null;
			try
			{
				RecordMapper mapper = new SpParameterInfoMapper();
				// Same filtering as columns: procedure name only, with single quotes doubled.
				if (LoadFromCache(session, "sys_spparams", "procedurename='" + (procedureName == null ? null : procedureName.Replace("'", "''")) + "'"))
				{
					result = ReadProcedureParameters(session, mapper);
				}
				
				if (result == null)
				{
					result = innerAccess.GetProcedureParameters(catalog, schema, procedureName);
					WriteCache(session, "sys_spparams", mapper, result);
				}
				
			}
			finally
			{
				if (session != null)
					session.Close();
			}
			return result;
		}
		/// <summary>
		/// Queries are never cached; without an inner access this returns null.
		/// </summary>
		public virtual IResultSet PrepareQuery(SQLQuery query)
		{
			IResultSet result;
			if (innerAccess != null)
			{
				result = innerAccess.PrepareQuery(query);
			}
			else
			{
				result = null;
			}
			
			return result;
		}
		public virtual IResultSet ExecuteQuery(SQLQuery query, ExpressionList<QueryParameter> parameters, int maxRows)
		{
			IResultSet result;
			if (innerAccess != null)
			{
				result = innerAccess.ExecuteQuery(query, parameters, maxRows);
			}
			else
			{
				result = null;
			}
			
			return result;
		}
		public virtual void TestConnection()
		{
			if (innerAccess != null)
			{
				innerAccess.TestConnection();
			}
			
		}
		public virtual void Connect()
		{
			if (innerAccess != null)
			{
				innerAccess.Connect();
			}
			
		}
		public virtual void Disconnect()
		{
			if (innerAccess != null)
			{
				innerAccess.Disconnect();
			}
			
		}
		/// <summary>
		/// Builds a WHERE-style filter. ("c","s") gives catalogname='c' AND schemaname='s';
		/// (null,"s") gives schemaname='s'; (null,null) gives "".
		/// </summary>
		private static String SchemaFilter(String catalog, String schema)
		{
			String filter = catalog == null ? "" : "catalogname='" + catalog.Replace("'", "''") + "'";
			if (schema != null)
				filter += (filter.Length > 0 ? " AND " : "") + "schemaname='" + schema.Replace("'", "''") + "'";
			return filter;
		}
		private DatabaseSession OpenCacheSession(String provider, String connectionString)
		{
			// Any failure in creating the session, including a bad provider or connection string,
			// yields null instead of an exception.
			try
			{
				CacheManager cache = connection.GetSchemaCache();
				return (DbHelper.CreateSession(provider, connectionString, cache.BuildCacheOptions()));
			}
			catch (Exception)
			{
				return null;
			}
			
		}
		/// <summary>
		/// On true, the session holds an open reader positioned before the first row, which the
		/// Read methods then consume.
		/// </summary>
		private bool LoadFromCache(DatabaseSession session, String table, String filter)
		{
			if (table == null || table.Length == 0 || session == null)
			{
				return false;
			}
			
			if (filter == null)
			{
				filter = "";
			}
			
			// Case folding matches the table-name folding in WriteCache, so reads and writes hit
			// the same table. The whole filter is folded, including the quoted values. The
			// upper-case property wins if both are set.
			if (connection.GetBooleanProperty("storesuppercaseidentifiers", false))
			{
				table = table.ToUpper();
				filter = filter.ToUpper();
			}
			else if (connection.GetBooleanProperty("storeslowercaseidentifiers", false))
			{
				table = table.ToLower();
				filter = filter.ToLower();
			}
			
			try
			{
				if (DbHelper.TableExists(session, table))
				{
					String sql = null;
					sql = DbHelper.SelectAllSql(session, table, filter);
					session.Prepare(sql, false);
					
					session.ExecuteReader();
					return true;
				}
				
			}
			catch (Exception)
			{
				// An unreadable cache table is dropped so the next WriteCache recreates it with
				// the current layout; errors from the drop itself are ignored.
				try
				{
					DbHelper.DropTable(session, table);
				}
				catch (Exception)
				{
				}
				
			}
			
			return false;
		}
		/// <summary>
		/// Maps each remaining row through the mapper. Zero rows or any exception returns null,
		/// discarding partial reads, which the caller treats as a cache miss.
		/// </summary>
		private TableInfo[] ReadTables(DatabaseSession session, RecordMapper mapper)
		{
			try
			{
				ExpressionList<TableInfo> list = new ExpressionList<TableInfo>();
				while (session.Read())
				{
					TableInfo item = (TableInfo) (mapper.FromRecord(session));
					list.Add(item);
				}
				
				if (list.GetCount() > 0)
				{
					return ((TableInfo[]) (list.ToTypedArray(typeof(TableInfo))));
				}
				
			}
			catch (Exception)
			{
			}
			
			return null;
		}
		/// <summary>
		/// Same contract as ReadTables: null means a miss.
		/// </summary>
		private ColumnInfo[] ReadColumns(DatabaseSession session, RecordMapper mapper)
		{
			try
			{
				ExpressionList<ColumnInfo> list = new ExpressionList<ColumnInfo>();
				while (session.Read())
				{
					ColumnInfo item = (ColumnInfo) (mapper.FromRecord(session));
					list.Add(item);
				}
				
				if (list.GetCount() > 0)
				{
					return ((ColumnInfo[]) (list.ToTypedArray(typeof(ColumnInfo))));
				}
				
			}
			catch (Exception)
			{
			}
			
			return null;
		}
		/// <summary>
		/// Same contract as ReadTables: null means a miss.
		/// </summary>
		private SpInfo[] ReadProcedures(DatabaseSession session, RecordMapper mapper)
		{
			try
			{
				ExpressionList<SpInfo> list = new ExpressionList<SpInfo>();
				while (session.Read())
				{
					SpInfo item = (SpInfo) (mapper.FromRecord(session));
					list.Add(item);
				}
				
				if (list.GetCount() > 0)
				{
					return ((SpInfo[]) (list.ToTypedArray(typeof(SpInfo))));
				}
				
			}
			catch (Exception)
			{
			}
			
			return null;
		}
		/// <summary>
		/// Same contract as ReadTables: null means a miss.
		/// </summary>
		private SpParameterInfo[] ReadProcedureParameters(DatabaseSession session, RecordMapper mapper)
		{
			try
			{
				ExpressionList<SpParameterInfo> list = new ExpressionList<SpParameterInfo>();
				while (session.Read())
				{
					SpParameterInfo item = (SpParameterInfo) (mapper.FromRecord(session));
					list.Add(item);
				}
				
				if (list.GetCount() > 0)
				{
					return ((SpParameterInfo[]) (list.ToTypedArray(typeof(SpParameterInfo))));
				}
				
			}
			catch (Exception)
			{
			}
			
			return null;
		}
		private void WriteCache(DatabaseSession session, String table, RecordMapper mapper, Object[] records)
		{
			if (connection.GetBooleanProperty("storesuppercaseidentifiers", false))
			{
				table = table.ToUpper();
			}
			else if (connection.GetBooleanProperty("storeslowercaseidentifiers", false))
			{
				table = table.ToLower();
			}
			
			// Read before the null check below, hence the guard on session.
			String prefix = session != null ? session.GetParameterPrefix() : null;
			int index = 0;
			// Nothing is written for an empty result, so empty answers are never cached.
			if (session == null || records == null || records.Length == 0 || table == null || table.Equals(""))
			{
				return ;
			}
			try
			{
				SqlTextBuilder definitions = new SqlTextBuilder();
				SqlTextBuilder columnList = new SqlTextBuilder();
				SqlTextBuilder parameterList = new SqlTextBuilder();
				NodeList columns = new NodeList();
				FieldDescriptor[] fields = mapper.GetFields();
				for (int h = 0; h < fields.Length; h++)
				{
					FieldDescriptor field = fields[h];
					if (columnList.GetLength() > 0)
					{
						definitions.Append(",");
						columnList.Append(",");
						parameterList.Append(",");
					}
					
					columns.Add(field.Name);
					definitions.Append(session.QuoteIdentifier2(field.Name)).Append(" ").Append(session.GetSqlType(field.TypeName, field.MaxSize));
					columnList.Append(session.QuoteIdentifier2(field.Name));
					// Parameters are numbered in field order: p0, p1, and so on.
					parameterList.Append(prefix + "p" + (index++));
				}
				String sql = "INSERT INTO " + session.QuoteIdentifier2(table) + " (" + columnList.ToString() + ") VALUES (" + parameterList.ToString() + ")";
				String createSql = "CREATE TABLE " + session.QuoteIdentifier2(table) + " (" + definitions.ToString() + ")";
				// An existing table is kept, so rows written for different filters build up in one
				// table.
				if (!(DbHelper.TableExists(session, table)))
				{
					DbHelper.ExecuteSql(session, createSql);
				}
				
				for (int i = 0; i < records.Length; i++)
				{
					Object record = records[i];
					NodeList values = mapper.ToRecord(record);
					DbHelper.InsertValues(session, sql, values);
					
				}
				
			}
			catch (Exception)
			{
				// Any failure drops the whole table, losing rows cached for other filters too; the
				// next miss rebuilds it.
				if (session != null)
				{
					DbHelper.DropTable(session, table);
				}
				
			}
			
		}
	}
}
