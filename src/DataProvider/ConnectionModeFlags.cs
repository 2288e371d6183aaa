/*
 * Holds a bit set that picks, for each of reading, updating and inserting, how null and empty
 * values are treated, and builds it from a comma-separated list of mode names. Each operation owns
 * one byte of Flags: read in bits 16-23, update in bits 8-15 and insert in bits 0-7. ParseNull and
 * ParseEmpty return a shared all-null or all-empty instance for a missing string. Otherwise they
 * parse the names, fill any byte left unset with the null or empty default, and reject a byte
 * holding more than one mode.
 */
using System;
namespace DataProvider {
  /// <summary>
  /// Flags describing how null and empty values are read, updated and inserted.
  /// </summary>
  internal sealed class ConnectionModeFlags {
    /// <summary>
    /// Builds the two name tables and the two shared instances; NameLookup must be filled before
    /// ParseNull or ParseEmpty can resolve their defaults.
    /// </summary>
    static ConnectionModeFlags() { 
      NameLookup = new TypedHashtable<String, int>();
      IntegerLookup = new TypedHashtable<int, String>();
      AllNull = new ConnectionModeFlags(ExecuteModeReadAsNull | ExecuteModeUpdateToNull | ExecuteModeInsertAsNull);
      AllEmpty = new ConnectionModeFlags(ExecuteModeReadAsEmpty | ExecuteModeUpdateToEmpty | ExecuteModeInsertAsEmpty);
      NameLookup.Put("READASNULL", ExecuteModeReadAsNull);
      NameLookup.Put("READASEMPTY", ExecuteModeReadAsEmpty);
      NameLookup.Put("UPDATETONULL", ExecuteModeUpdateToNull);
      NameLookup.Put("UPDATETOEMPTY", ExecuteModeUpdateToEmpty);
      NameLookup.Put("IGNOREINUPDATE", ExecuteModeIgnoreInUpdate);
      NameLookup.Put("INSERTASNULL", ExecuteModeInsertAsNull);
      NameLookup.Put("INSERTASEMPTY", ExecuteModeInsertAsEmpty);
      NameLookup.Put("IGNOREININSERT", ExecuteModeIgnoreInInsert);
      IntegerLookup.Put(ExecuteModeReadAsNull, "READASNULL");
      IntegerLookup.Put(ExecuteModeReadAsEmpty, "READASEMPTY");
      IntegerLookup.Put(ExecuteModeUpdateToNull, "UPDATETONULL");
      IntegerLookup.Put(ExecuteModeUpdateToEmpty, "UPDATETOEMPTY");
      IntegerLookup.Put(ExecuteModeIgnoreInUpdate, "IGNOREINUPDATE");
      IntegerLookup.Put(ExecuteModeInsertAsNull, "INSERTASNULL");
      IntegerLookup.Put(ExecuteModeInsertAsEmpty, "INSERTASEMPTY");
      IntegerLookup.Put(ExecuteModeIgnoreInInsert, "IGNOREININSERT");
    }

    ConnectionModeFlags(int @params) : base() {
      Flags = @params;
    }
    
    /// <summary>
    /// Converts the given execution modes string into an instance; missing modes default to empty.
    /// </summary>
    /// <param name="modesString">				comma-delimited list of execution mode strings
    /// </param>
    public static ConnectionModeFlags ParseEmpty(String modesString) {
      // Null or empty input yields the shared AllEmpty object rather than a new one, so its Flags
      // field is the same for every such caller.
      if (modesString == null || modesString.Length == 0) {
        return AllEmpty;
      }

      return ParseModes(modesString, new int[]{NameLookup.Get("READASEMPTY"), NameLookup.Get("UPDATETOEMPTY"), NameLookup.Get("INSERTASEMPTY")});
    }
    
    /// <summary>
    /// Converts the given execution modes string into an instance; missing modes default to null.
    /// </summary>
    /// <param name="modesString">				comma-delimited list of execution mode strings
    /// </param>
    public static ConnectionModeFlags ParseNull(String modesString) {
      if (modesString == null || modesString.Length == 0) {
        return AllNull;
      }

      return ParseModes(modesString, new int[]{NameLookup.Get("READASNULL"), NameLookup.Get("UPDATETONULL"), NameLookup.Get("INSERTASNULL")});
    }
    
