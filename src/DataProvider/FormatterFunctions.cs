// The script formatter functions of FunctionFormatterRegistry (MELMETRO.FORMATTERS.*): each wraps one SqlFunction,
using System;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using EvdeFen.Sql;

namespace DataProvider {
  abstract class FormatterFunction : SqlFunction2, IJoinBuilder {
    private static readonly string[] Words = { "no", "one", "two", "three", "four", "five", "six", "seven", "eight" };
    private readonly SqlFunction function;
    private readonly string description;

    protected FormatterFunction(SqlFunction function, string title, string desc, string type) {
      this.function = function;
      description = "<mirorel:info title='" + System.Security.SecurityElement.Escape(title) + "' desc='" + System.Security.SecurityElement.Escape(desc) + "'><output desc='" + System.Security.SecurityElement.Escape(desc) + "' xs:type='" + type + "'/></mirorel:info>";
    }

    public string GetDescription() { return description; }

    internal SqlFunction GetFunction() { return function; }

    public override string Evaluate(string[] row) {
      int min = function.GetMinArgs(), max = function.GetMaxArgs();
      if (max == 0 && row.Length == 1 && string.IsNullOrEmpty(row[0])) row = new string[0]; // ['' | getdate]: no value piped
      if (row.Length < min || row.Length > max) {
        throw FunctionErrors.b(function.GetName(), min == max
          ? "You must set " + (min < Words.Length ? Words[min] : min.ToString()) + (min == 1 ? " parameter." : " parameters.")
          : "You must set from " + min + " to " + max + " parameters.");
      }
      return Fn.Text(function.Evaluate(row));
    }
  }

  sealed class DelegateFunction : SqlFunction {
    private readonly Func<object[], object> body;
    public DelegateFunction(string name, int type, int min, int max, Func<object[], object> body) : base(name, type, min, max) { this.body = body; }
    public override object Evaluate(object[] args) { ValidateArguments(args); return body(args); }
  }

