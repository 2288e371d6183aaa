/*
 * Static provider name, server version string and default charset name.
 */
namespace DataProvider {
  internal class MySqlProviderInfo {
    public static string ProviderName = "EvdeFen MySQL Remoting";
    public static string ServerVersion = "5.0.0";
    public static string DefaultCharset = "utf8";
  }
}
