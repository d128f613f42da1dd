/*
 * Supplies Portuguese display text for channel categories and a channel catalog that is read once,
 * lazily, through Nu.Value and then answered from memory. Lookups by id use a dictionary built
 * from that list, and lookups by name scan it. The remaining helpers write their arguments to a
 * writer callback for a given Op and read the result back with a reader callback, so the write
 * order in each lambda fixes the layout the other side reads.
 */
namespace VelroTec.Core.Telemetria;

using VelroTec.Core.Nucleo;
using Nu = VelroTec.Core.Nucleo.Nucleo;

public static class ChannelCategoryText
{
    public static string Title(this ChannelCategory c) => c switch
    {
        ChannelCategory.Time => "Tempo e velocidade",
        ChannelCategory.Pedals => "Freio e acelerador",
        ChannelCategory.Corner => "Curvas",
        ChannelCategory.Grip => "Aderência e suavidade",
        ChannelCategory.Engine => "Motor",
        ChannelCategory.Temperature => "Temperaturas",
        _ => "Dados do aparelho",
    };

    public static string Question(this ChannelCategory c) => c switch
    {
        ChannelCategory.Time => "Onde perdi tempo?",
        ChannelCategory.Pedals => "Como estou freando e acelerando?",
        ChannelCategory.Corner => "Como estou fazendo as curvas?",
        ChannelCategory.Grip => "Quanto estou exigindo do pneu?",
        ChannelCategory.Engine => "O motor e a relação estão certos?",
        ChannelCategory.Temperature => "O motor está na temperatura certa?",
        _ => "Para conferir a gravação",
    };

    /// <summary>
    /// Catalog data encodes a category as a byte index into this array, so the order from
    /// Enum.GetValues is part of that encoding; a byte past the end throws.
    /// </summary>
    public static readonly ChannelCategory[] All = Enum.GetValues<ChannelCategory>();
}

public sealed record CatalogChannel(
    string Id, string Name, string Unit, ChannelCategory Category,
    string Note, string? Formula, double Frequency,
    bool Stepped, bool ComparesLaps, string? Unavailable);

/// <summary>Um canal que o piloto monta pela própria fórmula.</summary>
public sealed record MathChannel(string Name, string Formula,
    string Unit = "", double Frequency = 10, string Group = "", string Comment = "")
{
    /// <summary>Identificador estável: o nome em minúsculas.</summary>
    public string Id => Name.ToLowerInvariant();
}

public static class ChannelCatalog
{
    /// <summary>Catálogo completo.</summary>
    public static IReadOnlyList<CatalogChannel> All => AllLazy.Value;

    /// <summary>
    /// The first use of All, Channel, Category or IsBasic triggers this single read.
    /// </summary>
    private static readonly Lazy<List<CatalogChannel>> AllLazy = new(() =>
        Nu.Value(Op.Catalog, null, r => r.List(x => new CatalogChannel(
            x.Str(), x.Str(), x.Str(), ChannelCategoryText.All[x.U8()],
            x.Str(), x.OptStr(), x.F64(), x.Bool(), x.Bool(), x.OptStr()))));

    /// <summary>
    /// ToDictionary throws if two catalog entries share an Id.
    /// </summary>
    private static readonly Lazy<Dictionary<string, CatalogChannel>> ById =
        new(() => AllLazy.Value.ToDictionary(c => c.Id));

    public static CatalogChannel? Channel(string id) =>
        ById.Value.GetValueOrDefault(id);

