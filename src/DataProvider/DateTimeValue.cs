// A mutable date and time value, as read from the server or from script text.
using System;
using System.Globalization;

namespace DataProvider
{
    public class DateTimeValue
    {
        private DateTime value;

        public DateTimeValue() : this(DateTime.Now) { }
        public DateTimeValue(DateTime value) { this.value = value; }
        public DateTimeValue(long ticks) : this(new DateTime(ticks)) { }
        public DateTimeValue(int year, int month, int day) : this(new DateTime(year, month, day)) { }
        public DateTimeValue(int year, int month, int day, int hour, int minute, int second, int millisecond)
            : this(new DateTime(year, month, day, hour, minute, second, millisecond)) { }

        public static DateTimeValue Now() { return new DateTimeValue(DateTime.Now); }
        public static DateTimeValue k() { return Now(); }
        public static DateTimeValue UtcNow() { return new DateTimeValue(DateTime.UtcNow); }

        public static DateTimeValue J(string text, bool gmt, CultureInfo culture)
        {
            DateTimeStyles styles = gmt ? DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal : DateTimeStyles.RoundtripKind;
            return new DateTimeValue(DateTime.Parse(text.Trim(), culture, styles));
        }

        public static DateTimeValue S(string text, string format)
        {
            if (string.IsNullOrEmpty(format)) return J(text, false, CultureInfo.InvariantCulture);
            return new DateTimeValue(DateTime.ParseExact(text.Trim(), format, CultureInfo.InvariantCulture));
        }

        public static DateTimeValue Parse(string text) { return S(text, ""); }
        public static DateTimeValue q(string text) { return S(text, ""); }

        public DateTimeValue B(string text, string format, bool gmt, bool a, bool b, CultureInfo culture, bool c)
        {
            DateTimeStyles styles = gmt ? DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal : DateTimeStyles.None;
            return new DateTimeValue(DateTime.ParseExact(text.Trim(), format, culture, styles));
        }

        public DateTimeValue K(string text) { return S(text, ""); }

        public DateTime getValue() { return value; }
        public DateTime V() { return value; }
        public long A() { return value.Ticks; }
        public int GetYear() { return value.Year; }
        public int GetMonth() { return value.Month; }
        public int GetDay() { return value.Day; }
        public int z(DateTimeValue other) { return value.CompareTo(other.value); }
        public DateTimeValue s() { return new DateTimeValue(DateTime.SpecifyKind(value, DateTimeKind.Local)); }

        public void AddYears(int n) { value = value.AddYears(n); }
        public void AddMonths(int n) { value = value.AddMonths(n); }
        public void AddDays(int n) { value = value.AddDays(n); }
        public void AddHours(int n) { value = value.AddHours(n); }
        public void AddMinutes(int n) { value = value.AddMinutes(n); }
        public void AddSeconds(int n) { value = value.AddSeconds(n); }
        public void AddMilliseconds(int n) { value = value.AddMilliseconds(n); }

        public string Format(string format)
        {
            return value.ToString(string.IsNullOrEmpty(format) ? "yyyy-MM-ddTHH:mm:ss.FFFFFFFK" : format, CultureInfo.InvariantCulture);
        }

        public string n(string format, bool utc) { return new DateTimeValue(utc ? value.ToUniversalTime() : value).Format(format); }
        public override string ToString() { return Format("yyyy-MM-dd HH:mm:ss.FFFFFFF"); }
    }

    public class DateFormatter
    {
        private readonly string pattern;

        public DateFormatter(string pattern) { this.pattern = pattern; }
    }
}
