/*
 * Decodes little-endian binary data from a byte array with a single forward cursor. Each read
 * consumes bytes, so calls must follow the writer's field order exactly. Every read passes through
 * Need, which checks bounds before advancing and throws WireMalformedException on a short buffer.
 * Lengths are u32 count prefixes, strings are UTF-8 after a count, and optional values start with
 * a presence byte.
 */
using System.Buffers.Binary;
using System.Runtime.InteropServices;
using System.Text;

namespace VelroTec.Core.Nucleo;

/// <summary>Decodificador binário little-endian.</summary>
public sealed class WireReader
{
    private readonly byte[] _b;
    private int _p;
    public WireReader(byte[] b) => _b = b;

    /// <summary>
    /// Returns the start offset of the n-byte slice and then advances the cursor. A negative n is
    /// rejected.
    /// </summary>
    private int Need(int n)
    {
        if (n < 0 || _b.Length - _p < n) throw new WireMalformedException();
        var i = _p; _p += n; return i;
    }
    public byte U8() => _b[Need(1)];
    public bool Bool() => U8() != 0;
    public uint U32() => BinaryPrimitives.ReadUInt32LittleEndian(_b.AsSpan(Need(4), 4));
    public long I64() => BinaryPrimitives.ReadInt64LittleEndian(_b.AsSpan(Need(8), 8));
    /// <summary>
    /// The checked cast throws OverflowException when the 64-bit value falls outside the int range.
    /// </summary>
    public int Int() => checked((int)I64());
    public int Count() => checked((int)U32());
    public double F64() => BitConverter.Int64BitsToDouble(BinaryPrimitives.ReadInt64LittleEndian(_b.AsSpan(Need(8), 8)));

    public string Str()
    {
        var n = Count(); var o = Need(n);
        return Encoding.UTF8.GetString(_b, o, n);
    }
    public byte[] Bytes() { var n = Count(); var o = Need(n); return _b.AsSpan(o, n).ToArray(); }

    public double[] F64s() => F64sRaw(Count());
    private double[] F64sRaw(int n)
    {
        var o = Need(checked(n * 8));
        var v = new double[n];
        // On little-endian hosts the bytes are copied straight into the array. On other hosts each
        // value is decoded on its own.
        if (BitConverter.IsLittleEndian) _b.AsSpan(o, n * 8).CopyTo(MemoryMarshal.AsBytes(v.AsSpan()));
        else for (int i = 0; i < n; i++) v[i] = BitConverter.Int64BitsToDouble(BinaryPrimitives.ReadInt64LittleEndian(_b.AsSpan(o + i * 8, 8)));
        return v;
    }
    public double? OptF64() => Bool() ? F64() : null;
    public long? OptI64() => Bool() ? I64() : null;
    public string? OptStr() => Bool() ? Str() : null;
    public double?[] OptF64s()
    {
        // Layout is a count, then n presence bytes, then n doubles. Absent slots still take 8
        // bytes each: for n=2 that is 2 flag bytes plus 16 value bytes.
        var n = Count(); var o = Need(n);
        var bits = _b.AsSpan(o, n).ToArray(); var vs = F64sRaw(n);
        var r = new double?[n];
        for (int i = 0; i < n; i++) r[i] = bits[i] != 0 ? vs[i] : (double?)null;
        return r;
    }
    public string[] Strs()
    {
        var n = Count();
        // Every string needs at least its 4-byte length prefix, so a count above remaining/4
        // cannot fit. It is rejected before the array is allocated.
        if (n > (_b.Length - _p) / 4) throw new WireMalformedException();
        var r = new string[n];
        for (int i = 0; i < n; i++) r[i] = Str();
        return r;
    }
    public List<T> List<T>(Func<WireReader, T> f)
    {
        // Capacity is capped at 65536 so a huge bogus count does not preallocate memory. The
        // per-element reads still fail once the bytes run out.
        var n = Count(); var r = new List<T>(Math.Min(n, 65536));
        for (int i = 0; i < n; i++) r.Add(f(this));
        return r;
    }
}
