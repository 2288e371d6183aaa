// How the data access of a connection runs queries: qF = Support Enhanced SQL (client-side engine), qB = server only.
namespace DataProvider
{
    public enum MySqlConnectionContext { qB, qF }
}
