namespace DataProvider
{
	/// <summary>
	/// Query result response packet.
	/// </summary>
	internal class ResultPacket : MySqlPacketBase
	{
		/// <summary>
		/// Flag for NULL.
		/// </summary>
		private byte isNull;

		/// <summary>
		/// Stored packet as a string.
		/// </summary>
		private string value;

		/// <summary>
		/// Body size.
		/// </summary>
		private int length;

		/// <summary>
		/// Stored packet as a byte array.
		/// </summary>
		private byte[] buffer;

		/// <summary>
		/// The total number of the SQL statement params.
		/// </summary>
		private int paramCount;

		/// <summary>
		/// The current offset of stored buffer.
		/// </summary>
		private int currentOffset;

		/// <summary>
		/// The end offset of stored buffer.
		/// </summary>
		private int endOffset;


		/// <summary>
		/// Packet number, sequence.
		/// </summary>
		private int packetNumber;

		/// <summary>
		/// Field content.
		/// </summary>
		private string content;

		/// <summary>
		/// Initialize.
		/// </summary>
		/// <param name="isNull">True if NULL.</param>
		/// <param name="value">Value in buffer.</param>
		/// <param name="length">Body length.</param>
		/// <param name="buf">Stored packet.</param>
		/// <param name="paramCount">Parameters number.</param>
		/// <param name="curOff">Current offset.</param>
		/// <param name="endOff">End offset.</param>
		/// <param name="packetNo">Packet number.</param>
		/// <param name="content">Field content.</param>
		/// <returns>Execute result.</returns>
		public int Initialize(byte isNull, string value, int length, byte[] buf, int paramCount, int curOff, int endOff, int packetNo, string content)
		{
			this.isNull = isNull;
			this.length = length;
			currentOffset = curOff;
			endOffset = endOff;
			packetNumber = packetNo;
			this.paramCount = paramCount;
			buffer = buf;
			this.value = value;
			this.content = content;
			int result = 0;
			return result;
		}

		/// <summary>
		/// Get stored packet.
		/// </summary>
		/// <returns>Packet.</returns>
		public byte[] GetBuffer()
		{
			byte[] b;
			b = buffer;

			return b;
		}

		/// <summary>
		/// Get current offset.
		/// </summary>
		/// <returns>Offset.</returns>
		public int GetCount()
		{
			int current;
			current = currentOffset;

			return current;
		}

		/// <summary>
		/// Get end offset.
		/// </summary>
		/// <returns>Offset.</returns>
		public int GetCapacity()
		{
			int end;
			end = endOffset;

			return end;
		}

		/// <summary>
		/// Get field string value.
		/// </summary>
		/// <returns>Value.</returns>
		public string GetText()
		{
			string text;
			text = content;

			return text;
		}
	}
}
