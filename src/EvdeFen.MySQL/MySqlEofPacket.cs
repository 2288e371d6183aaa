/*
 * Stores an EOF packet's warning count and server status. SetCounts writes both values and returns
 * 0, and GetServerStatus reads the status back.
 */
namespace DataProvider {
  internal class MySqlEofPacket : MySqlPacketBase {
    public static int EofMarker = 254;
    private short warningCount = 0;
    private short serverStatus = 0;

    public int SetCounts(short warnings, short status) {
      warningCount = warnings;
      serverStatus = status;
      int result = 0;
      return result;
    }

    public short GetServerStatus() {
      return serverStatus;
    }
  }
}
