/*
 * Implements scalar SQL functions (math, string and date) that a query engine can call by name.
 * Each class passes its SQL name and three numbers to the SqlFunction base. Each Evaluate first
 * runs the base ValidateArguments on the raw argument array. Most then reject null where an
 * argument is needed and convert values through Converter before computing the result. Results
 * come back as boxed doubles, ints, strings, DateTimeValue objects or null.
 */
using System;
using EvdeFen.Sql;


namespace DataProvider
{

	class AbsFunction : SqlFunction
	{
		public AbsFunction()
			: base("ABS", 8, 1, 1)
		{
		}

		/// <summary>
		/// A null argument throws; any other value is read as a double and its absolute value is
		/// returned as a boxed double.
		/// </summary>
		override public object Evaluate(object[] args)
		{
			ValidateArguments(args);
			if (args[0] == null)
				throw ErrorFactory2.CreateException("Function", ErrorFactory2.FormatMessage("You must set one parameter.", new object[0]), new object[0]);
			double value = Converter.ToDouble(args[0], 0);
			return System.Math.Abs(value);
		}
	}


	class AcosFunction : SqlFunction
	{
		public AcosFunction()
			: base("ACOS", 8, 1, 1)
		{
		}

		override public object Evaluate(object[] args)
		{
			ValidateArguments(args);
			if (args[0] == null)
				throw ErrorFactory2.CreateException("Function", ErrorFactory2.FormatMessage("The parameter is not a valid value.", new object[0]), new object[0]);
			// The fallback -2 lies outside [-1, 1], so if Converter falls back to it the range
			// check below turns it into a null result.
			float value = Converter.ToFloat(args[0], -2f);
			// Values outside the arccosine domain return SQL null rather than the NaN Math.Acos
			// would give, e.g. 1.5 gives null while 0.5 gives about 1.047 radians.
			if (-1.0 > value || value > 1.0)
				return null;
			return System.Math.Acos(value);
		}
	}


	class AsciiFunction : SqlFunction
	{
		public AsciiFunction()
			: base("ASCII", 11, 1, 1)
		{
		}

		override public object Evaluate(object[] args)
		{
			ValidateArguments(args);
			// A null argument becomes "\0", so it yields code 0 through the non-empty branch
			// rather than the empty-string branch.
			string value = Converter.ToStringValue(args[0], "\0");
			int result;
			// An empty string gives 0; otherwise the UTF-16 code of the first character is
			// returned, e.g. "Abc" gives 65.
			if (value.Length <= 0)
				result = 0;
			else
				result = value[0];
			return result;
		}
	}


	class AsinFunction : SqlFunction
	{
		public AsinFunction()
			: base("ASIN", 8, 1, 1)
		{
		}

		override public object Evaluate(object[] args)
		{
			ValidateArguments(args);
			if (args[0] == null)
				throw ErrorFactory2.CreateException("Function", ErrorFactory2.FormatMessage("The parameter is not a valid value.", new object[0]), new object[0]);
			// Unlike ACOS there is no domain check here, so inputs outside [-1, 1] come back as
			// NaN from Math.Asin.
			double value = Converter.ToDouble(args[0], 0);
			return System.Math.Asin(value);
		}
	}


	class AtanFunction : SqlFunction
	{
		public AtanFunction()
			: base("ATAN", 8, 1, 1)
		{
		}

		override public object Evaluate(object[] args)
		{
			ValidateArguments(args);

			if (args[0] == null)
				throw ErrorFactory2.CreateException("Function", ErrorFactory2.FormatMessage("The parameter is not a valid value.", new object[0]), new object[0]);
			double value = Converter.ToDouble(args[0], 0);
			return System.Math.Atan(value);
		}
	}


	class Atan2Function : SqlFunction
	{
		public Atan2Function()
			: base("ATN2", 8, 2, 2)
		{
		}

		override public object Evaluate(object[] args)
		{
			ValidateArguments(args);
			if (args[0] == null || args[1] == null)
				throw ErrorFactory2.CreateException("Function", ErrorFactory2.FormatMessage("The parameter is not a valid value.", new object[0]), new object[0]);

			// Math.Atan2 takes y first, so the first SQL argument is y and the second is x, e.g.
			// ATN2(1, 1) gives about 0.785 (pi/4).
			double value1 = Converter.ToDouble(args[0], 0);
			double value2 = Converter.ToDouble(args[1], 0);
			return System.Math.Atan2(value1, value2);
		}
	}


	class CeilingFunction : SqlFunction
	{
		public CeilingFunction()
			: base("CEILING", 8, 1, 255)
		{
		}

		override public object Evaluate(object[] args)
		{
			ValidateArguments(args);
			if (args[0] == null)
				throw ErrorFactory2.CreateException("Function", ErrorFactory2.FormatMessage("The parameter is not a valid value.", new object[0]), new object[0]);
			// Only the first argument is used; any further arguments are ignored.
			double value = Converter.ToDouble(args[0], 0);
			return System.Math.Ceiling(value);
		}
	}


