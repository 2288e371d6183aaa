/*
 * Declares the AVG aggregate through the base constructor that takes only a name.
 */
namespace DataProvider
{
    sealed class AvgFunction : AggregateFunction
    {
        public AvgFunction()
            : base("AVG")
        {
        }
    }
}
