/*
 * Declares the MAX aggregate through the base constructor that takes only a name.
 */
namespace DataProvider
{
    sealed class MaxFunction : AggregateFunction
    {
        public MaxFunction()
            : base("MAX")
        {
        }
    }
}
