// Key material: a non-negative big integer (key components), key markers, a named credential and a resolved endpoint.
using System;
namespace DataProvider {
	internal interface IPublicBlob { }
	internal interface IPrivateBlob { }
	internal sealed class BigNumber : IComparable<BigNumber> {
		private readonly uint[] words; // little-endian, no leading zero words
		public static readonly BigNumber One = new BigNumber(new uint[] { 1 });
		private BigNumber(uint[] w) {
			int n = w.Length;
			while (n > 0 && w[n - 1] == 0) n--;
			if (n != w.Length) Array.Resize(ref w, n);
			words = w;
		}
		public BigNumber(byte[] bigEndian) : this(FromBytes(bigEndian)) { }
		public BigNumber(ulong value) : this(new uint[] { (uint)value, (uint)(value >> 32) }) { }
		private static uint[] FromBytes(byte[] b) {
			uint[] w = new uint[(b.Length + 3) / 4];
			for (int i = 0; i < b.Length; i++) w[i / 4] |= (uint)b[b.Length - 1 - i] << (8 * (i % 4));
			return w;
		}
		public byte[] ToByteArray() {
			int bytes = (BitLength() + 7) / 8;
			byte[] r = new byte[Math.Max(bytes, 1)];
			for (int i = 0; i < bytes; i++) r[r.Length - 1 - i] = (byte)(words[i / 4] >> (8 * (i % 4)));
			return r;
		}
		public int BitLength() {
			if (words.Length == 0) return 0;
			int n = 32 * (words.Length - 1);
			for (uint top = words[words.Length - 1]; top != 0; top >>= 1) n++;
			return n;
		}
		public bool TestBit(int n) { return n / 32 < words.Length && ((words[n / 32] >> (n % 32)) & 1) != 0; }
		public bool IsZero() { return words.Length == 0; }
		private static int Compare(uint[] a, uint[] b) {
			int la = a.Length, lb = b.Length;
			while (la > 0 && a[la - 1] == 0) la--;
			while (lb > 0 && b[lb - 1] == 0) lb--;
			if (la != lb) return la < lb ? -1 : 1;
			for (int i = la - 1; i >= 0; i--) if (a[i] != b[i]) return a[i] < b[i] ? -1 : 1;
			return 0;
		}
		public int CompareTo(BigNumber other) { return Compare(words, other.words); }
		public override bool Equals(object obj) { BigNumber o = obj as BigNumber; return o != null && CompareTo(o) == 0; }
		public override int GetHashCode() { int h = 17; foreach (uint w in words) h = h * 31 + (int)w; return h; }
		public BigNumber Add(BigNumber other) {
			uint[] a = words, b = other.words, r = new uint[Math.Max(a.Length, b.Length) + 1];
			ulong carry = 0;
			for (int i = 0; i < r.Length; i++) {
				carry += (i < a.Length ? a[i] : 0UL) + (i < b.Length ? b[i] : 0UL);
				r[i] = (uint)carry;
				carry >>= 32;
			}
			return new BigNumber(r);
		}
		public BigNumber Subtract(BigNumber other) {
			if (CompareTo(other) < 0) throw new ArithmeticException("BigNumber cannot be negative.");
			uint[] r = (uint[])words.Clone();
			SubtractInPlace(r, other.words);
			return new BigNumber(r);
		}
		private static void SubtractInPlace(uint[] r, uint[] b) {
			long borrow = 0;
			for (int i = 0; i < r.Length; i++) {
				long d = (long)r[i] - (i < b.Length ? b[i] : 0) - borrow;
				borrow = d < 0 ? 1 : 0;
				r[i] = (uint)d;
			}
		}
		public BigNumber Multiply(BigNumber other) {
			uint[] a = words, b = other.words, r = new uint[a.Length + b.Length];
			for (int i = 0; i < a.Length; i++) {
				ulong carry = 0;
				for (int j = 0; j < b.Length; j++) {
					carry += (ulong)a[i] * b[j] + r[i + j];
					r[i + j] = (uint)carry;
					carry >>= 32;
				}
				r[i + b.Length] = (uint)carry;
			}
			return new BigNumber(r);
		}
		public BigNumber Mod(BigNumber m) {
			if (m.IsZero()) throw new DivideByZeroException();
			uint[] r = new uint[m.words.Length + 1];
			for (int bit = BitLength() - 1; bit >= 0; bit--) {
				uint carry = TestBit(bit) ? 1u : 0u;
				for (int i = 0; i < r.Length; i++) { uint next = r[i] >> 31; r[i] = (r[i] << 1) | carry; carry = next; }
				if (Compare(r, m.words) >= 0) SubtractInPlace(r, m.words);
			}
			return new BigNumber(r);
		}
		public BigNumber ModPow(BigNumber exponent, BigNumber modulus) {
			BigNumber result = One.Mod(modulus), b = Mod(modulus);
			for (int bit = exponent.BitLength() - 1; bit >= 0; bit--) {
				result = result.Multiply(result).Mod(modulus);
				if (exponent.TestBit(bit)) result = result.Multiply(b).Mod(modulus);
			}
			return result;
		}
		public override string ToString() {
			if (IsZero()) return "0";
			string s = BitConverter.ToString(ToByteArray()).Replace("-", "").TrimStart('0');
			return s.Length == 0 ? "0" : s;
		}
	}
	internal sealed class CredentialHandle { }
	internal sealed class EndpointInfo { }
}
