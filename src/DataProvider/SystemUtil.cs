namespace DataProvider
{
    /// <summary>
    ///  Helpers for time and array operations
    /// </summary>
    internal sealed class SystemUtil
    {
        /// <summary>
        ///  Retrieve the number of milliseconds that have passed since
        ///  Jan, 1970 (Unix Epoch)
        /// </summary>
        /// <returns></returns>
        internal static long UnixTimeMillis()
        {
            long t = (System.DateTime.UtcNow.Ticks - 621355968000000000L) / 10000L;
            return t;
        }
        internal static void CopyArray(System.Array src, int src_offset, System.Array target, int tgt_offset, int num)
        {
            System.Array.Copy(src, src_offset, target, tgt_offset, num);
        }
    }
}
