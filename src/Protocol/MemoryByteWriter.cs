using System;

namespace DataProvider
{
	/// <summary>
	/// Byte writer backed by a memory buffer.
	/// </summary>
	internal class MemoryByteWriter : ByteWriter
	{
		/// <summary>
		/// Buffer output stream.
		/// </summary>
		private ByteBuffer buffer;

		/// <summary>
		/// Constructor.
		/// </summary>
		public MemoryByteWriter()
		{
			buffer = new ByteBuffer();
		}

		/// <summary>
		/// Writes the specified bytes.
		/// </summary>
		/// <param name="b">Byte buffer.</param>
		/// <param name="offset">Offset.</param>
		/// <param name="length">Length.</param>
		public override void WriteRange(byte[] b, int offset, int length)
		{
			try
			{
				// Any exception from the buffer, not only I/O errors, is handed to
				// ThrowWriteError.
				buffer.n(b, offset, length);
			}
			catch (System.Exception e)
			{
				ThrowWriteError(e);
			}
		}

		/// <summary>
		/// Gets the number of written bytes.
		/// </summary>
		/// <returns>Length.</returns>
		public override int GetLength()
		{
			int height = (int)buffer.GetLength();
			return height;
		}

		/// <summary>
		/// Gets the written bytes.
		/// </summary>
		/// <returns>Bytes.</returns>
		public override byte[] ToArray()
		{
			byte[] bytes = buffer.ToArray();
			return bytes;
		}

		/// <summary>
		/// Clears the written bytes.
		/// </summary>
		public override void Clear()
		{
			buffer.h();
		}
	}
}
