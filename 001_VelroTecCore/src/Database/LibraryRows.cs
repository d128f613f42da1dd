using System.Text.Json;
using VelroTec.Core.Formato;

namespace VelroTec.Core.Database;

/// <summary>
/// O índice de downloads e o corpo do banco, linha a linha nas coleções do <see cref="LocalDatabase"/>:
/// cada aparelho, sessão baixada, caminho original, etiqueta, registro, mapa, canal calculado,
/// ajuste de pista e lista de excluídos vira um item com o seu id. Os caminhos dos arquivos
/// ficam relativos à raiz, para a pasta poder mudar de lugar.
/// </summary>
internal static class LibraryRows
{
    private const string Fresh = "migracao_json";

    /// <summary>Marca a pasta como nova: não há JSON antigo a migrar para o banco.</summary>
    public static void MarkFresh(LocalDatabase db) =>
        db.SetMeta(Fresh, J.Date(DateTime.UtcNow));

    public static DownloadIndex LoadIndex(LocalDatabase bank, string root)
    {
        var index = new DownloadIndex();
        foreach (var (id, d) in bank.Decode(LocalDatabase.Col.Devices, e => new DeviceRecord
                 {
                     Info = DeviceInfo.FromJson(e.Get("info") ?? throw new FormatException("falta o campo info")),
                     LastSeen = e.OptDate("lastSeen"),
                     SerialFolder = e.OptB("serialFolder"),
                     Folder = e.OptS("folder"),
                 }))
            index.Devices[id] = d;
        foreach (var (_, (device, key, record)) in bank.Decode(LocalDatabase.Col.Sessions, e => (
                     e.ReqS("device"), e.ReqS("key"),
                     new DownloadRecord(
                         DashSession.FromJson(e.Get("session") ?? throw new FormatException("falta o campo session")),
                         Absolute(root, e.OptS("xrz")), Absolute(root, e.OptS("xrk")),
                         e.OptDate("downloadedAt") ?? DateTime.MinValue, e.OptInts("lapTimesMs")))))
            // Uma sessão cujo aparelho sumiu do banco não tem onde ficar e é deixada de fora.
            if (index.Devices.TryGetValue(device, out var d))
                d.Sessions[key] = record;
        foreach (var (name, path) in bank.Decode(LocalDatabase.Col.Files, e => e.ReqS("path")))
            index.OriginalPaths[name] = path;
        return index;
    }

    public static void SaveIndex(DownloadIndex index, LocalDatabase bank, string root)
    {
        bank.Save(LocalDatabase.Col.Devices, index.Devices.Select(kv => new LocalDatabase.Item(kv.Key, new JObj()
            .Raw("info", kv.Value.Info.ToJson())
            .OptDate("lastSeen", kv.Value.LastSeen)
            .OptBool("serialFolder", kv.Value.SerialFolder)
            .OptStr("folder", kv.Value.Folder)
            .ToString())).ToList());
        bank.Save(LocalDatabase.Col.Sessions, index.Devices.SelectMany(d => d.Value.Sessions.Select(s =>
            new LocalDatabase.Item(d.Key + "#" + s.Key, new JObj()
                .Str("device", d.Key)
                .Str("key", s.Key)
                .Raw("session", s.Value.Session.ToJson())
                .OptStr("xrz", Relative(root, s.Value.XrzPath))
                .OptStr("xrk", Relative(root, s.Value.XrkPath))
                .Date("downloadedAt", s.Value.DownloadedAt)
                .OptRaw("lapTimesMs", s.Value.LapTimesMs is { } t ? J.Ints(t) : null)
                .ToString()))).ToList());
        bank.Save(LocalDatabase.Col.Files, index.OriginalPaths.Select(kv =>
            new LocalDatabase.Item(kv.Key, new JObj().Str("path", kv.Value).ToString())).ToList());
    }

