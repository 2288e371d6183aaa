// Mutable text buffer (StringBuilder wrapper) used to build SQL, XML and JSON text.
using System;
using System.Globalization;
using System.Text;

namespace DataProvider
{
    public class SqlTextBuilder
    {
        private readonly StringBuilder text;

        public SqlTextBuilder() { text = new StringBuilder(); }
        public SqlTextBuilder(int capacity) { text = new StringBuilder(capacity); }
        public SqlTextBuilder(string value) { text = new StringBuilder(value); }

        public SqlTextBuilder Append(object value)
        {
            IFormattable formattable = value as IFormattable;
            text.Append(formattable != null ? formattable.ToString(null, CultureInfo.InvariantCulture) : value);
            return this;
        }
        public SqlTextBuilder Append(char value) { text.Append(value); return this; }
        public SqlTextBuilder Append(string value) { text.Append(value); return this; }

        public int GetLength() { return text.Length; }
        public int Length() { return text.Length; }

        public void SetLength(int length) { text.Length = length; }

        public char CharAt(int index) { return text[index]; }

        public int IndexOf(string value) { return text.ToString().IndexOf(value, System.StringComparison.Ordinal); }

        public override string ToString() { return text.ToString(); }
    }
}
