using VelroTec.Core.Formato;
using VelroTec.Core.Telemetria;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using static VelroTec.Core.Formato.J;

namespace VelroTec.Core.Analise;

/// Canais que a aba mostra: o padrão de cada canal, invertido pelos ids guardados em Key.
public static class ShownChannels
{
    public const string Key = "analiseCanaisMudados";

    /// Se o canal aparece sem que o usuário tenha mexido nele.
    public static bool IsDefault(AnalysisModel.Channel c) =>
        ChannelCatalog.Defaults.Contains(c.Id)
        || c.Id.StartsWith("math:")                          // criados pelo usuário, com o próprio nome
        || ChannelCatalog.IsBasic(c.Id, c.Name, c.Unit);

    /// <summary>
    /// Empty lines are dropped, so an empty string means no channel has been changed.
    /// </summary>
    public static HashSet<string> Changed(string raw) =>
        raw.Split('\n', StringSplitOptions.RemoveEmptyEntries).ToHashSet();

    /// <summary>
    /// Shown when exactly one of "on by default" and "listed in the changed set" holds, so a listed
    /// id flips its default: a default channel listed is hidden, a non-default one listed is shown.
    /// </summary>
    public static bool IsOn(AnalysisModel.Channel c, string raw) => IsDefault(c) != Changed(raw).Contains(c.Id);

    public static string Toggle(string id, string raw)
    {
        var s = Changed(raw);
        // A second toggle of the same id removes it again, so the stored set holds only the ids
        // that differ from the default.
        if (!s.Remove(id)) s.Add(id);
        // Sorted ordinally so the same set always saves as the same text, whatever order the
        // toggles came in.
        return string.Join("\n", s.OrderBy(x => x, StringComparer.Ordinal));
    }
}

/// Do que o canal sabe de si: a entrada no catálogo, pelo id ou pelo nome, e a categoria.
public static class ChannelFacts
{
    public static CatalogChannel Entry(this AnalysisModel.Channel c) =>
        ChannelCatalog.Channel(c.Id) ?? ChannelCatalog.ChannelNamed(c.Name);
    public static ChannelCategory Category(this AnalysisModel.Channel c) =>
        ChannelCatalog.Category(c.Id, c.Name, c.Unit);

    /// Calculado, e não colhido: escrito pelo usuário, um dos canais derivados, ou com fórmula
    /// ou comparação de voltas no catálogo.
    public static bool Computed(this AnalysisModel.Channel c) =>
        c.Id.StartsWith("math:") || c.Id is "brakeG" or "invRadius" || Entry(c) is { } e
        && (e.Formula != null || e.ComparesLaps);

    /// Se o canal entra na busca da tela: o nome contém o texto, com ou sem acento e maiúscula.
    public static bool Matches(this AnalysisModel.Channel c, string search) =>
        search.Length == 0 || Has(c.Name, search);

    public static bool Has(string text, string part) =>
        Fold(text).Contains(Fold(part), StringComparison.Ordinal);

    /// <summary>
    /// Decomposes to form D and drops the non-spacing marks, so "Pressão" and "pressao" fold to the
    /// same text before comparing.
    /// </summary>
    private static string Fold(string s)
    {
        var sb = new System.Text.StringBuilder(s.Length);
        var d = s.Normalize(System.Text.NormalizationForm.FormD);
        for (var i = 0; i < d.Length; i++)
        {
            var ch = d[i];
            if (CharUnicodeInfo.GetUnicodeCategory(ch) != UnicodeCategory.NonSpacingMark)
                sb.Append(char.ToLowerInvariant(ch));
        }
        return sb.ToString();
    }
}

/// Um grupo de canais na ordem da tela e o nome que o usuário lhe pôs.
public sealed record ChannelGroup(string Id, string Name, List<string> Channels)
{
    public string Name { get; set; } = Name;

    /// A pergunta da categoria de fábrica de que o grupo nasce, só enquanto ele mantém o nome
    /// de fábrica.
    public string? Question
    {
        get
        {
            var c = ChannelGroups.Factory(Id);
            // Once the user renames the group away from its factory title, the question no longer
            // applies and null is returned.
            return c == null || ChannelCategoryText.Title(c.Value) != Name ? null
                : ChannelCategoryText.Question(c.Value);
        }
    }
}

/// Os grupos da tela, na ordem em que o usuário deixou. Um canal que não está em lugar nenhum
/// entra no fim do grupo da sua categoria, ou no "Sem categoria".
public sealed class ChannelGroups
{
    private readonly List<ChannelGroup> _list;
    public IReadOnlyList<ChannelGroup> List => _list;

