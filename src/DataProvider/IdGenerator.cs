/*
 * Returns a new GUID's 32-bit hash code as lowercase hex, at most eight digits.
 */
using System;

namespace DataProvider {
internal class IdGenerator {
  public static string NewHexId() {
    string s = Guid.NewGuid().GetHashCode().ToString("x");
    return s;
  }
}

}
