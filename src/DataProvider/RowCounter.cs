// Accumulator of an aggregate (AggregateColumn): the running value plus the number of rows counted.
namespace DataProvider
{
    internal sealed class RowCounter : DataValue
    {
        private int count;

        public RowCounter() : base(null) { }

        public void Increment() { count++; }

        public int GetCount() { return count; }
    }
}
