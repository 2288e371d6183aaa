/*
 * Converts text to typed values by numeric type code and typed values back to text. The static
 * constructor builds the shared Instance with GMT and preferred date format settings from
 * configuration. Clone gives a copy whose culture, date normalization and zero-date handling can
 * change without affecting the shared one. Integers too large for the signed type are reparsed as
 * unsigned and reinterpreted, and dates try each preferred format before a fallback, under one
 * static lock.
 */
using System;
using System.Globalization;

namespace DataProvider {
internal class ValueConverter {
  static ValueConverter() {
    Instance = new ValueConverter();
	// These overwrite the defaults the private constructor set, falling back to false and an empty
	// format list when the options are absent.
	Instance.__reportsGMTTime = MySqlProviderOptions.OptionBuilder.GetConfigAsBoolean(EvdeFen.Sql.DbOptions.ReportsGMTTime, false);
	Instance.__dateFormats = MySqlProviderOptions.OptionBuilder.GetConfigAsStringArray(EvdeFen.Sql.DbOptions.PreferredDateFormats, new string[0]);
  }

  private ValueConverter() {
    this.__reportsGMTTime = false;
    this.__reportsLocalTimeWithoutTimeZone = false;
    this.__dateFormats = new string[0];
    this.__nfi = System.Globalization.CultureInfo.InvariantCulture;
    this.__isZeroDateSetToNull = false;
  }

  /// <summary>
  /// The date format array and culture are shared by reference with the copy, so the array must not
  /// be modified in place.
  /// </summary>
  public ValueConverter Clone() {
    ValueConverter other = new ValueConverter();
    other.__reportsGMTTime = this.__reportsGMTTime;
    other.__reportsLocalTimeWithoutTimeZone = this.__reportsLocalTimeWithoutTimeZone;
    other.__dateFormats = this.__dateFormats;
    other.__nfi = this.__nfi;
    other.__isZeroDateSetToNull = this.__isZeroDateSetToNull;
    return other;
  }

  public void SetNormalizeDates(bool reportsLocalTimeWithoutTimeZone) {
    this.__reportsLocalTimeWithoutTimeZone = reportsLocalTimeWithoutTimeZone;
  }

  /// <summary>
  /// The same flag turns zero dates into null and makes unknown type codes convert to null rather
  /// than to the raw string.
  /// </summary>
  public void SetKeepUnknownValues(bool isZeroDateSetToNull) {
    this.__isZeroDateSetToNull = isZeroDateSetToNull;
  }

  public void SetCulture(CultureInfo nfi) {
    this.__nfi = nfi;
  }

  public object ConvertTo(string strValue, int iJDBCType, int iPrecision) {
    object retVal;

		// Checked before the null test, so this code returns the input unchanged, null included.
		if(iJDBCType == 16) {
			retVal = strValue;
		}
    else if(strValue == null) {
      retVal = null;
    }
    else {
      switch(iJDBCType) {
        // These codes cast the parser result to the other signedness: for code 14, "200" fails as
        // sbyte, parses as byte 200 and casts to sbyte -56; for code 18, "65535" becomes short -1
        // and then ushort 65535.
        case 14:
          retVal =  (sbyte)ParseByte(strValue);
          break;
        case 18:
          retVal =  (ushort)ParseShort(strValue);
          break;
        case 19:
          retVal =  (uint)ParseInt(strValue);
          break;
        case 20:
          retVal =  (ulong)ParseLong(strValue);
          break;
        case 2:
          retVal =  ParseByte(strValue);
          break;
        case 10:
          retVal =  ParseShort(strValue);
          break;
        case 11:
          retVal =  ParseInt(strValue);
          break;
        case 12:
          retVal =  ParseLong(strValue);
          break;
        case 3:
          retVal =  ParseBoolean(strValue);
          break;
        case 7:
          retVal =  ParseDecimal(strValue, iPrecision);
          break;
        case 8:
          retVal =  ParseDouble(strValue, iPrecision);
          break;
        case 15:
          retVal =  ParseFloat(strValue, iPrecision);
          break;
				case 5:
          retVal =  ParseDateTime(strValue, this.__reportsGMTTime, this.__dateFormats);
          break;
        case 6:
          retVal =  ParseDateTime(strValue, this.__reportsGMTTime, this.__dateFormats);
					// Only code 6 applies the normalization set by SetNormalizeDates, and only to
					// non-null results.
					if(this.__reportsLocalTimeWithoutTimeZone && retVal != null) {
						retVal = ((DateTimeValue)retVal).s();
					}
          break;
        case 17:
          retVal =  ParseDefaultDate(strValue);
          break;
        case 1001:
          retVal =  ParseType(strValue);
          break;
        default:
				  if(this.__isZeroDateSetToNull) {
					  retVal = null;
				  }
				  else {
            retVal =  strValue;
				  }
          break;
      }
    }
    return retVal;
  }

