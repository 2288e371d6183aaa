/*
 * Builds and reads frame type 7, whose payload is the last stream id, an error code and optional
 * debug data, in that order; debug data is written only when set.
 */
namespace DataProvider
{
	internal sealed class GoAwayFrame : Frame
	{
		public override byte[] Serialize()
		{
			FrameBuffer buffer = new FrameBuffer();
			buffer.a(this.lastStreamId);
			buffer.a(this.errorCode);
			if (this.debugData != null)
			{
				buffer.i(this.debugData);
			}
			base.SetType(7);
			base.SetPayload(buffer.ToArray());
			byte[] result = base.Serialize();
			return result;
		}
		public override void Parse(byte[] data)
		{
			base.Parse(data);
			FrameBuffer buffer = new FrameBuffer(base.GetPayload());
			this.lastStreamId = buffer.F();
			this.errorCode = buffer.F();
			// Debug data is read only when bytes remain after the two ids, so otherwise it stays
			// null.
			if (buffer.Remaining() > 0)
			{
				this.debugData = buffer.i();
			}
		}
		private int lastStreamId = 0;
		private int errorCode = 0;
		private byte[] debugData = null;
	}
}
