/*
 * Declares an internal class that holds no state and whose only constructor does nothing.
 */
namespace DataProvider
{
    internal class EmptyHelper
    {
        public EmptyHelper()
        {
        }
    }
}
