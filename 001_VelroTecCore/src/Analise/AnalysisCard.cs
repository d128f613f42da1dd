/*
 * Holds one analysis-tab card (its kind, channels, minimized flag, optional session and stats) and
 * converts it to and from JSON for saving. Json writes the kind as a lowercase name through
 * KindName, and From reads it back through KindOf, returning null when the element is not an
 * object or the kind name is unknown.
 */
using VelroTec.Core.Formato;
using VelroTec.Core.Telemetria;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using static VelroTec.Core.Formato.J;

namespace VelroTec.Core.Analise;

/// Um cartão da aba de análise, pronto para guardar o que vai a disco.
/// Cada card é o espaço de uma resposta: gráfico do canal, mapa da pista, vídeo da volta
/// e parciais.
public sealed class AnalysisCard
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public CardKind Kind { get; set; }
    /// Canais do card, na ordem em que o usuário adicionou.
    public List<string> Channels { get; set; } = [];
    public bool Minimized { get; set; }
    public int? Session { get; set; }

    public string Title => Kind switch { CardKind.Chart => "Gráfico", CardKind.Map => "Mapa da pista", CardKind.Video => "Onboard", _ => "Parciais" };

    public List<string>? Stats { get; set; }

    /// <summary>
    /// Channels and Stats get new lists, so editing the copy leaves the original's lists alone; the
    /// Id stays the same.
    /// </summary>
    public AnalysisCard Copy() => new() { Id = Id, Kind = Kind, Channels = [.. Channels], Minimized = Minimized, Session = Session, Stats = Stats?.ToList() };

    /// <summary>
    /// Any kind other than Chart, Map or Video is written as "splits".
    /// </summary>
    internal static string KindName(CardKind k) => k switch { CardKind.Chart => "chart", CardKind.Map => "map", CardKind.Video => "video", _ => "splits" };

    internal static CardKind? KindOf(string s) => s switch
    { "chart" => CardKind.Chart, "map" => CardKind.Map, "video" => CardKind.Video, "splits" => CardKind.Splits, _ => null };

    internal string Json()
    {
        var o = new JObj().Uuid("id", Id).Str("kind", KindName(Kind))
            .Raw("channels", Arr(Channels.Select(Str))).Bool("minimized", Minimized);
        o.OptInt("session", Session);
        // Stats is written only when set, so From reads a missing "stats" back as null, not as an
        // empty list.
        if (Stats != null) o.Raw("stats", Arr(Stats.Select(Str)));
        return o.ToString();
    }

    /// <summary>
    /// A missing id gets a new Guid. A non-string channel becomes "". Minimized is true only for a
    /// JSON true, and a non-numeric session becomes null.
    /// </summary>
    internal static AnalysisCard? From(JsonElement e) => e.ValueKind == JsonValueKind.Object
        && KindOf(LayoutJson.Str(e, "kind")) is { } k ? new AnalysisCard
        {
            Id = LayoutJson.Guid(e, "id") ?? Guid.NewGuid(), Kind = k,
            Channels = e.TryGetProperty("channels", out var cs) && cs.ValueKind == JsonValueKind.Array
                ? [.. cs.EnumerateArray().Select(x => x.GetString() ?? "")] : [],
            Minimized = e.TryGetProperty("minimized", out var mz) && mz.ValueKind == JsonValueKind.True,
            Session = e.TryGetProperty("session", out var sn) && sn.ValueKind == JsonValueKind.Number ? sn.GetInt32() : null,
            Stats = e.TryGetProperty("stats", out var ss) && ss.ValueKind == JsonValueKind.Array ? [.. ss.EnumerateArray().Select(x => x.GetString() ?? "")] : null,
        } : null;
}
