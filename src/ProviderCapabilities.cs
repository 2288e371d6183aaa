/*
 * Static tables describing what the provider supports: a set of query feature names, the
 * comparison operators it accepts, and the metadata for every connection string property. The
 * feature set and the operator array are built on their first use and kept in static fields. Later
 * calls reuse them. The connection metadata is rebuilt on each call.
 */
using System;
using System.Collections.Generic;
using EvdeFen.Sql;
using System.ComponentModel.Design;
using Microsoft.Win32;
using System.Windows.Forms;
using System.IO;
using System.Resources;
 
namespace DataProvider     
{      
	internal sealed class ProviderCapabilities      
	{       
		public static bool IsEnabled = true;  

		static string[]           operators;    
		/// <summary>
		/// The keys are lower-case feature names, and presence of a key alone marks a feature as
		/// supported.
		/// </summary>
		static Dictionary<string,bool> supportedFeatures;     

		/// <summary>
		/// Lower-cases the name and checks it against the keys added below; for example, "GroupBy"
		/// becomes "groupby" and returns true, while "pivot" returns false. A null name throws from
		/// ToLower.
		/// </summary>
		public static bool            IsFeatureSupported(   string feature   )      
		{		   
			// The dictionary is filled only on the first call; every later call goes straight to
			// the lookup.
			if( supportedFeatures == null )     
			{    
				supportedFeatures = new Dictionary<string,bool>();     
				supportedFeatures.Add( "transactions", true  )      ;
				supportedFeatures.Add( "assignedid", true  )    ;   
				supportedFeatures.Add( "joinsfull", true   )     ;  
				supportedFeatures.Add( "aggsfull", true  )      ;   
				supportedFeatures.Add( "count", true    )     ;    
				supportedFeatures.Add( "countdistinct", true   )    ; 
				supportedFeatures.Add( "orderby", true    )     ;  
				supportedFeatures.Add( "limit", true    )     ;    
				supportedFeatures.Add( "like", true   )      ;     
				supportedFeatures.Add( "groupby", true    )    ;   
				supportedFeatures.Add( "having", true   )     ;    
				supportedFeatures.Add( "groupbycollate", true   )   ; 
				supportedFeatures.Add( "groupbynorelation", true  ) ;  
				supportedFeatures.Add( "subqueriesfull", true   )   ; 
				supportedFeatures.Add( "union", true  )      ;     
				supportedFeatures.Add( "unionall", true   )     ;
			}    

			// Only the key is tested, so the bool stored with each key is not consulted.
			return supportedFeatures.ContainsKey( feature.ToLower() )     ;
		}     

		/// <summary>
		/// Returns the operators in a fixed order: the symbolic comparisons first, then the keyword
		/// forms.
		/// </summary>
		public static string[]           GetOperators(   )      
		{		
			// The array is built once and kept in the static field, so every caller receives the
			// same instance, and a change made through it is seen by all callers.
			if( operators == null )     
			{       
				List<string>           list = new List<string>();      
				list.Add( "=" );      
				list.Add( ">" );     
				list.Add( "<" );     
				list.Add( ">=" );    
				list.Add( "<=" );  
				list.Add( "<>" );   
				list.Add( "!=" );    
				// Keyword operators are stored in upper case, and the multi-word ones use a single
				// space between words.
				list.Add( "LIKE" );    
				list.Add( "NOT LIKE" );    
				list.Add( "IN" );    
				list.Add( "NOT IN" );    
				list.Add( "IS NULL" );    
				list.Add( "IS NOT NULL" ) ;   
				list.Add( "ANY" ) ;   
				list.Add( "ALL" ) ;   
				list.Add( "EXISTS" ) ;   
				list.Add( "NOT EXISTS" ) ;   

				operators = list.ToArray();
			}   
			return operators;  
		}        

		/// <summary>
		/// Returns a new collection on each call, so callers never share one instance.
		/// </summary>
		public static MetadataDescriptorCollection                GetConnectionStringMetadata(   )         
		{		  
			// A flat table read in groups of seven: property name, description, value type, an
			// empty fourth field, default value, category, and a true/false flag. For example,
			// Port has type string, default 3306 and category Authentication. It holds 24 entries,
			// 168 strings in all, listed alphabetically; display order comes from the property
			// sorter.
			string[]                    values = new string[]
			{
				"Auto Cache", "The AutoCache property controls automatic caching of data.", "bool", "", "false", "Caching", "false",
				"Cache Connection", "The connection string for the cache database.", "string", "", "", "Caching", "false",
				"Cache Location", "Specifies the path to the cache when caching to a file.", "string", "", "", "Caching", "false",
				"Cache Metadata", "Whether or not to cache the table metadata. The cache will be stored in memory unless CacheConnection or CacheLocation are set.", "bool", "", "false", "Caching", "false",
				"Cache Provider", "The name of the provider to be used to cache data.", "string", "", "", "Caching", "false",
				"Database", "The name of the MySQL database.", "string", "", "", "Authentication", "true",
				"Integrated Security", "Whether or not to authenticate with Windows authentication.", "bool", "", "False", "Authentication", "false",
				"Location", "A path to the directory that contains the schema files defining tables, views, and stored procedures.", "string", "", "", "Schema", "false",
				"Logfile", "A path to the log file.", "string", "", "", "Logging", "false",
				"Max Log File Size", "A string specifying the maximum size in bytes for a log file (ex: 10MB).  When the limit is hit, a new log is created in the same folder with the date and time appended to the end.", "string", "", "", "Logging", "false",
				"Offline", "Use offline mode to get the data from the cache instead of the live source.", "bool", "", "false", "Caching", "false",
				"Other", "The other parameters necessary to connect to a data source, such as username and password, when applicable.", "string", "", "", "", "false",
				"Password", "The password required for authentication with the MySQL server.", "string", "", "", "Authentication", "true",
				"Port", "The port of the MySQL server.", "string", "", "3306", "Authentication", "true",
				"Pseudo Columns", "Indicates whether or not to include pseudo columns as columns to the table.", "string", "", "", "", "false",
				"Query Cache", "The time duration, in seconds, for which the in-memory cached data is reused.", "string", "", "", "Caching", "false",
				"Query Passthrough", "This option passes the query to MySQL as-is.", "bool", "", "True", "", "false",
				"Readonly", "You can use this property to enforce read-only access to MySQL from the provider.", "bool", "", "false", "", "false",
				"RTK", "The runtime key used for licensing.", "string", "", "", "", "false",
				"Server", "The host name or IP address of the server.", "string", "", "", "Authentication", "true",
				"Support Enhanced SQL", "If set to true, the provider will cache the entire table in memory and issue the current query against the memory cache. Allows queries with aggregate functions that are otherwise unsupported. The entire memory cache is discarded after the query is executed, unlike QueryCache.", "bool", "", "true", "", "false",
				"Tables", "Comma-separated list of tables to be listed. For example: Tables=TableA,TableB,TableC.", "string", "", "", "Schema", "false",
				"User", "The user to authenticate when connecting to MySQL.", "string", "", "", "Authentication", "true",
				"Verbosity", "The verbosity level that determines the amount of detail included in the log file.", "string", "", "1", "Logging", "false"
			};

			// The collection receives the flat array and splits it into per-property descriptors.
			MetadataDescriptorCollection                          metadata = new MetadataDescriptorCollection( values )     ;
			return                      metadata;		    
		}     
	}   
}
