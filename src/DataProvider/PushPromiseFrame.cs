/*
 * Builds and reads frame type 5: an optional pad-length byte, the promised stream id, the header
 * block, then zero padding when padLength is positive. Parse keeps the raw block, so Serialize
 * resends it as is instead of reencoding the headers.
 */
namespace DataProvider
{
	internal sealed class PushPromiseFrame : Frame
	{
		public HeaderList GetHeaders()
		{
			HeaderList result = this.headers;
			return result;
		}
		public bool IsEndHeaders()
		{
			bool result = (this.GetFlags() & 4) == 4;
			return result;
		}
		public override byte[] Serialize()
		{
			FrameBuffer buffer = new FrameBuffer();
			if (this.padLength > 0)
			{
				buffer.h(this.padLength);
				this.SetFlags(this.GetFlags() | 8);
			}
			buffer.a(this.promisedStreamId);
			buffer.i(this.headerBlock ?? HeadersFrame.EncodeHeaders(this.headers, true));
			if (this.padLength > 0)
			{
				buffer.i(new byte[this.padLength]);
			}
			this.SetType(5);
			this.SetPayload(buffer.ToArray());
			byte[] result = base.Serialize();
			return result;
		}
		public override void Parse(byte[] data)
		{
			base.Parse(data);
			FrameBuffer buffer = new FrameBuffer(base.GetPayload());
			int dataLength = this.GetLength();
			if ((this.GetFlags() & 8) == 8)
			{
				this.padLength = buffer.h();
				dataLength = dataLength - 1 - this.padLength;
			}
			this.promisedStreamId = buffer.F();
			// Example: length 30 with flag 8 and padLength 5 leaves 30 - 1 - 5 = 24 bytes; 4 of
			// them hold the promised stream id, so the block is 20 bytes.
			this.headerBlock = buffer.ReadBytes(dataLength - 4);
			this.headers = HeadersFrame.DecodeHeaderBlock(this.headerBlock, 0, this.headerBlock.Length);
		}
		private int padLength = 0;
		private int promisedStreamId = 0;
		private byte[] headerBlock = null;
		private HeaderList headers = new HeaderList();
	}
}
