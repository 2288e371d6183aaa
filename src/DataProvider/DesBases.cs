// Bases of DesCipher.cs: symmetric algorithm, block transforms (ECB/CBC/CFB/OFB with padding), DES core, random bytes, provider.
namespace DataProvider {
    using System;
    using System.Security.Cryptography;
    internal static class SecureRandom {
        private static readonly RandomNumberGenerator rng = RandomNumberGenerator.Create();
        public static byte[] GetBytes(int count) {
            byte[] a = new byte[count];
            lock (rng) rng.GetBytes(a);
            return a;
        }
    }
    internal abstract class CryptoProviderBase {
        public static object CreateInstance(Type type) {
            if (type == null) throw new CryptographicException("Crypto provider type not found.");
            return Activator.CreateInstance(type);
        }
        public abstract string GetName();
        public abstract System.Collections.IList GetAsymmetricAlgorithms();
        public abstract System.Collections.IList GetHashAlgorithms();
        public abstract System.Collections.IList GetTlsHashAlgorithms();
        public abstract System.Collections.IList GetKeyedHashAlgorithms();
        public abstract System.Collections.IList GetRandomNumberGenerators();
        public abstract System.Collections.IList GetSymmetricAlgorithms();
        public abstract AsymmetricAlgorithm GetAsymmetricAlgorithm(string a);
        public abstract HashAlgorithm GetHashAlgorithm(string a);
        public abstract HashAlgorithm GetTlsHashAlgorithm(string a);
        public abstract KeyedHashAlgorithm GetKeyedHashAlgorithm(string a);
        public abstract RandomNumberGenerator GetRandomNumberGenerator(string a);
        public abstract SymmetricAlgorithm GetSymmetricAlgorithm(string a);
    }
    internal abstract class SymmetricAlgorithmBase : SymmetricAlgorithm {
        public override byte[] Key {
            get { if (KeyValue == null) GenerateKey(); return (byte[])KeyValue.Clone(); }
            set { SetKey(value); }
        }
        public override byte[] IV {
            get { if (IVValue == null) GenerateIV(); return (byte[])IVValue.Clone(); }
            set { SetIV(value); }
        }
        public virtual void SetKey(byte[] a) {
            if (a == null) throw new ArgumentNullException("Key");
            if (!ValidKeySize(a.Length * 8)) throw new CryptographicException("Invalid key size.");
            KeyValue = (byte[])a.Clone();
            KeySizeValue = a.Length * 8;
        }
        public virtual void SetIV(byte[] a) {
            if (a == null) throw new ArgumentNullException("IV");
            if (a.Length * 8 != BlockSizeValue) throw new CryptographicException("Invalid IV size.");
            IVValue = (byte[])a.Clone();
        }
    }
    internal abstract class BlockTransformBase : ICryptoTransform {
        protected byte[] block;
        protected CipherMode cipherMode;
        protected PaddingMode paddingMode;
        protected bool canReuseTransform, canTransformMultipleBlocks;
        protected int blockSize, feedbackSize;
        private byte[] iv, startIV;
        private readonly bool encrypting;
        protected BlockTransformBase(byte[] iv, int blockSize, int feedbackSize, CipherMode mode, PaddingMode padding, bool encrypting) {
            this.blockSize = blockSize;
            this.feedbackSize = mode == CipherMode.CFB ? feedbackSize : blockSize;
            cipherMode = mode;
            paddingMode = padding;
            this.encrypting = encrypting;
            block = new byte[blockSize];
            startIV = new byte[blockSize];
            if (mode != CipherMode.ECB) {
                if (iv == null || iv.Length < blockSize) throw new CryptographicException("Invalid IV size.");
                Buffer.BlockCopy(iv, 0, startIV, 0, blockSize);
            }
            this.iv = (byte[])startIV.Clone();
        }
        protected abstract void Cipher();
        public int InputBlockSize { get { return blockSize; } }
        public int OutputBlockSize { get { return blockSize; } }
        public bool CanTransformMultipleBlocks { get { return canTransformMultipleBlocks; } }
        public bool CanReuseTransform { get { return canReuseTransform; } }
        public void Dispose() { Array.Clear(block, 0, block.Length); Array.Clear(iv, 0, iv.Length); }
        private void Segment(byte[] input, int inOff, byte[] output, int outOff) {
            switch (cipherMode) {
            case CipherMode.ECB:
                Buffer.BlockCopy(input, inOff, block, 0, blockSize);
                Cipher();
                Buffer.BlockCopy(block, 0, output, outOff, blockSize);
                break;
            case CipherMode.CBC:
                if (encrypting) {
                    for (int i = 0; i < blockSize; i++) block[i] = (byte)(input[inOff + i] ^ iv[i]);
                    Cipher();
                    Buffer.BlockCopy(block, 0, iv, 0, blockSize);
                    Buffer.BlockCopy(block, 0, output, outOff, blockSize);
                } else {
                    Buffer.BlockCopy(input, inOff, block, 0, blockSize);
                    Cipher();
                    for (int i = 0; i < blockSize; i++) { byte c = input[inOff + i]; output[outOff + i] = (byte)(block[i] ^ iv[i]); iv[i] = c; }
                }
                break;
            case CipherMode.OFB:
                Buffer.BlockCopy(iv, 0, block, 0, blockSize);
                Cipher();
                Buffer.BlockCopy(block, 0, iv, 0, blockSize);
                for (int i = 0; i < blockSize; i++) output[outOff + i] = (byte)(input[inOff + i] ^ block[i]);
                break;
            case CipherMode.CFB:
                for (int s = 0; s < blockSize; s += feedbackSize) {
                    Buffer.BlockCopy(iv, 0, block, 0, blockSize);
                    Cipher();
                    Buffer.BlockCopy(iv, feedbackSize, iv, 0, blockSize - feedbackSize);
                    for (int i = 0; i < feedbackSize; i++) {
                        byte c = input[inOff + s + i], p = (byte)(c ^ block[i]);
                        output[outOff + s + i] = p;
                        iv[blockSize - feedbackSize + i] = encrypting ? p : c;
                    }
                }
                break;
            default:
                throw new CryptographicException("Unsupported cipher mode " + cipherMode + ".");
            }
        }
        private byte[] held; // decryption with removable padding keeps back the last block
        private bool Unpads { get { return !encrypting && paddingMode != PaddingMode.None && paddingMode != PaddingMode.Zeros; } }
        public int TransformBlock(byte[] input, int inOff, int count, byte[] output, int outOff) {
            if (count % blockSize != 0) throw new CryptographicException("Input is not a whole number of blocks.");
            int written = 0;
            if (Unpads) {
                if (count == 0) return 0;
                if (held != null) { Segment(held, 0, output, outOff); written = blockSize; }
                held = new byte[blockSize];
                count -= blockSize;
                Buffer.BlockCopy(input, inOff + count, held, 0, blockSize);
            }
            for (int i = 0; i < count; i += blockSize) Segment(input, inOff + i, output, outOff + written + i);
            return written + count;
        }
        public byte[] TransformFinalBlock(byte[] input, int inOff, int count) {
            byte[] data;
            if (encrypting) {
                int pad = blockSize - count % blockSize;
                if (paddingMode == PaddingMode.None || (paddingMode == PaddingMode.Zeros && count % blockSize == 0)) pad = 0;
                if (paddingMode == PaddingMode.None && count % blockSize != 0) throw new CryptographicException("Length of the data to encrypt is invalid.");
                data = new byte[count + pad];
                Buffer.BlockCopy(input, inOff, data, 0, count);
                if (pad > 0 && paddingMode != PaddingMode.Zeros) {
                    if (paddingMode == PaddingMode.ISO10126) Buffer.BlockCopy(SecureRandom.GetBytes(pad - 1), 0, data, count, pad - 1);
                    if (paddingMode == PaddingMode.PKCS7) for (int i = count; i < data.Length; i++) data[i] = (byte)pad;
                    data[data.Length - 1] = (byte)pad;
                }
            } else {
                if (count % blockSize != 0) throw new CryptographicException("Length of the data to decrypt is invalid.");
                int h = held == null ? 0 : blockSize;
                data = new byte[h + count];
                if (h > 0) Buffer.BlockCopy(held, 0, data, 0, h);
                Buffer.BlockCopy(input, inOff, data, h, count);
                held = null;
            }
            byte[] result = new byte[data.Length];
            for (int i = 0; i < data.Length; i += blockSize) Segment(data, i, result, i);
            if (Unpads && result.Length > 0) {
                int pad = result[result.Length - 1];
                if (pad < 1 || pad > blockSize) throw new CryptographicException("Padding is invalid and cannot be removed.");
                for (int i = result.Length - pad; i < result.Length - 1; i++) {
                    if ((paddingMode == PaddingMode.PKCS7 && result[i] != pad) || (paddingMode == PaddingMode.ANSIX923 && result[i] != 0)) {
                        throw new CryptographicException("Padding is invalid and cannot be removed.");
                    }
                }
                Array.Resize(ref result, result.Length - pad);
            }
            Buffer.BlockCopy(startIV, 0, iv, 0, blockSize);
            return result;
        }
    }
    internal abstract class BlockEncryptorBase : BlockTransformBase {
        protected BlockEncryptorBase(byte[] iv, int blockSize, int feedbackSize, CipherMode mode, PaddingMode padding) : base(iv, blockSize, feedbackSize, mode, padding, true) { }
        protected abstract void EncryptBlock();
        protected override void Cipher() { EncryptBlock(); }
    }
    internal abstract class BlockDecryptorBase : BlockTransformBase {
        protected BlockDecryptorBase(byte[] iv, int blockSize, int feedbackSize, CipherMode mode, PaddingMode padding) : base(iv, blockSize, feedbackSize, mode, padding, false) { }
        protected abstract void DecryptBlock();
        protected override void Cipher() { DecryptBlock(); }
    }
    internal static class DesCore {
        private static readonly byte[] IP = {58,50,42,34,26,18,10,2,60,52,44,36,28,20,12,4,62,54,46,38,30,22,14,6,64,56,48,40,32,24,16,8,57,49,41,33,25,17,9,1,59,51,43,35,27,19,11,3,61,53,45,37,29,21,13,5,63,55,47,39,31,23,15,7};
        private static readonly byte[] FP = new byte[64];
        private static readonly byte[] E = {32,1,2,3,4,5,4,5,6,7,8,9,8,9,10,11,12,13,12,13,14,15,16,17,16,17,18,19,20,21,20,21,22,23,24,25,24,25,26,27,28,29,28,29,30,31,32,1};
        private static readonly byte[] P = {16,7,20,21,29,12,28,17,1,15,23,26,5,18,31,10,2,8,24,14,32,27,3,9,19,13,30,6,22,11,4,25};
        private static readonly byte[] PC1 = {57,49,41,33,25,17,9,1,58,50,42,34,26,18,10,2,59,51,43,35,27,19,11,3,60,52,44,36,63,55,47,39,31,23,15,7,62,54,46,38,30,22,14,6,61,53,45,37,29,21,13,5,28,20,12,4};
        private static readonly byte[] PC2 = {14,17,11,24,1,5,3,28,15,6,21,10,23,19,12,4,26,8,16,7,27,20,13,2,41,52,31,37,47,55,30,40,51,45,33,48,44,49,39,56,34,53,46,42,50,36,29,32};
        private static readonly byte[] Shifts = {1,1,2,2,2,2,2,2,1,2,2,2,2,2,2,1};
        private static readonly byte[] S = {
            14,4,13,1,2,15,11,8,3,10,6,12,5,9,0,7, 0,15,7,4,14,2,13,1,10,6,12,11,9,5,3,8, 4,1,14,8,13,6,2,11,15,12,9,7,3,10,5,0, 15,12,8,2,4,9,1,7,5,11,3,14,10,0,6,13,
            15,1,8,14,6,11,3,4,9,7,2,13,12,0,5,10, 3,13,4,7,15,2,8,14,12,0,1,10,6,9,11,5, 0,14,7,11,10,4,13,1,5,8,12,6,9,3,2,15, 13,8,10,1,3,15,4,2,11,6,7,12,0,5,14,9,
            10,0,9,14,6,3,15,5,1,13,12,7,11,4,2,8, 13,7,0,9,3,4,6,10,2,8,5,14,12,11,15,1, 13,6,4,9,8,15,3,0,11,1,2,12,5,10,14,7, 1,10,13,0,6,9,8,7,4,15,14,3,11,5,2,12,
            7,13,14,3,0,6,9,10,1,2,8,5,11,12,4,15, 13,8,11,5,6,15,0,3,4,7,2,12,1,10,14,9, 10,6,9,0,12,11,7,13,15,1,3,14,5,2,8,4, 3,15,0,6,10,1,13,8,9,4,5,11,12,7,2,14,
            2,12,4,1,7,10,11,6,8,5,3,15,13,0,14,9, 14,11,2,12,4,7,13,1,5,0,15,10,3,9,8,6, 4,2,1,11,10,13,7,8,15,9,12,5,6,3,0,14, 11,8,12,7,1,14,2,13,6,15,0,9,10,4,5,3,
            12,1,10,15,9,2,6,8,0,13,3,4,14,7,5,11, 10,15,4,2,7,12,9,5,6,1,13,14,0,11,3,8, 9,14,15,5,2,8,12,3,7,0,4,10,1,13,11,6, 4,3,2,12,9,5,15,10,11,14,1,7,6,0,8,13,
            4,11,2,14,15,0,8,13,3,12,9,7,5,10,6,1, 13,0,11,7,4,9,1,10,14,3,5,12,2,15,8,6, 1,4,11,13,12,3,7,14,10,15,6,8,0,5,9,2, 6,11,13,8,1,4,10,7,9,5,0,15,14,2,3,12,
            13,2,8,4,6,15,11,1,10,9,3,14,5,0,12,7, 1,15,13,8,10,3,7,4,12,5,6,11,0,14,9,2, 7,11,4,1,9,12,14,2,0,6,10,13,15,3,5,8, 2,1,14,7,4,10,8,13,15,12,9,0,3,5,6,11};
        static DesCore() { for (int i = 0; i < 64; i++) FP[IP[i] - 1] = (byte)(i + 1); }
        private static ulong Permute(ulong v, int inBits, byte[] table) {
            ulong r = 0;
            foreach (byte t in table) r = (r << 1) | ((v >> (inBits - t)) & 1);
            return r;
        }
        public static void ExpandKey(byte[] key, int offset, uint[] schedule) {
            ulong k = 0;
            for (int i = 0; i < 8; i++) k = (k << 8) | key[offset + i];
            ulong cd = Permute(k, 64, PC1);
            uint c = (uint)(cd >> 28) & 0xFFFFFFF, d = (uint)cd & 0xFFFFFFF;
            for (int r = 0; r < 16; r++) {
                for (int s = 0; s < Shifts[r]; s++) { c = ((c << 1) | (c >> 27)) & 0xFFFFFFF; d = ((d << 1) | (d >> 27)) & 0xFFFFFFF; }
                ulong sub = Permute(((ulong)c << 28) | d, 56, PC2);
                schedule[2 * r] = (uint)(sub >> 24);
                schedule[2 * r + 1] = (uint)sub & 0xFFFFFF;
            }
        }
        private static uint F(uint r, ulong sub) {
            ulong x = Permute(r, 32, E) ^ sub;
            uint o = 0;
            for (int i = 0; i < 8; i++) {
                int six = (int)(x >> (42 - 6 * i)) & 0x3F;
                o = (o << 4) | S[i * 64 + (((six & 0x20) >> 4) | (six & 1)) * 16 + ((six >> 1) & 0xF)];
            }
            return (uint)Permute(o, 32, P);
        }
        private static void Run(byte[] block, uint[] schedule, bool decrypt) {
            ulong v = 0;
            for (int i = 0; i < 8; i++) v = (v << 8) | block[i];
            v = Permute(v, 64, IP);
            uint l = (uint)(v >> 32), r = (uint)v;
            for (int i = 0; i < 16; i++) {
                int k = decrypt ? 15 - i : i;
                uint t = r;
                r = l ^ F(r, ((ulong)schedule[2 * k] << 24) | schedule[2 * k + 1]);
                l = t;
            }
            v = Permute(((ulong)r << 32) | l, 64, FP);
            for (int i = 7; i >= 0; i--) { block[i] = (byte)v; v >>= 8; }
        }
        public static void Encrypt(byte[] block, uint[] schedule) { Run(block, schedule, false); }
        public static void Decrypt(byte[] block, uint[] schedule) { Run(block, schedule, true); }
    }
}
