/*
 * Builds and reads frame type 1 and holds the HPACK header encoding and decoding that
 * ContinuationFrame and PushPromiseFrame also call. The payload is an optional pad-length byte, a
 * stream dependency and weight when flag 32 is set, the header block, then zero padding.
 * EncodeHeaders and DecodeHeaderBlock share HpackTables.T, so the order in which frames are
 * encoded or decoded affects later table matches.
 */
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
				// Matching ignores case, so "Keep-Alive" counts as a connection header.
				if (AsciiStrings.EqualsIgnoreCase(name, HeadersFrame.connectionHeaders[i]))
				{
					return true;
				}
			}
			return false;
		}
		public override byte[] Serialize()
		{
			FrameBuffer buffer = new FrameBuffer();
			// A positive padLength sets flag 8 and puts the pad-length byte first; the same number
			// of zero bytes follows the header block.
			if (this.padLength > 0)
			{
				buffer.h(this.padLength);
				this.SetFlags(this.GetFlags() | 8);
			}
			// The stream dependency and weight are written only if the caller already set flag 32.
			if (this.HasPriority())
			{
				buffer.a(this.streamDependency);
				buffer.h(this.weight);
			}
			buffer.i(HeadersFrame.EncodeHeaders(this.headers, this.useHuffman));
			if (this.padLength > 0)
			{
				buffer.i(new byte[this.padLength]);
			}
			this.SetType(1);
			this.SetPayload(buffer.ToArray());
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
			// Padding sits at the end of the block, so decoding stops padLength bytes early: a
			// 20-byte block with padLength 5 decodes 15 bytes.
			this.headers = HeadersFrame.DecodeHeaderBlock(block, 0, block.Length - this.padLength);
		}
		public static byte[] EncodeHeaders(HeaderList headers, bool huffman)
		{
			FrameBuffer buffer = new FrameBuffer();
			for (int i = 0; i < headers.e(); i++)
			{
				// Names are lowercased before lookup and output, so a table match never depends on
				// the caller's case.
				string name = ((HeaderField)headers.c(i)).N().ToLower();
				string value = ((HeaderField)headers.c(i)).V();
				int index = HpackTables.T.y(new HeaderField(name, value));
				// A full name-and-value match is sent as one indexed field, with 128 setting the
				// high bit and the index in a 7-bit prefix.
				if (index != -1)
				{
					HeadersFrame.EncodeInteger(buffer, index, 128, 128);
				}
				else
				{
					index = HpackTables.T.g(name);
					if (index != -1)
					{
						// A name-only match becomes a literal with incremental indexing: flag 64
						// with the name index in a 6-bit prefix, then the value string.
						HeadersFrame.EncodeInteger(buffer, index, 64, 64);
					}
					else
					{
						// With no match, a bare 64 byte announces a literal name string. Huffman
						// strings set 128 in their length byte; plain ones leave it clear.
						buffer.R(64);
						if (huffman)
						{
							byte[] encoded = HuffmanCodec.Encode(name);
							int encodedLength = encoded.Length;
							HeadersFrame.EncodeInteger(buffer, encodedLength, 128, 128);
							buffer.S(encoded, 0, encodedLength);
						}
						else
						{
							HeadersFrame.EncodeInteger(buffer, name.Length, 128, 0);
							buffer.i(AsciiStrings.GetBytes(name));
						}
					}
					// Each field not sent as indexed is added to the encoder table, which matches
					// the incremental-indexing flag written for it.
					HpackTables.T.GetEncoderTable().Add(name, value);
					if (huffman)
					{
						byte[] encoded = HuffmanCodec.Encode(value);
						int encodedLength = encoded.Length;
						HeadersFrame.EncodeInteger(buffer, encodedLength, 128, 128);
						buffer.S(encoded, 0, encodedLength);
					}
					else
					{
						HeadersFrame.EncodeInteger(buffer, value.Length, 128, 0);
						buffer.i(AsciiStrings.GetBytes(value));
					}
				}
			}
			byte[] result = buffer.ToArray();
			return result;
		}
		// RFC 7541 section 5.1 integers; prefix is 2^N for an N-bit prefix.
		private static void EncodeInteger(FrameBuffer buffer, int value, int prefix, int flags)
		{
			// Values below the mask fit in one byte with flags. Otherwise the prefix is filled
			// with the mask and the rest goes out 7 bits at a time, low bits first, with the high
			// bit marking continuation: prefix 128 and value 300 give flags|127, then 45|128 =
			// 173, then 1. Value 127 gives flags|127, then 0.
			int mask = prefix - 1;
			if (value < mask)
			{
				buffer.h(flags | value);
				return;
			}
			buffer.h(flags | mask);
			for (value -= mask; value >= 128; value >>= 7)
			{
				buffer.h((value & 127) | 128);
			}
			buffer.h(value);
		}
		/// <summary>
		/// Reverses EncodeInteger. The first byte is passed in as value, and continuation bytes are
		/// read only when its prefix bits equal the mask; each adds its low 7 bits at the next
		/// 7-bit shift. Bytes 127, 173, 1 with prefix 128 give 127 + 45 + 128 = 300.
		/// </summary>
		private static int DecodeInteger(FrameBuffer buffer, int value, int prefix)
		{
			int mask = prefix - 1;
			int result = value & mask;
			if (result == mask)
			{
				int next;
				int shift = 0;
				do
				{
					next = buffer.h();
					result += (next & 127) << shift;
					shift += 7;
				}
				while ((next & 128) == 128);
			}
			return result;
		}
		private static string DecodeString(FrameBuffer buffer)
		{
			int first = buffer.h();
			// The same first byte flags Huffman coding in its high bit and starts the 7-bit-prefix
			// length.
			bool huffman = (first & 128) == 128;
			int length = HeadersFrame.DecodeInteger(buffer, first, 128);
			string result;
			if (huffman)
			{
				result = HuffmanCodec.Decode(buffer.ReadBytes(length));
			}
			else
			{
				result = AsciiStrings.GetString(buffer.ReadBytes(length));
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
				// The first byte picks the representation; a set high bit means both name and
				// value come from the table.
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
						// Low bits that are not zero index the name, while exactly 64 means a
						// literal name string follows. The resulting pair is passed to
						// HpackTables.T.o.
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
						// Pattern 001 is a table size update: its integer is consumed and no
						// header is added.
						if ((first & 224) == 32)
						{
							HeadersFrame.DecodeInteger(buffer, first, 32);
							continue;
						}
						// Flag 16 and the all-zero pattern decode like flag 64, but with a 4-bit
						// prefix and nothing passed to the table.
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
