namespace VelroTec.Core.Dash;

/// <summary>Prazos do download e da listagem. O prazo total de um download cresce com o tamanho do arquivo,
/// a partir de um piso.</summary>
public sealed record DownloadTimeouts
{
    /// <summary>Tempo máximo sem nenhum byte do aparelho.</summary>
    public TimeSpan Inactivity { get; init; } = TimeSpan.FromSeconds(15);

    /// <summary>Piso do tempo total de um download.</summary>
    public TimeSpan MinTotal { get; init; } = TimeSpan.FromSeconds(60);

    /// <summary>Vazão de pior caso usada para converter o tamanho em tempo.</summary>
    public double BytesPerSecond { get; init; } = 50_000;

    /// <summary>Margem fixa somada ao tempo calculado pela vazão.</summary>
    public TimeSpan TotalSlack { get; init; } = TimeSpan.FromSeconds(30);

    /// <summary>Tempo máximo da listagem inteira do dispositivo.</summary>
    public TimeSpan Listing { get; init; } = TimeSpan.FromSeconds(45);

    /// <summary>Prazo total para um arquivo do tamanho dado: tempo pela vazão mais a margem, nunca abaixo do piso.</summary>
    public TimeSpan Total(long size) => TimeSpan.FromSeconds(Math.Max(
        MinTotal.TotalSeconds,
        size / BytesPerSecond + TotalSlack.TotalSeconds));
}
