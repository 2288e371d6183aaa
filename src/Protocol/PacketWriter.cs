using System.IO;
using System;

namespace DataProvider
{
	/// <summary>
	/// The data output stream.
	/// </summary>
	internal class PacketWriter
	{
		/// <summary>
		/// Buffer output stream.
		/// </summary>
		private ByteBuffer buffer;

		/// <summary>
		/// Constructor.
		/// </summary>
		public PacketWriter()
		{
			buffer = new ByteBuffer();
		}

		/// <summary>
		/// Writes the specified long as a length encoded integer.
		/// </summary>
		/// <param name="value">The long value.</param>
		public void WriteLengthEncodedInteger(long value)
		{
			// Negative values have no length-encoded form and are rejected before any byte is
			// written.
			if (value < 0)
			{
				ThrowWriteError();
			}

			// 251 to 255 are marker bytes, so only 0 to 250 fit in one byte. 300 is written as
			// 252, 0x2C, 0x01.
			if (value < 251)
			{
				WriteByte((int)value);
			}
			else if (value < 65535)
			{
				WriteByte(252);
				WriteUInt16((int)value);
			}
			else if (value < 16777215)
			{
				// 65535 itself lands here, because the 2-byte branch stops one short of it.
				WriteByte(253);
				WriteUInt24((int)value);
			}
			else
			{
				// 254 is followed by all 8 bytes of the value, low byte first.
				WriteByte(254);
				WriteUInt64(value);
			}
		}

		/// <summary>
		/// Write a string with '\0'.
		/// </summary>
		/// <param name="str">The string.</param>
		/// <param name="enc">The character set encoding.</param>
		public void WriteNullTerminatedString(string str, MySqlTableInfo enc)
		{
			// The terminator is encoded with the same charset, so its byte width follows the
			// charset.
			WriteString(str + "\0", enc);
		}

		/// <summary>
		/// Writes a string.
		/// </summary>
		/// <param name="str">The string.</param>
		/// <param name="enc">The encoding.</param>
		public void WriteString(string str, MySqlTableInfo enc)
		{
			// Without table info, ISO-8859-1 is used; otherwise the charset name comes from
			// enc.GetDatabaseName().
			string encording = enc == null ? "iso-8859-1" : enc.GetDatabaseName();

			try
			{
				byte[] bytes = TextEncoding.GetBytes2(str, encording);
				if (bytes == null)
				{
					// The IOException raised here is caught below and raised again with the same
					// message.
					ThrowWriteError();
				}

				WriteBytes(bytes);
			}
			catch (System.Exception e1)
			{
				ThrowWriteError(e1);
			}
		}

		/// <summary>
		/// Writes the 1-byte unsigned integer.
		/// </summary>
		/// <param name="value">The unsigend integer.</param>
		public void WriteByte(int value)
		{
			byte[] bytes = new byte[1];
			bytes[0] = (byte)(255 & value);

			WriteBytes(bytes);
		}

		/// <summary>
		/// Writes the 2-byte unsigned integer.
		/// </summary>
		/// <param name="value">The unsigend integer.</param>
		public void WriteUInt16(int value)
		{
			byte[] bytes = new byte[2];
			// Little-endian, low byte first. Bits above 16 are dropped, so 0x1234 gives 0x34,
			// 0x12.
			bytes[0] = (byte)(255 & value);
			bytes[1] = (byte)(255 & value >> 8);

			WriteBytes(bytes);
		}

		/// <summary>
		/// Writes the 3-byte unsigned integer.
		/// </summary>
		/// <param name="value">The unsigend integer.</param>
		public void WriteUInt24(int value)
		{
			byte[] bytes = new byte[3];
			bytes[0] = (byte)(255 & value);
			bytes[1] = (byte)(255 & value >> 8);
			bytes[2] = (byte)(255 & value >> 16);

			WriteBytes(bytes);
		}

		/// <summary>
		/// Writes the 4-byte unsigned integer.
		/// </summary>
		/// <param name="value">The unsigend integer.</param>
		public void WriteUInt32(int value)
		{
			byte[] bytes = new byte[4];
			bytes[0] = (byte)(255 & value);
			bytes[1] = (byte)(255 & value >> 8);
			bytes[2] = (byte)(255 & value >> 16);
			bytes[3] = (byte)(255 & value >> 24);

			WriteBytes(bytes);
		}

		/// <summary>
		/// Writes the long as 8-byte unsigned integer.
		/// </summary>
		/// <param name="value">The unsigend integer.</param>
		public void WriteUInt64(long value)
		{
			byte[] bytes = new byte[8];
			bytes[0] = (byte)(255L & value);
			bytes[1] = (byte)(255L & value >> 8);
			bytes[2] = (byte)(255L & value >> 16);
			bytes[3] = (byte)(255L & value >> 24);
			bytes[4] = (byte)(255L & value >> 32);
			bytes[5] = (byte)(255L & value >> 40);
			bytes[6] = (byte)(255L & value >> 48);
			bytes[7] = (byte)(255L & value >> 56);

			WriteBytes(bytes);
		}

		/// <summary>
		/// Writes the specified bytes.
		/// </summary>
		/// <param name="bytes">Byte buffer.</param>
		/// <exception cref="IOException"> If any I/O exception happens.</exception>
		public virtual void WriteBytes(byte[] bytes)
		{
			try
			{
				buffer.Write(bytes);
			}
			catch (System.IO.IOException e)
			{
				// Only IOException is converted; other exceptions from the buffer pass through
				// unchanged.
				ThrowWriteError(e);
			}
		}

		/// <summary>
		/// Creates the MySQL packet with the packet number as the last header byte.
		/// </summary>
		/// <param name="packetNumber">The packet number that starts with 0.</param>
		/// <returns>The MySQL packet.</returns>
		public virtual byte[] BuildCompressedPacket(byte packetNumber)
		{
			int length = (int)buffer.GetLength();
			byte[] header = new byte[4];

			// The header is a 3-byte little-endian body length followed by the sequence number.
			// Bodies of 2^24 bytes or more keep only the low 24 bits. A 300-byte body gives 0x2C,
			// 0x01, 0x00, packetNumber.
			header[0] = (byte)(255 & length);
			header[1] = (byte)(255 & length >> 8);
			header[2] = (byte)(255 & length >> 16);
			header[3] = packetNumber;

			ByteBuffer buf = new ByteBuffer();

			try
			{
				buf.Write(header);
				// The writer's own buffer is left as it is, so calling this again emits the same
				// body.
				buf.Write(buffer.ToArray());
			}
			catch (System.IO.IOException)
			{
			}

			byte[] result = buf.ToArray();
			return result;
		}

		/// <summary>
		/// Gets the written bytes.
		/// </summary>
		/// <returns>Bytes.</returns>
		public byte[] GetBytes()
		{
			byte[] bytes = buffer.ToArray();
			return bytes;
		}

		/// <summary>
		/// Occurs a IO exception.
		/// </summary>
		private void ThrowWriteError()
		{
			ThrowWriteError(null);
		}

		/// <summary>
		/// Occurs a IO exception.
		/// </summary>
		/// <param name="e">The exception.</param>
		private void ThrowWriteError(System.Exception e)
		{
			// Only the message of e is carried over. Without e, the text comes from the resource
			// table entry for the key below.
			if (e != null)
			{
				string f = "";
				f = e.Message;
				throw new System.IO.IOException(f);
			}
			else
			{
				throw new System.IO.IOException(ResourceMessages.GetMessage("Cannot write bytes to the stream."));
			}
		}
	}
}
