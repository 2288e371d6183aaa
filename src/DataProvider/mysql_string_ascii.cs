/*
 * Provides a one-argument SQL ASCII function: Evaluate throws for more than one argument, returns
 * "0" for no argument or for null or empty text, and otherwise returns the numeric code of the
 * first character as a decimal string.
 */
using EvdeFen.Sql;

namespace DataProvider {
  // == BEGIN FUNCTION "ASCII" ==============================================
  //ASCII(character_expression) : Returns the ASCII code value of the left-most character of the character expression
  class AsciiFunction2 : SqlFunction2, IJoinBuilder {
    public string GetDescription() {
      const string Xml = "<mirorel:info title='ASCII(character_expression)' desc='Returns the ASCII code value of the left-most character of the character expression.'><ns prefix=SqlString         name=http://www.vendor.example/formatters/string /><input name='character_expression' desc='The character expression.' req='true' /><output desc='The ASCII code value of the left-most character of the character expression.' xs:type='int'/></mirorel:info>";
      return Xml;
    }

    public override string Evaluate(string[] row) {
      if (row.Length > 1) throw FunctionErrors.b("ASCII", "You must set one parameter.");
      if (row.Length < 1 || row[0] == null || row[0].Length == 0) {
        return "0";
      }
      // This reads the first UTF-16 char, so "Abc" gives "65", and a character outside the basic
      // plane yields its high surrogate's code.
      char result = row[0][0];
      return "" + (int)result;
    }
  }
  // == END FUNCTION "ASCII" ===============================================
}
