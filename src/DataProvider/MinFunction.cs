/*
 * Declares the MIN aggregate through the base constructor that takes only a name.
 */
namespace DataProvider
{
    sealed class MinFunction : AggregateFunction
    {
        public MinFunction()
            : base("MIN")
        {
        }
    }
}
