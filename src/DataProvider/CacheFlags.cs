/*
 * Tests single bits of an integer flag value: each helper masks one bit (2, 8 or 16) and returns
 * true when that bit is set.
 */
namespace DataProvider {
    internal class CacheFlags {
        public static bool HasFlagTwo(int a) {
            var b = (a & 2) > 0;
            return b;
        }

        public static bool HasFlagEight(int a) {
            var b = (a & 8) > 0;
            return b;
        }

        public static bool HasFlagSixteen(int a) {
            var b = (a & 16) > 0;
            return b;
        }
    }

    internal class PlaceholderStatement {
    }
}
