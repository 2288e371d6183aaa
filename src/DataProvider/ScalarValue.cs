/*
 * Data value paired with fixed display text, plus shared constants for one, minus one, zero and
 * null.
 */
using DataProvider;
using System;

namespace DataProvider
{
    internal class ScalarValue : DataValue
    {
        private String text;
        public ScalarValue(Object value, String text)
            : base(value)
        {
            this.text = text;
        }
        public virtual IListItem Copy()
        {
            IListItem result;
            result = new ScalarValue(GetValue(), text);
            return result;
        }
        /// <summary>
        /// Ignored, so the public SetValue cannot change a scalar. UpdateValue is the path that
        /// writes through to the base value.
        /// </summary>
        public override void SetValue(Object value)
        {
        }
        public override void UpdateValue(object value)
        {
            base.SetValue(value);
        }

        public override String ToString()
        {
            String result;
            // Null text falls back to the Null constant's text, "<null>".
            result = text == null ? Null.ToString() : text;
            return result;
        }
        public static ScalarValue One = new ScalarValue(1, "1");
        public static ScalarValue MinusOne = new ScalarValue(-1, "-1");
        public static ScalarValue Zero = new ScalarValue(0, "0");
        public static ScalarValue Null = new ScalarValue(null, "<null>");
    }
}
