/*
 * Holds three time-stamped maps of schema metadata, for column arrays, table info and qualified
 * table info, keyed by upper-cased names. Each setter replaces the entry and stamps it with the
 * current Unix time in milliseconds. Each getter returns the value only while
 * CacheEntry.IsExpired(maxAge) is false, and stale entries stay stored until PurgeAll removes
 * them.
 */
namespace DataProvider
{
	      
	      internal sealed class MetadataCache
	      {
      	  // Private Fields
      	  private TypedHashtable<string, CacheEntry> columnEntries = new TypedHashtable<string, CacheEntry>(), tableEntries = new TypedHashtable<string, CacheEntry>(), qualifiedTableEntries = new TypedHashtable<string, CacheEntry>();
    	    
		    // Public Methods
    	    public EvdeFen.Sql.ColumnInfo[] GetColumns(string name, int maxAge)
    	    {
      	      // The name is upper-cased again here, so the caller's casing does not matter; an
      	      // expired entry gives null but is not removed.
      	      CacheEntry entry = columnEntries.Get(name.ToUpper());
      	      if (entry != null && !entry.IsExpired(maxAge))
      	      {
          		    return (EvdeFen.Sql.ColumnInfo[])entry.Value;
      	      }
      	      return null;
    	    }
    	    
    	    public void SetColumns(string name, EvdeFen.Sql.ColumnInfo[] columns)
    	    {
      	      // Each set replaces any previous entry and restarts its age from now.
      	      CacheEntry entry = new CacheEntry();
      	      entry.Value = columns;
      	      entry.Timestamp = SystemUtil.UnixTimeMillis();
      	      columnEntries.Put(name.ToUpper(), entry);
    	    }
    	    
    	    public EvdeFen.Sql.TableInfo GetTableInfo(string name, int maxAge)
    	    {
      	      CacheEntry entry = tableEntries.Get(name.ToUpper());
      	      if (entry != null && !entry.IsExpired(maxAge))
      	      {
          		    return (EvdeFen.Sql.TableInfo)entry.Value;
      	      }
      	      return null;
    	    }
    	    
    	    public void SetTableInfo(string name, EvdeFen.Sql.TableInfo info)
    	    {
      	      CacheEntry entry = new CacheEntry();
      	      entry.Value = info;
      	      entry.Timestamp = SystemUtil.UnixTimeMillis();
      	      tableEntries.Put(name.ToUpper(), entry);
    	    }
    	    
    	    public EvdeFen.Sql.TableInfo GetQualifiedTable(string name, int maxAge)
    	    {
      	      CacheEntry entry = qualifiedTableEntries.Get(name.ToUpper());
      	      if (entry != null && !entry.IsExpired(maxAge))
      	      {
          		    return (EvdeFen.Sql.TableInfo)entry.Value;
      	      }
      	      return null;
    	    }
    	    
    	    public void SetQualifiedTable(string name, EvdeFen.Sql.TableInfo info)
    	    {
      	      CacheEntry entry = new CacheEntry();
      	      entry.Value = info;
      	      entry.Timestamp = SystemUtil.UnixTimeMillis();
      	      qualifiedTableEntries.Put(name.ToUpper(), entry);
    	    }
    	    
    	    /// <summary>
    	    /// The same age limit applies to all three maps.
    	    /// </summary>
    	    public void PurgeAll(int maxAge)
    	    {
      	      this.PurgeExpired(columnEntries, maxAge);
      	      this.PurgeExpired(tableEntries, maxAge);
      	      this.PurgeExpired(qualifiedTableEntries, maxAge);
    	    }
    	    
    	    // Private Methods
    	    private void PurgeExpired(TypedHashtable<string, CacheEntry> entries, int maxAge)
    	    {
      	      NodeEnumerator keys = entries.GetKeys();
      	      while (keys.MoveNext())
      	      {
          		    string text = (string)keys.GetCurrent();
          		    CacheEntry entry = entries.Get(text);
          		    // Only entries IsExpired reports as past maxAge are removed; fresher ones
          		    // stay.
          		    if (entry.IsExpired(maxAge))
          		    {
              		    entries.Remove(text);
          		    }
      	      }
    	    }
    	    
	  }
}
