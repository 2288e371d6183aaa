/*
 * Builds and reads frame type 6, whose payload is just the opaque data bytes. SetAck sets flag 1
 * on top of any existing flags.
 */
namespace DataProvider
{
	internal sealed class PingFrame : Frame
	{
		public void SetOpaqueData(byte[] value)
		{
			this.opaqueData = value;
		}
		public byte[] GetOpaqueData()
		{
			byte[] result = this.opaqueData;
			return result;
		}
		public bool GetLength()
		{
			bool result = (this.GetFlags() & 1) == 1;
			return result;
		}
		public void SetAck()
		{
			base.SetFlags(this.GetFlags() | 1);
		}
		public override byte[] Serialize()
		{
			FrameBuffer buffer = new FrameBuffer();
			buffer.i(this.opaqueData);
			base.SetType(6);
			base.SetPayload(buffer.ToArray());
			byte[] result = base.Serialize();
			return result;
		}
		public override void Parse(byte[] data)
		{
			base.Parse(data);
			FrameBuffer buffer = new FrameBuffer(base.GetPayload());
			this.opaqueData = buffer.i();
		}
		private byte[] opaqueData = null;
	}
}
