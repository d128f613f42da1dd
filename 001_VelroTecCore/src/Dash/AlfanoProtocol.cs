using System.Runtime.CompilerServices;
using VelroTec.Core.Nucleo;

namespace VelroTec.Core.Dash;

/// <summary>Um comando do Alfano: o tipo, o PIN e os dois campos numéricos que vão no quadro.</summary>
public readonly record struct AlfanoCommand(byte Kind, string Pin = "", long A = 0, long Count = 0)
{
    public byte Code => Kind switch
    {
        0 => 0x2D,
        1 => 0x36,
        2 => 0x2B,
        _ => 0x17,
    };

    /// <summary>
    /// Expected reply size in bytes per kind; a page read expects Count times 257, so Pages(addr,
    /// 8) waits for 2056 bytes.
    /// </summary>
    public int ResponseLength => Kind switch
    {
        0 => 1,
        1 => 16,
        2 => 129,
        _ => (int)Count * 257,
    };

    public static AlfanoCommand Open(string pin = AlfanoProtocol.DefaultPin) => new(0, pin);
    public static readonly AlfanoCommand Identify = new(1);
    public static AlfanoCommand Block(int n) => new(2, A: n);
    public static AlfanoCommand Pages(long address, int count) => new(3, A: address, Count: count);
}

/// <summary>Constantes do Alfano e fachadas do núcleo que montam e leem os quadros do cabo.</summary>
public static class AlfanoProtocol
{
    /// <summary>Prefixo do nome que o aparelho anuncia ("ALFANO-999999986") — vem do Alfano, não deste app.</summary>
    public const string NamePrefix = "ALFANO-";

    public const int FrameSize = 258;
    public const int PageSize = 256;
    public const int MaxPagesPerRead = 8;
    public const string DefaultPin = "000000";

    public static readonly Guid Service = Guid.Parse("49535343-FE7D-4AE5-8FA9-9FAFD205E455");
    public static readonly Guid NotifyCharacteristic = Guid.Parse("49535343-1E4D-4BD9-BA61-23C647249616");
    public static readonly Guid WriteCharacteristic = Guid.Parse("49535343-8841-43F4-A8D4-ECBE34729BB3");

    /// <summary>
    /// Exactly the four codes that Code can produce; AlfanoBus.Request rejects any command whose
    /// code is missing here.
    /// </summary>
    public static readonly IReadOnlySet<byte> ReadOnlyCodes =
        new HashSet<byte> { 0x2D, 0x36, 0x2B, 0x17 };
    /// <summary>Os bytes do quadro saem do service <c>Op.AlfanoFrame</c> do núcleo.</summary>
    public static byte[] Frame(AlfanoCommand c)
    {
        // Field order Kind, Pin, A, Count must match what the core's frame service reads.
        return Nucleo.Nucleo.Value(Op.AlfanoFrame, w =>
        {
            w.U8(c.Kind);
            w.Str(c.Pin);
            w.I64(c.A);
            w.I64(c.Count);
        }, r => r.Bytes());
    }
    /// <summary>Fachada do service <c>Op.AlfanoBlock</c>; erros do núcleo viram <see cref="AlfanoException"/>.</summary>
    public static byte[] BlockPayload(byte[] reply) =>
        AlfanoException.From(() => Nucleo.Nucleo.Call(Op.AlfanoBlock, w => w.Data(reply),
            r => r.Bytes()));

    /// <summary>Fachada do service <c>Op.AlfanoPages</c>; erros do núcleo viram <see cref="AlfanoException"/>.</summary>
    public static byte[] PagesPayload(byte[] reply, int count) =>
        AlfanoException.From(() => Nucleo.Nucleo.Call(Op.AlfanoPages, w => { w.Data(reply); w.I64(count); },
            r => r.Bytes()));
}

/// <summary>O diretório do bloco do Alfano: quantas sessões, a primeira delas e o ponteiro de escrita.</summary>
public sealed record AlfanoDirectory(int Count, int First, long WritePointer)
{
    public const int Block = 15;

    /// <summary>
    /// Returns null when the core reports the block as not a directory.
    /// </summary>
    public static AlfanoDirectory? Parse(byte[] b) =>
        Nucleo.Nucleo.Value(Op.AlfanoDirectory, w => w.Data(b), r =>
        {
            if (!r.Bool()) return null;
            return new AlfanoDirectory(r.Int(), r.Int(), r.I64());
        });

    /// <summary>
    /// Yields First through First+Count-1, dropping indices above 255; First 250 with Count 10
    /// gives 250 to 255.
    /// </summary>
    public IEnumerable<int> Entries => Enumerable.Range(0, Count)
        .Select(i => First + i).Where(i => i <= 255);
}

public sealed record AlfanoEntry(int Index, long Start, long LapTable, int Laps, long? BestLapMs, byte[] Raw)
{
    public static AlfanoEntry? Parse(int index, byte[] b) =>
        Nucleo.Nucleo.Value<AlfanoEntry?>(Op.AlfanoEntry, w => w.Data(b), r =>
        {
            if (!r.Bool()) return null;
            var start = r.I64();
            var laptable = r.I64();
            var laps = r.Int();
            var best = r.OptI64();
            // Raw keeps at most the first 128 bytes of the block as given.
            return new AlfanoEntry(index, start, laptable, laps, best,
                b.Take(128).ToArray());
        });
}

/// <summary>O cabeçalho de uma sessão do Alfano: data, hora, pista, piloto e <see cref="Next"/>.</summary>
public sealed record AlfanoHeader(string Date, string Time, string Track, string Driver, long Next)
{
    public static AlfanoHeader? Parse(byte[] b) =>
        Nucleo.Nucleo.Value<AlfanoHeader?>(Op.AlfanoHeader, w => w.Data(b), r =>
        {
            // A false flag from the core means the bytes are not a header, so the result is null.
            if (!r.Bool()) return null;
            return new AlfanoHeader(r.Str(), r.Str(), r.Str(), r.Str(), r.I64());
        });
}

/// <summary>Monta o arquivo de uma sessão a partir da entrada, dos setores e dos dados, pelo service
/// <c>Op.AlfanoEncode</c> do núcleo.</summary>
public static class AlfanoFile
{
    public static byte[] Encode(byte[] entry, byte[] sectors, byte[] data) =>
        Nucleo.Nucleo.Value(Op.AlfanoEncode, w =>
        {
            // The entry, sectors and data order must match what the encode service reads.
            w.Data(entry);
            w.Data(sectors);
            w.Data(data);
        }, r => r.Bytes());
}
