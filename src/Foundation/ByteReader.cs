using System;

namespace DataProvider
{
	/// <summary>
	/// Abstract stream.
	/// </summary>
	internal abstract class ByteReader
	{
		/// <summary>
		/// Size of the scratch buffer.
		/// </summary>
		private readonly int bufferSize;

		/// <summary>
		/// Scratch buffer for short reads.
		/// </summary>
		private byte[] scratch;

		/// <summary>
		/// Constructor.
		/// </summary>
		protected ByteReader()
		{
			// Reads of up to this many bytes reuse the shared scratch array; longer reads get a
			// fresh array of the exact length.
			bufferSize = 128;
			scratch = new byte[bufferSize];
		}

		/// <summary>
		/// Remakrs current postion.
		/// </summary>
		public abstract void Mark();

		/// <summary>
		/// Restore the pervious remarkable position.
		/// </summary>
		public abstract void Reset();

		/// <summary>
		/// Jumps to the specified position.
		/// </summary>
		/// <param name="pos">The position.</param>
		public abstract void Seek(int pos);

		/// <summary>
		/// Gets the available bytes.
		/// </summary>
		/// <returns>Available bytes.</returns>
		public abstract int Remaining();

		/// <summary>
		/// Indicate whether more bytes available.
		/// </summary>
		/// <returns>True is more bytes available.</returns>
		public abstract bool HasNext();

		/// <summary>
		/// Skips the given number of bytes.
		/// </summary>
		/// <param name="step">The number of bytes.</param>
		public abstract void Skip(int step);

		/// <summary>
		/// The actual implementation of read bytes with specified parameters.
		/// </summary>
		/// <param name="buffer">The bytes buffer.</param>
		/// <param name="off">The offset.</param>
		/// <param name="len">The length.</param>
		/// <returns>Execute result.</returns>
		public abstract int ReadRaw(byte[] buffer, int off, int len);

		/// <summary>
		/// Read bytes and store them to the given buffer.
		/// </summary>
		/// <param name="buffer">The buffer.</param>
		/// <param name="length">The length.</param>
		public int ReadInto(byte[] buffer, int length)
		{
			int totalRead = ReadRaw(buffer, 0, length);
			return totalRead;
		}

		/// <summary>
		/// Increment the read index by 1 byte.
		/// </summary>
		/// <returns>The next bytes as unsigned integer.</returns>
		public virtual int ReadByte()
		{
			// ReadBlock may hand back the 128-byte scratch array, so only index 0 is used here;
			// the result is always 0 to 255.
			byte[] buffer = ReadBlock(1);
			int v = 255 & buffer[0];

			return v;
		}

		/// <summary>
		/// Reads the first 2 bytes as an unsigned integer.
		/// </summary>
		/// <returns>The unsigned integer.</returns>
		public int ReadUInt16()
		{
			byte[] b = ReadBlock(2);

			// Little-endian. Shifts bind tighter than the masks, so bytes {0x34, 0x12} give 0x1234
			// = 4660, in the range 0 to 65535.
			int v = 65280 & b[1] << 8 | 255 & b[0];

			return v;
		}

		/// <summary>
		/// Reads the first 3 bytes as an unsigned integer.
		/// </summary>
		/// <returns>The unsigned integer.</returns>
		public int ReadUInt24()
		{
			byte[] b = ReadBlock(3);

			// Little-endian, 0 to 16777215; bytes {0x01, 0x00, 0x01} give 65537.
			int v = 16711680 & b[2] << 16 | 65280 & b[1] << 8 | 255 & b[0];

			return v;
		}

		/// <summary>
		/// Reads the first 4-bytes as an unsigned integer.
		/// </summary>
		/// <returns>The unsigned integer.</returns>
		public int ReadUInt32()
		{
			byte[] b = ReadBlock(4);

			// The top byte is masked as a long and cast back to int, so values of 2^31 and above
			// come out negative: {0, 0, 0, 0x80} gives int.MinValue.
			int v = (int)(4278190080L & b[3] << 24) | 16711680 & b[2] << 16 |
				65280 & b[1] << 8 | 255 & b[0];

			return v;
		}