  static class Fn {
    public static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    private static readonly Random random = new Random();
    public static bool Null(object[] a) { foreach (object o in a) if (o == null) return true; return false; }
    public static string S(object o) { return o == null ? null : o is DateTimeValue ? o.ToString() : Convert.ToString(o, Inv); }
    public static double D(object o, string name) {
      if (o is double || o is int || o is long || o is float || o is decimal) return Convert.ToDouble(o, Inv);
      double[] r = new double[1];
      if (!NumberParser.T(S(o), r)) NumberParser.R(name, S(o));
      return r[0];
    }
    public static int I(object o, string name) { return (int)Math.Truncate(D(o, name)); }
    public static DateTime T(object o, string name) {
      if (o is DateTime) return (DateTime)o;
      if (o is DateTimeValue) return ((DateTimeValue)o).V();
      DateTime r;
      if (!DateTime.TryParse(S(o), Inv, DateTimeStyles.None, out r)) throw FunctionErrors.b(name, "The parameter '" + S(o) + "' is not a valid date.");
      return r;
    }
    public static string Text(object value) {
      if (value is DateTime) return ((DateTime)value).ToString("yyyy-MM-dd HH:mm:ss.FFFFFFF", Inv).TrimEnd('.');
      if (value is double) return ((double)value).ToString(Inv);
      return S(value);
    }
    public static string Date(DateTime d) { return d.ToString("yyyy-MM-dd", Inv); }
    public static object Math1(object[] a, string name, Func<double, double> f) { return a[0] == null ? null : (object)f(D(a[0], name)); }
    public static double Rand(object[] a) { lock (random) return a.Length > 0 && a[0] != null ? new Random(I(a[0], "RAND")).NextDouble() : random.NextDouble(); }
    public static string Left(string s, int n) { return s.Substring(0, Math.Max(0, Math.Min(n, s.Length))); }
    public static string Right(string s, int n) { return s.Substring(s.Length - Math.Max(0, Math.Min(n, s.Length))); }
    public static string Substring(string s, int start, int length) {
      int end = start + length;
      start = Math.Max(start, 1);
      if (length < 0) throw FunctionErrors.b("SUBSTRING", "The length must not be negative.");
      return start > s.Length || end <= start ? "" : s.Substring(start - 1, Math.Min(end, s.Length + 1) - start);
    }
    public static string Stuff(string s, int start, int length, string insert) {
      if (start < 1 || start > s.Length || length < 0) return null;
      return s.Substring(0, start - 1) + (insert ?? "") + s.Substring(Math.Min(s.Length, start - 1 + length));
    }
    public static string Replicate(string s, int n) { return n < 0 ? null : new StringBuilder().Insert(0, s, n).ToString(); }
    public static string Reverse(string s) { char[] c = s.ToCharArray(); Array.Reverse(c); return new string(c); }
    public static string QuoteName(string s, string q) {
      string open = string.IsNullOrEmpty(q) ? "[" : q.Substring(0, 1);
      string close = open == "[" ? "]" : open == "(" ? ")" : open == "<" ? ">" : open == "{" ? "}" : open;
      if ("[\"'(<{`".IndexOf(open, StringComparison.Ordinal) < 0 || s.Length > 128) return null;
      return open + s.Replace(close, close + close) + close;
    }
    public static string Soundex(string s) {
      const string codes = "01230120022455012623010202";
      StringBuilder r = new StringBuilder();
      char last = '\0';
      foreach (char ch in s.ToUpperInvariant()) {
        if (ch < 'A' || ch > 'Z') continue;
        char code = codes[ch - 'A'];
        if (r.Length == 0) { r.Append(ch); last = code; continue; }
        if (code != '0' && code != last) r.Append(code);
        if (ch != 'H' && ch != 'W') last = code;
        if (r.Length == 4) break;
      }
      return r.Length == 0 ? "" : r.ToString().PadRight(4, '0');
    }
    public static string Str(double x, int length, int decimals) {
      string s = Math.Round(x, Math.Max(0, Math.Min(decimals, 16)), MidpointRounding.AwayFromZero).ToString("F" + Math.Max(0, Math.Min(decimals, 16)), Inv);
      if (s.Length > length) { s = Math.Round(x, MidpointRounding.AwayFromZero).ToString("F0", Inv); if (s.Length > length) return new string('*', length); }
      return s.PadLeft(length);
    }
    public static double Round(double x, int length, bool truncate) {
      double f = Math.Pow(10, length), v = x * f;
      return (truncate ? Math.Truncate(v) : Math.Round(v, MidpointRounding.AwayFromZero)) / f;
    }
    public static int PatIndex(string pattern, string s) {
      string body = pattern.Trim('%');
      StringBuilder rx = new StringBuilder(pattern.StartsWith("%") ? "" : "^");
      for (int i = 0; i < body.Length; i++) {
        char c = body[i];
        if (c == '%') rx.Append(".*");
        else if (c == '_') rx.Append('.');
        else if (c == '[') { int j = body.IndexOf(']', i); if (j < 0) j = body.Length - 1; rx.Append(body, i, j - i + 1); i = j; }
        else rx.Append(Regex.Escape(c.ToString()));
      }
      if (!pattern.EndsWith("%")) rx.Append('$');
      Match m = Regex.Match(s, rx.ToString(), RegexOptions.IgnoreCase | RegexOptions.Singleline);
      return m.Success ? m.Index + 1 : 0;
    }
    public static object Format(object[] a) {
      CultureInfo culture = a.Length > 2 && a[2] != null ? CultureInfo.GetCultureInfo(S(a[2])) : Inv;
      double d;
      if (a[0] is DateTime || a[0] is DateTimeValue) return T(a[0], "FORMAT").ToString(S(a[1]), culture);
      if (double.TryParse(S(a[0]), NumberStyles.Float, Inv, out d)) return d.ToString(S(a[1]), culture);
      return T(a[0], "FORMAT").ToString(S(a[1]), culture);
    }
    public static object Expr(string expression) { return new System.Data.DataTable().Compute(expression, ""); }
    public static object JsonExtract(string json, string path) {
      JsonMarkupReader reader = new JsonMarkupReader(null, new object());
      reader.SetSkipDom(true);
      reader.WriteString(json);
      reader.EndOfInput();
      string xpath = path.StartsWith("$") ? "/json" + Regex.Replace(path.Substring(1), @"\[(\d+)\]", m => "[" + (int.Parse(m.Groups[1].Value) + 1) + "]").Replace('.', '/') : path;
      JsonNode2 node = reader.Select(xpath);
      if (node == null) return null;
      string v = node.GetValue().Trim();
      if (v.Length > 1 && v[0] == '"' && v[v.Length - 1] == '"') v = Regex.Unescape(v.Substring(1, v.Length - 2));
      return v == "null" ? null : v;
    }
    public static object XmlExtract(string xml, string xpath) {
      System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
      doc.LoadXml(xml);
      System.Xml.XmlNode node = doc.SelectSingleNode(xpath);
      return node == null ? null : node is System.Xml.XmlElement && node.HasChildNodes && !(node.FirstChild is System.Xml.XmlText) ? node.InnerXml : node.InnerText;
    }
    public static string Part(object o) {
      switch ((S(o) ?? "").Trim().ToLowerInvariant()) {
        case "year": case "yy": case "yyyy": return "year";
        case "quarter": case "qq": case "q": return "quarter";
        case "month": case "mm": case "m": return "month";
        case "dayofyear": case "dy": case "y": return "dayofyear";
        case "day": case "dd": case "d": return "day";
        case "week": case "wk": case "ww": return "week";
        case "weekday": case "dw": return "weekday";
        case "hour": case "hh": return "hour";
        case "minute": case "mi": case "n": return "minute";
        case "second": case "ss": case "s": return "second";
        case "millisecond": case "ms": return "millisecond";
        default: throw FunctionErrors.b("DATEPART", "Invalid date part string [" + S(o) + "].");
      }
    }
    public static int DatePart(string part, DateTime d) {
      switch (part) {
        case "year": return d.Year;
        case "quarter": return (d.Month + 2) / 3;
        case "month": return d.Month;
        case "dayofyear": return d.DayOfYear;
        case "day": return d.Day;
        case "week": return (d.DayOfYear + (int)new DateTime(d.Year, 1, 1).DayOfWeek - 1) / 7 + 1;
        case "weekday": return (int)d.DayOfWeek + 1;
        case "hour": return d.Hour;
        case "minute": return d.Minute;
        case "second": return d.Second;
        default: return d.Millisecond;
      }
    }
    public static string DateName(string part, DateTime d) {
      return part == "month" ? d.ToString("MMMM", Inv) : part == "weekday" ? d.DayOfWeek.ToString() : DatePart(part, d).ToString(Inv);
    }
    public static long DateDiff(string part, DateTime a, DateTime b) {
      switch (part) {
        case "year": return b.Year - a.Year;
        case "quarter": return (b.Year * 4 + (b.Month - 1) / 3) - (a.Year * 4 + (a.Month - 1) / 3);
        case "month": return (b.Year * 12 + b.Month) - (a.Year * 12 + a.Month);
        case "week": return (b.Date.AddDays(-(int)b.DayOfWeek) - a.Date.AddDays(-(int)a.DayOfWeek)).Days / 7;
        case "hour": return b.Ticks / TimeSpan.TicksPerHour - a.Ticks / TimeSpan.TicksPerHour;
        case "minute": return b.Ticks / TimeSpan.TicksPerMinute - a.Ticks / TimeSpan.TicksPerMinute;
        case "second": return b.Ticks / TimeSpan.TicksPerSecond - a.Ticks / TimeSpan.TicksPerSecond;
        case "millisecond": return b.Ticks / TimeSpan.TicksPerMillisecond - a.Ticks / TimeSpan.TicksPerMillisecond;
        default: return (b.Date - a.Date).Days;
      }
    }
    public static string Parts(object[] a, int first, string format, string name) {
      if (Null(a)) return null;
      int[] v = new int[a.Length];
      for (int i = 0; i < a.Length; i++) v[i] = I(a[i], name);
      DateTime d = first == 0 ? new DateTime(v[0], v[1], v[2]) : new DateTime(1, 1, 1);
      int h = first == 0 ? 3 : 0;
      if (a.Length > h) d = d.AddHours(v[h]).AddMinutes(v[h + 1]);
      if (a.Length > h + 2) d = d.AddSeconds(v[h + 2]);
      if (format == "ms") return d.AddMilliseconds(v[h + 3]).ToString("yyyy-MM-dd HH:mm:ss.fff", Inv);
      if (format == "fraction") {
        int precision = v[h + 4];
        if (precision < 0 || precision > 7 || v[h + 3] >= Math.Pow(10, precision)) throw FunctionErrors.b(name, "The fractions do not fit the precision.");
        string time = d.ToString(first == 0 ? "yyyy-MM-dd HH:mm:ss" : "HH:mm:ss", Inv);
        return precision == 0 ? time : time + "." + v[h + 3].ToString(Inv).PadLeft(precision, '0');
      }
      return d.ToString(format, Inv);
    }
  }

