/*
 * Cannot be instantiated from outside, since its only constructor is private.
 */
namespace DataProvider
{
    internal class ParserUtilities
    {
        private ParserUtilities() { }
    }
}