  public string ToText(object obj) {
    string str;
    if(obj == null) {
      str = null;
    }
    else if(obj == System.DBNull.Value) {
      str = null;
    }
    else if(obj is DateTimeValue) {
      // Dates are always written with the first preferred format, whatever format they were parsed
      // with.
      str = ((DateTimeValue)obj).Format(this.__dateFormats.Length > 0 ? this.__dateFormats[0] : "");
    }
    else {
      str = obj.ToString();
    }

    return str;
  }

  /// <summary>
  /// Empty text gives 0. A value too large for int is parsed as uint and wrapped, so "4294967295"
  /// returns -1; text that fits neither throws from Convert.ToUInt32.
  /// </summary>
  private int ParseInt(string strValue) {
    int retVal;
    if(strValue == null || strValue.Equals("")) {
       retVal = 0;
    }
    else {
			int tmp;
			bool isParsed = int.TryParse(strValue, System.Globalization.NumberStyles.Integer, this.__nfi, out tmp);
			if(isParsed) {
        retVal = tmp;
			}
			else {
				uint tmp1 = System.Convert.ToUInt32(strValue, this.__nfi);
        retVal = (int)tmp1;
			}
    }
    return retVal;
  }

  /// <summary>
  /// Same scheme as ParseInt with long and ulong: "18446744073709551615" returns -1.
  /// </summary>
  private long ParseLong(string strValue) {
    long retVal;
    if(strValue == null || strValue.Equals("")) {
       retVal = (long)0;
    }
    else {
			long tmp;
			bool isParsed = long.TryParse(strValue, System.Globalization.NumberStyles.Integer, this.__nfi, out tmp);
			if(isParsed) {
        retVal = tmp;
			}
			else {
				ulong tmp1 = System.Convert.ToUInt64(strValue, this.__nfi);
        retVal = (long)tmp1;
			}
    }
    return retVal;
  }

  private bool ParseBoolean(string strValue) {
    bool retVal = ValueHelper.ToBool(strValue, false);
    return retVal;
  }

  /// <summary>
  /// NumberStyles.Any accepts the culture's signs, separators and currency symbols. A negative
  /// precision skips rounding; otherwise it is clamped to 0..28 and rounded to even, so "2.345" at
  /// precision 2 gives 2.34.
  /// </summary>
  private decimal ParseDecimal(string strValue, int iPrecision6) {
    decimal retVal;
    if(strValue == null || strValue.Equals("")) {
       retVal = new decimal(0);
    }
    else {
      decimal dec = decimal.Parse(strValue, System.Globalization.NumberStyles.Any, this.__nfi);
      if (iPrecision6 > -1) {
        dec = Decimal.Round(dec, Math.Min(Math.Max(0, iPrecision6), 28));
      }
      retVal = dec;
    }
    return retVal;
  }

  /// <summary>
  /// An integer string is looked up as a type code through SchemaDefinitions; any other non-empty
  /// text yields the String type.
  /// </summary>
  private System.Type ParseType(string strValue) {
    int iJDBCType;
    System.Type retVal;
    if(strValue == null || strValue.Equals("")) {
       retVal = null;
    }
    else {
      bool isParsed = int.TryParse(strValue, out iJDBCType);
      if(isParsed) {
        retVal = SchemaDefinitions.GetClrType(iJDBCType);
      }
      else {
        retVal = typeof(System.String);
      }
    }
    return retVal;
  }

  /// <summary>
  /// Unlike ParseDecimal, a precision of 0 or less leaves the value unrounded; larger values are
  /// capped at 15 digits, the most Math.Round accepts for double.
  /// </summary>
  private double ParseDouble(string strValue, int iPrecision) {
    double retVal;
    if(strValue == null || strValue.Equals("")) {
       retVal = (double)0.0;
    }
    else {
      double dValue = System.Convert.ToDouble(strValue, this.__nfi);
			if(iPrecision <= 0) {
        retVal = dValue;
			}
			else {
        retVal = Math.Round(dValue, Math.Min(Math.Max(0, iPrecision), 15));
			}
    }
    return retVal;
  }

