/*
 * Calls the native kart_nucleo library through a single entry point that takes an operation code
 * and a byte buffer. A request is built with WireWriter and passed as a pinned buffer. The native
 * result is copied into a managed array, freed with kt_free, and then decoded. The first response
 * byte is a status: zero means the rest is the payload, and any other value means domain, code and
 * message follow. The bridge version is checked lazily before the first call.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Runtime.InteropServices;
using System.Text;

namespace VelroTec.Core.Nucleo;

/// Erro devolvido pelo núcleo: domínio, código e mensagem.
public sealed class NucleoException : Exception
{
    public uint Domain { get; }
    public uint Code { get; }

    public NucleoException(uint domain, uint code, string message) : base(message)
    {
        Domain = domain;
        Code = code;
    }

    public const uint Bridge = 99;  // ponte
    public const uint Xrk = 1;      // formato XRK
    public const uint Zlib = 2;     // compressão
    public const uint Alfano = 3;   // formato Alfano
    public const uint Math = 4;     // canais calculados
    public const uint Dash = 5;
    public const uint Banco = 6;
    public const uint Conta = 7;
}

/// Fachada sobre a kart_nucleo.dll (P/Invoke).
public static class Nucleo
{
    public const uint BridgeVersion = 1; // tem de casar com a versão da ponte da kart_nucleo.dll

    private const string Lib = "kart_nucleo";

    /// <summary>
    /// Sequential layout keeps the pointer, length and capacity in native order. The struct is
    /// returned by value and handed back whole to kt_free, so Cap must survive unchanged.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct KtBytes
    {
        public IntPtr Ptr;
        public nuint Len;
        public nuint Cap;
    }

    [DllImport(Lib, EntryPoint = "kt_call", CallingConvention = CallingConvention.Cdecl)]
    private static extern unsafe KtBytes KtCall(uint op, byte* input, nuint len);

    [DllImport(Lib, EntryPoint = "kt_free", CallingConvention = CallingConvention.Cdecl)]
    private static extern void KtFree(KtBytes bytes);

    [DllImport(Lib, EntryPoint = "kt_bridge_version", CallingConvention = CallingConvention.Cdecl)]
    private static extern uint KtBridgeVersion();

    /// Versão da ponte carregada.
    public static uint LoadedBridgeVersion() => KtBridgeVersion();

    /// Checagem preguiçosa da versão da ponte, feita na primeira chamada.
    private static readonly Lazy<bool> Checked = new(() =>
    {
        var v = KtBridgeVersion();
        if (v != BridgeVersion)
            throw new InvalidOperationException(
                $"núcleo em Rust desatualizado: compile de novo a kart_nucleo.dll (ponte {v}, app {BridgeVersion})");
        return true;
    });

    /// Uma chamada à ponte.
    public static T Call<T>(Op op, Action<WireWriter>? input, Func<WireReader, T> output)
    {
        // Touching Value forces the version check before any native call.
        _ = Checked.Value;
        var w = new WireWriter();
        // A null input sends an empty body of length 0.
        input?.Invoke(w);
        byte[] raw;
        var span = w.Bytes;
        KtBytes r;
        unsafe
        {
            // For an empty span, GetPinnableReference returns a null reference, so p is null and
            // the length passed is 0.
            fixed (byte* p = &span.GetPinnableReference())
                r = KtCall((uint)op, p, (nuint)span.Length);
        }
        try
        {
            // A length above int.MaxValue throws OverflowException here, and the finally block
            // still frees the native buffer.
            var n = checked((int)(ulong)r.Len);
            raw = new byte[n];
            // The copy is skipped when the result is empty, so Ptr is never read in that case.
            if (n > 0) Marshal.Copy(r.Ptr, raw, 0, n);
        }
        finally
        {
            // The bytes are copied out before this free because Ptr is no longer usable
            // afterwards.
            KtFree(r);
        }
        var rd = new WireReader(raw);
        // Arguments evaluate left to right, so the error tail is read as u32 domain, u32 code and
        // then the message string.
        if (rd.U8() != 0) throw new NucleoException(rd.U32(), rd.U32(), rd.Str());
        return output(rd);
    }

    /// Chamada à ponte com o erro do núcleo repassado como InvalidOperationException.
    public static T Value<T>(Op op, Action<WireWriter>? input, Func<WireReader, T> output)
    {
        try
        {
            // Only NucleoException is rewrapped. WireMalformedException and the version-check
            // failure pass through unchanged.
            return Call(op, input, output);
        }
        catch (NucleoException e)
        {
            throw new InvalidOperationException($"núcleo: {op} falhou: {e.Message}", e);
        }
    }
}

/// Construtor do corpo da chamada.
public sealed class WireWriter
{
    /// <summary>
    /// _n counts the bytes written so far. A span from Bytes goes stale once Grow resizes, because
    /// Array.Resize allocates a new array.
    /// </summary>
    private byte[] _buf = new byte[256];
    private int _n;
    public ReadOnlySpan<byte> Bytes => _buf.AsSpan(0, _n);

    private Span<byte> Grow(int k)
    {
        // Capacity doubles, or grows to the exact need if that is larger. For example, 256 bytes
        // with _n = 250 and k = 8 grows to max(512, 258) = 512.
        if (_n + k > _buf.Length) Array.Resize(ref _buf, Math.Max(_buf.Length * 2, _n + k));
        var s = _buf.AsSpan(_n, k);
        _n += k;
        return s;
    }

    public void U8(byte v) => Grow(1)[0] = v;
    public void Bool(bool v) => U8(v ? (byte)1 : (byte)0);
    public void U32(uint v) => BinaryPrimitives.WriteUInt32LittleEndian(Grow(4), v);
    public void I64(long v) => BinaryPrimitives.WriteInt64LittleEndian(Grow(8), v);
    /// <summary>
    /// All counts and lengths go out as u32 little-endian.
    /// </summary>
    public void Count(int n) => U32((uint)n);

    /// <summary>
    /// A double is written as its raw IEEE bits in little-endian order.
    /// </summary>
    public void F64(double v) => BinaryPrimitives.WriteInt64LittleEndian(Grow(8), BitConverter.DoubleToInt64Bits(v));

    public void Str(string s)
    {
        // The prefix is the UTF-8 byte count, not the character count, so "ção" writes 5 and then
        // 5 bytes.
        var size = Encoding.UTF8.GetByteCount(s);
        Count(size);
        Encoding.UTF8.GetBytes(s, Grow(size));
    }

    public void Data(ReadOnlySpan<byte> d)
    {
        Count(d.Length);
        d.CopyTo(Grow(d.Length));
    }

    public void F64s(IReadOnlyList<double> v)
    {
        Count(v.Count);
        F64sRaw(v);
    }

    private void F64sRaw(IReadOnlyList<double> v)
    {
        // LE é o layout do wire: array contíguo é copiado de uma vez.
        var dst = Grow(v.Count * 8);
        if (BitConverter.IsLittleEndian && v is double[] a)
            MemoryMarshal.AsBytes(a.AsSpan()).CopyTo(dst);
        else
            for (var k = 0; k < v.Count; k++)
                BinaryPrimitives.WriteInt64LittleEndian(dst.Slice(k * 8), BitConverter.DoubleToInt64Bits(v[k]));
    }

    public void OptF64(double? v)
    {
        if (v is { } d) { U8(1); F64(d); }
        else U8(0);
    }

    public void OptI64(long? v)
    {
        if (v is { } d) { U8(1); I64(d); }
        else U8(0);
    }

    public void OptStr(string? v)
    {
        if (v is not null) { U8(1); Str(v); }
        else U8(0);
    }

    /// Coluna de Option<f64>: máscara de bytes + valores (0 onde null).
    public void OptF64s(IReadOnlyList<double?> v)
    {
        // Only one count is written, followed by n mask bytes and then n doubles, so [1.5, null]
        // becomes count 2, mask 01 00, then 1.5 and 0.0.
        Count(v.Count);
        var mask = Grow(v.Count);
        var vals = new double[v.Count];
        for (var k = 0; k < v.Count; k++)
        {
            mask[k] = v[k] is null ? (byte)0 : (byte)1;
            vals[k] = v[k] ?? 0;
        }
        F64sRaw(vals);
    }

    /// Vetor de strings.
    public void Strs(IReadOnlyCollection<string> v)
    {
        Count(v.Count);
        foreach (var s in v) Str(s);
    }
}

/// Resposta do núcleo malformada.
public sealed class WireMalformedException : Exception
{
    public WireMalformedException() : base("resposta do núcleo malformada") { }
}
