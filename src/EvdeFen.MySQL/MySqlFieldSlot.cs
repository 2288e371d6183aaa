/*
 * Locates one column's value inside a row's bytes, with its type code and encoding.
 */
using System.Text;

namespace DataProvider {
  internal class MySqlFieldSlot {
    public int Offset;
    public int Length;
    public int Type;
    public Encoding Encoding;
  }
}
