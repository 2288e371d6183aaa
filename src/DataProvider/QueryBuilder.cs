/*
 * Wraps a StringBuilder with a fluent text API. It also converts between the text and bytes
 * through a single-byte encoding.
 */
using EvdeFen.Sql;

namespace DataProvider
{
    class QueryBuilder
    {
        private System.Text.StringBuilder buf = new System.Text.StringBuilder();
        /// <summary>
        /// ISO-8859-1 maps each byte 0–255 to one character and back, so byte appends and GetBytes
        /// keep one character per byte.
        /// </summary>
        private static System.Text.Encoding raw = System.Text.Encoding.GetEncoding("iso-8859-1");

        /// <summary>
        /// Replaces the whole buffer and returns the new length.
        /// </summary>
        public int SetText(string s) { buf.Length = 0; buf.Append(s); return buf.Length; }
        public string GetText() { return buf.ToString(); }
        public int GetLength() { return buf.Length; }
        public void Clear() { buf.Length = 0; }
        public QueryBuilder Append(string s) { buf.Append(s); return this; }
        public void AppendInt(int n) { buf.Append(n); }
        /// <summary>
        /// Decodes only the first n bytes of b.
        /// </summary>
        public void AppendBytes(byte[] b, int n) { buf.Append(raw.GetString(b, 0, n)); }
        public void AppendByteRange(byte[] b, int n) { AppendBytes(b, n); }
        public byte[] GetBytes() { return raw.GetBytes(buf.ToString()); }
        public bool Contains(string s) { return buf.ToString().Contains(s); }
        public bool EqualsIgnoreCase(string s) { return string.Equals(buf.ToString(), s, System.StringComparison.OrdinalIgnoreCase); }
        /// <summary>
        /// Same as EqualsIgnoreCase: a whole-text, ordinal, case-insensitive comparison, not a
        /// pattern match.
        /// </summary>
        public bool Matches(string s) { return EqualsIgnoreCase(s); }
        public void Trim() { SetText(buf.ToString().Trim()); }
        public override string ToString() { return buf.ToString(); }
    }
}
