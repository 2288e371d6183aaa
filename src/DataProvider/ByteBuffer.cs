// In-memory response stream collecting the written bytes (backed by ByteBuilder).
namespace DataProvider
{
    public class ByteBuffer : ResponseStream, IBufferReader
    {
        private readonly ByteBuilder bytes = new ByteBuilder();

        public override void Write(byte[] data, int offset, int count) { bytes.Append(data, offset, count); }
        public override long Length { get { return bytes.GetLength(); } }
        public void Append(byte[] data, int offset, int count) { Write(data, offset, count); }
        public void n(byte[] data, int offset, int count) { Write(data, offset, count); }
        public long GetLength() { return bytes.GetLength(); }
        public byte[] ToArray() { return bytes.ToArray(); }
        public void h() { bytes.Clear(); }
    }
}
