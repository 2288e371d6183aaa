/*
 * Holds a builder and a compiled regex rejecting quotes, '=', ';', whitespace and control
 * characters.
 */
using System.Text.RegularExpressions;
namespace DataProvider {
  internal class ConnectionStringPatterns {
    private SqlTextBuilder builder = new SqlTextBuilder();
    private static Regex keyRegex = new Regex("^[^\"\'=;\\s\\p{Cc}]*$", RegexOptions.Compiled);
  }
}
