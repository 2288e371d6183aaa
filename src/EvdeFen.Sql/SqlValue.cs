// A typed value produced by evaluating an expression of the syntax tree.
using System;
using System.Globalization;
using DataProvider;

namespace EvdeFen.Sql {
    public class SqlValue {
        private readonly SqlValueType type;
        private readonly object value;
        private readonly int dataType;

        public SqlValue(SqlValueType type, object value) {
            this.type = value == null && type != SqlValueType.UNKNOWN ? SqlValueType.NULL : type;
            this.value = value;
            dataType = type == SqlValueType.NUMBER ? 8 : type == SqlValueType.BOOLEAN ? 3 : type == SqlValueType.DATETIME ? 6 : 16;
        }

        public SqlValue(int dataType, object value, string[] arrayNames) {
            this.dataType = dataType;
            this.value = value is DBNull ? null : value;
            type = TypeOf(this.value);
        }

        internal static SqlValueType TypeOf(object v) {
            if (v == null) return SqlValueType.NULL;
            if (v is bool) return SqlValueType.BOOLEAN;
            if (v is DateTime || v is DateTimeValue) return SqlValueType.DATETIME;
            if (v is string || v is char) return SqlValueType.STRING;
            TypeCode c = Type.GetTypeCode(v.GetType());
            return c >= TypeCode.SByte && c <= TypeCode.Decimal ? SqlValueType.NUMBER : SqlValueType.STRING;
        }

        public SqlValueType GetValueType() { return type; }
        public int GetDataType() { return dataType; }
        public object GetOriginalValue() { return value; }

        public string GetValueAsString(string def) {
            if (value == null) return def;
            if (value is double || value is float || value is decimal) return Convert.ToString(value, CultureInfo.InvariantCulture);
            if (value is DateTime) return ((DateTime)value).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        public bool GetValueAsBool(bool def) {
            if (value == null) return def;
            if (value is bool) return (bool)value;
            string s = GetValueAsString("").Trim();
            if (s.Equals("true", StringComparison.OrdinalIgnoreCase)) return true;
            if (s.Equals("false", StringComparison.OrdinalIgnoreCase)) return false;
            double d;
            return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out d) ? d != 0 : def;
        }

        public double GetValueAsDouble(double def) {
            if (value == null) return def;
            if (value is bool) return (bool)value ? 1 : 0;
            if (type == SqlValueType.NUMBER && !(value is string)) return Convert.ToDouble(value, CultureInfo.InvariantCulture);
            double d;
            return double.TryParse(GetValueAsString(""), NumberStyles.Float, CultureInfo.InvariantCulture, out d) ? d : def;
        }

        public int GetValueAsInt(int def) {
            double d = GetValueAsDouble(double.NaN);
            return double.IsNaN(d) ? def : (int)d;
        }

        public DateTimeValue GetValueAsDate(DateTimeValue def) {
            if (value is DateTimeValue) return (DateTimeValue)value;
            if (value is DateTime) return new DateTimeValue((DateTime)value);
            if (value == null) return def;
            try { return DateTimeValue.Parse(GetValueAsString(null)); } catch (Exception) { return def; }
        }

        public override bool Equals(object obj) {
            if (obj is bool) return type == SqlValueType.BOOLEAN && GetValueAsBool(!(bool)obj) == (bool)obj;
            SqlValue o = obj as SqlValue;
            return o != null && o.type == type && Equals(GetValueAsString(null), o.GetValueAsString(null));
        }

        public override int GetHashCode() { return value == null ? 0 : value.GetHashCode(); }

        public override string ToString() { return GetValueAsString(null); }
    }
}
