/*
 * Declares an empty internal class with no members.
 */
namespace DataProvider {
  internal class ProviderDefaults {
  }
}
