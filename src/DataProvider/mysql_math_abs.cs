/*
 * Implements the SQL functions ABS and ACOS, each of which returns an XML description of its
 * signature and evaluates a row of string arguments. Evaluate requires exactly one argument,
 * parses it into a one-element numeric array, applies the System.Math function and returns the
 * number as a string.
 */
using EvdeFen.Sql;
using System;

namespace DataProvider {
  // == BEGIN FUNCTION "ABS" ==============================================
  class AbsFunction2 : SqlFunction2, IJoinBuilder {
    public string GetDescription() {
      const string Xml = "<mirorel:info title='ABS ( numeric_expression )' desc='Returns the absolute (positive) value of the specified numeric expression.'><ns prefix=SqlMath        name=http://www.vendor.example/formatters/string /><input name='numeric_expression' desc='The expression of an indeterminate numeric data type except for the bit data type.' required='true' /><output desc='The absolute (positive) value of the specified numeric expression.' xs:type='double'/></mirorel:info>";
      return Xml;
    }

    public override string Evaluate(string[] row) {
      // Zero or two or more arguments throw before any parsing happens.
      if (row.Length != 1) {
        throw FunctionErrors.b("ABS", "You must set one parameter.");
      }
      double[] result = new double[1];
      if (!NumberParser.T(row[0], result)) {
        NumberParser.R("ABS", row[0]);
      }
      // String concatenation formats the double with the current culture, so an argument of -2.5
      // comes back as "2.5".
      return "" + System.Math.Abs(result[0]);
    }
  }
  // == END FUNCTION "ABS" ================================================


  // == BEGIN FUNCTION "ACOS" ==============================================
  class AcosFunction2 : SqlFunction2, IJoinBuilder {
    public string GetDescription() {
      const string Xml = "<mirorel:info title='ACOS ( float_expression )' desc='Returns the arc cosine, the angle in radians whose cosine is the specified float expression.'><ns prefix=SqlMath        name=http://www.vendor.example/formatters/string /><input name='float_expression' desc='The float expression that specifies the cosine of the angle to be returned. Values outside the range from -1 to 1 return null.' req=true /><output desc='The angle in radians.' xs:type='double'/></mirorel:info>";
      return Xml;
    }

    public override string Evaluate(string[] row) {
      if (row.Length != 1) {
        throw FunctionErrors.b("ACOS", "You must set one parameter.");
      }
      // Holds a single-precision float, which System.Math.Acos widens to double.
      float[] result = new float[1];
      if (!NumberParser.i(row[0], result)) {
        NumberParser.U("ACOS", row[0]);
      }
      // Math.Acos would give NaN outside [-1, 1], so an argument of 1.5 returns null instead.
      if (-1f > result[0] || result[0] > 1f) {
        return null;
      }
      return "" + System.Math.Acos(result[0]);
    }
  }
}
// == END FUNCTION "ACOS" ================================================
