using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using DataProvider;
using Xunit;

// HTTP/2 frames with HPACK, DES, BigNumber key arithmetic.
public class CryptoAndFramesTests
{
    static byte[] Bytes(string hex) { return Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(2 * i, 2), 16)).ToArray(); }
    static string Hex(byte[] b) { return BitConverter.ToString(b).Replace("-", "").ToLowerInvariant(); }
    static string Join(HeaderList h) { return string.Join(",", h.Select(f => f.GetName() + "=" + f.GetValue())); }

    // Each frame type parsed from its wire form (RFC 7540 section 6), its fields read, and written back byte for byte.
    [Theory]
    [InlineData("0000050001000000016869212121", "hi!!!")]                      // DATA, END_STREAM
    [InlineData("000003010400000001828784", ":method=GET,:scheme=https,:path=/")] // HEADERS (static table)
    [InlineData("0000050200000000038000000110", "")]                           // PRIORITY
    [InlineData("00000403000000000100000008", "8")]                            // RST_STREAM CANCEL
    [InlineData("00000c0400000000000003000000640004000100ff", "100/65791")]     // SETTINGS
    [InlineData("00000705040000000100000002828684", ":method=GET,:scheme=http,:path=/")] // PUSH_PROMISE
    [InlineData("0000080601000000000102030405060708", "0102030405060708")]     // PING ACK
    [InlineData("00000a0700000000000000000500000002cafe", "")]                 // GOAWAY with debug data
    [InlineData("00000408000000000100010000", "65536")]                        // WINDOW_UPDATE
    [InlineData("000003090400000001828784", ":method=GET,:scheme=https,:path=/")] // CONTINUATION
    public void FrameReadAndWrittenBack(string hex, string fields)
    {
        Frame[] kinds = { new DataFrame(), new HeadersFrame(), new PriorityFrame(), new RstStreamFrame(), new SettingsFrame(),
            new PushPromiseFrame(), new PingFrame(), new GoAwayFrame(), new WindowUpdateFrame(), new ContinuationFrame() };
        Frame frame = kinds[Convert.ToInt32(hex.Substring(6, 2), 16)];
        frame.Parse(Bytes(hex));
        string read;
        switch (frame)
        {
            case DataFrame f: read = Encoding.ASCII.GetString(f.GetData()); Assert.True(f.GetFlags()); break;
            case HeadersFrame f: read = Join(f.GetHeaders()); Assert.True(f.IsEndHeaders()); break;
            case PushPromiseFrame f: read = Join(f.GetHeaders()); break;
            case ContinuationFrame f: read = Join(f.GetHeaders()); break;
            case RstStreamFrame f: read = "" + f.GetErrorCode(); break;
            case SettingsFrame f: read = f.GetMaxConcurrentStreams() + "/" + f.GetInitialWindowSize(); Assert.Equal(-1, f.GetMaxFrameSize()); break;
            case PingFrame f: read = Hex(f.GetOpaqueData()); Assert.True(f.GetLength()); break;
            case WindowUpdateFrame f: read = "" + f.GetWindowSizeIncrement(); break;
            default: read = ""; break;
        }
        Assert.Equal(fields, read);
        Assert.Equal(hex, Hex(frame.Serialize()));
    }

    // RFC 7541 C.3 (plain literals) and C.4 (Huffman): three requests on one connection, so the dynamic table is exercised.
    [Theory]
    [InlineData(false, "828684410f7777772e6578616d706c652e636f6d", "828684be58086e6f2d6361636865",
        "828785bf400a637573746f6d2d6b65790c637573746f6d2d76616c7565")]
    [InlineData(true, "828684418cf1e3c2e5f23a6ba0ab90f4ff", "828684be5886a8eb10649cbf",
        "828785bf408825a849e95ba97d7f8925a849e95bb8e8b4bf")]
    public void HpackRequestsMatchRfc7541(bool huffman, string first, string second, string third)
    {
        foreach (HeaderTable t in new[] { HpackTables.T.GetEncoderTable(), HpackTables.T.GetDecoderTable() }) { t.SetMaxSize(0); t.SetMaxSize(4096); }
        string[][] requests = {
            new[] { ":method", "GET", ":scheme", "http", ":path", "/", ":authority", "www.example.com" },
            new[] { ":method", "GET", ":scheme", "http", ":path", "/", ":authority", "www.example.com", "cache-control", "no-cache" },
            new[] { ":method", "GET", ":scheme", "https", ":path", "/index.html", ":authority", "www.example.com", "custom-key", "custom-value" } };
        string[] expected = { first, second, third };
        for (int r = 0; r < 3; r++)
        {
            HeaderList list = new HeaderList();
            for (int i = 0; i < requests[r].Length; i += 2) list.Add(new HeaderField(requests[r][i], requests[r][i + 1]));
            Assert.Equal(expected[r], Hex(HeadersFrame.EncodeHeaders(list, huffman)));
            byte[] block = Bytes(expected[r]);
            Assert.Equal(Join(list), Join(HeadersFrame.DecodeHeaderBlock(block, 0, block.Length)));
        }
        Assert.Equal("www.example.com", HpackTables.T.GetDecoderTable().Get(64).GetValue()); // oldest of three entries
    }

    [Fact]
    public void HeadersFrameWithHuffmanRoundTrips()
    {
        HeadersFrame frame = new HeadersFrame();
        frame.GetHeaders().Add(new HeaderField(":status", "302"));
        frame.GetHeaders().Add(new HeaderField("location", "https://www.example.com"));
        frame.SetEndHeaders();
        frame.SetStreamId(3);
        HeadersFrame read = new HeadersFrame();
        read.Parse(frame.Serialize());
        Assert.Equal(":status=302,location=https://www.example.com", Join(read.GetHeaders()));
        Assert.Equal(3, read.GetStreamId());
    }

    [Theory]
    [InlineData("000005000000000001686921", "FRAME_SIZE_ERROR")]   // DATA shorter than its length
    [InlineData("000003010400000001418100", "COMPRESSION_ERROR")]  // HEADERS: Huffman padding not all ones
    public void MalformedFrameIsReported(string hex, string error)
    {
        Frame frame = hex.Substring(6, 2) == "00" ? (Frame)new DataFrame() : new HeadersFrame();
        Assert.Contains(error, Assert.ThrowsAny<Exception>(() => frame.Parse(Bytes(hex))).Message);
    }

    // FIPS 81 / Stallings test vector, then CBC with PKCS7 against the framework's DES.
    [Fact]
    public void DesStandardVectorAndCbcMatchFramework()
    {
        using (DesCipher des = new DesCipher { Key = Bytes("133457799bbcdff1"), Mode = CipherMode.ECB })
        {
            byte[] c = des.CreateEncryptor().TransformFinalBlock(Bytes("0123456789abcdef"), 0, 8);
            Assert.Equal("85e813540f0ab405", Hex(c));
            Assert.Equal("0123456789abcdef", Hex(des.CreateDecryptor().TransformFinalBlock(c, 0, 8)));
        }
        byte[] key = Bytes("0e329232ea6d0d73"), iv = Bytes("1234567890abcdef"), text = Encoding.ASCII.GetBytes("Now is the time for all good men");
        byte[] expected;
        using (DES reference = new DESCryptoServiceProvider { Key = key, IV = iv, Mode = CipherMode.CBC, Padding = PaddingMode.PKCS7 })
            expected = reference.CreateEncryptor().TransformFinalBlock(text, 0, text.Length);
        using (DesCipher des = new DesCipher { Key = key, IV = iv, Padding = PaddingMode.PKCS7 })
        {
            Assert.Equal(Hex(expected), Hex(des.CreateEncryptor().TransformFinalBlock(text, 0, text.Length)));
            Assert.Equal(text, des.CreateDecryptor().TransformFinalBlock(expected, 0, expected.Length));
        }
    }

    [Theory]
    [InlineData("0101010101010101", true, false)]
    [InlineData("0000000000000000", true, false)]   // parity bits do not count
    [InlineData("1f1f1f1f0e0e0e0e", true, false)]
    [InlineData("01fe01fe01fe01fe", false, true)]
    [InlineData("133457799bbcdff1", false, false)]
    public void DesWeakKeysAreRefused(string hex, bool weak, bool semiWeak)
    {
        byte[] key = Bytes(hex);
        Assert.Equal(weak, DesCipher.IsWeakKey(key));
        Assert.Equal(semiWeak, DesCipher.IsSemiWeakKey(key));
        DesCipher des = new DesCipher();
        if (weak || semiWeak) Assert.Throws<CryptographicException>(() => des.Key = key);
        else des.Key = key;
    }

    // The key interfaces hand RSA components as BigNumber: check them the way an RSA user does.
    [Fact]
    public void BigNumberDoesRsaArithmetic()
    {
        RSAParameters k;
        byte[] data = Encoding.ASCII.GetBytes("abc"), signature;
        using (var rsa = new RSACryptoServiceProvider(512))
        {
            k = rsa.ExportParameters(true);
            signature = rsa.SignData(data, new SHA1CryptoServiceProvider());
        }
        BigNumber n = new BigNumber(k.Modulus), e = new BigNumber(k.Exponent), d = new BigNumber(k.D);
        BigNumber p = new BigNumber(k.P), q = new BigNumber(k.Q);
        Assert.Equal(n, p.Multiply(q));
        Assert.Equal(new BigNumber(k.DP), d.Mod(p.Subtract(BigNumber.One)));
        Assert.Equal(BigNumber.One, new BigNumber(k.InverseQ).Multiply(q).Mod(p));
        // Verifying a PKCS#1 v1.5 signature: s^e mod n = 00 01 FF.. 00 DigestInfo(SHA-1(data)).
        byte[] em = new BigNumber(signature).ModPow(e, n).ToByteArray();
        Assert.Equal(1, em[0]);
        Assert.Equal(Hex(new SHA1CryptoServiceProvider().ComputeHash(data)), Hex(em.Skip(em.Length - 20).ToArray()));
        BigNumber m = new BigNumber(0x1234567890abcdefUL).Add(new BigNumber(data));
        Assert.Equal(m, m.ModPow(e, n).ModPow(d, n));
        Assert.Equal("1234567890ABCDEF", new BigNumber(Bytes("001234567890abcdef")).ToString());
    }
}