	class CharFunction : SqlFunction
	{
		public CharFunction()
			: base("CHAR", 16, 1, 1)
		{
		}

		override public object Evaluate(object[] args)
		{
			ValidateArguments(args);
			// A null argument returns a one-character string holding '\0', not SQL null.
			if (args[0] == null)
				return (char)'\0' + "";
			int value = Converter.ToInt32(args[0], -1);
			// Codes outside 0..255 return null; 65 gives "A".
			if (value < 0 || value > 255)
				return null;
			return (char)value + "";
		}
	}


	class CharIndexFunction : SqlFunction
	{
		/// <summary>
		/// One static StringSearch is shared by every CharIndexFunction instance.
		/// </summary>
		static StringSearch search = new StringSearch();


		public CharIndexFunction()
			: base("CHARINDEX", 11, 2, 3)
		{
		}

		override public object Evaluate(object[] args)
		{
			ValidateArguments(args);
			if (args[0] == null || args[1] == null)
				throw ErrorFactory2.CreateException("Function", ErrorFactory2.FormatMessage("The parameter is not a valid value.", new object[0]), new object[0]);

			string result;
			// The second SQL argument is the text passed to FindIndex, and the first argument
			// leads the string array. When a third argument is given it becomes the array's second
			// element. FindIndex returns a string, which is converted to an int with -1 as its
			// fallback.
			if (args.Length == 2)
				result = search.FindIndex(Converter.ToStringValue(args[1], null), new string[] { Converter.ToStringValue(args[0], null) });
			else
				result = search.FindIndex(Converter.ToStringValue(args[1], null), new string[] { Converter.ToStringValue(args[0], null), Converter.ToStringValue(args[2], null) });
			return Converter.ToInt32(result, -1);
		}
	}


	class ConcatFunction : SqlFunction
	{
		public ConcatFunction()
			: base("CONCAT", 16, 2, 5)
		{
		}

		override public object Evaluate(object[] args)
		{
			ValidateArguments(args);
			// Null arguments become empty strings, so CONCAT('a', NULL) gives "a" rather than
			// null.
			string[] values = new string[args.Length];
			for (int i = 0; i < args.Length; i++)
				values[i] = Converter.ToStringValue(args[i], "");
			return ValueHelper.Join("", values);
		}
	}


	class ContainsFunction : SqlFunction
	{
		public ContainsFunction()
			: base("CONTAINS", 11, 1, 3)
		{
		}

		override public object Evaluate(object[] args)
		{
			ValidateArguments(args);
			if (args[0] == null || args[1] == null)
				throw ErrorFactory2.CreateException("CONTAINS", ErrorFactory2.FormatMessage("The parameter is not a valid value.", new object[0]), new object[0]);

			int result;
			// string.IndexOf(string) compares using the current culture. The result is the int 1
			// when the second argument occurs in the first and 0 otherwise, e.g. ("abc", "b")
			// gives 1.
			if (Converter.ToStringValue(args[0], null).IndexOf(Converter.ToStringValue(args[1], null)) < 0)
				result = 0;
			else
				result = 1;
			return result;
		}
	}


	class CosFunction : SqlFunction
	{
		public CosFunction()
			: base("COS", 8, 1, 1)
		{
		}

		override public object Evaluate(object[] args)
		{
			ValidateArguments(args);
			if (args[0] == null)
				throw ErrorFactory2.CreateException("Function", ErrorFactory2.FormatMessage("The parameter is not a valid value.", new object[0]), new object[0]);
			double value = Converter.ToDouble(args[0], 0);
			return System.Math.Cos(value);
		}
	}


	class CotFunction : SqlFunction
	{
		public CotFunction()
			: base("COT", 8, 1, 1)
		{
		}

		override public object Evaluate(object[] args)
		{
			ValidateArguments(args);
			if (args[0] == null)
				throw ErrorFactory2.CreateException("COT", ErrorFactory2.FormatMessage("The parameter is not a valid value.", new object[0]), new object[0]);
			double value = Converter.ToDouble(args[0], 0);
			// This is double division, so at 0, where Sin is 0, it gives infinity rather than
			// throwing.
			return System.Math.Cos(value) / System.Math.Sin(value);
		}
	}


	class CurrentDateFunction : SqlFunction
	{
		public CurrentDateFunction()
			: base("CURRENT_DATE", 5, 0, 0)
		{
		}

		override public object Evaluate(object[] args)
		{
			ValidateArguments(args);
			DateTimeValue value = DateTimeValue.Now();
			// Rebuilding from year, month and day keeps only the calendar date of the current
			// moment.
			return new DateTimeValue(value.GetYear(), value.GetMonth(), value.GetDay());
		}
	}


	class CurrentTimestampFunction : SqlFunction
	{
		public CurrentTimestampFunction()
			: base("CURRENT_TIMESTAMP", 6, 0, 0)
		{
		}

		override public object Evaluate(object[] args)
		{
			ValidateArguments(args);
			DateTimeValue value = DateTimeValue.Now();
			return value;
		}
	}