    public const string Key = "analiseCategorias";

    public const string None = "none";

    public static string IdOf(ChannelCategory c) => c.ToString().ToLowerInvariant();

    /// De volta à categoria de que ele nasce.
    public static ChannelCategory? Factory(string id) =>
        ChannelCategoryText.All.Cast<ChannelCategory?>().FirstOrDefault(c => IdOf(c!.Value) == id);

    public ChannelGroups(string raw = "")
    {
        // Missing, malformed or non-array text starts over from one group per factory category,
        // each with no stored channels.
        _list = Parse(raw) ?? ChannelCategoryText.All.Select(c => new ChannelGroup(IdOf(c),
            ChannelCategoryText.Title(c), [])).ToList();
        // The "Sem categoria" group must always exist, because Remove and Home send channels
        // there.
        if (!_list.Any(g => g.Id == None))
            _list.Add(new ChannelGroup(None, "Sem categoria", []));
    }

    private static List<ChannelGroup>? Parse(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        try
        {
            using var d = JsonDocument.Parse(raw);
            if (d.RootElement.ValueKind != JsonValueKind.Array) return null;
            var l = new List<ChannelGroup>();
            foreach (var e in d.RootElement.EnumerateArray())
            {
                // One entry without a string id or name discards the whole saved list rather than
                // keeping part of it.
                if (!e.TryGetProperty("id", out var i) || i.ValueKind != JsonValueKind.String) return null;
                if (!e.TryGetProperty("name", out var n) || n.ValueKind != JsonValueKind.String) return null;
                var cs = e.TryGetProperty("channels", out var cv) && cv.ValueKind == JsonValueKind.Array
                    ? cv.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String).Select(x => x.GetString()!).ToList()
                    : [];
                // A repeated id keeps only its first entry.
                if (!l.Any(g => g.Id == i.GetString()))
                    l.Add(new ChannelGroup(i.GetString()!, n.GetString()!, cs));
            }
            return l;
        }
        catch (JsonException) { return null; }
    }

    /// O estado inteiro, para guardar: id, nome e canais de cada grupo.
    public string Raw
    {
        get
        {
            return Arr(_list.Select(g => new JObj().Str("id", g.Id)
                .Str("name", g.Name).Raw("channels", Arr(g.Channels.Select(Str))).ToString()));
        }
    }

    /// Os canais de um grupo: os guardados, na ordem guardada, e no fim os que ainda não estão
    /// em grupo nenhum e cabem neste.
    public List<AnalysisModel.Channel> ChannelsOf(string id, IReadOnlyList<AnalysisModel.Channel> all)
    {
        var placed = _list.SelectMany(g => g.Channels).ToHashSet();
        var order = _list.FirstOrDefault(g => g.Id == id)?.Channels ?? [];
        var byId = new Dictionary<string, AnalysisModel.Channel>();
        // TryAdd keeps the first channel with a repeated id instead of throwing.
        foreach (var c in all) byId.TryAdd(c.Id, c);
        var fresh = all.Where(c => !placed.Contains(c.Id) && Home(c) == id);
        // Stored ids that are no longer among the channels are skipped, but they stay in the
        // group's list.
        return [.. order.Where(byId.ContainsKey).Select(o => byId[o]), .. fresh];
    }

    /// O grupo de fábrica de um canal, ou None quando esse grupo não está mais na lista.
    private string Home(AnalysisModel.Channel c)
    {
        // A user channel with no catalog entry has no factory group and goes to "Sem categoria".
        var id = c.Id.StartsWith("math:") && c.Entry() == null ? None : IdOf(c.Category());
        // If the factory group was removed, the channel falls back to None, so it still shows
        // somewhere.
        return _list.Any(g => g.Id == id) ? id : None;
    }

    /// Troca o id de um canal por outro em todos os grupos.
    public void Replace(string old, string @new)
    {
        for (var i = 0; i < _list.Count; i++)
            for (var j = 0; j < _list[i].Channels.Count; j++)
                if (_list[i].Channels[j] == old) _list[i].Channels[j] = @new;
    }

    /// Coloca na conta o que veio do catálogo e a conta não tinha, antes de mexer: sem isso o
    /// arrasto toma a conta que ali está como a ordem inteira e se perde.
    private void Freeze(IReadOnlyList<AnalysisModel.Channel> all)
    {
        // Every group's extras are collected before any are appended. Appending while still
        // reading would mark channels as placed and change later groups' results.
        var extra = _list.Select(g => ChannelsOf(g.Id, all)
            .Select(c => c.Id).Where(x => !g.Channels.Contains(x)).ToList()).ToList();
        for (var i = 0; i < _list.Count; i++) _list[i].Channels.AddRange(extra[i]);
    }

    /// Leva um canal para dentro de um grupo, na posição de target (null = no fim).
    public void Move(string channel, string group, string? target, IReadOnlyList<AnalysisModel.Channel> all)
    {
        // Dropping a channel onto itself, or into an unknown group, changes nothing.
        if (channel == target || !_list.Any(g => g.Id == group)) return;
        Freeze(all);
        // Checked after Freeze, so only ids actually present in some group can be moved.
        if (!_list.Any(g => g.Channels.Contains(channel))) return;
        var to = _list.First(g => g.Id == group);
        // The target index is taken before the channel is removed. When the channel sat earlier in
        // the same group, it lands one place after the target.
        var at = target == null ? -1 : to.Channels.IndexOf(target);
        foreach (var g in _list) g.Channels.RemoveAll(x => x == channel);
        // A missing target (-1) appends; Math.Min keeps the index in range after the removal
        // shrank the list.
        to.Channels.Insert(at < 0 ? to.Channels.Count : Math.Min(at, to.Channels.Count), channel);
    }

    /// Leva uma categoria para a posição de outra.
    public void MoveGroup(string group, string target)
    {
        var from = _list.FindIndex(g => g.Id == group);
        var to = _list.FindIndex(g => g.Id == target);
        if (from < 0 || to < 0) return;
        var g = _list[from];
        _list.RemoveAt(from);
        // Inserting at the target's old index after removal puts the group after the target when
        // moving down, and before it when moving up.
        _list.Insert(to, g);
    }

    /// Uma categoria nova entra no topo; devolve o id dela.
    public string Add()
    {
        // A fresh GUID keeps new ids from ever matching a factory id or None.
        var g = new ChannelGroup(Guid.NewGuid().ToString().ToUpperInvariant(), "Nova categoria", []);
        _list.Insert(0, g);
        return g.Id;
    }

    public void Rename(string id, string name)
    {
        var n = name.Trim();
        // A blank name leaves the current name unchanged.
        if (n.Length > 0 && _list.FirstOrDefault(g => g.Id == id) is { } g) g.Name = n;
    }

    /// Apaga uma categoria: os canais dela voltam aos "Sem categoria".
    public void Remove(string id, IReadOnlyList<AnalysisModel.Channel> all)
    {
        // "Sem categoria" can never be removed, since it receives the channels of removed groups.
        if (id == None) return;
        // Freezing first makes the removed group's catalog-placed channels explicit, so they move
        // along with it.
        Freeze(all);
        var i = _list.FindIndex(g => g.Id == id);
        if (i < 0) return;
        var cs = _list[i].Channels;
        _list.RemoveAt(i);
        _list.First(g => g.Id == None).Channels.AddRange(cs);
    }

    /// O grupo em que o canal está hoje (None se não está em nenhum).
    public string GroupOf(string channel, IReadOnlyList<AnalysisModel.Channel> all) =>
        _list.FirstOrDefault(g => ChannelsOf(g.Id, all).Any(c => c.Id == channel))?.Id ?? None;
}

