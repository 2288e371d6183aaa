/*
 * Declares an empty internal class with no fields or methods.
 */
namespace DataProvider
{
    internal class ExpansionOptions
    {
    }
}
