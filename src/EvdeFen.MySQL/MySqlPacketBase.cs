/*
 * Parses the packet header common to all packets: a three-byte payload length, then a one-byte
 * sequence id.
 */
namespace DataProvider {
  internal class MySqlPacketBase {
    private int payloadLength = 0;
    private byte sequenceId = 0;

    /// <summary>
    /// The length is read before the sequence byte because that is their order in the header. The
    /// method always returns 0.
    /// </summary>
    public int ReadHeader(PacketReader buffer) {
      int result = 0;
      payloadLength = buffer.ReadUInt24();
      sequenceId = (byte)buffer.ReadByte();
      return result;
    }

    public MySqlPacketBase() { }
  }
}
