/*
 * Describes one character set: a name that MatchesTable compares case-insensitively, an encoding
 * name that GetEncoding resolves once and caches, an id, and a bytes-per-character width.
 * MySqlResultSet uses that width to turn column byte lengths into character counts. Initialize
 * must supply the encoding name before GetEncoding is called.
 */
using System.Text;

namespace DataProvider {
  internal class MySqlTableInfo {
    internal static byte[] SharedBuffer;
    private string name;
    private string encodingName;
    private int id;
    private int bytesPerChar;
    private Encoding encoding;

    public Encoding GetEncoding() {
      if (encoding == null) {
        encoding = Encoding.GetEncoding(encodingName);
      }
      return encoding;
    }

    public void Initialize(string originalClassName, string encodingName, int id, int bytesPerChar) {
      name = originalClassName;
      this.encodingName = encodingName;
      this.id = id;
      this.bytesPerChar = bytesPerChar;
    }

    public bool MatchesTable(string id) {
      // A null id never matches.
      return (id != null) && StringHelper.EqualsIgnoreCase(id, name);
    }

    public string GetDatabaseName() {
      return encodingName;
    }

    public int GetBytesPerChar() {
      return bytesPerChar;
    }
  }
}
