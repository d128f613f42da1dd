using System.Buffers.Binary;
using VelroTec.Core.Nucleo;
using VelroTec.Core.Database;

namespace VelroTec.Core.Dash;

/// <summary>
/// The AiM Solo 2 protocol: what to say, when, and in what words.
/// </summary>
public static class AimProtocol
{
    /// <summary>
    /// Each command is a pair of numbers; only these two are listed as read-only below, so any new
    /// command stays outside that set unless added there.
    /// </summary>
    public static readonly DashCommand ReadFile = new(2, 4);
    public static readonly DashCommand ListSessions = new(36, 2);

    public static readonly IReadOnlySet<DashCommand> ReadOnlyCommands = new HashSet<DashCommand>
    {
        ReadFile,
        ListSessions,
    };

    /// <summary>
    /// The dash listens for TCP on this port at its own access-point address.
    /// </summary>
    public const int TcpPort = 2_000;
    public const int UdpPort = 36_002;
    public const int DiscoveryReplyLength = 236;
    public const string AccessPointHost = "10.0.0.1";
    public const string FilePathPrefix = "1:/mem/";
    /// <summary>
    /// Files arrive in pieces of at most this many bytes, each answered by an ACK carrying the
    /// running offset.
    /// </summary>
    public const int ChunkSize = 65_472;
    public const int HelloReplyVersionOffset = 5;
    public const int SupportedStcpVersion = 9;

    /// <summary>Datagram prefix the dash will answer.</summary>
    public static readonly byte[] DiscoveryProbe = "aim-ka"u8.ToArray();

    /// <summary>
    /// The client's side of the protocol-version handshake.
    /// </summary>
    public static readonly byte[] HelloPayload = [0, 0, 0, 0, 6, 8, 0, 0];

    /// <summary>
    /// What the dash's reply declares, null when the bytes are not a reply at all.
    /// </summary>
    public static int? HelloVersion(StcpFrame f)
    {
        var p = f.Payload;
        // The Nucleo call is told which tag the frame carried: 1 for stnc, 0 for stcp.
        var t = f.Tag == StcpTag.Stnc ? (byte)1 : (byte)0;
        // A reply whose version the call cannot read yields null, and the caller treats it as no
        // reply at all.
        return Nucleo.Nucleo.Value(Op.HelloVersion, w =>
        {
            w.U8(t);
            w.Data(p);
        }, r => r.OptI64())
            is { } v ? (int)v : null;
    }

    /// <summary>Our own hello sent back unchanged.</summary>
    public static bool IsHelloEcho(StcpFrame f) => f.Tag == StcpTag.Stcp && f.SamePayload(HelloPayload);
    /// <summary>
    /// The first header may wait on the dash opening the file, so it gets five seconds; the second
    /// follows at once and gets one.
    /// </summary>
    public static readonly TimeSpan TransferFirstHeaderTimeout = TimeSpan.FromSeconds(5);
    public static readonly TimeSpan TransferSecondHeaderTimeout = TimeSpan.FromSeconds(1);
    public static readonly TimeSpan TransferChunkTimeout = TimeSpan.FromSeconds(15);

    /// <summary>
    /// The silence that ends a list.
    /// </summary>
    public static readonly TimeSpan ListIdleTimeout = TimeSpan.FromSeconds(1.5);

    // -- Transfer header ---------------------------------------------------
    /// <summary>A transfer header frame's payload: 64 bytes.</summary>
    public const int TransferHeaderPayloadLength = 64;

    /// <summary>Total size.</summary>
    public const int TransferTotalSizeOffset = 16;

    /// <summary>Chunk size.</summary>
    public const int TransferChunkSizeOffset = 20;

    /// <summary>Stage word.</summary>
    public const int TransferStageOffset = 24;

    /// <summary>The two opening headers.</summary>
    public const ushort TransferStageFirst = 2569;
    /// <summary>
    /// Offset 24 of a header must hold one of these two values, first 2569 then 2577, before any
    /// chunk is accepted.
    /// </summary>
    public const ushort TransferStageSecond = 2577;

    /// <summary>
    /// Where the chunk ACKs start.
    /// </summary>
    public const uint FirstAckOffset = 0;

    /// <summary>
    /// At most four frames may come before the transfer headers.
    /// </summary>
    public const int MaxPreambleFrames = 4;

    /// <summary>
    /// Whether the transfer header frame echoes the request on the wire.
    /// </summary>
    public const bool TransferHeaderEchoesCommand = false;

    // -- Frames ------------------------------------------------------------
    public static StcpFrame Hello() => new(StcpTag.Stcp, [.. HelloPayload]);

    /// <summary>
    /// The offset is written as four little-endian bytes, so 65,472 becomes 0xC0 0xFF 0x00 0x00.
    /// </summary>
    public static StcpFrame Ack(uint offset)
    {
        var p = new byte[4];
        BinaryPrimitives.WriteUInt32LittleEndian(p, offset);
        return new StcpFrame(StcpTag.Stcp, p);
    }

    /// <summary>
    /// The session-list request.
    /// </summary>
    public static StcpFrame ListRequest() => new(StcpTag.Stnc, Nucleo.Nucleo.Value(Op.ListRequest, null, r => r.Bytes()));

    /// <summary>The 168-byte reply that opens every list.</summary>
    public const int ListStatusAckBytes = 168;

    /// <summary>Whether the dash accepts this session file name.</summary>
    public static bool IsValidSessionFileName(string name) => Nucleo.Nucleo.Value(Op.IsValidFileName, w => w.Str(name), r => r.Bool());

    /// <summary>The stnc request for one file.</summary>
    public static StcpFrame ReadFileRequest(string fileName)
    {
        // A name the call rejects gives null, which becomes an InvalidFileName error carrying the
        // name, so no request goes out for it.
        var p = Nucleo.Nucleo.Value(Op.ReadFileRequest, w => w.Str(fileName), r => r.Bool() ? r.Bytes() : null);
        return p is not null ? new StcpFrame(StcpTag.Stnc, p) : throw new DashException(DashErrorKind.InvalidFileName, fileName);
    }

    /// <summary>The command and the text behind it, when the payload is a parseable one.</summary>
    public static (DashCommand Command, string Text)? DecodeCommand(byte[] payload) => Nucleo.Nucleo.Value(Op.DecodeCommand, w => w.Data(payload), r => !r.Bool() ? null : ((DashCommand Command, string Text)?)(new DashCommand((ushort)r.U32(), (ushort)r.U32()), r.Str()));
}
