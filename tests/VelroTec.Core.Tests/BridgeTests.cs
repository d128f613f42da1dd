/*
 * Checks the native bridge and the helpers built on it. Bad requests must come back as a
 * NucleoException in the Bridge domain rather than a crash. Zlib streams must round-trip with
 * .NET's ZLibStream in both directions, and damaged input must be an XrkException of kind Damaged.
 * The SHA-256 helper must match the .NET digest in lowercase hex.
 */
using System.IO.Compression;
using VelroTec.Core.Nucleo;
using VelroTec.Core.Telemetria;

namespace VelroTec.Core.Tests;

public class BridgeTests
{
    [Fact]
    public void LoadedBridgeIsVersionOne() => Assert.Equal(1u, Nucleo.Nucleo.LoadedBridgeVersion());

    [Fact]
    public void UnknownOpIsABridgeError()
    {
        // Adler32 goes out with a two-byte body and must be refused by the bridge itself; the
        // message check only asks that "3" appear.
        var e = Assert.Throws<NucleoException>(() => Nucleo.Nucleo.Call(Op.Adler32, w => w.Data([1, 2]), r => r.U32()));
        Assert.Equal(NucleoException.Bridge, e.Domain);
        Assert.Contains("3", e.Message);
    }

    [Fact]
    public void MalformedBodyIsAnErrorNotACrash()
    {
        // A lone byte where inflate expects its data must fail inside the bridge as an error.
        var e = Assert.Throws<NucleoException>(() => Nucleo.Nucleo.Call(Op.ZlibInflate, w => w.U8(7), r => r.Bytes()));
        Assert.Equal(NucleoException.Bridge, e.Domain);
    }

    [Fact]
    public void InflatesWhatDotNetDeflated()
    {
        var text = string.Concat(Enumerable.Range(0, 4000).Select(i => $"volta {i % 37};"));
        var plain = System.Text.Encoding.UTF8.GetBytes(text);
        using var ms = new MemoryStream();
        // The inner using closes the ZLibStream before ToArray, so the zlib trailer is written.
        using (var z = new ZLibStream(ms, CompressionLevel.Optimal)) z.Write(plain);
        Assert.Equal(plain, Zlib.Inflate(ms.ToArray()));
    }

    [Fact]
    public void StoredStreamInflatesBack()
    {
        // 70000 bytes is more than one stored deflate block can hold (65535), so Stored must emit
        // several blocks. The cast wraps i * 7 into 0–255.
        var plain = Enumerable.Range(0, 70000).Select(i => (byte)(i * 7)).ToArray();
        var stored = Zlib.Stored(plain);
        using var back = new ZLibStream(new MemoryStream(stored), CompressionMode.Decompress);
        using var ms = new MemoryStream();
        back.CopyTo(ms);
        Assert.Equal(plain, ms.ToArray());
        Assert.Equal(plain, Zlib.Inflate(stored));
    }

    [Fact]
    public void DamagedZlibIsADamagedLog()
    {
        using var ms = new MemoryStream();
        using (var z = new ZLibStream(ms, CompressionLevel.Optimal)) z.Write(new byte[5000]);
        var bytes = ms.ToArray();
        // The last four bytes of a zlib stream hold its Adler-32 checksum, so this corrupts only
        // the check value.
        bytes[^2] ^= 0xff;
        Assert.Equal(XrkErrorKind.Damaged, Assert.Throws<XrkException>(() => Zlib.Inflate(bytes)).Kind);
        Assert.Equal(XrkErrorKind.Damaged, Assert.Throws<XrkException>(() => Zlib.Inflate(bytes[..8])).Kind);
    }

    [Fact]
    public void Sha256IsLowerHex() =>
        Assert.Equal(Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData("abc"u8.ToArray())),
            Database.LocalDatabase.Sha256("abc"u8.ToArray()));
}
