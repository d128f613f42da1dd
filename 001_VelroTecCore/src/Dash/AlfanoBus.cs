using VelroTec.Core.Nucleo;

namespace VelroTec.Core.Dash;

/// <summary>Barra um comando de cada vez, e depois de cada falha espera um instante antes de soltar o cabo
/// para o próximo.</summary>
public sealed class AlfanoBus
{
    /// <summary>
    /// A single permit, so only one command is on the link at a time.
    /// </summary>
    readonly SemaphoreSlim _gate = new(1, 1);
    public AlfanoBus(IAlfanoLink link)
    {
        Link = link;
        // Pouco ao lado do timeout padrão de 6 s.
        QuietAfterFailure = TimeSpan.FromMilliseconds(800);
    }

    public IAlfanoLink Link { get; }
    /// <summary>Quanto esperar depois de cada falha, antes de soltar o cabo para o próximo comando. Configurável
    /// porque um aparelho melhor pode não precisar de tanto.</summary>
    public TimeSpan QuietAfterFailure { get; set; }

    public async Task<byte[]> Request(string id, AlfanoCommand cmd, TimeSpan? timeout = null,
        CancellationToken ct = default)
    {
        // Only read-only codes are checked before taking the gate, so a rejected command never
        // waits or pauses.
        if (!AlfanoProtocol.ReadOnlyCodes.Contains(cmd.Code))
            throw new InvalidOperationException("só comandos de leitura");
        await _gate.WaitAsync(ct);
        try
        {
            return await Link.SendAsync(id, AlfanoProtocol.Frame(cmd), cmd.ResponseLength,
                timeout ?? TimeSpan.FromSeconds(6), ct);
        }
        catch
        {
            // The pause runs while the gate is still held so the next command starts on a quiet
            // link; it ignores cancellation and its own errors so the original exception is
            // rethrown.
            try { await Task.Delay(QuietAfterFailure, CancellationToken.None); } catch { }
            throw;
        }
        finally { _gate.Release(); }
    }
}
