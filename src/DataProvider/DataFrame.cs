/*
 * Builds and reads frame type 0, whose payload is a byte array with optional padding. When
 * padLength is positive, flag 8 is set and the payload is a pad-length byte, the data, then that
 * many zero bytes. Parse reverses this only when flag 8 is present.
 */
namespace DataProvider
{
	internal sealed class DataFrame : Frame
	{
		public void SetData(byte[] source, int offset, int count)
		{
			this.data = new byte[count];
			ArrayUtil.s(source, offset, this.data, 0, count);
		}
		public int GetPadLength()
		{
			int result = this.padLength;
			return result;
		}
		public byte[] GetData()
		{
			byte[] result = this.data;
			return result;
		}
		public bool GetFlags()
		{
			bool result = (base.GetFlags() & 1) == 1;
			return result;
		}
		public void SetEndStream()
		{
			base.SetFlags(base.GetFlags() | 1);
		}
		public override byte[] Serialize()
		{
			FrameBuffer buffer = new FrameBuffer();
			if (this.padLength > 0)
			{
				buffer.R((byte)this.padLength);
				base.SetFlags(base.GetFlags() | 8);
			}
			buffer.i(this.data);
			if (this.padLength > 0)
			{
				buffer.i(new byte[this.padLength]);
			}
			base.SetType(0);
			base.SetPayload(buffer.ToArray());
			byte[] result = base.Serialize();
			return result;
		}
		public override void Parse(byte[] frameData)
		{
			base.Parse(frameData);
			FrameBuffer buffer = new FrameBuffer(base.GetPayload());
			int dataLength = base.GetLength();
			if ((base.GetFlags() & 8) == 8)
			{
				this.padLength = buffer.h();
				// Example: frame length 10 with padLength 3 leaves 10 - 1 - 3 = 6 data bytes,
				// where the 1 is the pad-length byte itself.
				dataLength = dataLength - 1 - this.padLength;
				// A pad length at least as large as the whole frame length is rejected, e.g.
				// padLength 10 on a 10-byte frame.
				if (this.GetPadLength() >= base.GetLength())
				{
					throw new ExceptionText(1, "PROTOCOL_ERROR: Receive Data Frame with PadLength " + this.GetPadLength() + " more than dataLen " + dataLength + ".");
				}
			}
			this.data = buffer.ReadBytes(dataLength);
		}
		private int padLength = 0;
		private byte[] data = null;
	}
}
