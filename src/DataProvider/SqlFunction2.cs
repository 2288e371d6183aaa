/*
 * Joins the optional first array and then the second into one argument array, hands it to the
 * subclass's Evaluate, and returns that string unchanged.
 */
namespace DataProvider {
  abstract class SqlFunction2 {
    public abstract string Evaluate(string[] row);

    public string Invoke(string[] du, string[] dv) {
      ExpressionList<string> row = new ExpressionList<string>();
      // A null or empty first array adds nothing.
      if (du != null && du.Length > 0) {
        foreach (string col in du) {
          row.Add(col);
        }
      }
      if (dv.Length > 0) {
        foreach (string p1 in dv) {
          row.Add(p1);
        }
      }
      string[] args = new string[0];
      args = row.ToTypedArray(typeof(string)) as string[] ;
      string result = Evaluate(args);
      return result;
    }
  }
}
