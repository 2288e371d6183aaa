// How the data access of a connection runs queries: EnhancedSql = Support Enhanced SQL (client-side engine), ServerOnly = server only.
namespace DataProvider
{
    public enum MySqlConnectionContext { ServerOnly, EnhancedSql }
}
