/*
 * Builds and reads frame type 3, whose whole payload is the error code set by SetErrorCode or
 * filled by Parse. The stream it applies to comes from the base stream id.
 */
namespace DataProvider
{
	internal sealed class RstStreamFrame : Frame
	{
		public void SetErrorCode(int value)
		{
			this.errorCode = value;
		}
		public int GetErrorCode()
		{
			int result = this.errorCode;
			return result;
		}
		public override byte[] Serialize()
		{
			FrameBuffer buffer = new FrameBuffer();
			buffer.a(this.errorCode);
			base.SetType(3);
			base.SetPayload(buffer.ToArray());
			byte[] result = base.Serialize();
			return result;
		}
		public override void Parse(byte[] data)
		{
			base.Parse(data);
			FrameBuffer buffer = new FrameBuffer(base.GetPayload());
			this.errorCode = buffer.F();
		}
		private int errorCode = 0;
	}
}
