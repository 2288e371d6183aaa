// Base of the classes that hold a set of numbered modes.
namespace DataProvider
{
    public abstract class ConstantBase
    {
        protected static int t, D, H;
    }
}