		/// <summary>
		/// Reads the first 8-bytes as an unsigned integer.
		/// </summary>
		/// <returns>The unsigned integer.</returns>
		public long ReadUInt64()
		{
			byte[] b = ReadBlock(8);

			// Here lower holds bytes 4 to 7 in the high 32 bits and higher holds bytes 0 to 3;
			// together they form a little-endian 64-bit value.
			ulong lower = 18374686479671623680ul & (ulong)b[7] << 56 | 71776119061217280ul & (ulong)b[6] << 48 | 280375465082880ul &
				(ulong)b[5] << 40 | 1095216660480ul & (ulong)b[4] << 32;

			uint higher = 4278190080u & (uint)b[3] << 24 | 16711680u & (uint)b[2] << 16 | 65280u & (uint)b[1] << 8 |
				255u & b[0];

			// The cast keeps the bit pattern, so a last byte of 0x80 or more yields a negative
			// long.
			long v = (long)lower | 4294967295L & higher;

			return v;
		}

		/// <summary>
		/// Reads bytes by the specified length.
		/// </summary>
		/// <param name="len">The length.</param>
		/// <returns>The bytes.</returns>
		public byte[] ReadBuffer(int len)
		{
			byte[] buffer = new byte[len];
			ReadInto(buffer, len);

			byte[] rebuf = buffer;
			return rebuf;
		}

		/// <summary>
		/// Reads a string of the given length in bytes.
		/// </summary>
		/// <param name="length">The length in bytes.</param>
		/// <param name="charset">Charset.</param>
		/// <returns>String.</returns>
		public string ReadString(int length, System.Text.Encoding charset)
		{
			byte[] bytes = ReadBlock(length);
			// The length is passed on because a short read may return the longer scratch array.
			string result = DecodeString(bytes, 0, length, charset);
			return result;
		}

		/// <summary>
		/// Converts the bytes to string by the given charset.
		/// </summary>
		/// <param name="bytes">Bytes to be converted.</param>
		/// <param name="offset">Starting offset.</param>
		/// <param name="length">The length-1 is max offset.</param>
		/// <param name="charset">Charset.</param>
		/// <returns>String.</returns>
		/// <exception cref="IOException"> If the bytes cannot be converted by the specified charset.</exception>
		public static string DecodeString(byte[] bytes, int offset, int length, System.Text.Encoding charset)
		{
			string result;

			// A null array gives null. Any decoding failure, including one from a null charset, is
			// raised again as an IOException.
			if (bytes == null)
			{
				result = null;
			}
			else
			{
				try
				{
					result = charset.GetString(bytes, offset, length);
				}
				catch (System.Exception e)
				{
					throw new System.IO.IOException(ErrorText.h(e));
				}
			}

			return result;
		}

		/// <summary>
		/// Converts the given bytes into long number.
		/// </summary>
		/// <param name="b">Bytes.</param>
		/// <param name="off">Offset from beginning of the specified bytes.</param>
		/// <param name="len">Length of to-be-converted bytes from the offset.</param>
		/// <returns>The converted value as long.</returns>
		public static long ReadLittleEndian(byte[] b, int off, int len)
		{
			long v = 0L;
			int low = 0;

			do
			{
				// Each earlier byte is shifted up, so the first byte ends up most significant:
				// {0x01, 0x02} gives 258. The loop runs at least once, so a len of 0 still reads
				// b[off].
				v <<= 8;
				v |= 255 & b[off + low];

				low++;
			} while ((len = len - 1) > 0);

			long result = v;
			return result;
		}



		/// <summary>
		/// Reads 8 bytes at the given offset as an unsigned integer.
		/// </summary>
		/// <param name="b">Bytes.</param>
		/// <param name="off">Offset.</param>
		/// <returns>The unsigned integer.</returns>
		public static long ReadUInt64At(byte[] b, int off)
		{
			// Same layout as ReadUInt64, starting at off; b must hold at least off + 8 bytes.
			ulong lower = 18374686479671623680ul & (ulong)b[off + 7] << 56 | 71776119061217280ul & (ulong)b[off + 6] << 48 |
				280375465082880ul & (ulong)b[off + 5] << 40 | 1095216660480ul & (ulong)b[off + 4] << 32;

			uint higher = 4278190080u & (uint)b[off + 3] << 24 | 16711680u & (uint)b[off + 2] << 16 | 65280u & (uint)b[off + 1] << 8 |
				255u & b[off];

			long v = (long)lower | 4294967295L & higher;

			return v;
		}

		/// <summary>
		/// Reads a block of bytes, using the scratch buffer for short reads.
		/// </summary>
		/// <param name="length">The length.</param>
		/// <returns>The bytes.</returns>
		protected byte[] ReadBlock(int length)
		{
			byte[] result;
			// Short reads return the shared scratch array, which is longer than length and is
			// overwritten by the next short read. Callers must use its first length bytes before
			// reading again.
			if (length <= bufferSize)
			{
				ReadInto(scratch, length);
				result = scratch;
			}
			else
			{
				result = this.ReadBuffer(length);
			}

			return result;
		}
	}
}