    public static DatabaseFile LoadDatabase(LocalDatabase bank)
    {
        var f = new DatabaseFile
        {
            Tags = bank.Decode(LocalDatabase.Col.Tags, SessionTags.FromJson).ToDictionary(x => x.Id, x => x.Value),
            Drivers = bank.Decode(LocalDatabase.Col.Drivers, DriverRecord.FromJson).Select(x => x.Value).ToList(),
            Tracks = bank.Decode(LocalDatabase.Col.Tracks, TrackRecord.FromJson).Select(x => x.Value).ToList(),
            Championships = bank.Decode(LocalDatabase.Col.Championships, ChampionshipRecord.FromJson).Select(x => x.Value).ToList(),
            Maps = bank.Decode(LocalDatabase.Col.Maps, TelemetryJson.MapFromJson).Select(x => x.Value).ToList(),
            MathChannels = bank.Decode(LocalDatabase.Col.MathChannels, TelemetryJson.MathFromJson).Select(x => x.Value).ToList(),
            Dismissed = bank.Decode(LocalDatabase.Col.Dismissed, e => e.EnumerateArray().Select(x => x.GetString() ?? "").ToHashSet())
                .ToDictionary(x => x.Id, x => x.Value),
        };
        foreach (var (track, e) in bank.Decode(LocalDatabase.Col.TrackSettings, e => e))
        {
            if (e.Has("corners")) f.Corners[track] = e.Arr("corners").Select(CornerLabel.FromJson).ToList();
            if (e.Get("offset") is { } o) f.Offsets[track] = MapOffset.FromJson(o);
            if (e.OptD("rotation") is { } r) f.Rotations[track] = r;
        }
        return f;
    }

    public static void SaveDatabase(DatabaseFile f, LocalDatabase bank)
    {
        bank.Save(LocalDatabase.Col.Tags, f.Tags.Select(kv => new LocalDatabase.Item(kv.Key, kv.Value.ToJson())).ToList());
        bank.Save(LocalDatabase.Col.Drivers, Ordered(f.Drivers, d => J.Uuid(d.Id), d => d.ToJson()));
        bank.Save(LocalDatabase.Col.Tracks, Ordered(f.Tracks, t => J.Uuid(t.Id), t => t.ToJson()));
        bank.Save(LocalDatabase.Col.Championships, Ordered(f.Championships, c => J.Uuid(c.Id), c => c.ToJson()));
        bank.Save(LocalDatabase.Col.Maps, Ordered(f.Maps, m => J.Uuid(m.Id), m => m.ToJson()));
        bank.Save(LocalDatabase.Col.MathChannels, Ordered(f.MathChannels, m => m.Name, m => m.ToJson()));
        bank.Save(LocalDatabase.Col.Dismissed, f.Dismissed.Select(kv => new LocalDatabase.Item(kv.Key,
            J.Arr(kv.Value.OrderBy(s => s, StringComparer.Ordinal).Select(J.Str)))).ToList());
        var tracks = f.Corners.Keys.Concat(f.Offsets.Keys).Concat(f.Rotations.Keys).Distinct();
        bank.Save(LocalDatabase.Col.TrackSettings, tracks.Select(t => new LocalDatabase.Item(t, new JObj()
            .OptRaw("corners", f.Corners.TryGetValue(t, out var c) ? J.Arr(c.Select(x => x.ToJson())) : null)
            .OptRaw("offset", f.Offsets.TryGetValue(t, out var o) ? o.ToJson() : null)
            .OptNum("rotation", f.Rotations.TryGetValue(t, out var r) ? r : null)
            .ToString())).ToList());
    }

    /// <summary>As listas guardam a sua ordem no campo de ordem do item.</summary>
    private static List<LocalDatabase.Item> Ordered<T>(List<T> list, Func<T, string> id, Func<T, string> json) =>
        list.Select((x, i) => new LocalDatabase.Item(id(x), json(x), i)).ToList();

    private static string? Relative(string root, string? path) =>
        path is null ? null : Path.GetRelativePath(root, path);

    private static string? Absolute(string root, string? path) =>
        path is null ? null : Path.GetFullPath(Path.Combine(root, path));
}
