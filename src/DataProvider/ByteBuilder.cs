/*
 * Collects bytes into a growable array: each Append first calls EnsureCapacity, then writes at the
 * current length and advances it, returning the builder so calls can chain. ToArray copies out
 * exactly the written bytes, and Clear only resets the length, so the same buffer is reused.
 */
using System;

namespace DataProvider
{
    internal class ByteBuilder
    {
        private byte[] buffer;
        private int length = 0;
        private int capacity = -1;
        public static byte[] Empty = new byte[0];
        private static byte leadByte = 192;
        private static byte[] leadBytes = new byte[] { 192, 224, 240, 248, 252 };
        private string encoding = "utf-8";
        private bool collectGarbage = false;

        public ByteBuilder() { buffer = new byte[256]; capacity = -1; }

        public ByteBuilder(int size) { buffer = new byte[size]; capacity = size; }

        public ByteBuilder Append(byte value)
        {
            EnsureCapacity(1); buffer[length++] = value; return this;
        }

        public ByteBuilder Append(byte[] data, int offset, int count)
        {
            EnsureCapacity(count); SystemUtil.CopyArray(data, offset, buffer, length, count); length += count; return this;
        }

        public int GetLength() { return length; }

        public void Clear() { length = 0; }

        private void EnsureCapacity(int count)
        {
            int required = length + count;
            if (buffer.Length < required)
            {
                // Grows to the required size plus a quarter: a full 256-byte buffer plus one
                // appended byte gives 257 + 64 = 321. Only the written bytes are copied over.
                byte[] grown = new byte[required + (required / 4)];
                SystemUtil.CopyArray(buffer, 0, grown, 0, length); buffer = grown;
                if (collectGarbage) System.GC.Collect();
            }
        }

        public byte[] ToArray()
        {
            byte[] result = new byte[length];
            SystemUtil.CopyArray(buffer, 0, result, 0, length); return result;
        }
    }
}
