// HTTP/2 frame support: byte buffer, header fields and lists, HPACK tables (RFC 7541 appendix A) and Huffman code (appendix B).
using System;
using System.Collections.Generic;

namespace DataProvider
{
	internal sealed class FrameBuffer
	{
		private byte[] data;
		private int length;
		private int position;
		public FrameBuffer() { this.data = new byte[64]; }
		public FrameBuffer(byte[] source) { this.data = source ?? new byte[0]; this.length = this.data.Length; }
		private void Put(int value, int bytes)
		{
			this.Ensure(bytes);
			for (int i = bytes - 1; i >= 0; i--) this.data[this.length++] = (byte)(value >> (8 * i));
		}
		private int Get(int bytes)
		{
			this.Need(bytes);
			int value = 0;
			for (int i = 0; i < bytes; i++) value = (value << 8) | this.data[this.position++];
			return value;
		}
		private void Ensure(int count)
		{
			if (this.length + count > this.data.Length) Array.Resize(ref this.data, Math.Max(this.data.Length * 2, this.length + count));
		}
		private void Need(int count)
		{
			if (count < 0 || this.position + count > this.length) throw new ExceptionText(1, "FRAME_SIZE_ERROR: frame is shorter than its fields.");
		}
		public void WriteBytes(byte[] source, int offset, int count)
		{
			this.Ensure(count);
			Buffer.BlockCopy(source, offset, this.data, this.length, count);
			this.length += count;
		}
		public byte[] ReadBytes(int count)
		{
			this.Need(count);
			byte[] result = new byte[count];
			Buffer.BlockCopy(this.data, this.position, result, 0, count);
			this.position += count;
			return result;
		}
		public byte[] ToArray() { byte[] result = new byte[this.length]; Buffer.BlockCopy(this.data, 0, result, 0, this.length); return result; }
		public int Remaining() { return this.length - this.position; }
		public int Position() { return this.position; }
		public void R(byte value) { this.Put(value, 1); }
		public void h(int value) { this.Put(value, 1); }
		public void q(int value) { this.Put(value, 2); }
		public void T(int value) { this.Put(value, 3); }
		public void a(int value) { this.Put(value, 4); }
		public void i(byte[] value) { this.WriteBytes(value, 0, value.Length); }
		public void S(byte[] value, int offset, int count) { this.WriteBytes(value, offset, count); }
		public void B(int offset, int value) { for (int k = 0; k < 3; k++) this.data[offset + k] = (byte)(value >> (16 - 8 * k)); }
		public int h() { return this.Get(1); }
		public int R() { return this.Get(2); }
		public int q() { return this.Get(3); }
		public int F() { return this.Get(4); }
		public byte[] i() { return this.ReadBytes(this.Remaining()); }
		public int S() { return this.Position(); }
	}
	internal sealed class HeaderField
	{
		private readonly string name;
		private readonly string value;
		public HeaderField(string name, string value) { this.name = name; this.value = value ?? ""; }
		public string GetName() { return this.name; }
		public string GetValue() { return this.value; }
		public string N() { return this.name; }
		public string V() { return this.value; }
		public int Size() { return this.name.Length + this.value.Length + 32; }
	}
	internal sealed class HeaderList : List<HeaderField>
	{
		public int e() { return this.Count; }
		public HeaderField c(int index) { return this[index]; }
	}
	internal sealed class HpackTables
	{
		public static readonly HpackTables T = new HpackTables();
		private readonly HeaderTable encoder = new HeaderTable();
		private readonly HeaderTable decoder = new HeaderTable();
		public HeaderTable GetEncoderTable() { return this.encoder; }
		public HeaderTable GetDecoderTable() { return this.decoder; }
		public HeaderField F(int index) { return this.decoder.Get(index); }
		public void o(string name, string value) { this.decoder.Add(name, value); }
		public int y(HeaderField field) { return this.encoder.IndexOf(field); }
		public int g(string name) { return this.encoder.IndexOfName(name); }
	}
	internal sealed class HeaderTable
	{
		private static readonly string[] StaticPairs = {
			":authority", "", ":method", "GET", ":method", "POST", ":path", "/", ":path", "/index.html", ":scheme", "http", ":scheme", "https",
			":status", "200", ":status", "204", ":status", "206", ":status", "304", ":status", "400", ":status", "404", ":status", "500",
			"accept-charset", "", "accept-encoding", "gzip, deflate", "accept-language", "", "accept-ranges", "", "accept", "",
			"access-control-allow-origin", "", "age", "", "allow", "", "authorization", "", "cache-control", "", "content-disposition", "",
			"content-encoding", "", "content-language", "", "content-length", "", "content-location", "", "content-range", "",
			"content-type", "", "cookie", "", "date", "", "etag", "", "expect", "", "expires", "", "from", "", "host", "", "if-match", "",
			"if-modified-since", "", "if-none-match", "", "if-range", "", "if-unmodified-since", "", "last-modified", "", "link", "",
			"location", "", "max-forwards", "", "proxy-authenticate", "", "proxy-authorization", "", "range", "", "referer", "",
			"refresh", "", "retry-after", "", "server", "", "set-cookie", "", "strict-transport-security", "", "transfer-encoding", "",
			"user-agent", "", "vary", "", "via", "", "www-authenticate", "" };
		private static readonly HeaderField[] Static = BuildStatic();
		private static HeaderField[] BuildStatic()
		{
			HeaderField[] result = new HeaderField[StaticPairs.Length / 2];
			for (int k = 0; k < result.Length; k++) result[k] = new HeaderField(StaticPairs[2 * k], StaticPairs[2 * k + 1]);
			return result;
		}
		private readonly List<HeaderField> dynamic = new List<HeaderField>();
		private int size;
		private int maxSize = 4096;
		public HeaderField Get(int index)
		{
			if (index >= 1 && index <= Static.Length) return Static[index - 1];
			int d = index - Static.Length - 1;
			lock (this.dynamic)
			{
				if (d >= 0 && d < this.dynamic.Count) return this.dynamic[d];
			}
			throw new ExceptionText(1, "COMPRESSION_ERROR: header table index " + index + " out of range.");
		}
		private int Find(string name, string value)
		{
			for (int k = 0; k < Static.Length; k++)
			{
				if (Static[k].N() == name && (value == null || Static[k].V() == value)) return k + 1;
			}
			lock (this.dynamic)
			{
				for (int k = 0; k < this.dynamic.Count; k++)
				{
					if (this.dynamic[k].N() == name && (value == null || this.dynamic[k].V() == value)) return Static.Length + k + 1;
				}
			}
			return -1;
		}
		public int IndexOf(HeaderField field) { return this.Find(field.N(), field.V()); }
		public int IndexOfName(string name) { return this.Find(name, null); }
		public void Add(string name, string value)
		{
			HeaderField field = new HeaderField(name, value);
			lock (this.dynamic)
			{
				this.dynamic.Insert(0, field);
				this.size += field.Size();
				this.Evict();
			}
		}
		public void SetMaxSize(int value)
		{
			lock (this.dynamic) { this.maxSize = value; this.Evict(); }
		}
		private void Evict()
		{
			while (this.size > this.maxSize && this.dynamic.Count > 0)
			{
				this.size -= this.dynamic[this.dynamic.Count - 1].Size();
				this.dynamic.RemoveAt(this.dynamic.Count - 1);
			}
		}
	}
	internal static class HuffmanCodec
	{
		private static readonly byte[] Lengths = {
			13,23,28,28,28,28,28,28,28,24,30,28,28,30,28,28,28,28,28,28,28,28,30,28,28,28,28,28,28,28,28,28,6,10,10,12,13,6,8,11,10,10,8,11,8,6,6,6,
			5,5,5,6,6,6,6,6,6,6,7,8,15,6,12,10,13,6,7,7,7,7,7,7,7,7,7,7,7,7,7,7,7,7,7,7,7,7,7,7,8,7,8,13,19,13,14,6,15,5,6,5,6,5,6,6,6,5,7,7,6,6,6,5,
			6,7,6,5,5,6,7,7,7,7,7,15,11,14,13,28,20,22,20,20,22,22,22,23,22,23,23,23,23,23,24,23,24,24,22,23,24,23,23,23,23,21,22,23,22,23,23,24,
			22,21,20,22,22,23,23,21,23,22,22,24,21,22,23,23,21,21,22,21,23,22,23,23,20,22,22,22,23,22,22,23,26,26,20,19,22,23,22,25,26,26,26,27,27,26,24,25,
			19,21,26,27,27,26,27,24,21,21,26,26,28,27,27,27,20,24,20,21,22,21,21,23,22,22,25,25,24,24,26,23,26,27,26,26,27,27,27,27,27,28,27,27,27,27,27,26,30 };
		private static readonly uint[] Codes = new uint[257];
		private static readonly Dictionary<long, int> Symbols = new Dictionary<long, int>();
		static HuffmanCodec()
		{
			int[] order = new int[257];
			for (int k = 0; k < 257; k++) order[k] = k;
			Array.Sort(order, (x, y) => Lengths[x] != Lengths[y] ? Lengths[x] - Lengths[y] : x - y);
			uint code = 0;
			for (int k = 0; k < 257; k++)
			{
				if (k > 0) code = (code + 1) << (Lengths[order[k]] - Lengths[order[k - 1]]);
				Codes[order[k]] = code;
				Symbols[((long)Lengths[order[k]] << 32) | code] = order[k];
			}
		}
		public static byte[] Encode(string text)
		{
			byte[] input = AsciiStrings.GetBytes(text);
			FrameBuffer output = new FrameBuffer();
			ulong bits = 0;
			int count = 0;
			foreach (byte b in input)
			{
				bits = (bits << Lengths[b]) | Codes[b];
				count += Lengths[b];
				while (count >= 8) { count -= 8; output.h((int)(bits >> count) & 0xFF); }
			}
			if (count > 0) output.h((int)((bits << (8 - count)) | (0xFFu >> count)) & 0xFF);
			return output.ToArray();
		}
		public static string Decode(byte[] input)
		{
			FrameBuffer output = new FrameBuffer();
			uint code = 0;
			int length = 0;
			foreach (byte b in input)
			{
				for (int bit = 7; bit >= 0; bit--)
				{
					code = (code << 1) | (uint)((b >> bit) & 1);
					length++;
					int symbol;
					if (Symbols.TryGetValue(((long)length << 32) | code, out symbol))
					{
						if (symbol == 256) throw new ExceptionText(1, "COMPRESSION_ERROR: EOS in Huffman string.");
						output.h(symbol);
						code = 0;
						length = 0;
					}
					else if (length > 30) throw new ExceptionText(1, "COMPRESSION_ERROR: invalid Huffman code.");
				}
			}
			if (length > 7 || code != (1u << length) - 1) throw new ExceptionText(1, "COMPRESSION_ERROR: invalid Huffman padding.");
			return AsciiStrings.GetString(output.ToArray());
		}
	}
	internal static class AsciiStrings
	{
		private static readonly System.Text.Encoding Latin1 = System.Text.Encoding.GetEncoding("iso-8859-1");
		public static bool EqualsIgnoreCase(string a, string b) { return string.Equals(a, b, StringComparison.OrdinalIgnoreCase); }
		public static byte[] GetBytes(string text) { return Latin1.GetBytes(text ?? ""); }
		public static string GetString(byte[] data) { return Latin1.GetString(data); }
	}
}
