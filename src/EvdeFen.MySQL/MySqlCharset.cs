/*
 * Holds a fixed table of four character sets, each pairing a numeric id with a .NET Encoding,
 * charset and collation names, a MIME name, an alias, a comment and size values. The shared
 * Encoding objects are static fields that the Charsets table reads while the type initializes.
 */
using System.Text;

namespace DataProvider {
  internal class MySqlCharset {
    public static Encoding AsciiEncoding = Encoding.ASCII;
    public static Encoding UnicodeEncoding = Encoding.Unicode;
    public static Encoding Utf8Encoding = Encoding.UTF8;
    public static Encoding Iso88591Encoding = Encoding.GetEncoding("iso-8859-1");
    public static Encoding Latin1Encoding = Encoding.GetEncoding("latin1");
    /// <summary>
    /// Whether gb2312 resolves depends on the encodings registered with the runtime. On .NET Core
    /// and later the code-pages provider must be registered before this type initializes, or
    /// GetEncoding throws and the type fails to load.
    /// </summary>
    public static Encoding Gb2312Encoding = Encoding.GetEncoding("gb2312");
    public static Encoding BinaryEncoding = null;
    private int id;
    private Encoding encoding;
    private string charsetName;
    private string collationName;
    private string comment;
    private bool isDefault;
    private bool isCompiled;
    private int sortLength;
    private string mimeName;
    private string charsetAlias;
    private byte[] buffer;
    private int maxCharLength;
    /// <summary>
    /// Static initializers run in text order, so this table has to stay below the encoding fields.
    /// Placed above them, every entry would capture null. The binary entry deliberately carries a
    /// null encoding, MIME name and alias.
    /// </summary>
    public static MySqlCharset[] Charsets = new MySqlCharset[] {
      new MySqlCharset(33, Utf8Encoding, "utf8", "utf8_general_ci", true, true, 1, "utf-8", "utf-8", 1, "UTF-8 Unicode", 3),
      new MySqlCharset(8, Latin1Encoding, "latin1", "latin1_swedish_ci", true, true, 1, "latin1", "latin1", 1, "cp1252 West European", 1),
      new MySqlCharset(24, Gb2312Encoding, "gb2312", "gb2312_chinese_ci", true, true, 1, "gb2312", "gb2312", 1, "GB2312 Simplified Chinese", 2),
      new MySqlCharset(63, BinaryEncoding, "binary", "binary", true, true, 1, null, null, 1, "Binary", 1)
    };

    /// <summary>
    /// Arguments map by position, not by name: index becomes id, charSet becomes charsetAlias, and
    /// mbCount only sets the buffer size. For example, the utf8 entry gets a one-byte buffer and a
    /// maxCharLength of 3.
    /// </summary>
    private MySqlCharset(int index, Encoding encoding, string csName, string colName, bool isDef, bool isCompiled, int sortCount, string mimeName, string charSet, int mbCount, string comment, int charLength) {
      id = index;
      this.encoding = encoding;
      collationName = colName;
      charsetName = csName;
      isDefault = isDef;
      this.isCompiled = isCompiled;
      sortLength = sortCount;
      this.mimeName = mimeName;
      charsetAlias = charSet;
      buffer = new byte[mbCount];
      this.comment = comment;
      maxCharLength = charLength;
    }
  }
}
