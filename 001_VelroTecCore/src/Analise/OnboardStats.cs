namespace VelroTec.Core.Analise;
/// <summary>Value readouts shown by an onboard card. Persisted as stat layout data.</summary>
public enum OnboardStat { Speed, Rpm, Brake, Throttle, G, Map, Lap, Delta }

/// <summary>Names and parsing for <see cref="OnboardStat"/>, plus the editing of a card's stat set.</summary>
public static class OnboardStats
{
    /// <summary>Every stat in menu order.</summary>
    public static readonly OnboardStat[] All = Enum.GetValues<OnboardStat>();
    /// <summary>Set shown when a card stores none.</summary>
    public static readonly OnboardStat[] Standard = [OnboardStat.Speed, OnboardStat.Rpm, OnboardStat.G, OnboardStat.Map, OnboardStat.Lap];

    public static string Key(OnboardStat s) => s switch
    {
        OnboardStat.Speed => "speed", OnboardStat.Rpm => "rpm", OnboardStat.Brake => "brake", OnboardStat.Throttle => "throttle",
        OnboardStat.G => "g", OnboardStat.Map => "map", OnboardStat.Lap => "lap", _ => "delta",
    };

    /// <summary>
    /// Unknown keys give null, so stale stored stats are ignored.
    /// </summary>
    public static OnboardStat? Parse(string key) => All.Cast<OnboardStat?>().FirstOrDefault(s => Key(s!.Value) == key);

    public static string Title(OnboardStat s) => s switch
    {
        OnboardStat.Speed => "Velocidade", OnboardStat.Rpm => "RPM", OnboardStat.Brake => "Freio (estimado)", OnboardStat.Throttle => "Acelerador (estimado)",
        OnboardStat.G => "Forças G", OnboardStat.Map => "Mapa da pista", OnboardStat.Lap => "Volta e tempo", _ => "Diferença para a referência",
    };

    /// <summary>Effective set of a card; null falls back to the standard set.</summary>
    public static HashSet<OnboardStat> Shown(IEnumerable<string>? stats) =>
        (stats?.Select(Parse).Where(s => s != null).Select(s => s!.Value) ?? Standard).ToHashSet();

    /// <summary>Toggling keeps the catalogue's order rather than click order.</summary>
    public static List<string> Toggled(IEnumerable<string> stats, OnboardStat s, bool on)
    {
        var now = Shown(stats);
        // A null stored set starts from Standard, so the first toggle keeps the defaults.
        return All.Where(x => x == s ? on : now.Contains(x)).Select(Key).ToList();
    }

    /// <summary>Clock shown under the driver: mm:ss,cc with centisecond rounding.</summary>
    public static string Clock(double t)
    {
        // Negative times show as zero. For example, 65.456 s becomes 6546 cs, shown as "01:05,46".
        // Minutes are not capped at two digits.
        var cs = (long)Math.Round(Math.Max(0, t) * 100, MidpointRounding.AwayFromZero);
        return $"{cs / 6000:00}:{cs / 100 % 60:00},{cs % 100:00}";
    }
}
