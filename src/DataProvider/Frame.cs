/*
 * Is the base for every frame type here. A subclass builds its payload, calls SetType and
 * SetPayload, then calls base Serialize; on input it calls base Parse first and rereads
 * GetPayload. Serialize writes type, flags, stream id and payload, then supplies the payload
 * length once the payload is in place. Parse fills length, type, flags and stream id in that
 * order, then takes length bytes as the payload.
 */
namespace DataProvider
{
	internal class Frame
	{
		public int GetLength()
		{
			int result = this.length;
			return result;
		}
		public int GetFlags()
		{
			int result = this.flags;
			return result;
		}
		public int GetStreamId()
		{
			int result = this.streamId;
			return result;
		}
		public byte[] GetPayload()
		{
			byte[] result = this.payload;
			return result;
		}
		public void SetType(int value)
		{
			this.type = value;
		}
		public void SetFlags(int value)
		{
			this.flags = value;
		}
		public void SetStreamId(int value)
		{
			this.streamId = value;
		}
		public void SetPayload(byte[] value)
		{
			this.payload = value;
		}
		public virtual byte[] Serialize()
		{
			FrameBuffer buffer = new FrameBuffer();
			buffer.T(0);
			buffer.R((byte)this.type);
			buffer.R((byte)this.flags);
			buffer.a(this.streamId);
			if (this.payload != null)
			{
				buffer.i(this.payload);
			}
			// A null payload is written with length 0 and no payload bytes.
			buffer.B(0, (this.payload == null) ? 0 : this.payload.Length);
			byte[] result = buffer.ToArray();
			return result;
		}
		public virtual void Parse(byte[] data)
		{
			FrameBuffer buffer = new FrameBuffer(data);
			this.length = buffer.q();
			this.type = buffer.h();
			this.flags = buffer.h();
			this.streamId = buffer.F();
			this.payload = buffer.ReadBytes(this.length);
		}
		private int length = 0;
		private int type = 0;
		private int flags = 0;
		private int streamId = 0;
		private byte[] payload = null;
	}
}