  class AsinFormatterFunction : FormatterFunction { public AsinFormatterFunction() : base(new AsinFunction(), "ASIN ( float_expression )", "Returns the angle in radians whose sine is the specified float expression.", "double") { } }
  class AtanFormatterFunction : FormatterFunction { public AtanFormatterFunction() : base(new AtanFunction(), "ATAN ( float_expression )", "Returns the angle in radians whose tangent is the specified float expression.", "double") { } }
  class Atn2FormatterFunction : FormatterFunction { public Atn2FormatterFunction() : base(new Atan2Function(), "ATN2 ( float_expression , float_expression )", "Returns the angle in radians between the positive x-axis and the ray to the point (y, x).", "double") { } }
  class CeilingFormatterFunction : FormatterFunction { public CeilingFormatterFunction() : base(new DelegateFunction("CEILING", 8, 1, 1, a => new CeilingFunction().Evaluate(a)), "CEILING ( numeric_expression )", "Returns the smallest integer greater than or equal to the numeric expression.", "double") { } }
  class CosFormatterFunction : FormatterFunction { public CosFormatterFunction() : base(new CosFunction(), "COS ( float_expression )", "Returns the cosine of the angle in radians.", "double") { } }
  class CotFormatterFunction : FormatterFunction { public CotFormatterFunction() : base(new CotFunction(), "COT ( float_expression )", "Returns the cotangent of the angle in radians.", "double") { } }
  class DegreesFormatterFunction : FormatterFunction { public DegreesFormatterFunction() : base(new DelegateFunction("DEGREES", 8, 1, 1, a => Fn.Math1(a, "DEGREES", x => x * 180 / Math.PI)), "DEGREES ( numeric_expression )", "Returns the angle in degrees for an angle in radians.", "double") { } }
  class ExpFormatterFunction : FormatterFunction { public ExpFormatterFunction() : base(new DelegateFunction("EXP", 8, 1, 1, a => Fn.Math1(a, "EXP", Math.Exp)), "EXP ( float_expression )", "Returns the exponential value of the float expression.", "double") { } }
  class FloorFormatterFunction : FormatterFunction { public FloorFormatterFunction() : base(new DelegateFunction("FLOOR", 8, 1, 1, a => Fn.Math1(a, "FLOOR", Math.Floor)), "FLOOR ( numeric_expression )", "Returns the largest integer less than or equal to the numeric expression.", "double") { } }
  class LogFormatterFunction : FormatterFunction { public LogFormatterFunction() : base(new DelegateFunction("LOG", 8, 1, 2, a => Fn.Null(a) ? null : (object)(a.Length > 1 ? Math.Log(Fn.D(a[0], "LOG"), Fn.D(a[1], "LOG")) : Math.Log(Fn.D(a[0], "LOG")))), "LOG ( float_expression [, base ] )", "Returns the natural logarithm of the float expression, or its logarithm to the given base.", "double") { } }
  class Log10FormatterFunction : FormatterFunction { public Log10FormatterFunction() : base(new DelegateFunction("LOG10", 8, 1, 1, a => Fn.Math1(a, "LOG10", Math.Log10)), "LOG10 ( float_expression )", "Returns the base-10 logarithm of the float expression.", "double") { } }
  class PiFormatterFunction : FormatterFunction { public PiFormatterFunction() : base(new DelegateFunction("PI", 8, 0, 0, a => Math.PI), "PI ( )", "Returns the constant value of PI.", "double") { } }
  class PowerFormatterFunction : FormatterFunction { public PowerFormatterFunction() : base(new DelegateFunction("POWER", 8, 2, 2, a => Fn.Null(a) ? null : (object)Math.Pow(Fn.D(a[0], "POWER"), Fn.D(a[1], "POWER"))), "POWER ( float_expression , y )", "Returns the value of the expression raised to the power y.", "double") { } }
  class RadiansFormatterFunction : FormatterFunction { public RadiansFormatterFunction() : base(new DelegateFunction("RADIANS", 8, 1, 1, a => Fn.Math1(a, "RADIANS", x => x * Math.PI / 180)), "RADIANS ( numeric_expression )", "Returns the angle in radians for an angle in degrees.", "double") { } }
  class RandFormatterFunction : FormatterFunction { public RandFormatterFunction() : base(new DelegateFunction("RAND", 8, 0, 1, a => Fn.Rand(a)), "RAND ( [ seed ] )", "Returns a pseudo-random float value from 0 through 1, exclusive.", "double") { } }
  class RoundFormatterFunction : FormatterFunction { public RoundFormatterFunction() : base(new DelegateFunction("ROUND", 8, 2, 3, a => a[0] == null || a[1] == null ? null : (object)Fn.Round(Fn.D(a[0], "ROUND"), Fn.I(a[1], "ROUND"), a.Length > 2 && a[2] != null && Fn.I(a[2], "ROUND") != 0)), "ROUND ( numeric_expression , length [ , function ] )", "Returns the numeric value rounded (or truncated when function is not 0) to the specified length.", "double") { } }
  class SignFormatterFunction : FormatterFunction { public SignFormatterFunction() : base(new DelegateFunction("SIGN", 8, 1, 1, a => Fn.Math1(a, "SIGN", x => Math.Sign(x))), "SIGN ( numeric_expression )", "Returns the positive (+1), zero (0), or negative (-1) sign of the expression.", "double") { } }
  class SinFormatterFunction : FormatterFunction { public SinFormatterFunction() : base(new DelegateFunction("SIN", 8, 1, 1, a => Fn.Math1(a, "SIN", Math.Sin)), "SIN ( float_expression )", "Returns the sine of the angle in radians.", "double") { } }
  class SqrtFormatterFunction : FormatterFunction { public SqrtFormatterFunction() : base(new DelegateFunction("SQRT", 8, 1, 1, a => Fn.Math1(a, "SQRT", Math.Sqrt)), "SQRT ( float_expression )", "Returns the square root of the float expression.", "double") { } }
  class SquareFormatterFunction : FormatterFunction { public SquareFormatterFunction() : base(new DelegateFunction("SQUARE", 8, 1, 1, a => Fn.Math1(a, "SQUARE", x => x * x)), "SQUARE ( float_expression )", "Returns the square of the float expression.", "double") { } }
  class TanFormatterFunction : FormatterFunction { public TanFormatterFunction() : base(new DelegateFunction("TAN", 8, 1, 1, a => Fn.Math1(a, "TAN", Math.Tan)), "TAN ( float_expression )", "Returns the tangent of the angle in radians.", "double") { } }

