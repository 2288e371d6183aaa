namespace DataProvider
{
    using System;
    /// <summary>
    ///  Date sort of represents a unix style date ala the number of milliseconds
    ///  since Jan 1, 1970.
    /// </summary>
    internal sealed class UnixTimeConverter
    {
        /// <summary>
        ///  Used to decrement unixtime dates
        /// </summary>
        private static long epochMillis;
        static UnixTimeConverter()
        {
            DateTime start = new DateTime(1970, 1, 1);
            DateTime end = new DateTime(1, 1, 1);
            // 621355968000000000L
            TimeSpan span = start - end;
            epochMillis = span.Ticks / 10000L;
        }
        /// <summary>
        ///  Converts a .NET date/time to a Java date/time
        /// </summary>
        /// <param name="ticks">date/time to convert</param>
        /// <returns>number of milliseconds since Jan 1 1970 UTC</returns>
        public static long ToUnixMilliseconds(long ticks)
        {
            long res;
            DateTime d = new DateTime(ticks);
            d = d.ToUniversalTime();
            res = (d.Ticks / 10000L) - epochMillis;
            return res;
        }
    }
}
