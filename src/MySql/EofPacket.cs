namespace DataProvider
{
	/// <summary>
	/// The EOF packet.
	/// </summary>
	internal class EofPacket : MySqlPacketBase
	{
		/// <summary>
		/// Packet number, sequence.
		/// </summary>
		private short packetNumber;

		/// <summary>
		/// Length.
		/// </summary>
		private int length;

		/// <summary>
		/// Warnings.
		/// </summary>
		private short warnings;

		/// <summary>
		/// Status flags.
		/// </summary>
		private short statusFlags;

		/// <summary>
		/// Status.
		/// </summary>
		private short status;

		/// <summary>
		/// Initialize.
		/// </summary>
		/// <param name="packetNo">Packet number, sequence.</param>
		/// <param name="len">Length.</param>
		/// <param name="warningCount">Warnings.</param>
		/// <param name="flags">Status flags.</param>
		/// <param name="serverStatus">Status.</param>
		public EofPacket(short packetNo, int len, short warningCount, short flags, short serverStatus)
		{
			packetNumber = packetNo;
			length = len;
			warnings = warningCount;
			statusFlags = flags;
			status = serverStatus;
		}

		/// <summary>
		/// Gets the length.
		/// </summary>
		/// <returns>Length.</returns>
		public int GetLength()
		{
			int result;
			result = length;

			return result;
		}

		/// <summary>
		/// Gets the status flags.
		/// </summary>
		/// <returns>Flags.</returns>
		public short GetStatusFlags()
		{
			short flags;
			flags = statusFlags;

			return flags;
		}

		/// <summary>
		/// Gets the warning number.
		/// </summary>
		/// <returns>Number.</returns>
		public short GetWarnings()
		{
			short result;
			result = warnings;

			return result;
		}
	}
}
