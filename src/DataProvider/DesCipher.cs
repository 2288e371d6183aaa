/*
 * Supplies cryptographic algorithms in two ways: ReflectiveCryptoProvider forwards each request by
 * reflection to a provider object built from a type name, and DesCipher is a 64-bit-block
 * symmetric algorithm whose transforms come from DesEncryptor and DesDecryptor. Reflection calls
 * go through InvokeMethod, which capitalizes the requested name, finds a public method by the
 * runtime types of the arguments and turns any failure into a CryptographicException;
 * CreateAlgorithm adds the algorithm name and kind to that message. DesCipher checks each key
 * given to SetKey against two static tables of 8-byte rows before storing it. Both transform
 * classes expand the key into a 32-word schedule that DesCore applies to one 8-byte block at a
 * time.
 */
namespace DataProvider {
    using System;
    using System.Security;
    using System.Security.Cryptography;
    using Microsoft.Win32;
    using System.Reflection;
    /// <summary>
    /// Each listing or factory call is forwarded to a same-named, capitalized method on the
    /// provider object.
    /// </summary>
    internal sealed class ReflectiveCryptoProvider : CryptoProviderBase {
        /// <summary>
        /// Upper-cases only the first character, so "getHashAlgorithms" becomes
        /// "GetHashAlgorithms". An empty string makes a[0] throw, which InvokeMethod turns into a
        /// CryptographicException.
        /// </summary>
        private static string Capitalize(string a) {
            char b = a[0];
            string c;
            bool d = char.IsUpper(b);
            if (!d) {
                a = string.Concat((object)char.ToUpper(b), (object)a.Substring(1));
            }
            c = a;
            return c;
        }
        private static object InvokeMethod(object target, string methodName, object[] args) {
            System.Type[] argTypes;
            System.Type targetType;
            System.Reflection.MethodInfo method;
            object result;
            try {
                methodName = Capitalize(methodName);
                // With null args the lookup uses an empty type array, so only a parameterless
                // overload matches.
                argTypes = new System.Type[0];
                if (args != null) {
                    argTypes = new System.Type[args.Length];
                    for (int index = 0; index < args.Length; index++) {
                        // Types come from the argument values, so a null element throws here and
                        // ends up in the catch below.
                        argTypes[index] = args[index].GetType();
                    }
                }
                targetType = target.GetType();
                // GetMethod returns null when nothing matches, and calling Invoke on that null
                // also lands in the catch.
                method = targetType.GetMethod(methodName, argTypes);
                result = method.Invoke(target, args);
            } catch (System.Exception) {
                // Every exception in the try, including one thrown by the invoked method itself,
                // is replaced by this message.
                throw new System.Security.Cryptography.CryptographicException("Could not call method \"" + methodName + "\": method does not exist.");
            }
            return result;
        }
        /// <summary>
        /// Calls a factory method taking one string. For example, target "p", method
        /// "getHashAlgorithm" and kind "hash algorithm" invoke p.GetHashAlgorithm(algorithmName).
        /// On failure the message names the kind and the algorithm and appends ExceptionText's text
        /// for the caught exception.
        /// </summary>
        private static object CreateAlgorithm(object target, string methodName, string algorithmName, string kind) {
            object result;
            try {
                object[] args = new object[1];
                args[0] = algorithmName;
                result = InvokeMethod(target, methodName, args);
            } catch (System.Exception ex) {
                string[] parts = new string[6];
                parts[0] = "Could not create instance of ";
                parts[1] = kind;
                parts[2] = " \"";
                parts[3] = algorithmName;
                parts[4] = "\": ";
                parts[5] = ExceptionText.GetMessage(ex);
                throw new System.Security.Cryptography.CryptographicException(string.Concat(parts));
            }
            return result;
        }
        /// <summary>
        /// name keeps the type name passed to the constructor, and provider is the object every
        /// request is forwarded to.
        /// </summary>
        private string name = "";
        private object provider = null;
        public ReflectiveCryptoProvider(string typeName) {
            this.provider = CryptoProviderBase.CreateInstance(System.Type.GetType(typeName));
            name = typeName;
        }
        public override string GetName() {
            string a = name;
            return a;
        }
        public override System.Collections.IList GetAsymmetricAlgorithms() {
            // The casts to IList here and below run outside InvokeMethod's try, so a different
            // return type surfaces as InvalidCastException rather than CryptographicException.
            System.Collections.IList a = (System.Collections.IList)InvokeMethod(this.provider, "getAsymmetricAlgorithms", null);
            return a;
        }
        public override System.Collections.IList GetHashAlgorithms() {
            System.Collections.IList a = (System.Collections.IList)InvokeMethod(this.provider, "getHashAlgorithms", null);
            return a;
        }
        public override System.Collections.IList GetTlsHashAlgorithms() {
            try {
                // If the provider lacks this method, or calling it fails, the general hash list is
                // returned instead.
                return (System.Collections.IList)InvokeMethod(this.provider, "getTLSHashAlgorithms", null);
            } catch (System.Security.Cryptography.CryptographicException) {
                return GetHashAlgorithms();
            }
        }
        public override System.Collections.IList GetKeyedHashAlgorithms() {
            System.Collections.IList a = (System.Collections.IList)InvokeMethod(this.provider, "getKeyedHashAlgorithms", null);
            return a;
        }
        public override System.Collections.IList GetRandomNumberGenerators() {
            System.Collections.IList a = (System.Collections.IList)InvokeMethod(this.provider, "getRandomNumberGenerators", null);
            return a;
        }
        public override System.Collections.IList GetSymmetricAlgorithms() {
            System.Collections.IList a = (System.Collections.IList)InvokeMethod(this.provider, "getSymmetricAlgorithms", null);
            return a;
        }
        public override System.Security.Cryptography.AsymmetricAlgorithm GetAsymmetricAlgorithm(string a) {
            System.Security.Cryptography.AsymmetricAlgorithm b = (System.Security.Cryptography.AsymmetricAlgorithm)CreateAlgorithm(this.provider, "getAsymmetricAlgorithm", a, "asymmetric algorithm");
            return b;
        }
        public override System.Security.Cryptography.HashAlgorithm GetHashAlgorithm(string a) {
            System.Security.Cryptography.HashAlgorithm b = (System.Security.Cryptography.HashAlgorithm)CreateAlgorithm(this.provider, "getHashAlgorithm", a, "hash algorithm");
            return b;
        }
        public override System.Security.Cryptography.HashAlgorithm GetTlsHashAlgorithm(string a) {
            try {
                // On failure the same name gets a second lookup through GetHashAlgorithm, and that
                // lookup's exception propagates.
                return (System.Security.Cryptography.HashAlgorithm)CreateAlgorithm(this.provider, "getTLSHashAlgorithm", a, "tls hash algorithm");
            } catch (System.Security.Cryptography.CryptographicException) {
                return GetHashAlgorithm(a);
            }
        }
        public override System.Security.Cryptography.KeyedHashAlgorithm GetKeyedHashAlgorithm(string a) {
            System.Security.Cryptography.KeyedHashAlgorithm b = (System.Security.Cryptography.KeyedHashAlgorithm)CreateAlgorithm(this.provider, "getKeyedHashAlgorithm", a, "keyed hash algorithm");
            return b;
        }
        public override System.Security.Cryptography.RandomNumberGenerator GetRandomNumberGenerator(string a) {
            System.Security.Cryptography.RandomNumberGenerator b = (System.Security.Cryptography.RandomNumberGenerator)CreateAlgorithm(this.provider, "getRandomNumberGenerator", a, "random number generator");
            return b;
        }
        public override System.Security.Cryptography.SymmetricAlgorithm GetSymmetricAlgorithm(string a) {
            System.Security.Cryptography.SymmetricAlgorithm b = (System.Security.Cryptography.SymmetricAlgorithm)CreateAlgorithm(this.provider, "getSymmetricAlgorithm", a, "symmetric algorithm");
            return b;
        }
    }
    /// <summary>
    /// Key and block size are both fixed at 64 bits. Keys given to SetKey are screened against the
    /// WeakKeys and SemiWeakKeys tables.
    /// </summary>
    internal class DesCipher : SymmetricAlgorithmBase {
        private static byte[][] WeakKeys;
        private static byte[][] SemiWeakKeys;
        public DesCipher() {
            System.Security.Cryptography.KeySizes[] a = new System.Security.Cryptography.KeySizes[1];
            // A step of 0 with equal minimum and maximum allows exactly one size.
            a[0] = new System.Security.Cryptography.KeySizes(64, 64, 0);
            this.LegalKeySizesValue = a;
            a = new System.Security.Cryptography.KeySizes[1];
            a[0] = new System.Security.Cryptography.KeySizes(64, 64, 0);
            this.LegalBlockSizesValue = a;
            BlockSizeValue = 64;
            // GenerateIV takes its length from FeedbackSizeValue, so 64 gives an 8-byte IV.
            FeedbackSizeValue = 64;
            KeySizeValue = 64;
            ModeValue = System.Security.Cryptography.CipherMode.CBC;
            PaddingValue = System.Security.Cryptography.PaddingMode.None;
        }
        public override System.Security.Cryptography.ICryptoTransform CreateDecryptor(byte[] a, byte[] b) {
            // Mode and padding are read from the fields when the transform is created, so later
            // changes do not affect an existing transform. The key passed here is not run through
            // ValidateKey, since only SetKey calls it.
            System.Security.Cryptography.ICryptoTransform f = new DesDecryptor(a, b, ModeValue, PaddingValue);
            return f;
        }
        public override System.Security.Cryptography.ICryptoTransform CreateEncryptor(byte[] a, byte[] b) {
            System.Security.Cryptography.ICryptoTransform f = new DesEncryptor(a, b, ModeValue, PaddingValue);
            return f;
        }
        public override void GenerateKey() {
            // 64 / 8 gives 8 random bytes. If they match a table row, SetKey throws instead of
            // drawing again.
            SetKey(SecureRandom.GetBytes(KeySizeValue / 8));
        }
        public override void GenerateIV() {
            SetIV(SecureRandom.GetBytes(FeedbackSizeValue / 8));
        }
        public override void SetKey(byte[] a) {
            // Validation runs before base.SetKey, so a rejected key never replaces the stored one.
            ValidateKey(a, 0);
            base.SetKey(a);
        }
        protected static void ValidateKey(byte[] a, int b) {
            // A key is rejected when its first 8 bytes match any row of either table.
            bool f = !MatchesWeakKey(a, 0) && !MatchesSemiWeakKey(a, 0);
            if (!f) {
                throw new System.Security.Cryptography.CryptographicException("Invalid key: too weak.");
            }
        }
        public static bool IsSemiWeakKey(byte[] a) {
            bool b = MatchesSemiWeakKey(a, 0);
            return b;
        }
        public static bool MatchesSemiWeakKey(byte[] key, int offset) {
            return MatchesAny(SemiWeakKeys, key, offset);
        }
        public static bool IsWeakKey(byte[] a) {
            bool b = MatchesWeakKey(a, 0);
            return b;
        }
        public static bool MatchesWeakKey(byte[] key, int offset) {
            return MatchesAny(WeakKeys, key, offset);
        }
        /// <summary>
        /// Compares key[offset..offset+7] with each row, ignoring the low bit of every byte. For
        /// example, key byte 0x20 and row byte 0x21 both mask to 0x20 and count as equal.
        /// </summary>
        private static bool MatchesAny(byte[][] table, byte[] key, int offset) {
            for (int row = 0; row < table.Length; row++) {
                int column = 0;
                // The scan of a row stops at its first differing byte. A key shorter than offset +
                // 8 therefore throws IndexOutOfRangeException only if every byte it has matches
                // the row up to its end.
                while (column < 8 && (table[row][column] & 0xFE) == (key[column + offset] & 0xFE)) { // parity bits do not count
                    column++;
                }
                // Only a full run of eight equal bytes reaches column 8.
                if (column == 8) {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Builds both tables once, before first use: 4 rows in WeakKeys and 12 in SemiWeakKeys,
        /// each 8 bytes. MatchesAny needs every row to hold at least 8 entries.
        /// </summary>
        static DesCipher() {
            byte[][] a = new byte[4][];
            a[0] = new byte[]{1, 1, 1, 1, 1, 1, 1, 1};
            a[1] = new byte[]{254, 254, 254, 254, 254, 254, 254, 254};
            a[2] = new byte[]{31, 31, 31, 31, 14, 14, 14, 14};
            a[3] = new byte[]{224, 224, 224, 224, 241, 241, 241, 241};
            WeakKeys = a;
            a = new byte[12][];
            a[0] = new byte[]{1, 254, 1, 254, 1, 254, 1, 254};
            a[1] = new byte[]{254, 1, 254, 1, 254, 1, 254, 1};
            a[2] = new byte[]{31, 224, 31, 224, 14, 241, 14, 241};
            a[3] = new byte[]{224, 31, 224, 31, 241, 14, 241, 14};
            a[4] = new byte[]{1, 224, 1, 224, 1, 241, 1, 241};
            a[5] = new byte[]{224, 1, 224, 1, 241, 1, 241, 1};
            a[6] = new byte[]{31, 254, 31, 254, 14, 254, 14, 254};
            a[7] = new byte[]{254, 31, 254, 31, 254, 14, 254, 14};
            a[8] = new byte[]{1, 31, 1, 31, 1, 14, 1, 14};
            a[9] = new byte[]{31, 1, 31, 1, 14, 1, 14, 1};
            a[10] = new byte[]{224, 254, 224, 254, 241, 254, 241, 254};
            a[11] = new byte[]{254, 224, 254, 224, 254, 241, 254, 241};
            SemiWeakKeys = a;
        }
    }
    /// <summary>
    /// The key schedule is computed once in the constructor and reused for every block. The
    /// transform marks itself as reusable and as able to take several blocks per call.
    /// </summary>
    internal sealed class DesEncryptor : BlockEncryptorBase {
        private uint[] keySchedule = new uint[32];
        internal DesEncryptor(byte[] key, byte[] iv, System.Security.Cryptography.CipherMode mode, System.Security.Cryptography.PaddingMode padding) : base(iv, 8, 8, mode, padding) {
            DesCore.ExpandKey(key, 0, keySchedule);
            canReuseTransform = true;
            canTransformMultipleBlocks = true;
        }
        protected override void EncryptBlock() {
            // Encrypt returns nothing, so its result is the base class's block buffer as modified
            // in place.
            DesCore.Encrypt(block, keySchedule);
        }
    }
    internal sealed class DesDecryptor : BlockDecryptorBase {
        private uint[] keySchedule = new uint[32];
        internal DesDecryptor(byte[] key, byte[] iv, System.Security.Cryptography.CipherMode mode, System.Security.Cryptography.PaddingMode padding) : base(iv, 8, 8, mode, padding) {
            DesCore.ExpandKey(key, 0, keySchedule);
            canReuseTransform = true;
            canTransformMultipleBlocks = true;
        }
        protected override void DecryptBlock() {
            // CFB and OFB run the block cipher forward on the feedback data in both directions, so
            // decrypting in those modes uses Encrypt. Every other mode uses Decrypt.
            bool a = cipherMode != System.Security.Cryptography.CipherMode.CFB && !(cipherMode == System.Security.Cryptography.CipherMode.OFB);
            if (!a) {
                DesCore.Encrypt(block, keySchedule);
            } else {
                DesCore.Decrypt(block, keySchedule);
            }
        }
    }
}
