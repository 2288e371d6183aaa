using EvdeFen.Sql;
using System;
namespace DataProvider
{
    internal class FunctionFormatterRegistry
    {
        public static System.Type ResolveFormatterType(string name)
        {
            bool flag = FunctionFormatterRegistry.formatters == null;
            if (flag)
            {
                FunctionFormatterRegistry.formatters = new TypedHashtable<string, System.Type>();
                FunctionFormatterRegistry.formatters.Put("MELMETRO.FORMATTERS.ABS2", typeof(AbsFunction2));
                FunctionFormatterRegistry.formatters.Put("MELMETRO.FORMATTERS.ACOS", typeof(AcosFunction2));
                FunctionFormatterRegistry.formatters.Put("MELMETRO.FORMATTERS.ASCII", typeof(AsciiFunction2));
                FunctionFormatterRegistry.formatters.Put("MELMETRO.FORMATTERS.ASIN", typeof(dM));
                FunctionFormatterRegistry.formatters.Put("MELMETRO.FORMATTERS.ATAN", typeof(dy));
                FunctionFormatterRegistry.formatters.Put("MELMETRO.FORMATTERS.ATN2", typeof(dd));
                FunctionFormatterRegistry.formatters.Put("MELMETRO.FORMATTERS.CEILING2", typeof(dG));
                FunctionFormatterRegistry.formatters.Put("MELMETRO.FORMATTERS.CHAR2", typeof(ds));
                FunctionFormatterRegistry.formatters.Put("MELMETRO.FORMATTERS.CHARINDEX", typeof(dI));
                FunctionFormatterRegistry.formatters.Put("MELMETRO.FORMATTERS.CONCAT", typeof(dl));
                FunctionFormatterRegistry.formatters.Put("MELMETRO.FORMATTERS.CONTAINS2", typeof(dX));
                FunctionFormatterRegistry.formatters.Put("MELMETRO.FORMATTERS.COS", typeof(de));
                FunctionFormatterRegistry.formatters.Put("MELMETRO.FORMATTERS.COT", typeof(dO));
                FunctionFormatterRegistry.formatters.Put("MELMETRO.FORMATTERS.CURRENT_DATE", typeof(db));
                FunctionFormatterRegistry.formatters.Put("MELMETRO.FORMATTERS.CURRENT_TIMESTAMP", typeof(dn));
                FunctionFormatterRegistry.formatters.Put("MELMETRO.FORMATTERS.DATEADD2", typeof(dZ));
                FunctionFormatterRegistry.formatters.Put("MELMETRO.FORMATTERS.DATEDIFF2", typeof(Gu));
                FunctionFormatterRegistry.formatters.Put("MELMETRO.FORMATTERS.DATEFROMPARTS", typeof(Gw));
                FunctionFormatterRegistry.formatters.Put("MELMETRO.FORMATTERS.DATENAME", typeof(GA));
                FunctionFormatterRegistry.formatters.Put("MELMETRO.FORMATTERS.DATEPART", typeof(GH));
                FunctionFormatterRegistry.formatters.Put("MELMETRO.FORMATTERS.DATETIME2FROMPARTS", typeof(GF));
                FunctionFormatterRegistry.formatters.Put("MELMETRO.FORMATTERS.DATETIMEFROMPARTS", typeof(GV));
                FunctionFormatterRegistry.formatters.Put("MELMETRO.FORMATTERS.DAY2", typeof(Gk));
                FunctionFormatterRegistry.formatters.Put("MELMETRO.FORMATTERS.DEGREES", typeof(Gq));
                FunctionFormatterRegistry.formatters.Put("MELMETRO.FORMATTERS.EOMONTH", typeof(Gp));
                FunctionFormatterRegistry.formatters.Put("MELMETRO.FORMATTERS.ENDSWITH2", typeof(GR));
                FunctionFormatterRegistry.formatters.Put("MELMETRO.FORMATTERS.EXP", typeof(Gc));
                FunctionFormatterRegistry.formatters.Put("MELMETRO.FORMATTERS.EXPR2", typeof(GJ));
                FunctionFormatterRegistry.formatters.Put("MELMETRO.FORMATTERS.FLOOR2", typeof(GT));
                FunctionFormatterRegistry.formatters.Put("MELMETRO.FORMATTERS.FORMAT", typeof(GM));
                FunctionFormatterRegistry.formatters.Put("MELMETRO.FORMATTERS.GETDATE", typeof(GG));
                FunctionFormatterRegistry.formatters.Put("MELMETRO.FORMATTERS.GETUTCDATE", typeof(GI));
                FunctionFormatterRegistry.formatters.Put("MELMETRO.FORMATTERS.INDEXOF", typeof(am));
                FunctionFormatterRegistry.formatters.Put("MELMETRO.FORMATTERS.ISDATE", typeof(GX));
                FunctionFormatterRegistry.formatters.Put("MELMETRO.FORMATTERS.ISNULL", typeof(Ge));
                FunctionFormatterRegistry.formatters.Put("MELMETRO.FORMATTERS.JSON_EXTRACT", typeof(Gn));
                FunctionFormatterRegistry.formatters.Put("MELMETRO.FORMATTERS.LEFT", typeof(sA));
                FunctionFormatterRegistry.formatters.Put("MELMETRO.FORMATTERS.LEN", typeof(sH));
                FunctionFormatterRegistry.formatters.Put("MELMETRO.FORMATTERS.LOG", typeof(sF));
                FunctionFormatterRegistry.formatters.Put("MELMETRO.FORMATTERS.LOG10", typeof(sV));
                FunctionFormatterRegistry.formatters.Put("MELMETRO.FORMATTERS.LOWER", typeof(sk));
                FunctionFormatterRegistry.formatters.Put("MELMETRO.FORMATTERS.LTRIM", typeof(sq));
                FunctionFormatterRegistry.formatters.Put("MELMETRO.FORMATTERS.MONTH2", typeof(sp));
                FunctionFormatterRegistry.formatters.Put("MELMETRO.FORMATTERS.NCHAR", typeof(sc));
                FunctionFormatterRegistry.formatters.Put("MELMETRO.FORMATTERS.PATINDEX", typeof(sJ));
                FunctionFormatterRegistry.formatters.Put("MELMETRO.FORMATTERS.PI", typeof(sT));
                FunctionFormatterRegistry.formatters.Put("MELMETRO.FORMATTERS.POWER", typeof(sM));
                FunctionFormatterRegistry.formatters.Put("MELMETRO.FORMATTERS.QUOTENAME", typeof(sy));
                FunctionFormatterRegistry.formatters.Put("MELMETRO.FORMATTERS.RADIANS", typeof(sd));
                FunctionFormatterRegistry.formatters.Put("MELMETRO.FORMATTERS.RAND2", typeof(sG));
                FunctionFormatterRegistry.formatters.Put("MELMETRO.FORMATTERS.REPLACE2", typeof(ss));
                FunctionFormatterRegistry.formatters.Put("MELMETRO.FORMATTERS.REPLICATE", typeof(sI));
                FunctionFormatterRegistry.formatters.Put("MELMETRO.FORMATTERS.REVERSE", typeof(sl));
                FunctionFormatterRegistry.formatters.Put("MELMETRO.FORMATTERS.RIGHT", typeof(sX));
                FunctionFormatterRegistry.formatters.Put("MELMETRO.FORMATTERS.ROUND2", typeof(se));
                FunctionFormatterRegistry.formatters.Put("MELMETRO.FORMATTERS.RTRIM", typeof(sO));
                FunctionFormatterRegistry.formatters.Put("MELMETRO.FORMATTERS.SIGN", typeof(sb));
                FunctionFormatterRegistry.formatters.Put("MELMETRO.FORMATTERS.SIN", typeof(sn));
                FunctionFormatterRegistry.formatters.Put("MELMETRO.FORMATTERS.SMALLDATETIMEFROMPARTS", typeof(sZ));
                FunctionFormatterRegistry.formatters.Put("MELMETRO.FORMATTERS.SOUNDEX", typeof(Iu));
                FunctionFormatterRegistry.formatters.Put("MELMETRO.FORMATTERS.SPACE", typeof(Iw));
                FunctionFormatterRegistry.formatters.Put("MELMETRO.FORMATTERS.SQRT2", typeof(IA));
                FunctionFormatterRegistry.formatters.Put("MELMETRO.FORMATTERS.SQUARE", typeof(IH));
                FunctionFormatterRegistry.formatters.Put("MELMETRO.FORMATTERS.STARTSWITH2", typeof(IF));
                FunctionFormatterRegistry.formatters.Put("MELMETRO.FORMATTERS.STR", typeof(IV));
                FunctionFormatterRegistry.formatters.Put("MELMETRO.FORMATTERS.STUFF", typeof(Ik));
                FunctionFormatterRegistry.formatters.Put("MELMETRO.FORMATTERS.SUBSTRING2", typeof(Iq));
                FunctionFormatterRegistry.formatters.Put("MELMETRO.FORMATTERS.SYSDATETIME", typeof(IR));
                FunctionFormatterRegistry.formatters.Put("MELMETRO.FORMATTERS.SYSUTCDATETIME", typeof(ag));
                FunctionFormatterRegistry.formatters.Put("MELMETRO.FORMATTERS.TAN", typeof(Ip));
                FunctionFormatterRegistry.formatters.Put("MELMETRO.FORMATTERS.TIMEFROMPARTS", typeof(Ic));
                FunctionFormatterRegistry.formatters.Put("MELMETRO.FORMATTERS.TRIM2", typeof(IT));
                FunctionFormatterRegistry.formatters.Put("MELMETRO.FORMATTERS.TOSTRING", typeof(IJ));
                FunctionFormatterRegistry.formatters.Put("MELMETRO.FORMATTERS.UNICODE", typeof(IM));
                FunctionFormatterRegistry.formatters.Put("MELMETRO.FORMATTERS.UPPER", typeof(Iy));
                FunctionFormatterRegistry.formatters.Put("MELMETRO.FORMATTERS.XML_EXTRACT", typeof(Id));
                FunctionFormatterRegistry.formatters.Put("MELMETRO.FORMATTERS.YEAR2", typeof(IG));
            }
            bool flag2 = FunctionFormatterRegistry.formatters.ContainsKey(name);
            System.Type result;
            if (flag2)
            {
                result = FunctionFormatterRegistry.formatters.Get(name);
            }
            else
            {
                result = System.Type.GetType(name, false, true);
            }
            return result;
        }
        private static TypedHashtable<string, System.Type> formatters = null;
    }
}
