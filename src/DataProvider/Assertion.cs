/*
 * Assertion entry points that take a condition and an optional message; the one-argument form
 * passes a null message.
 */
namespace DataProvider
{
    internal class Assertion
    {
        public static void Assert(bool condition)
        {
            Assert(condition, null);
        }

        public static void Assert(bool condition, string message)
        {
            message = "Assertion error " + message == null ? "" : message;
        }
    }
}