/// O que a tela diz de um canal: unidade, fórmula, origem e se é do usuário.
public sealed class ChannelInfo
{
    public string Id { get; }
    public string Name { get; }
    public string Unit { get; }
    public MathChannel? Math { get; }
    public CatalogChannel? Factory { get; }
    /// Calculado, ou sem dado disponível segundo o catálogo.
    public bool Computed { get; }

    public ChannelInfo(AnalysisModel.Channel c, IEnumerable<MathChannel> mine)
    {
        Id = c.Id; Name = c.Name;
        Math = mine.FirstOrDefault(m => ChannelCatalog.IdOf(m) == c.Id);
        Factory = ChannelCatalog.Channel(c.Id);
        Unit = Math?.Unit ?? c.Unit;
        Computed = c.Computed() || Factory?.Unavailable != null;
    }

    public bool Own => Math != null && Factory == null;
    public string? Formula => Math?.Formula ?? Factory?.Formula;
    /// <summary>
    /// "modificado" marks a user formula with the same id as a catalog channel.
    /// </summary>
    public string? Tag => Math == null ? null : Own ? "seu canal" : "modificado";

    public string Text => Formula ?? Factory?.Unavailable
        ?? (Factory?.ComparesLaps == true ? "Compara a volta com a de referência"
            : Computed ? "Calculado a partir do GPS"
            : Id.StartsWith("gps") || Factory != null ? "Vem do GPS do dispositivo"
            : "Gravado pelo dispositivo");
}
