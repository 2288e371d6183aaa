namespace DataProvider
{
	/// <summary>
	/// Packet without a body.
	/// </summary>
	internal class EmptyPacket : MySqlPacketBase
	{
	}
}
