/*
 * Wraps a string as a key whose equality and hash code both come from that string, so keys holding
 * equal strings match.
 */
using System;

namespace DataProvider
{
    internal class CacheKey
    {
        private string value;

        /// <summary>
        /// A null value hashes to zero.
        /// </summary>
        public override int GetHashCode() { return value == null ? 0 : value.GetHashCode(); }

        public override bool Equals(object obj)
        {
            if (((CacheKey)obj).GetValue().Equals(value)) return true;
            return false;
        }

        public string GetValue() { return value; }

        private static DateTimeValue dateTimeValue = new DateTimeValue();
    }
}