  class CharFormatterFunction : FormatterFunction { public CharFormatterFunction() : base(new CharFunction(), "CHAR ( integer_expression )", "Returns the character with the specified ASCII code.", "string") { } }
  class CharIndexFormatterFunction : FormatterFunction { public CharIndexFormatterFunction() : base(new CharIndexFunction(), "CHARINDEX ( expressionToFind , expressionToSearch [ , start_location ] )", "Returns the 1-based position of an expression in another, or 0 when it is not found.", "int") { } }
  class ConcatFormatterFunction : FormatterFunction { public ConcatFormatterFunction() : base(new ConcatFunction(), "CONCAT ( string_value1 , string_value2 [ , string_valueN ] )", "Returns the concatenation of the string values.", "string") { } }
  class ContainsFormatterFunction : FormatterFunction { public ContainsFormatterFunction() : base(new DelegateFunction("CONTAINS", 11, 2, 2, a => new ContainsFunction().Evaluate(a)), "CONTAINS ( string , substring )", "Returns 1 when the string contains the substring, 0 otherwise.", "int") { } }
  class EndsWithFormatterFunction : FormatterFunction { public EndsWithFormatterFunction() : base(new DelegateFunction("ENDSWITH", 11, 2, 2, a => Fn.Null(a) ? null : (object)(Fn.S(a[0]).EndsWith(Fn.S(a[1]), StringComparison.Ordinal) ? 1 : 0)), "ENDSWITH ( string , suffix )", "Returns 1 when the string ends with the suffix, 0 otherwise.", "int") { } }
  class ExprFormatterFunction : FormatterFunction { public ExprFormatterFunction() : base(new DelegateFunction("EXPR", 16, 1, 1, a => a[0] == null ? null : Fn.Expr(Fn.S(a[0]))), "EXPR ( expression )", "Returns the value of the arithmetic or logical expression.", "string") { } }
  class FormatFormatterFunction : FormatterFunction { public FormatFormatterFunction() : base(new DelegateFunction("FORMAT", 16, 2, 3, a => a[0] == null || a[1] == null ? null : Fn.Format(a)), "FORMAT ( value , format [ , culture ] )", "Returns the number or date formatted with the .NET format string and culture.", "string") { } }
  class IndexOfFormatterFunction : FormatterFunction { public IndexOfFormatterFunction() : base(new DelegateFunction("INDEXOF", 11, 2, 2, a => Fn.Null(a) ? null : (object)Fn.S(a[0]).IndexOf(Fn.S(a[1]), StringComparison.Ordinal)), "INDEXOF ( string , substring )", "Returns the 0-based index of the substring in the string, or -1 when it is not found.", "int") { } }
  class IsNullFormatterFunction : FormatterFunction { public IsNullFormatterFunction() : base(new DelegateFunction("ISNULL", 16, 2, 2, a => a[0] ?? a[1]), "ISNULL ( check_expression , replacement_value )", "Returns the expression, or the replacement value when the expression is null.", "string") { } }
  class JsonExtractFormatterFunction : FormatterFunction { public JsonExtractFormatterFunction() : base(new DelegateFunction("JSON_EXTRACT", 16, 2, 2, a => Fn.Null(a) ? null : Fn.JsonExtract(Fn.S(a[0]), Fn.S(a[1]))), "JSON_EXTRACT ( json , path )", "Returns the value found at the path ($.a.b[0] or /json/a/b) of the JSON document.", "string") { } }
  class LeftFormatterFunction : FormatterFunction { public LeftFormatterFunction() : base(new DelegateFunction("LEFT", 16, 2, 2, a => Fn.Null(a) ? null : Fn.Left(Fn.S(a[0]), Fn.I(a[1], "LEFT"))), "LEFT ( character_expression , integer_expression )", "Returns the left part of a string with the specified number of characters.", "string") { } }
  class LenFormatterFunction : FormatterFunction { public LenFormatterFunction() : base(new DelegateFunction("LEN", 11, 1, 1, a => a[0] == null ? null : (object)Fn.S(a[0]).TrimEnd(' ').Length), "LEN ( string_expression )", "Returns the number of characters of the string, excluding trailing spaces.", "int") { } }
  class LowerFormatterFunction : FormatterFunction { public LowerFormatterFunction() : base(new DelegateFunction("LOWER", 16, 1, 1, a => a[0] == null ? null : Fn.S(a[0]).ToLowerInvariant()), "LOWER ( character_expression )", "Returns the string with upper case characters converted to lower case.", "string") { } }
  class LTrimFormatterFunction : FormatterFunction { public LTrimFormatterFunction() : base(new DelegateFunction("LTRIM", 16, 1, 1, a => a[0] == null ? null : Fn.S(a[0]).TrimStart(' ')), "LTRIM ( character_expression )", "Returns the string after removing leading blanks.", "string") { } }
  class NCharFormatterFunction : FormatterFunction { public NCharFormatterFunction() : base(new DelegateFunction("NCHAR", 16, 1, 1, a => a[0] == null ? null : char.ConvertFromUtf32(Fn.I(a[0], "NCHAR"))), "NCHAR ( integer_expression )", "Returns the Unicode character with the specified code.", "string") { } }
  class PatIndexFormatterFunction : FormatterFunction { public PatIndexFormatterFunction() : base(new DelegateFunction("PATINDEX", 11, 2, 2, a => Fn.Null(a) ? null : (object)Fn.PatIndex(Fn.S(a[0]), Fn.S(a[1]))), "PATINDEX ( '%pattern%' , expression )", "Returns the 1-based position of the first match of the LIKE pattern, or 0 when there is none.", "int") { } }
  class QuoteNameFormatterFunction : FormatterFunction { public QuoteNameFormatterFunction() : base(new DelegateFunction("QUOTENAME", 16, 1, 2, a => a[0] == null ? null : Fn.QuoteName(Fn.S(a[0]), a.Length > 1 ? Fn.S(a[1]) : null)), "QUOTENAME ( 'character_string' [ , 'quote_character' ] )", "Returns the string with delimiters added to make it a valid delimited identifier.", "string") { } }
  class ReplaceFormatterFunction : FormatterFunction { public ReplaceFormatterFunction() : base(new DelegateFunction("REPLACE", 16, 3, 3, a => Fn.Null(a) ? null : Fn.S(a[1]).Length == 0 ? Fn.S(a[0]) : Regex.Replace(Fn.S(a[0]), Regex.Escape(Fn.S(a[1])), Fn.S(a[2]).Replace("$", "$$"), RegexOptions.IgnoreCase)), "REPLACE ( string_expression , string_pattern , string_replacement )", "Returns the string with every occurrence of the pattern replaced.", "string") { } }
  class ReplicateFormatterFunction : FormatterFunction { public ReplicateFormatterFunction() : base(new DelegateFunction("REPLICATE", 16, 2, 2, a => Fn.Null(a) ? null : Fn.Replicate(Fn.S(a[0]), Fn.I(a[1], "REPLICATE"))), "REPLICATE ( string_expression , integer_expression )", "Returns the string repeated the specified number of times.", "string") { } }
  class ReverseFormatterFunction : FormatterFunction { public ReverseFormatterFunction() : base(new DelegateFunction("REVERSE", 16, 1, 1, a => a[0] == null ? null : Fn.Reverse(Fn.S(a[0]))), "REVERSE ( string_expression )", "Returns the string in reverse order.", "string") { } }
  class RightFormatterFunction : FormatterFunction { public RightFormatterFunction() : base(new DelegateFunction("RIGHT", 16, 2, 2, a => Fn.Null(a) ? null : Fn.Right(Fn.S(a[0]), Fn.I(a[1], "RIGHT"))), "RIGHT ( character_expression , integer_expression )", "Returns the right part of a string with the specified number of characters.", "string") { } }
  class RTrimFormatterFunction : FormatterFunction { public RTrimFormatterFunction() : base(new DelegateFunction("RTRIM", 16, 1, 1, a => a[0] == null ? null : Fn.S(a[0]).TrimEnd(' ')), "RTRIM ( character_expression )", "Returns the string after removing trailing blanks.", "string") { } }
  class SoundexFormatterFunction : FormatterFunction { public SoundexFormatterFunction() : base(new DelegateFunction("SOUNDEX", 16, 1, 1, a => a[0] == null ? null : Fn.Soundex(Fn.S(a[0]))), "SOUNDEX ( character_expression )", "Returns the four-character SOUNDEX code of the string.", "string") { } }
  class SpaceFormatterFunction : FormatterFunction { public SpaceFormatterFunction() : base(new DelegateFunction("SPACE", 16, 1, 1, a => a[0] == null ? null : Fn.Replicate(" ", Fn.I(a[0], "SPACE"))), "SPACE ( integer_expression )", "Returns a string of repeated spaces.", "string") { } }
  class StartsWithFormatterFunction : FormatterFunction { public StartsWithFormatterFunction() : base(new DelegateFunction("STARTSWITH", 11, 2, 2, a => Fn.Null(a) ? null : (object)(Fn.S(a[0]).StartsWith(Fn.S(a[1]), StringComparison.Ordinal) ? 1 : 0)), "STARTSWITH ( string , prefix )", "Returns 1 when the string starts with the prefix, 0 otherwise.", "int") { } }
  class StrFormatterFunction : FormatterFunction { public StrFormatterFunction() : base(new DelegateFunction("STR", 16, 1, 3, a => a[0] == null ? null : Fn.Str(Fn.D(a[0], "STR"), a.Length > 1 ? Fn.I(a[1], "STR") : 10, a.Length > 2 ? Fn.I(a[2], "STR") : 0)), "STR ( float_expression [ , length [ , decimal ] ] )", "Returns the number as right-aligned text of the given length and decimals.", "string") { } }
  class StuffFormatterFunction : FormatterFunction { public StuffFormatterFunction() : base(new DelegateFunction("STUFF", 16, 4, 4, a => a[0] == null || a[1] == null || a[2] == null ? null : Fn.Stuff(Fn.S(a[0]), Fn.I(a[1], "STUFF"), Fn.I(a[2], "STUFF"), Fn.S(a[3]))), "STUFF ( character_expression , start , length , replaceWith_expression )", "Returns the string with length characters from start deleted and the replacement inserted there.", "string") { } }
  class SubstringFormatterFunction : FormatterFunction { public SubstringFormatterFunction() : base(new DelegateFunction("SUBSTRING", 16, 3, 3, a => Fn.Null(a) ? null : Fn.Substring(Fn.S(a[0]), Fn.I(a[1], "SUBSTRING"), Fn.I(a[2], "SUBSTRING"))), "SUBSTRING ( expression , start , length )", "Returns the part of the string from the 1-based start with the given length.", "string") { } }
  class TrimFormatterFunction : FormatterFunction { public TrimFormatterFunction() : base(new DelegateFunction("TRIM", 16, 1, 2, a => a[0] == null ? null : Fn.S(a[0]).Trim(a.Length > 1 && a[1] != null ? Fn.S(a[1]).ToCharArray() : new[] { ' ' })), "TRIM ( string [ , characters ] )", "Returns the string after removing the characters (blanks by default) from both ends.", "string") { } }
  class ToStringFormatterFunction : FormatterFunction { public ToStringFormatterFunction() : base(new DelegateFunction("TOSTRING", 16, 1, 1, a => Fn.S(a[0])), "TOSTRING ( expression )", "Returns the value as a string.", "string") { } }
  class UnicodeFormatterFunction : FormatterFunction { public UnicodeFormatterFunction() : base(new DelegateFunction("UNICODE", 11, 1, 1, a => a[0] == null || Fn.S(a[0]).Length == 0 ? null : (object)char.ConvertToUtf32(Fn.S(a[0]), 0)), "UNICODE ( 'ncharacter_expression' )", "Returns the Unicode code of the first character of the expression.", "int") { } }
  class UpperFormatterFunction : FormatterFunction { public UpperFormatterFunction() : base(new DelegateFunction("UPPER", 16, 1, 1, a => a[0] == null ? null : Fn.S(a[0]).ToUpperInvariant()), "UPPER ( character_expression )", "Returns the string with lower case characters converted to upper case.", "string") { } }
  class XmlExtractFormatterFunction : FormatterFunction { public XmlExtractFormatterFunction() : base(new DelegateFunction("XML_EXTRACT", 16, 2, 2, a => Fn.Null(a) ? null : Fn.XmlExtract(Fn.S(a[0]), Fn.S(a[1]))), "XML_EXTRACT ( xml , xpath )", "Returns the text of the first node that the XPath selects in the XML document.", "string") { } }

