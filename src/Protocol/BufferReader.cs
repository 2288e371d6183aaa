// Input stream over a byte array (remaining count, single byte and block reads).
using System.IO;

namespace DataProvider
{
    internal class BufferReader : MemoryStream
    {
        public BufferReader(byte[] buffer) : base(buffer, false) { }

        public int kb() { return (int)(Length - Position); }
        public int kj() { return ReadByte(); }
        public int H(byte[] buffer, int offset, int count) { return Read(buffer, offset, count); }
    }
}
