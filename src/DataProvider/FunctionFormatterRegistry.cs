/*
 * Maps formatter names to the types that implement them. On its first call, ResolveFormatterType
 * fills a static table with 77 fixed names. After that it answers from the table and falls back to
 * a runtime type lookup for any name not in it.
 */
using EvdeFen.Sql;
using System;
namespace DataProvider
{
    internal class FunctionFormatterRegistry
    {
        /// <summary>
        /// Returns the registered type when the table holds the key. Otherwise it calls
        /// System.Type.GetType with throwOnError false and ignoreCase true, so an unknown name
        /// yields null rather than an exception. For example, the key ending in LEN returns
        /// LenFormatterFunction without reaching the runtime lookup.
        /// </summary>
        public static System.Type ResolveFormatterType(string name)
        {
            // The table is built once, on the first call, and later calls skip every Put because
            // the field is no longer null.
            bool flag = FunctionFormatterRegistry.formatters == null;
            if (flag)
            {
                FunctionFormatterRegistry.formatters = new TypedHashtable<string, System.Type>();
                // All keys share the same upper-case prefix, and some end in 2, such as the ABS2
                // and CEILING2 entries. A caller's name has to match the registered string, suffix
                // included, to be found here.
                FunctionFormatterRegistry.formatters.Put("MELMETRO.FORMATTERS.ABS2", typeof(AbsFunction2));
                FunctionFormatterRegistry.formatters.Put("MELMETRO.FORMATTERS.ACOS", typeof(AcosFunction2));
                FunctionFormatterRegistry.formatters.Put("MELMETRO.FORMATTERS.ASCII", typeof(AsciiFunction2));
                FunctionFormatterRegistry.formatters.Put("MELMETRO.FORMATTERS.ASIN", typeof(AsinFormatterFunction));
                FunctionFormatterRegistry.formatters.Put("MELMETRO.FORMATTERS.ATAN", typeof(AtanFormatterFunction));
                FunctionFormatterRegistry.formatters.Put("MELMETRO.FORMATTERS.ATN2", typeof(Atn2FormatterFunction));
                FunctionFormatterRegistry.formatters.Put("MELMETRO.FORMATTERS.CEILING2", typeof(CeilingFormatterFunction));
                FunctionFormatterRegistry.formatters.Put("MELMETRO.FORMATTERS.CHAR2", typeof(CharFormatterFunction));
                FunctionFormatterRegistry.formatters.Put("MELMETRO.FORMATTERS.CHARINDEX", typeof(CharIndexFormatterFunction));
                FunctionFormatterRegistry.formatters.Put("MELMETRO.FORMATTERS.CONCAT", typeof(ConcatFormatterFunction));
                FunctionFormatterRegistry.formatters.Put("MELMETRO.FORMATTERS.CONTAINS2", typeof(ContainsFormatterFunction));
                FunctionFormatterRegistry.formatters.Put("MELMETRO.FORMATTERS.COS", typeof(CosFormatterFunction));
                FunctionFormatterRegistry.formatters.Put("MELMETRO.FORMATTERS.COT", typeof(CotFormatterFunction));
                FunctionFormatterRegistry.formatters.Put("MELMETRO.FORMATTERS.CURRENT_DATE", typeof(CurrentDateFormatterFunction));
                FunctionFormatterRegistry.formatters.Put("MELMETRO.FORMATTERS.CURRENT_TIMESTAMP", typeof(CurrentTimestampFormatterFunction));
                FunctionFormatterRegistry.formatters.Put("MELMETRO.FORMATTERS.DATEADD2", typeof(DateAddFormatterFunction));
                FunctionFormatterRegistry.formatters.Put("MELMETRO.FORMATTERS.DATEDIFF2", typeof(DateDiffFormatterFunction));
                FunctionFormatterRegistry.formatters.Put("MELMETRO.FORMATTERS.DATEFROMPARTS", typeof(DateFromPartsFormatterFunction));
                FunctionFormatterRegistry.formatters.Put("MELMETRO.FORMATTERS.DATENAME", typeof(DateNameFormatterFunction));
                FunctionFormatterRegistry.formatters.Put("MELMETRO.FORMATTERS.DATEPART", typeof(DatePartFormatterFunction));
                FunctionFormatterRegistry.formatters.Put("MELMETRO.FORMATTERS.DATETIME2FROMPARTS", typeof(DateTime2FromPartsFormatterFunction));
                FunctionFormatterRegistry.formatters.Put("MELMETRO.FORMATTERS.DATETIMEFROMPARTS", typeof(DateTimeFromPartsFormatterFunction));
                FunctionFormatterRegistry.formatters.Put("MELMETRO.FORMATTERS.DAY2", typeof(DayFormatterFunction));
                FunctionFormatterRegistry.formatters.Put("MELMETRO.FORMATTERS.DEGREES", typeof(DegreesFormatterFunction));
                FunctionFormatterRegistry.formatters.Put("MELMETRO.FORMATTERS.EOMONTH", typeof(EoMonthFormatterFunction));
                FunctionFormatterRegistry.formatters.Put("MELMETRO.FORMATTERS.ENDSWITH2", typeof(EndsWithFormatterFunction));
                FunctionFormatterRegistry.formatters.Put("MELMETRO.FORMATTERS.EXP", typeof(ExpFormatterFunction));
                FunctionFormatterRegistry.formatters.Put("MELMETRO.FORMATTERS.EXPR2", typeof(ExprFormatterFunction));
                FunctionFormatterRegistry.formatters.Put("MELMETRO.FORMATTERS.FLOOR2", typeof(FloorFormatterFunction));
                FunctionFormatterRegistry.formatters.Put("MELMETRO.FORMATTERS.FORMAT", typeof(FormatFormatterFunction));
                FunctionFormatterRegistry.formatters.Put("MELMETRO.FORMATTERS.GETDATE", typeof(GetDateFormatterFunction));
                FunctionFormatterRegistry.formatters.Put("MELMETRO.FORMATTERS.GETUTCDATE", typeof(GetUtcDateFormatterFunction));
                FunctionFormatterRegistry.formatters.Put("MELMETRO.FORMATTERS.INDEXOF", typeof(IndexOfFormatterFunction));
                FunctionFormatterRegistry.formatters.Put("MELMETRO.FORMATTERS.ISDATE", typeof(IsDateFormatterFunction));
                FunctionFormatterRegistry.formatters.Put("MELMETRO.FORMATTERS.ISNULL", typeof(IsNullFormatterFunction));
                FunctionFormatterRegistry.formatters.Put("MELMETRO.FORMATTERS.JSON_EXTRACT", typeof(JsonExtractFormatterFunction));
                FunctionFormatterRegistry.formatters.Put("MELMETRO.FORMATTERS.LEFT", typeof(LeftFormatterFunction));
                FunctionFormatterRegistry.formatters.Put("MELMETRO.FORMATTERS.LEN", typeof(LenFormatterFunction));
                FunctionFormatterRegistry.formatters.Put("MELMETRO.FORMATTERS.LOG", typeof(LogFormatterFunction));
                FunctionFormatterRegistry.formatters.Put("MELMETRO.FORMATTERS.LOG10", typeof(Log10FormatterFunction));
                FunctionFormatterRegistry.formatters.Put("MELMETRO.FORMATTERS.LOWER", typeof(LowerFormatterFunction));
                FunctionFormatterRegistry.formatters.Put("MELMETRO.FORMATTERS.LTRIM", typeof(LTrimFormatterFunction));
                FunctionFormatterRegistry.formatters.Put("MELMETRO.FORMATTERS.MONTH2", typeof(MonthFormatterFunction));
                FunctionFormatterRegistry.formatters.Put("MELMETRO.FORMATTERS.NCHAR", typeof(NCharFormatterFunction));
                FunctionFormatterRegistry.formatters.Put("MELMETRO.FORMATTERS.PATINDEX", typeof(PatIndexFormatterFunction));
                FunctionFormatterRegistry.formatters.Put("MELMETRO.FORMATTERS.PI", typeof(PiFormatterFunction));
                FunctionFormatterRegistry.formatters.Put("MELMETRO.FORMATTERS.POWER", typeof(PowerFormatterFunction));
                FunctionFormatterRegistry.formatters.Put("MELMETRO.FORMATTERS.QUOTENAME", typeof(QuoteNameFormatterFunction));
                FunctionFormatterRegistry.formatters.Put("MELMETRO.FORMATTERS.RADIANS", typeof(RadiansFormatterFunction));
                FunctionFormatterRegistry.formatters.Put("MELMETRO.FORMATTERS.RAND2", typeof(RandFormatterFunction));
                FunctionFormatterRegistry.formatters.Put("MELMETRO.FORMATTERS.REPLACE2", typeof(ReplaceFormatterFunction));
                FunctionFormatterRegistry.formatters.Put("MELMETRO.FORMATTERS.REPLICATE", typeof(ReplicateFormatterFunction));
                FunctionFormatterRegistry.formatters.Put("MELMETRO.FORMATTERS.REVERSE", typeof(ReverseFormatterFunction));
                FunctionFormatterRegistry.formatters.Put("MELMETRO.FORMATTERS.RIGHT", typeof(RightFormatterFunction));
                FunctionFormatterRegistry.formatters.Put("MELMETRO.FORMATTERS.ROUND2", typeof(RoundFormatterFunction));
                FunctionFormatterRegistry.formatters.Put("MELMETRO.FORMATTERS.RTRIM", typeof(RTrimFormatterFunction));
                FunctionFormatterRegistry.formatters.Put("MELMETRO.FORMATTERS.SIGN", typeof(SignFormatterFunction));
                FunctionFormatterRegistry.formatters.Put("MELMETRO.FORMATTERS.SIN", typeof(SinFormatterFunction));
                FunctionFormatterRegistry.formatters.Put("MELMETRO.FORMATTERS.SMALLDATETIMEFROMPARTS", typeof(SmallDateTimeFromPartsFormatterFunction));
                FunctionFormatterRegistry.formatters.Put("MELMETRO.FORMATTERS.SOUNDEX", typeof(SoundexFormatterFunction));
                FunctionFormatterRegistry.formatters.Put("MELMETRO.FORMATTERS.SPACE", typeof(SpaceFormatterFunction));
                FunctionFormatterRegistry.formatters.Put("MELMETRO.FORMATTERS.SQRT2", typeof(SqrtFormatterFunction));
                FunctionFormatterRegistry.formatters.Put("MELMETRO.FORMATTERS.SQUARE", typeof(SquareFormatterFunction));
                FunctionFormatterRegistry.formatters.Put("MELMETRO.FORMATTERS.STARTSWITH2", typeof(StartsWithFormatterFunction));
                FunctionFormatterRegistry.formatters.Put("MELMETRO.FORMATTERS.STR", typeof(StrFormatterFunction));
                FunctionFormatterRegistry.formatters.Put("MELMETRO.FORMATTERS.STUFF", typeof(StuffFormatterFunction));
                FunctionFormatterRegistry.formatters.Put("MELMETRO.FORMATTERS.SUBSTRING2", typeof(SubstringFormatterFunction));
                FunctionFormatterRegistry.formatters.Put("MELMETRO.FORMATTERS.SYSDATETIME", typeof(SysDateTimeFormatterFunction));
                FunctionFormatterRegistry.formatters.Put("MELMETRO.FORMATTERS.SYSUTCDATETIME", typeof(SysUtcDateTimeFormatterFunction));
                FunctionFormatterRegistry.formatters.Put("MELMETRO.FORMATTERS.TAN", typeof(TanFormatterFunction));
                FunctionFormatterRegistry.formatters.Put("MELMETRO.FORMATTERS.TIMEFROMPARTS", typeof(TimeFromPartsFormatterFunction));
                FunctionFormatterRegistry.formatters.Put("MELMETRO.FORMATTERS.TRIM2", typeof(TrimFormatterFunction));
                FunctionFormatterRegistry.formatters.Put("MELMETRO.FORMATTERS.TOSTRING", typeof(ToStringFormatterFunction));
                FunctionFormatterRegistry.formatters.Put("MELMETRO.FORMATTERS.UNICODE", typeof(UnicodeFormatterFunction));
                FunctionFormatterRegistry.formatters.Put("MELMETRO.FORMATTERS.UPPER", typeof(UpperFormatterFunction));
                FunctionFormatterRegistry.formatters.Put("MELMETRO.FORMATTERS.XML_EXTRACT", typeof(XmlExtractFormatterFunction));
                FunctionFormatterRegistry.formatters.Put("MELMETRO.FORMATTERS.YEAR2", typeof(YearFormatterFunction));
            }
            // A name that ContainsKey does not find goes to the runtime lookup, and that includes
            // a registered name written with a different suffix.
            bool flag2 = FunctionFormatterRegistry.formatters.ContainsKey(name);
            System.Type result;
            if (flag2)
            {
                result = FunctionFormatterRegistry.formatters.Get(name);
            }
            else
            {
                // Type.GetType needs a name it can resolve, such as an assembly-qualified type
                // name, or it returns null.
                result = System.Type.GetType(name, false, true);
            }
            return result;
        }
        /// <summary>
        /// Shared by every caller of ResolveFormatterType and stays null until that method first
        /// runs.
        /// </summary>
        private static TypedHashtable<string, System.Type> formatters = null;
    }
}
