/*
 * Builds and reads frame type 4 as a list of id and value pairs for six settings, with ids 1
 * through 6 in field order. Each field starts at -1, meaning unset. Serialize writes only fields
 * other than -1, and Parse overwrites only the fields whose ids appear, so absent settings stay
 * -1. SetAck adds flag 1.
 */
namespace DataProvider
{
	internal sealed class SettingsFrame : Frame
	{
		public int GetHeaderTableSize()
		{
			int result = this.headerTableSize;
			return result;
		}
		public int GetEnablePush()
		{
			int result = this.enablePush;
			return result;
		}
		public int GetMaxConcurrentStreams()
		{
			int result = this.maxConcurrentStreams;
			return result;
		}
		public int GetInitialWindowSize()
		{
			int result = this.initialWindowSize;
			return result;
		}
		public int GetMaxFrameSize()
		{
			int result = this.maxFrameSize;
			return result;
		}
		public int GetMaxHeaderListSize()
		{
			int result = this.maxHeaderListSize;
			return result;
		}
		public void SetHeaderTableSize(int value)
		{
			this.headerTableSize = value;
		}
		public void SetEnablePush(int value)
		{
			this.enablePush = value;
		}
		public void SetMaxConcurrentStreams(int value)
		{
			this.maxConcurrentStreams = value;
		}
		public void SetInitialWindowSize(int value)
		{
			this.initialWindowSize = value;
		}
		public void SetMaxFrameSize(int value)
		{
			this.maxFrameSize = value;
		}
		public void SetStreamId(int value)
		{
			this.maxHeaderListSize = value;
		}
		public bool GetStreamId()
		{
			bool result = (this.GetFlags() & 1) == 1;
			return result;
		}
		public void SetAck()
		{
			this.SetFlags(this.GetFlags() | 1);
		}
		public override byte[] Serialize()
		{
			FrameBuffer buffer = new FrameBuffer();
			// Example: with only initialWindowSize and maxFrameSize set, the payload holds pairs 4
			// and 5 in that fixed order, whatever order the setters were called in.
			if (this.headerTableSize != -1)
			{
				buffer.q(1);
				buffer.a(this.headerTableSize);
			}
			if (this.enablePush != -1)
			{
				buffer.q(2);
				buffer.a(this.enablePush);
			}
			if (this.maxConcurrentStreams != -1)
			{
				buffer.q(3);
				buffer.a(this.maxConcurrentStreams);
			}
			if (this.initialWindowSize != -1)
			{
				buffer.q(4);
				buffer.a(this.initialWindowSize);
			}
			if (this.maxFrameSize != -1)
			{
				buffer.q(5);
				buffer.a(this.maxFrameSize);
			}
			if (this.maxHeaderListSize != -1)
			{
				buffer.q(6);
				buffer.a(this.maxHeaderListSize);
			}
			base.SetType(4);
			base.SetPayload(buffer.ToArray());
			byte[] result = base.Serialize();
			return result;
		}
		public override void Parse(byte[] data)
		{
			base.Parse(data);
			FrameBuffer buffer = new FrameBuffer(base.GetPayload());
			// Entries are read until Remaining() reaches zero, and a repeated id overwrites the
			// earlier value.
			while (buffer.Remaining() > 0)
			{
				int id = buffer.R();
				switch (id)
				{
					case 1:
						this.headerTableSize = buffer.F();
						break;
					case 2:
						this.enablePush = buffer.F();
						break;
					case 3:
						this.maxConcurrentStreams = buffer.F();
						break;
					case 4:
						this.initialWindowSize = buffer.F();
						break;
					case 5:
						this.maxFrameSize = buffer.F();
						break;
					case 6:
						this.maxHeaderListSize = buffer.F();
						break;
					// An unknown id still has its value read, which keeps the following entries
					// aligned.
					default:
						buffer.F();
						break;
				}
			}
		}
		/// <summary>
		/// A setting left at or set to -1 is omitted from the serialized payload.
		/// </summary>
		private int headerTableSize = -1;
		private int enablePush = -1;
		private int maxConcurrentStreams = -1;
		private int initialWindowSize = -1;
		private int maxFrameSize = -1;
		private int maxHeaderListSize = -1;
	}
}
