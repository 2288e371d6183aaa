using System;

namespace DataProvider
{
	/// <summary>
	/// The input stream over a byte array.
	/// </summary>
	internal class MemoryByteReader : ByteReader
	{
		/// <summary>
		/// The bytes buffer as backbone.
		/// </summary>
		private byte[] buffer;

		/// <summary>
		/// Read offset.
		/// </summary>
		private int position;

		/// <summary>
		/// Total length.
		/// </summary>
		private int length;

		/// <summary>
		/// Marked offset.
		/// </summary>
		private int mark;

		/// <summary>
		/// Byte buffer.
		/// </summary>
		private static byte[] Empty = new byte[0];

		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="buf">The buffer.</param>
		public MemoryByteReader(byte[] buf)
		{
			mark = -1;
			position = -1;

			if (buf != null)
			{
				buffer = buf;
				length = buf.Length;
			}
			else
			{
				buffer = Empty;
				length = 0;
			}
		}

		/// <summary>
		/// Remarks the current position.
		/// </summary>
		public override void Mark()
		{
			mark = this.position;
		}

		/// <summary>
		/// Resumes the remarked position.
		/// </summary>
		public override void Reset()
		{
			if (mark > -1)
			{
				this.position = mark;
			}

			mark = -1;
		}

		/// <summary>
		/// Jumps to the specified position.
		/// </summary>
		/// <param name="pos">The position.</param>
		public override void Seek(int pos)
		{
			this.position = pos - 1;
		}

		/// <summary>
		/// Gets the available bytes.
		/// </summary>
		/// <returns>Available bytes.</returns>
		public override int Remaining()
		{
			int available = length - (this.position + 1);
			return available;
		}

		/// <summary>
		/// Indicate whether more bytes available.
		/// </summary>
		/// <returns>True if more bytes available.</returns>
		public override bool HasNext()
		{
			bool result = this.position + 1 < length;
			return result;
		}

		/// <summary>
		/// Skip n bytes.
		/// </summary>
		/// <param name="step">The number of bytes to skip.</param>
		public override void Skip(int step)
		{
			this.position += step;
		}

		/// <summary>
		/// Read the next bytes.
		/// </summary>
		/// <returns>The next bytes as unsigned integer.</returns>
		public override int ReadByte()
		{
			int v = 255 & buffer[this.position = this.position + 1];
			return v;
		}

		/// <summary>
		/// Reads bytes and store them to the given buffer.
		/// </summary>
		/// <param name="target">The buffer.</param>
		/// <param name="off">The offset.</param>
		/// <param name="len">The length.</param>
		public override int ReadRaw(byte[] target, int off, int len)
		{
			SystemUtil.CopyArray(buffer, this.position + 1, target, off, len);
			this.position += len;
			int n = len;
			return n;
		}
	}
}
