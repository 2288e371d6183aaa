using System.IO;
using System;
using System.Text;

namespace DataProvider
{
	/// <summary>
	/// The data input stream over a memory buffer. It reads one byte per time, or the bytes with specified length.
	/// </summary>
	internal class PacketReader
	{
	    
		/// <summary>
		/// The buffer input stream.
		/// </summary>
		private BufferReader stream;

		/// <summary>
		/// Constuctor.
		/// </summary>
		/// <param name="buffer">The input buffer.</param>
		public PacketReader(byte[] buffer)
		{
			// Memory buffer is used as backbone of this stream,
			// and we can access the original memory without copy.
			stream = new BufferReader(buffer);
		}

		/// <summary>
		/// Checks whether bytes remain in the buffer.
		/// </summary>
		/// <returns>True if bytes remain.</returns>
		public bool HasRemaining()
		{
			bool hasRemaining = stream.kb() > 0;
			return hasRemaining;
		}

		/// <summary>
		/// Reads a length encoded integer.
		/// </summary>
		/// <returns>The value as MySQL packet in long.</returns>
		public long ReadLengthEncodedInteger()
		{
			int first = ReadByte();
			long result;

			if (first <= 251)
			{
				result = first;
			}
			else if (first == 252)
			{
				result = ReadUInt16();
			}
			else if (first == 253)
			{
				result = ReadUInt24();
			}
			else if (first == 254)
			{
				result = this.ReadUInt64();
			}
			else
			{
				ThrowReadError();
				result = 0L;
			}

			return result;
		}

		/// <summary>
		/// Reads string from the current packet body with specified length and character set encoding.
		/// </summary>
		/// <param name="enc">The encoding.</param>
		/// <param name="len">The length in bytes.</param>
		/// <returns>String.</returns>
		public string ReadFixedString(MySqlTableInfo enc, int len)
		{
			byte[] bytes = ReadBytes(len);
			string result;

			System.Text.Encoding e;

			try
			{
				e = enc.GetEncoding();
				result = e.GetString(bytes);
			}
			catch (System.Exception e1)
			{
				ThrowReadError(e1);
				result = null;
			}

			return result;
		}

		/// <summary>
		/// Reads body from the current packet transfered to the string.
		/// </summary>
		/// <param name="enc">The encoding.</param>
		/// <returns>String.</returns>
		public string ReadRestAsString(MySqlTableInfo enc)
		{
			byte[] theBody = ReadRemaining();

			string result;

			try
			{
				result = TextEncoding.GetString2(theBody, enc.GetDatabaseName());
			}
			catch (System.Exception e1)
			{
				ThrowReadError(e1);
				result = null;
			}

			return result;
		}

		/// <summary>
		/// Reads string from the current packet body with specified type.
		/// </summary>
		/// <param name="enc">The encoding.</param>
		/// <returns>String.</returns>
		public string ReadLengthEncodedString(MySqlTableInfo enc)
		{
			string result = this.ReadStringValue(enc, true);
			return result;
		}

		/// <summary>
		/// Reads a string terminated by 0 byte.
		/// </summary>
		/// <param name="enc">The encoding.</param>
		/// <param name="allowLenEncInt">True for allow length encolded integer.</param>
		/// <returns>String.</returns>
		public string ReadStringValue(MySqlTableInfo enc, bool allowLenEncInt)
		{
			string reStr;

			string strEnc = enc == null ? "iso-8859-1" : enc.GetDatabaseName();
			ByteBuffer buf = new ByteBuffer();
			int maxReadBytes = 1;

			try
			{
				maxReadBytes = TextEncoding.GetBytes2("\0", strEnc).Length;
			}
			catch (System.Exception e1)
			{
				ThrowReadError(e1);
			}

			while (allowLenEncInt || this.HasRemaining())
			{
				int b = ReadByte();

				if (b == 0)
				{
					bool isTerminator = true;

					for (int i = 1; i < maxReadBytes; i++)
					{
						int b2 = ReadByte();

						if (b2 != 0)
						{
							isTerminator = false;
							buf.Write(new byte[i]);
							b = b2;
							break;
						}
					}

					if (isTerminator)
					{
						break;
					}
				}

				buf.Write(new byte[] { (byte)b });
			}

			try
			{
				reStr = TextEncoding.GetString2(buf.ToArray(), strEnc);
			}
			catch (System.Exception e1)
			{
				ThrowReadError(e1);
				reStr = "";
			}

			return reStr;
		}

		/// <summary>
		/// Reads the next byte as an unsigned integer.
		/// </summary>
		/// <returns>Unsigned integer.</returns>
		public int ReadByte()
		{
			int firstByte = stream.kj();

			if (firstByte == -1)
			{
				ThrowReadError();
			}

			return firstByte;
		}

		/// <summary>
		/// Read a packet and transforms the first 2 bytes to 2-byte unsigned integer.
		/// </summary>
		/// <returns>Unsigned integer.</returns>
		public int ReadUInt16()
		{
			int first = ReadByte();
			int second = ReadByte();

			int result = second << 8 | first;

			return result;
		}

		/// <summary>
		/// Read a packet and transforms the first 3 bytes to 3-byte unsigned integer.
		/// </summary>
		/// <returns>Unsigned integer.</returns>
		public int ReadUInt24()
		{
			int first = ReadByte();
			int second = ReadByte();
			int third = ReadByte();

			int reVal = third << 16 | second << 8 | first;

			return reVal;
		}

		/// <summary>
		/// Read a packet and transforms the first 4-bytes to 4-byte unsigned integer.
		/// </summary>
		/// <returns>Unsigned integer.</returns>
		public int ReadUInt32()
		{
			int first = ReadByte();
			int second = ReadByte();
			int third = ReadByte();
			int fourth = ReadByte();

			int reVal = fourth << 24 | third << 16 | second << 8 | first;

			return reVal;
		}

		/// <summary>
		/// Read a packet and transforms the first 8-bytes to 8-byte unsigned integer.
		/// </summary>
		/// <returns>Unsigned integer.</returns>
		public long ReadUInt64()
		{
			long first = ReadByte();
			long second = ReadByte();
			long third = ReadByte();
			long fourth = ReadByte();
			long fifth = ReadByte();
			long sixth = ReadByte();
			long seventh = ReadByte();
			long eighth = ReadByte();

			long eVal = eighth << 56 | seventh << 48 | sixth << 40 | fifth << 32 | fourth << 24 | third << 16 | second
				<< 8 | first;

			return eVal;
		}

		/// <summary>
		/// Reads bytes with specified length.
		/// </summary>
		/// <param name="length">The length.</param>
		/// <returns>The bytes.</returns>
		public byte[] ReadBytes(int length)
		{
			byte[] b = new byte[length];
			stream.H(b, 0, length);
			byte[] result = b;
			return result;
		}

		/// <summary>
		/// Reads the rest of the packet.
		/// </summary>
		/// <returns>The body.</returns>
		public byte[] ReadRemaining()
		{
			byte[] theBody = ReadBytes(stream.kb());
			return theBody;
		}

		/// <summary>
		/// Occurs a IO exception.
		/// </summary>
		private void ThrowReadError()
		{
			ThrowReadError(null);
		}

		/// <summary>
		/// Occurs a IO exception.
		/// </summary>
		/// <param name="e">The exception.</param>
		private void ThrowReadError(System.Exception e)
		{
			if (e != null)
			{
				string msg = "";
				msg = e.Message;
				throw new System.IO.IOException(msg);
			}
			else
			{
				throw new System.IO.IOException(ResourceMessages.GetMessage("Cannot read bytes from the stream."));
			}
		}
	}
}
