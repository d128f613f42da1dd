/*
 * Frames STCP messages through Nucleo operations: the record encodes payloads and computes
 * checksums, and the decoder buffers incoming bytes and has Nucleo decode one frame per call. Next
 * passes the whole buffer, drops the bytes Nucleo reports as consumed and remembers how many bytes
 * are needed before trying again. Protocol and checksum errors are thrown only after the consumed
 * bytes are dropped.
 */
using VelroTec.Core.Nucleo;

namespace VelroTec.Core.Dash;

public sealed record StcpFrame(StcpTag Tag, byte[] Payload)
{
    public const int HeaderSize = 12;
    public const int TrailerSize = 8;

    /// <summary>
    /// Nucleo returns a 32-bit value; only its low 16 bits are kept.
    /// </summary>
    public static ushort Checksum(byte[] payload) => (ushort)Nucleo.Nucleo.Value<uint>(Op.StcpChecksum,
        w => w.Data(payload),
        r => r.U32());

    /// <summary>
    /// The tag goes first as one flag byte, 1 for Stnc and 0 for Stcp.
    /// </summary>
    public byte[] Encoded() => Nucleo.Nucleo.Value<byte[]>(Op.StcpEncode,
        w => { w.U8(Tag == StcpTag.Stnc ? (byte)1 : (byte)0); w.Data(Payload); },
        r => r.Bytes());

    public bool SamePayload(byte[] other) => Payload.AsSpan().SequenceEqual(other);

    public uint? U32At(int offset)
    {
        // Returns null instead of throwing when four bytes do not fit, e.g. offset 6 in an 8-byte
        // payload.
        if (offset < 0 || offset + 4 > Payload.Length) return null;
        return System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(Payload.AsSpan(offset, 4));
    }
}

public sealed class StcpDecoder
{
    private readonly int _max;
    private readonly List<byte> _buffer = new();
    /// <summary>
    /// Buffer size below which Next skips decoding; set from an incomplete result and reset to zero
    /// after a frame or an error.
    /// </summary>
    private int _need;

    public StcpDecoder(int maxPayload = 1 << 20) { _max = maxPayload; }

    public int BufferedCount => _buffer.Count;

    public void Append(ReadOnlySpan<byte> bytes)
    {
        foreach (var b in bytes) _buffer.Add(b);
    }

    public StcpFrame? Next()
    {
        if (_buffer.Count == 0 || _buffer.Count < _need) return null;
        var (consumed, need, frame, err) = DecodeStep(_buffer.ToArray(), _max);
        // Min keeps a consumed count larger than the buffer from throwing.
        _buffer.RemoveRange(0, Math.Min(consumed, _buffer.Count));
        _need = need;
        // The consumed bytes are already removed, so the next call starts after whatever Nucleo
        // consumed.
        if (err is not null) throw err;
        return frame;
    }

    private static (int consumed, int need, StcpFrame? frame, DashException? err) DecodeStep(byte[] bytes, int max) =>
        Nucleo.Nucleo.Value<(int, int, StcpFrame?, DashException?)>(Op.StcpNext,
            w => { w.Data(bytes); w.I64(max); },
            r =>
            {
                byte kind = r.U8();
                int consumed = r.Int();
                // Result kinds: 0 is incomplete with a needed byte count, 1 is a frame with a tag
                // byte and payload, 2 is a protocol error message, and anything else is a checksum
                // failure.
                switch (kind)
                {
                    case 0: return (consumed, r.Int(), (StcpFrame?)null, (DashException?)null);
                    case 1:
                        var tag = r.U8() == 1 ? StcpTag.Stnc : StcpTag.Stcp;
                        return (consumed, 0, new StcpFrame(tag, r.Bytes()), null);
                    case 2: return (consumed, 0, null, new DashException(DashErrorKind.ProtocolError, r.Str()));
                    default: return (consumed, 0, null, new DashException(DashErrorKind.BadChecksum));
                }
            });
}