	class DateAddFunction : SqlFunction
	{
		/// <summary>
		/// These constants are the values stored in datePartMap and the labels of the switch in
		/// Evaluate, so each pair must stay in step.
		/// </summary>
		private const int YEAR = 0;
		private const int QUARTER = 1;
		private const int MONTH = 2;
		private const int DAY_OF_YEAR = 3;
		private const int DAY = 4;
		private const int WEEK = 5;
		private const int WEEKDAY = 6;
		private const int HOUR = 7;
		private const int MINUTE = 8;
		private const int SECOND = 9;
		private const int MILLISECOND = 10;
		private const int MICROSECOND = 11;
		private const int NANOSECOND = 12;

		/// <summary>
		/// Static map from lower-case date-part names and aliases to the constants above; it is
		/// filled once by the static constructor.
		/// </summary>
		private static HeaderCollection datePartMap = new HeaderCollection();

		static DateAddFunction()
		{
			datePartMap.Put("year", YEAR);
			datePartMap.Put("yy", YEAR);
			datePartMap.Put("yyyy", YEAR);
			datePartMap.Put("quarter", QUARTER);
			datePartMap.Put("qq", QUARTER);
			datePartMap.Put("q", QUARTER);
			datePartMap.Put("month", MONTH);
			datePartMap.Put("mm", MONTH);
			datePartMap.Put("m", MONTH);
			datePartMap.Put("dayofyear", DAY_OF_YEAR);
			datePartMap.Put("dy", DAY_OF_YEAR);
			datePartMap.Put("y", DAY_OF_YEAR);
			datePartMap.Put("day", DAY);
			datePartMap.Put("dd", DAY);
			datePartMap.Put("d", DAY);
			datePartMap.Put("week", WEEK);
			datePartMap.Put("wk", WEEK);
			datePartMap.Put("ww", WEEK);
			datePartMap.Put("weekday", WEEKDAY);
			datePartMap.Put("dw", WEEKDAY);
			datePartMap.Put("hour", HOUR);
			datePartMap.Put("hh", HOUR);
			datePartMap.Put("minute", MINUTE);
			datePartMap.Put("mi", MINUTE);
			datePartMap.Put("n", MINUTE);
			datePartMap.Put("second", SECOND);
			datePartMap.Put("ss", SECOND);
			datePartMap.Put("s", SECOND);
			datePartMap.Put("millisecond", MILLISECOND);
			datePartMap.Put("ms", MILLISECOND);
			datePartMap.Put("microsecond", MICROSECOND);
			datePartMap.Put("mcs", MICROSECOND);
			datePartMap.Put("nanosecond", NANOSECOND);
			datePartMap.Put("ns", NANOSECOND);
		}

		public DateAddFunction()
			: base("DATEADD", 5, 3, 3)
		{
		}

		override public object Evaluate(object[] args)
		{
			ValidateArguments(args);
			int amount = Converter.ToInt32(args[1], 0);
			DateTimeValue date = Converter.ToDateTimeValue(args[2], new DateTimeValue());
			// The part name is lower-cased so "YY" and "yy" match the lower-case keys; a null part
			// becomes "", which has no entry.
			string part = args[0] == null ? "" : Converter.ToStringValue(args[0], "").ToLower();
			int partIndex = -1;
			// An unknown part leaves partIndex at -1, which reaches the default case and throws
			// with the given name.
			if (datePartMap.ContainsKey(part))
				partIndex = (int)datePartMap.Get(part);
			switch (partIndex)
			{
				// Each case calls an Add method on date and discards nothing else, and the same
				// date object is returned at the end.
				case YEAR:
					date.AddYears(amount);
					break;
				case QUARTER:
					// A quarter is three months, so an amount of 2 adds 6 months.
					date.AddMonths(amount * 3);
					break;
				case MONTH:
					date.AddMonths(amount);
					break;
				// dayofyear and weekday are both handled as plain day counts, exactly like day.
				case DAY_OF_YEAR:
					date.AddDays(amount);
					break;
				case DAY:
					date.AddDays(amount);
					break;
				case WEEK:
					// A week is seven days, so an amount of 3 adds 21 days.
					date.AddDays(7 * amount);
					break;
				case WEEKDAY:
					date.AddDays(amount);
					break;
				case HOUR:
					date.AddHours(amount);
					break;
				case MINUTE:
					date.AddMinutes(amount);
					break;
				case SECOND:
					date.AddSeconds(amount);
					break;
				case MILLISECOND:
					date.AddMilliseconds(amount);
					break;
				case MICROSECOND:
					// Microsecond and nanosecond parts are recognised by the map but always throw.
					throw ErrorFactory2.CreateException("Function", ErrorFactory2.FormatMessage("Microsecond is not yet supported.", new object[0]), new object[0]);
				case NANOSECOND:
					throw ErrorFactory2.CreateException("Function", ErrorFactory2.FormatMessage("Nanosecond is not yet supported.", new object[0]), new object[0]);
				default:
					throw ErrorFactory2.CreateException("Function", ErrorFactory2.FormatMessage("Invalid date part string [{0}],", new object[] { part }), new object[0]);
			}
			return date;
		}
	}
}
