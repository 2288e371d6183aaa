/*
 * Declares the SUM aggregate through the base constructor that takes only a name.
 */
namespace DataProvider
{
    sealed class SumFunction : AggregateFunction
    {
        public SumFunction()
            : base("SUM")
        {
        }
    }
}
