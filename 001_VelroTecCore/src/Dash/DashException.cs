/*
 * Carries a dash failure kind plus optional detail text and a seconds count, and builds its
 * Portuguese user message from them before the base constructor runs. Callers sort failures
 * through the flags: IsRetryable for transient link or framing faults and DeviceIsGone for a
 * device that has dropped off. The static Is helper matches a kind on any exception.
 */
namespace VelroTec.Core.Dash;

public sealed class DashException : Exception, IDeviceGoneError
{
    /// <summary>
    /// Drives the message, both flags and Is matching.
    /// </summary>
    public DashErrorKind Kind { get; }
    /// <summary>
    /// Appended to the message only for kinds whose text ends in a colon (connection failure,
    /// protocol error, file, decompression and not-supported errors); ignored for the rest.
    /// </summary>
    public string Detail { get; }
    /// <summary>
    /// Read only by the DownloadStalled message, e.g. 30 yields "(30 s sem dados)".
    /// </summary>
    public int Seconds { get; }

    /// <summary>
    /// Text is static so it can build the message inside the base initializer, before these
    /// properties are assigned; unmapped kinds fall back to the enum name.
    /// </summary>
    public DashException(DashErrorKind kind, string detail = "", int seconds = 0)
        : base(Text(kind, detail, seconds))
    {
        Kind = kind; Detail = detail; Seconds = seconds;
    }

    /// <summary>
    /// Covers transport and framing faults only; DownloadStalled counts as device gone but is not
    /// retried.
    /// </summary>
    public bool IsRetryable => Kind is
        DashErrorKind.Timeout or
        DashErrorKind.ConnectionClosed or
        DashErrorKind.ConnectionFailed or
        DashErrorKind.HandshakeFailed or
        DashErrorKind.ProtocolError or
        DashErrorKind.BadChecksum;

    /// <summary>O painel saiu do ar: a conexão caiu, não abriu ou ficou muda (também pelo vigia de inatividade).</summary>
    public bool DeviceIsGone => Kind is DashErrorKind.Timeout or DashErrorKind.ConnectionClosed or DashErrorKind.ConnectionFailed or DashErrorKind.DownloadStalled;

    /// The localized message for an error kind.
    public static string Text(DashErrorKind kind, string m = "", int s = 0) => kind switch
    {
        DashErrorKind.Timeout => "Tempo esgotado esperando o dash.",
        DashErrorKind.ConnectionClosed => "Conexão encerrada pelo dash.",
        DashErrorKind.ConnectionFailed => "Falha de conexão: " + m,
        DashErrorKind.HandshakeFailed => "O dash não respondeu ao handshake (talvez precise ser religado).",
        DashErrorKind.ProtocolError => "Erro de protocolo: " + m,
        DashErrorKind.BadChecksum => "Checksum inválido.",
        DashErrorKind.Recording => "O dash está gravando; download adiado.",
        DashErrorKind.RecordingStateUnknown => "Não foi possível confirmar que o dash está parado.",
        DashErrorKind.FileNotFound => "Arquivo não encontrado: " + m,
        DashErrorKind.InvalidFileName => "Nome de arquivo inválido: " + m,
        DashErrorKind.DecompressionFailed => "Falha ao descomprimir: " + m,
        DashErrorKind.NotSupported => "Não suportado: " + m,
        DashErrorKind.DownloadStalled => $"O MyChron parou de responder durante o download ({s} s sem dados). Tente de novo.",
        DashErrorKind.DownloadTooLong => "O download demorou demais. Tente de novo.",
        DashErrorKind.ListingTimeout => "O MyChron não respondeu ao listar as sessões. Confira o Wi-Fi e tente de novo.",
        DashErrorKind.NotFound => "Nenhum MyChron encontrado na rede. Ligue o painel e confira o Wi-Fi.",
        DashErrorKind.LocalNetworkDenied => "O Windows bloqueou o acesso à rede local. Permita o VelroTec no Firewall do Windows.",
        _ => kind.ToString(),
    };

    /// True if an exception is specifically this kind.
    public static bool Is(Exception e, DashErrorKind kind) => e is DashException d && d.Kind == kind;
}
