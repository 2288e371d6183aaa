/*
 * Pairs a cached value with a Unix-millisecond timestamp and tests whether its age exceeds a limit
 * in seconds.
 */
namespace DataProvider
{
	      
	      internal sealed class CacheEntry
	      {
    	    // Public Fields
    	    public long Timestamp;
          public object Value;
    	    
		    // Public Methods
    	    public bool IsExpired(int seconds)
    	    {
        	    long age = SystemUtil.UnixTimeMillis() - Timestamp;
        	    // Seconds scale to milliseconds; an age exactly equal to the limit is not expired.
        	    bool expired = age > seconds * 1000;
        	    return expired;
    	    }
	  }
}