    /// <summary>
    /// Linear scan that returns the first case-insensitive match.
    /// </summary>
    public static CatalogChannel? ChannelNamed(string name) =>
        All.FirstOrDefault(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>O canal do catálogo que esse nome substitui, se houver.</summary>
    public static CatalogChannel? ReplacedBy(string name)
    {
        var c = ChannelNamed(name);
        // A catalog channel that has neither a formula nor an Unavailable note gives null here, so
        // a math channel with that name is not treated as a replacement.
        if (c is null || (c.Formula is null && c.Unavailable is null)) return null;
        return c;
    }

    /// <summary>
    /// A math channel named "Foo" that replaces nothing gets "math:Foo", keeping the original
    /// casing of Name rather than the lowercased Id.
    /// </summary>
    public static string IdOf(MathChannel m) => ReplacedBy(m.Name)?.Id ?? "math:" + m.Name;

    /// <summary>Os canais calculados sobre a sessão, enviando só os canais
    /// gravados de que o cálculo precisa.</summary>
    public static List<TelemetryChannel> Channels(XrkSession s, IReadOnlyCollection<MathChannel> mine = null)
    {
        mine ??= Array.Empty<MathChannel>();
        // The GPS quantities ("GPS Speed", "GPS Heading"…) count as recorded channels, so the
        // GPS-derived channels are computed from them although the track itself is cut below.
        var recorded = s.Channels.Concat(Telemetry.GpsChannels(s.Gps)).ToList();
        var needs = Nu.Value(Op.CatalogNeeds,
            w => { w.Strs(recorded.Select(c => c.Name).ToList()); Codec.Maths(w, mine); },
            r => r.Strs()).ToHashSet();
        // Recorded names are lowercased before the lookup, so an entry in needs matches only in
        // its lowercase form.
        var kept = recorded.Where(c => needs.Contains(c.Name.ToLowerInvariant())).ToList();
        // With more than two samples, only the first and last are kept: 500 samples become 2.
        List<GpsSample> gps = s.Gps.Count <= 2 ? s.Gps : [s.Gps[0], s.Gps[^1]];
        var trimmed = s.CopyWith(kept, gps);
        return Nu.Value(Op.CatalogChannels,
            w => { Codec.Maths(w, mine); Codec.Session(w, trimmed); },
            r => Codec.Channels(r));
    }

    public static string? Missing(CatalogChannel e, XrkSession s) =>
        Nu.Value(Op.CatalogMissing,
            w => { w.Str(e.Id); w.Strs(s.Channels.Select(c => c.Name).ToList()); },
            r => r.Str());

    public static ChannelCategory Category(string id, string name, string unit) =>
        ById.Value.TryGetValue(id, out var c) ? c.Category
        : Nu.Value(Op.CatalogCategory,
            w => { w.Str(id); w.Str(name); w.Str(unit); },
            r => ChannelCategoryText.All[r.U8()]);

    public static bool IsBasic(string id, string name, string unit)
    {
        // Catalog ids and "math:" ids are never basic, and the call is skipped for them.
        if (ById.Value.ContainsKey(id) || id.StartsWith("math:")) return false;
        return Nu.Value(Op.CatalogIsBasic,
            w => { w.Str(id); w.Str(name); w.Str(unit); },
            r => r.Bool());
    }

    public static readonly string[] Defaults = ["delta", "speedDiff", "gpsLatAcc", "gpsLonAcc", "gComb", "radius", "phase", "rpmSpeed"];

    /// <summary>Limiar de frenagem: tudo que passar de 0,2 g de desaceleração.</summary>
    public const double BrakeLimit = -0.2;

    public static double?[] Difference(
        double?[] values, double[] along,
        double?[] reference, double[] distance)
        => Nu.Value(Op.Difference,
            w => { w.OptF64s(values); w.F64s(along); w.OptF64s(reference); w.F64s(distance); },
            r => r.OptF64s());

    public static double?[] SectorDelta(
        double?[] delta, double[] along,
        IReadOnlyList<IReadOnlyList<(double Start, double End)>> sectors)
        => Nu.Value(Op.SectorDelta,
            w =>
            {
                w.OptF64s(delta); w.F64s(along);
                // Layout is the chain count, then for each chain its pair count and its start and
                // end values: chains [(0,100)] and [(100,250),(300,400)] are written as 2, 1, 0,
                // 100, 2, 100, 250, 300, 400.
                w.Count(sectors.Count);
                foreach (var chain in sectors)
                {
                    w.Count(chain.Count);
                    foreach (var (a, b) in chain) { w.F64(a); w.F64(b); }
                }
            },
            r => r.OptF64s());
}
