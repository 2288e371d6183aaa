/*
 * Carries a header-block fragment as frame type 9. Serialize writes the block kept from Parse when
 * there is one, or else a fresh Huffman encoding of the header list. Parse keeps the raw block and
 * decodes it into headers.
 */
namespace DataProvider
{
	internal sealed class ContinuationFrame : Frame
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
			buffer.i(this.headerBlock ?? HeadersFrame.EncodeHeaders(this.headers, true));
			base.SetType(9);
			base.SetPayload(buffer.ToArray());
			byte[] result = base.Serialize();
			return result;
		}
		public override void Parse(byte[] data)
		{
			base.Parse(data);
			FrameBuffer buffer = new FrameBuffer(base.GetPayload());
			this.headerBlock = buffer.i();
			// The decode length is the frame length, so the whole payload is treated as header
			// block.
			this.headers = HeadersFrame.DecodeHeaderBlock(this.headerBlock, 0, this.GetLength());
		}
		private byte[] headerBlock = null;
		private HeaderList headers = new HeaderList();
	}
}
