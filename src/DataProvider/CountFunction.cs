/*
 * Declares the COUNT aggregate, passing 11 as the base argument count.
 */
namespace DataProvider
{
    sealed class CountFunction : AggregateFunction
    {
        public CountFunction()
            : base("COUNT", 11)
        {
        }
    }
}