  /// <summary>
  /// Rounds through double and casts back, with digits capped at 7.
  /// </summary>
  private float ParseFloat(string strValue, int iPrecision) {
    float retVal;
    if(strValue == null || strValue.Equals("")) {
       retVal = (float)0.0;
    }
    else {
      float dValue = System.Convert.ToSingle(strValue, this.__nfi);
			if(iPrecision <= 0) {
        retVal = dValue;
			}
			else {
        retVal = (float)Math.Round(dValue, Math.Min(Math.Max(0, iPrecision), 7));
			}
    }
    return retVal;
  }

  /// <summary>
  /// Same scheme as ParseInt: "65535" fails as short, parses as ushort and returns -1.
  /// </summary>
  private short ParseShort(string strValue) {
    short retVal;
    if(strValue == null || strValue.Equals("")) {
       retVal = (short)0;
    }
    else {
			short tmp;
			bool isParsed = short.TryParse(strValue, System.Globalization.NumberStyles.Integer, this.__nfi, out tmp);
			if(isParsed) {
        retVal = tmp;
			}
			else {
				ushort tmp1 = System.Convert.ToUInt16(strValue, this.__nfi);
        retVal = (short)tmp1;
			}
    }
    return retVal;
  }

  /// <summary>
  /// A negative sbyte is reinterpreted, so "-1" gives 255; 128 to 255 parse directly as byte, and
  /// anything else throws from Convert.ToByte.
  /// </summary>
  private byte ParseByte(string strValue) {
    byte retVal;
    if(strValue == null || strValue.Equals("")) {
       retVal = 0;
    }
    else {
			sbyte tmp;
			bool isParsed = sbyte.TryParse(strValue, System.Globalization.NumberStyles.Integer, this.__nfi, out tmp);
			if(isParsed) {
        retVal = (byte)tmp;
			}
			else {
        retVal = System.Convert.ToByte(strValue, this.__nfi);
			}
    }
    return retVal;
  }

  /// <summary>
  /// Empty text gives a fixed DateTimeValue; text starting 0000-00-00 gives null when zero dates
  /// are set to null and the same fixed value otherwise.
  /// </summary>
  private DateTimeValue ParseDateTime(string strValue, bool reportsGMTTime2, string[] dateFormats2) {
    DateTimeValue retVal;
    if(strValue == null || strValue.Equals("")) {
       retVal = new DateTimeValue(1, 1, 1, 0, 0, 0, 0);
    }
    else if(strValue.StartsWith("0000-00-00")) {
       retVal = this.__isZeroDateSetToNull ? null : new DateTimeValue(1, 1, 1, 0, 0, 0, 0);
    }
    else {
      retVal = ParseWithFormats(strValue.ToString(), reportsGMTTime2, dateFormats2);
    }
    return retVal;
  }

  /// <summary>
  /// Ignores the preferred formats and GMT setting that ParseDateTime uses.
  /// </summary>
  private DateTimeValue ParseDefaultDate(string strValue) {
    DateTimeValue retVal;
    if(strValue == null || strValue.Equals("")) {
       retVal = new DateTimeValue(1, 1, 1, 0, 0, 0, 0);
    }
    else {
       retVal = DateTimeValue.S(strValue, "");
    }
    return retVal;
  }

  /// <summary>
  /// Formats are tried in order and the first call that does not throw ends the loop; if none gets
  /// that far, the list is empty, or the result is null, K on the shared instance is called with
  /// the text.
  /// </summary>
  private DateTimeValue ParseWithFormats(string strValue2, bool reportsGMTTime, string[] dateFormats) {
    DateTimeValue retVal = null;
		lock(LOCK) {
		  foreach (string dateFormat in dateFormats) {
			  try {
				  retVal = LOCK.B(strValue2, dateFormat, reportsGMTTime, true, true, System.Globalization.CultureInfo.InvariantCulture, true);
				  break;
			  }
				catch (Exception) { /* Suppress exception which will happen due to unknown date format */ }
		  }
		  if (retVal == null) {
		    retVal = LOCK.K(strValue2);
			}
    }
    return retVal;
  }


  public static ValueConverter Instance;
  /// <summary>
  /// Static and shared by every converter, clones included, both as the lock object and as the
  /// instance the parse calls go through.
  /// </summary>
  private static DateTimeValue LOCK = new DateTimeValue();

  private bool __reportsGMTTime;
  private bool __reportsLocalTimeWithoutTimeZone;
  private string[] __dateFormats;
  private System.Globalization.CultureInfo __nfi;
	private bool __isZeroDateSetToNull;
}

}
