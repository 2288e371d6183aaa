/*
 * Builds and reads frame type 2, whose payload is the stream dependency followed by the weight.
 * Serialize casts weight to a byte, so values above 255 keep only their low 8 bits.
 */
namespace DataProvider
{
	internal sealed class PriorityFrame : Frame
	{
		public override byte[] Serialize()
		{
			FrameBuffer buffer = new FrameBuffer();
			buffer.a(this.streamDependency);
			buffer.R((byte)this.weight);
			base.SetType(2);
			base.SetPayload(buffer.ToArray());
			byte[] result = base.Serialize();
			return result;
		}
		public override void Parse(byte[] data)
		{
			base.Parse(data);
			FrameBuffer buffer = new FrameBuffer(base.GetPayload());
			this.streamDependency = buffer.F();
			this.weight = buffer.h();
		}
		private int streamDependency = 0;
		private int weight = 0;
	}
}
