/*
 * Builds a writable row over a new, empty ElementInfo and hands it back as an IValueBag that
 * callers can fill with values.
 */
using System.Data.Common;
using EvdeFen.Sql;

namespace DataProvider
{
    class OptionsFactory
    {
        public static IValueBag CreateDefaultRow()
        {
            ElementInfo element = new ElementInfo();
            CacheRowWriter writer = new CacheRowWriter(element);
            writer.SetWritable(true);
            IValueBag row = writer;
            return row;
        }
    }
}
