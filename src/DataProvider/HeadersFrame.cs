using System;

namespace DataProvider
{
	internal sealed class HeadersFrame : Frame
	{
		public void SetUseHuffman(bool value)
		{
			this.useHuffman = value;
		}
		public HeaderList GetHeaders()
		{
			HeaderList result = this.headers;
			return result;
		}
		public bool IsEndStream()
		{
			bool result = (this.GetFlags() & 1) == 1;
			return result;
		}
		public bool IsEndHeaders()
		{
			bool result = (this.GetFlags() & 4) == 4;
			return result;
		}
		public bool HasPriority()
		{
			bool result = (this.GetFlags() & 32) == 32;
			return result;
		}
		public void SetEndStream()
		{
			this.SetFlags(this.GetFlags() | 1);
		}
		public void SetEndHeaders()
		{
			this.SetFlags(this.GetFlags() | 4);
		}
		public static bool IsConnectionHeader(string name)
		{
			for (int i = 0; i < HeadersFrame.connectionHeaders.Length; i++)
			{
				if (AsciiStrings.jE(name, HeadersFrame.connectionHeaders[i]))
				{
					return true;
				}
			}
			return false;
		}
		public override byte[] Serialize()
		{
			FrameBuffer buffer = new FrameBuffer();
			if (this.padLength > 0)
			{
				buffer.h(this.padLength);
				this.SetFlags(this.GetFlags() | 8);
			}
			if (this.HasPriority())
			{
				buffer.a(this.streamDependency);
				buffer.h(this.weight);
			}
			buffer.i(HeadersFrame.EncodeHeaders(this.useHuffman));
			if (this.padLength > 0)
			{
				buffer.i(new byte[this.padLength]);
			}
			this.SetType(1);
			this.SetPayload(buffer.U());
			byte[] result = base.Serialize();
			return result;
		}
		public override void Parse(byte[] data)
		{
			base.Parse(data);
			FrameBuffer buffer = new FrameBuffer(this.GetPayload());
			if ((this.GetFlags() & 8) == 8)
			{
				this.padLength = buffer.h();
				if (this.padLength >= this.GetLength())
				{
					throw new ExceptionText(1, "PROTOCOL_ERROR: Receive HeadersFrame have padLength more than dataLength");
				}
			}
			if (this.HasPriority())
			{
				this.streamDependency = buffer.F();
				this.weight = buffer.h();
			}
			byte[] block = buffer.i();
			this.headers = HeadersFrame.DecodeHeaderBlock(block, 0, block.Length - this.padLength);
		}
		public static byte[] EncodeHeaders(bool huffman)
		{
			FrameBuffer buffer = new FrameBuffer();
			for (int i = 0; i < HpackTables.byk.e(); i++)
			{
				string name = ((HeaderField)HpackTables.byk.c(i)).N().ToLower();
				string value = ((HeaderField)HpackTables.byk.c(i)).V();
				int index = HpackTables.T.y(new HeaderField(name, value));
				if (index != -1)
				{
					buffer.R((byte)(index | 128));
				}
				else
				{
					index = HpackTables.T.g(name);
					if (index != -1)
					{
						buffer.R((byte)(index | 64));
					}
					else
					{
						buffer.R(64);
						if (huffman)
						{
							byte[] encoded = HuffmanCodec.q(name);
							int encodedLength = encoded.Length;
							buffer.R((byte)(encodedLength | 128));
							buffer.S(encoded, 0, encodedLength);
						}
						else
						{
							buffer.R((byte)name.Length);
							buffer.i(AsciiStrings.sP(name));
						}
					}
					if (huffman)
					{
						byte[] encoded = HuffmanCodec.q(value);
						int encodedLength = encoded.Length;
						buffer.R((byte)(encodedLength | 128));
						buffer.S(encoded, 0, encodedLength);
					}
					else
					{
						buffer.R((byte)value.Length);
						buffer.i(AsciiStrings.sP(value));
					}
				}
			}
			byte[] result = buffer.U();
			return result;
		}
		private static int DecodeInteger(FrameBuffer buffer, int value, int prefix)
		{
			int mask = prefix - 1;
			int result;
			if ((value & mask) == mask)
			{
				int high = 0;
				int low = 0;
				value = buffer.h();
				if (value > prefix)
				{
					low = value - prefix;
					high = buffer.h();
				}
				else
				{
					low = value;
				}
				result = mask * (high + 1) + low;
			}
			else
			{
				result = (value & mask);
			}
			return result;
		}
		private static string DecodeString(FrameBuffer buffer)
		{
			int first = buffer.h();
			bool huffman = (first & 128) == 128;
			int length = HeadersFrame.DecodeInteger(buffer, first, 128);
			string result;
			if (huffman)
			{
				result = HuffmanCodec.o(buffer.SX(length));
			}
			else
			{
				result = AsciiStrings.sD(buffer.SX(length));
			}
			return result;
		}
		public static HeaderList DecodeHeaderBlock(byte[] block, int offset, int length)
		{
			HeaderList list = new HeaderList();
			FrameBuffer buffer = new FrameBuffer(block);
			while (buffer.S() + offset < length)
			{
				int index = 0;
				string name = "";
				string value = "";
				int first = buffer.h();
				if ((first & 128) == 128)
				{
					index = HeadersFrame.DecodeInteger(buffer, first, 128);
					name = HpackTables.T.F(index).N();
					value = HpackTables.T.F(index).V();
				}
				else
				{
					if ((first & 64) == 64)
					{
						if (first != 64)
						{
							index = HeadersFrame.DecodeInteger(buffer, first, 64);
							name = HpackTables.T.F(index).N();
						}
						else
						{
							name = HeadersFrame.DecodeString(buffer);
						}
						value = HeadersFrame.DecodeString(buffer);
						HpackTables.T.o(name, value);
					}
					else
					{
						if ((first & 16) == 16)
						{
							if (first != 16)
							{
								index = HeadersFrame.DecodeInteger(buffer, first, 16);
								name = HpackTables.T.F(index).N();
							}
							else
							{
								name = HeadersFrame.DecodeString(buffer);
							}
							value = HeadersFrame.DecodeString(buffer);
						}
						else
						{
							if ((first & 240) == 0)
							{
								if (first != 0)
								{
									index = HeadersFrame.DecodeInteger(buffer, first, 16);
									name = HpackTables.T.F(index).N();
								}
								else
								{
									name = HeadersFrame.DecodeString(buffer);
								}
								value = HeadersFrame.DecodeString(buffer);
							}
						}
					}
				}
				list.Add(new HeaderField(name, value));
			}
			HeaderList result = list;
			return result;
		}
		private bool useHuffman = true;
		private int padLength = 0;
		private int weight = 0;
		private int streamDependency = 0;
		private HeaderList headers = new HeaderList();
		private static string[] connectionHeaders = new string[]
		{
			    "connection", 
                "keep-alive",
                "proxy-connection",
                "te",
                "transfer-encoding",
                "upgrade"
		};
	}
}
