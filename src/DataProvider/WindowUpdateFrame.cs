/*
 * Builds and reads frame type 8, whose payload is only the window size increment. The stream it
 * applies to comes from the base stream id, and the increment is zero if it was never set.
 */
namespace DataProvider
{
	internal sealed class WindowUpdateFrame : Frame
	{
		public void SetWindowSizeIncrement(int value)
		{
			this.windowSizeIncrement = value;
		}
		public int GetWindowSizeIncrement()
		{
			int result = this.windowSizeIncrement;
			return result;
		}
		public override byte[] Serialize()
		{
			FrameBuffer buffer = new FrameBuffer();
			buffer.a(this.windowSizeIncrement);
			base.SetType(8);
			base.SetPayload(buffer.ToArray());
			byte[] result = base.Serialize();
			return result;
		}
		public override void Parse(byte[] data)
		{
			base.Parse(data);
			FrameBuffer buffer = new FrameBuffer(base.GetPayload());
			this.windowSizeIncrement = buffer.F();
		}
		private int windowSizeIncrement = 0;
	}
}