    /// <summary>
    /// defaultedModes holds the read, update and insert defaults in that order. Given
    /// "UpdateToNull" through ParseEmpty, the update byte is 1 and is kept, while read and insert
    /// get ReadAsEmpty and InsertAsEmpty. "UpdateToNull,IgnoreInUpdate" gives an update byte of 1|4
    /// = 5, which has two bits set, so it throws.
    /// </summary>
    private static ConnectionModeFlags ParseModes(String modesString, int[] defaultedModes) {
      ConnectionModeFlags modes = new ConnectionModeFlags(0);
      
      modes.ParseModes(modesString);
      
      int readModes = modes.GetReadExecutionModes();
      if (readModes == 0) {
        modes.Flags |= defaultedModes[0];
      }
      else if (CountSetBits(readModes) > 1) {
        throw ErrorFactory3.Create("ConnectionException", "Only one value can be specified. Possible values are ReadAsNull and ReadAsEmpty.", new object[0]);
      }

      int updateModes = modes.GetUpdateExecutionModes();
      if (updateModes == 0) {
        modes.Flags |= defaultedModes[1];
      }
      else if (CountSetBits(updateModes) > 1) {
        throw ErrorFactory3.Create("ConnectionException", "Only one value can be specified. Possible values are UpdateToNull, UpdateToEmpty, and IgnoreInUpdate.", new object[0]);
      }

      int insertModes = modes.GetInsertExecutionModes();
      if (insertModes == 0) {
        modes.Flags |= defaultedModes[2];
      }
      else if (CountSetBits(insertModes) > 1) {
        throw ErrorFactory3.Create("ConnectionException", "Only one value can be specified. Possible values are InsertAsNull, InsertAsEmpty, and IgnoreInInsert.", new object[0]);
      }

      return modes;
    }
    
    /// <summary>
    /// Each pass clears the lowest set bit, so the loop runs once per set bit: 5 becomes 4, then 0,
    /// giving 2.
    /// </summary>
    private static int CountSetBits(int n) {
      int c; // count of set bits in n
      for (c = 0; n != 0; c++)
          n &= n - 1;
      
      return c;
    }
    
    /// <summary>
    /// Each call ORs further modes into Flags. It does not clear earlier ones or check the
    /// one-mode-per-operation rule.
    /// </summary>
    public void ParseModes(String modesString) {
      String[] modeStrings = ValueHelper.Split(modesString, true, ',');
      foreach(String modeString in modeStrings) {
        ParseMode(modeString);
      }
    }
    
    /// <summary>
    /// The name is upper-cased before lookup, so matching ignores case. An unknown name throws a
    /// ConnectionException that quotes the text as given.
    /// </summary>
    void ParseMode(String modeString) {
      String upperString = modeString.ToUpper();
      if (!NameLookup.ContainsKey(upperString)) {
        throw ErrorFactory3.Create("ConnectionException", "Unknown mode encountered: [{0}]", new object[] { modeString });
      }
      
      Flags |= NameLookup.Get(upperString);
    }
    
    /// <summary>
    /// Returns the read execution mode bits.
    /// </summary>
    /// <returns></returns>
    private int GetReadExecutionModes()
    {
      return (Flags >> 16) & 255;
    }
    
    /// <summary>
    /// Returns the update execution mode bits.
    /// </summary>
    /// <returns></returns>
    private int GetUpdateExecutionModes() {
      return (Flags >> 8) & 255;
    }
    
    /// <summary>
    /// Returns the insert execution mode bits.
    /// </summary>
    /// <returns></returns>
    private int GetInsertExecutionModes() {
      return Flags & 255;
    }

    /// <summary>
    /// Each value falls in its operation's byte: 65536 and 131072 are bits 16 and 17, 256 to 1024
    /// are bits 8 to 10, and 1 to 4 are bits 0 to 2.
    /// </summary>
    const int ExecuteModeReadAsNull = 65536;
    const int ExecuteModeReadAsEmpty = 131072;
    const int ExecuteModeUpdateToNull = 256;
    const int ExecuteModeUpdateToEmpty = 512;
    const int ExecuteModeIgnoreInUpdate = 1024;
    const int ExecuteModeInsertAsNull = 1;
    const int ExecuteModeInsertAsEmpty = 2;
    const int ExecuteModeIgnoreInInsert = 4;

    public static readonly ConnectionModeFlags AllNull;
    public static readonly ConnectionModeFlags AllEmpty;
    static readonly TypedHashtable<String, int> NameLookup;
    static readonly TypedHashtable<int, String> IntegerLookup;
    internal int Flags;
  }
}
