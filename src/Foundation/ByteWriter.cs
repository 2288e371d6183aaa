using System.IO;
using System;
using System.Text;

namespace DataProvider
{
	/// <summary>
	/// Abstract byte output stream.
	/// </summary>
	internal abstract class ByteWriter
	{
		/// <summary>
		/// Writes a range of the given bytes.
		/// </summary>
		/// <param name="buffer">Byte buffer.</param>
		/// <param name="offset">Offset.</param>
		/// <param name="length">Length.</param>
		public abstract void WriteRange(byte[] buffer, int offset, int length);

		/// <summary>
		/// Gets the number of written bytes.
		/// </summary>
		/// <returns>Length.</returns>
		public abstract int GetLength();

		/// <summary>
		/// Gets the written bytes.
		/// </summary>
		/// <returns>Bytes.</returns>
		public abstract byte[] ToArray();

		/// <summary>
		/// Clears the written bytes.
		/// </summary>
		public abstract void Clear();

		/// <summary>
		/// Constructor.
		/// </summary>
		protected ByteWriter()
		{
		}

		/// <summary>
		/// Writes the 1-byte unsigned integer.
		/// </summary>
		/// <param name="v">The unsigend integer.</param>
		public void WriteByte(int v)
		{
			byte[] bytes = new byte[1];
			bytes[0] = (byte)(255 & v);

			WriteBytes(bytes);
		}

		/// <summary>
		/// Writes the 2-byte unsigned integer.
		/// </summary>
		/// <param name="v">The unsigend integer.</param>
		public void WriteUInt16(int v)
		{
			byte[] bytes = new byte[2];
			bytes[0] = (byte)(255 & v);
			bytes[1] = (byte)(255 & v >> 8);

			WriteBytes(bytes);
		}

		/// <summary>
		/// Writes the 3-byte unsigned integer.
		/// </summary>
		/// <param name="v">The unsigend integer.</param>
		public void WriteUInt24(int v)
		{
			byte[] bytes = new byte[3];
			bytes[0] = (byte)(255 & v);
			bytes[1] = (byte)(255 & v >> 8);
			bytes[2] = (byte)(255 & v >> 16);

			WriteBytes(bytes);
		}

		/// <summary>
		/// Writes the 4-byte unsigned integer.
		/// </summary>
		/// <param name="v">The unsigend integer.</param>
		public void WriteUInt32(int v)
		{
			byte[] bytes = new byte[4];
			bytes[0] = (byte)(255 & v);
			bytes[1] = (byte)(255 & v >> 8);
			bytes[2] = (byte)(255 & v >> 16);
			bytes[3] = (byte)(255 & v >> 24);

			WriteBytes(bytes);
		}

		/// <summary>
		/// Writes the long as 8-byte unsigned integer.
		/// </summary>
		/// <param name="v">The unsigend integer.</param>
		public void WriteUInt64(long v)
		{
			byte[] bytes = new byte[8];
			bytes[0] = (byte)(255L & v);
			bytes[1] = (byte)(255L & v >> 8);
			bytes[2] = (byte)(255L & v >> 16);
			bytes[3] = (byte)(255L & v >> 24);
			bytes[4] = (byte)(255L & v >> 32);
			bytes[5] = (byte)(255L & v >> 40);
			bytes[6] = (byte)(255L & v >> 48);
			bytes[7] = (byte)(255L & v >> 56);

			WriteBytes(bytes);
		}

		/// <summary>
		/// Writes the specified bytes.
		/// </summary>
		/// <param name="b">Byte buffer.</param>
		public void WriteBytes(byte[] b)
		{
			this.WriteRange(b, 0, b.Length);
		}

		/// <summary>
		/// Writes a string.
		/// </summary>
		/// <param name="v">The string.</param>
		/// <param name="enc">The encoding.</param>
		public void WriteString(string v, System.Text.Encoding enc)
		{
			byte[] bytes = GetStringBytes(v, enc);
			WriteBytes(bytes);
		}

		/// <summary>
		/// Writes a float point number.
		/// </summary>
		/// <param name="v">The number.</param>
		public void WriteFloat(float v)
		{
			WriteBytes(ReverseBytes(FloatToBytes(v)));
		}

		/// <summary>
		/// Writes a double point number.
		/// </summary>
		/// <param name="v">The number.</param>
		public void WriteDouble(double v)
		{
			WriteBytes(ReverseBytes(DoubleToBytes(v)));
		}

		/// <summary>
		/// Converts a float point number to its machine byte representation.
		/// </summary>
		/// <param name="v">The number.</param>
		/// <returns>Byte representaition.</returns>
		public static byte[] FloatToBytes(float v)
		{
			byte[] bytes = System.BitConverter.GetBytes((float)v);
			byte[] result = bytes;
			return result;
		}

		/// <summary>
		/// Converts a double point number to its machine byte representation.
		/// </summary>
		/// <param name="v">The number.</param>
		/// <returns>Byte representaition.</returns>
		public static byte[] DoubleToBytes(double v)
		{
			byte[] bytes = System.BitConverter.GetBytes((double)v);
			byte[] result = bytes;
			return result;
		}

		/// <summary>
		/// Converts a string to bytes enconded by the specified charset.
		/// </summary>
		/// <param name="s">The string.</param>
		/// <param name="charset">The charset.</param>
		/// <returns>Encoded bytes.</returns>
		/// <exception cref="IOException"> If the charset is not supported.</exception>
		public static byte[] GetStringBytes(string s, System.Text.Encoding charset)
		{
			byte[] result;

			if (s == null)
			{
				result = null;
			}
			else
			{
				try
				{
					result = charset.GetBytes(s);
				}
				catch (System.Exception e)
				{
					throw new System.IO.IOException(ErrorText.h(e));
				}
			}

			return result;
		}

		/// <summary>
		/// Occurs a IO exception.
		/// </summary>
		/// <param name="e">The exception.</param>
		protected void ThrowWriteError(System.Exception e)
		{
			if (e != null)
			{
				string errMsg = "";
				errMsg = e.Message;
				throw new System.IO.IOException(errMsg);
			}
			else
			{
				throw new System.IO.IOException("Cannot write bytes to the stream.");
			}
		}

		/// <summary>
		/// Returns the given bytes in reverse order.
		/// </summary>
		/// <param name="buf">The bytes.</param>
		/// <returns>Reversed bytes.</returns>
		public static byte[] ReverseBytes(byte[] buf)
		{
			byte[] result = new byte[buf.Length];

			int pos = buf.Length - 1;

			byte current;
			byte[] bytes = buf;
			int length = 0;

			for (length = 0; length < bytes.Length; ++length)
			{
				current = bytes[length];

				result[pos--] = current;
			}

			return result;
		}
	}
}