  class CurrentDateFormatterFunction : FormatterFunction { public CurrentDateFormatterFunction() : base(new CurrentDateFunction(), "CURRENT_DATE ( )", "Returns the current date.", "date") { } }
  class CurrentTimestampFormatterFunction : FormatterFunction { public CurrentTimestampFormatterFunction() : base(new CurrentTimestampFunction(), "CURRENT_TIMESTAMP ( )", "Returns the current date and time.", "datetime") { } }
  class DateAddFormatterFunction : FormatterFunction { public DateAddFormatterFunction() : base(new DateAddFunction(), "DATEADD ( datepart , number , date )", "Returns the date with the number of dateparts added.", "datetime") { } }
  class DateDiffFormatterFunction : FormatterFunction { public DateDiffFormatterFunction() : base(new DelegateFunction("DATEDIFF", 12, 3, 3, a => Fn.Null(a) ? null : (object)Fn.DateDiff(Fn.Part(a[0]), Fn.T(a[1], "DATEDIFF"), Fn.T(a[2], "DATEDIFF"))), "DATEDIFF ( datepart , startdate , enddate )", "Returns the number of datepart boundaries crossed between the two dates.", "long") { } }
  class DateFromPartsFormatterFunction : FormatterFunction { public DateFromPartsFormatterFunction() : base(new DelegateFunction("DATEFROMPARTS", 5, 3, 3, a => Fn.Parts(a, 0, "yyyy-MM-dd", "DATEFROMPARTS")), "DATEFROMPARTS ( year , month , day )", "Returns the date of the year, month and day.", "date") { } }
  class DateNameFormatterFunction : FormatterFunction { public DateNameFormatterFunction() : base(new DelegateFunction("DATENAME", 16, 2, 2, a => Fn.Null(a) ? null : Fn.DateName(Fn.Part(a[0]), Fn.T(a[1], "DATENAME"))), "DATENAME ( datepart , date )", "Returns the name (month, weekday) or number of the datepart of the date.", "string") { } }
  class DatePartFormatterFunction : FormatterFunction { public DatePartFormatterFunction() : base(new DelegateFunction("DATEPART", 11, 2, 2, a => Fn.Null(a) ? null : (object)Fn.DatePart(Fn.Part(a[0]), Fn.T(a[1], "DATEPART"))), "DATEPART ( datepart , date )", "Returns the integer value of the datepart of the date.", "int") { } }
  class DateTime2FromPartsFormatterFunction : FormatterFunction { public DateTime2FromPartsFormatterFunction() : base(new DelegateFunction("DATETIME2FROMPARTS", 6, 8, 8, a => Fn.Parts(a, 0, "fraction", "DATETIME2FROMPARTS")), "DATETIME2FROMPARTS ( year , month , day , hour , minute , seconds , fractions , precision )", "Returns the date and time of the parts, with fractions of the given precision.", "datetime") { } }
  class DateTimeFromPartsFormatterFunction : FormatterFunction { public DateTimeFromPartsFormatterFunction() : base(new DelegateFunction("DATETIMEFROMPARTS", 6, 7, 7, a => Fn.Parts(a, 0, "ms", "DATETIMEFROMPARTS")), "DATETIMEFROMPARTS ( year , month , day , hour , minute , seconds , milliseconds )", "Returns the date and time of the parts.", "datetime") { } }
  class DayFormatterFunction : FormatterFunction { public DayFormatterFunction() : base(new DelegateFunction("DAY", 11, 1, 1, a => a[0] == null ? null : (object)Fn.T(a[0], "DAY").Day), "DAY ( date )", "Returns the day of the month of the date.", "int") { } }
  class EoMonthFormatterFunction : FormatterFunction { public EoMonthFormatterFunction() : base(new DelegateFunction("EOMONTH", 5, 1, 2, a => { if (a[0] == null) return null; DateTime d = Fn.T(a[0], "EOMONTH").AddMonths(a.Length > 1 && a[1] != null ? Fn.I(a[1], "EOMONTH") : 0); return Fn.Date(new DateTime(d.Year, d.Month, DateTime.DaysInMonth(d.Year, d.Month))); }), "EOMONTH ( start_date [ , month_to_add ] )", "Returns the last day of the month of the date, after adding the months.", "date") { } }
  class GetDateFormatterFunction : FormatterFunction { public GetDateFormatterFunction() : base(new DelegateFunction("GETDATE", 6, 0, 0, a => DateTime.Now), "GETDATE ( )", "Returns the current local date and time.", "datetime") { } }
  class GetUtcDateFormatterFunction : FormatterFunction { public GetUtcDateFormatterFunction() : base(new DelegateFunction("GETUTCDATE", 6, 0, 0, a => DateTime.UtcNow), "GETUTCDATE ( )", "Returns the current UTC date and time.", "datetime") { } }
  class IsDateFormatterFunction : FormatterFunction { public IsDateFormatterFunction() : base(new DelegateFunction("ISDATE", 11, 1, 1, a => { DateTime d; return a[0] != null && (a[0] is DateTime || a[0] is DateTimeValue || DateTime.TryParse(Fn.S(a[0]), Fn.Inv, DateTimeStyles.None, out d)) ? 1 : 0; }), "ISDATE ( expression )", "Returns 1 when the expression is a valid date, 0 otherwise.", "int") { } }
  class MonthFormatterFunction : FormatterFunction { public MonthFormatterFunction() : base(new DelegateFunction("MONTH", 11, 1, 1, a => a[0] == null ? null : (object)Fn.T(a[0], "MONTH").Month), "MONTH ( date )", "Returns the month of the date.", "int") { } }
  class SmallDateTimeFromPartsFormatterFunction : FormatterFunction { public SmallDateTimeFromPartsFormatterFunction() : base(new DelegateFunction("SMALLDATETIMEFROMPARTS", 6, 5, 5, a => Fn.Parts(a, 0, "yyyy-MM-dd HH:mm:00", "SMALLDATETIMEFROMPARTS")), "SMALLDATETIMEFROMPARTS ( year , month , day , hour , minute )", "Returns the date and time (to the minute) of the parts.", "datetime") { } }
  class SysDateTimeFormatterFunction : FormatterFunction { public SysDateTimeFormatterFunction() : base(new DelegateFunction("SYSDATETIME", 6, 0, 0, a => DateTime.Now), "SYSDATETIME ( )", "Returns the current local date and time with full precision.", "datetime") { } }
  class SysUtcDateTimeFormatterFunction : FormatterFunction { public SysUtcDateTimeFormatterFunction() : base(new DelegateFunction("SYSUTCDATETIME", 6, 0, 0, a => DateTime.UtcNow), "SYSUTCDATETIME ( )", "Returns the current UTC date and time with full precision.", "datetime") { } }
  class TimeFromPartsFormatterFunction : FormatterFunction { public TimeFromPartsFormatterFunction() : base(new DelegateFunction("TIMEFROMPARTS", 10, 5, 5, a => Fn.Parts(a, 1, "fraction", "TIMEFROMPARTS")), "TIMEFROMPARTS ( hour , minute , seconds , fractions , precision )", "Returns the time of the parts, with fractions of the given precision.", "time") { } }
  class YearFormatterFunction : FormatterFunction { public YearFormatterFunction() : base(new DelegateFunction("YEAR", 11, 1, 1, a => a[0] == null ? null : (object)Fn.T(a[0], "YEAR").Year), "YEAR ( date )", "Returns the year of the date.", "int") { } }
}
