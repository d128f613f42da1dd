namespace VelroTec.Core.Dash;

/// <summary>Prazos da reassociação com o Dash.</summary>
public sealed record HopTiming
{
    /// <summary>Espera antes de cada nova tentativa de junção.</summary>
    public TimeSpan[] JoinBackoff { get; init; } = { TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(2) };
    /// <summary>Espera antes de reassociar.</summary>
    public TimeSpan ReassociateWait { get; init; } = TimeSpan.FromSeconds(8);
    /// <summary>Espera entre varreduras.</summary>
    public TimeSpan ScanInterval { get; init; } = TimeSpan.FromSeconds(20);
    /// <summary>Prazo para achar o Dash.</summary>
    public TimeSpan DashTimeout { get; init; } = TimeSpan.FromSeconds(20);
    /// <summary>Espera entre consultas pelo Dash.</summary>
    public TimeSpan DashPoll { get; init; } = TimeSpan.FromSeconds(1);
    /// <summary>Todos os prazos zerados.</summary>
    public static readonly HopTiming Instant = new()
    {
        JoinBackoff = new[] { TimeSpan.Zero, TimeSpan.Zero },
        ReassociateWait = TimeSpan.Zero,
        DashTimeout = TimeSpan.Zero,
        DashPoll = TimeSpan.Zero,
        ScanInterval = TimeSpan.Zero,
    };
}
