using System.Globalization;
using VelroTec.Core.Telemetria;

namespace VelroTec.Core.Database;

/// <summary>
/// A local database: reads every session already downloaded from the race chips and
/// groups it by what it measures — driver, track, and championship.
/// </summary>
/// <remarks>
/// Nothing is copied, renamed or moved. The index built by the download step is the
/// source of truth; this class links metadata to the entries it already knows.
/// </remarks>
public sealed partial class SessionDatabase
{
    /// <summary>
    /// One culture for all name sorting and searching, so order and accent folding do not follow
    /// the machine's locale.
    /// </summary>
    private static readonly CompareInfo Cmp = CultureInfo.GetCultureInfo("pt-BR").CompareInfo;

    public string Root { get; }

    public LocalDatabase Bank { get; }

    public DownloadIndex Index { get; private set; }

    public SessionDatabase(string root)
    {
        Root = root;
        // The folder must exist before the local store is opened inside it.
        Directory.CreateDirectory(root);
        Bank = LocalDatabase.Open(root);
        // The index and the metadata are loaded separately; Reload reads both again in the same
        // order.
        Index = LibraryRows.LoadIndex(Bank, root);
        _f = LibraryRows.LoadDatabase(Bank);
    }

    public static string DefaultRoot => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Kart Suite");

    public IReadOnlyDictionary<string, SessionTags> Tags => _f.Tags;
    public IReadOnlyList<DriverRecord> Drivers => _f.Drivers;
    public IReadOnlyList<TrackRecord> Tracks => _f.Tracks;
    public IReadOnlyList<ChampionshipRecord> Championships => _f.Championships;
    public IReadOnlyList<TrackMap> Maps => _f.Maps;
    public IReadOnlyList<MathChannel> MathChannels => _f.MathChannels;
    public DatabaseFile File => _f;

    private DatabaseFile _f;

    /// <summary>Fires whenever the stored metadata or the index changes.</summary>
    public event Action? Reloaded;

    public void Reload()
    {
        Index = LibraryRows.LoadIndex(Bank, Root);
        _f = LibraryRows.LoadDatabase(Bank);
        // Listeners fire only after both the index and the metadata are replaced, so a handler
        // never sees one fresh and one stale.
        Reloaded?.Invoke();
    }

    public void Save()
    {
        // Only the metadata is written here; index changes go through SaveIndex.
        LibraryRows.SaveDatabase(_f, Bank);
        Reloaded?.Invoke();
    }

    /// <summary>Persists a change to the index and tells the open browser about it.</summary>
    public void SaveIndex()
    {
        LibraryRows.SaveIndex(Index, Bank, Root);
        Reloaded?.Invoke();
    }

    // ------------------------------------------------------------------ entries

    public List<DatabaseEntry> Entries(IReadOnlyDictionary<string, string>? names = null)
    {
        // Lookup from a dash or MyChron name, or the registry name itself, folded to lower case,
        // to the registry name. A later record with the same key overwrites an earlier one.
        var tracks = new Dictionary<string, string>();
        foreach (var t in _f.Tracks)
            foreach (var key in new[] { t.MychronName, t.Name }.Where(k => k.Length > 0))
                tracks[key.ToLowerInvariant()] = t.Name;

        var drivers = new Dictionary<string, string>();
        foreach (var d in _f.Drivers)
            foreach (var key in new[] { d.DashName, d.Name }.Where(k => k.Length > 0))
                drivers[key.ToLowerInvariant()] = d.Name;

        var all = new List<DatabaseEntry>();
        foreach (var (deviceId, device) in Index.Devices)
        {
            // A caller-supplied device name wins over the title the device reports.
            var deviceName = names?.GetValueOrDefault(deviceId) ?? device.Info.Title;
            foreach (var record in device.Sessions.Values)
            {
                // Session ids are "device#session", so the same session number on two devices
                // never collides.
                var id = deviceId + "#" + record.Session.Id;
                // The stored tags are copied, so filling in the track or driver below never writes
                // back into the saved metadata.
                var tags = _f.Tags.TryGetValue(id, out var t) ? t.Copy() : new SessionTags();
                // An explicit tag always wins; the registry match only fills a blank.
                if (tags.Track is null && tracks.TryGetValue(record.Session.Track.ToLowerInvariant(), out var track))
                    tags.Track = track;
                if (tags.Driver is null && drivers.TryGetValue(record.Session.Driver.ToLowerInvariant(), out var driver))
                    tags.Driver = driver;
                // The xrk path is used only when that file is present; otherwise FilePath falls
                // back to the xrz path, even if that one is missing too.
                var path = record.XrkPath is { } p && System.IO.File.Exists(p) ? p : null;
                all.Add(new DatabaseEntry
                {
                    DeviceId = deviceId,
                    DeviceName = deviceName,
                    Session = Effective(record.Session, tags),
                    Record = record,
                    Tags = tags,
                    FileExists = System.IO.File.Exists(record.XrzPath),
                    FilePath = path ?? record.XrzPath,
                });
            }
        }
        // Newest first is the default order every caller gets.
        return Sorted(all, DatabaseSort.Newest);
    }

    /// <summary>
    /// The session as it is now: the stored date and time plus any lap the driver excluded
    /// from the best. Applied once, so every screen agrees.
    /// </summary>
    public static DashSession Effective(DashSession s, SessionTags t)
    {
        // A stored date or time replaces the one from the chip only when it is set.
        var from = s with { Date = t.Date ?? s.Date, Time = t.Time ?? s.Time };
        // The stored best lap is trusted only while some lap is excluded; with none excluded, the
        // chip's own best stands.
        return (t.ExcludedLaps?.Count ?? 0) > 0
            ? @from with { BestLapMs = t.BestLapMs, BestLapNumber = t.BestLapNumber } : @from;
    }

    // ------------------------------------------------------------------ editing

    /// <summary>Applies a change to every listed session, then saves once.</summary>
    public void Update(IEnumerable<string> ids, Action<SessionTags> change)
    {
        foreach (var id in ids)
        {
            // The change is made on a copy and swapped in, so an exception in the callback leaves
            // the stored tags unchanged.
            var t = _f.Tags.TryGetValue(id, out var found) ? found.Copy() : new SessionTags();
            change(t);
            // Tags left empty are deleted rather than kept as blank rows.
            if (t.IsEmpty) _f.Tags.Remove(id);
            else _f.Tags[id] = t;
        }
        // One save for the whole batch, however many ids.
        Save();
    }

    public void SetExcludedLaps(string id, IReadOnlySet<int> excluded, XrkSession session)
    {
        Update([id], t =>
        {
            // The fastest lap not excluded. If every timed lap is excluded there is none, and the
            // best lap is stored as null.
            var best = session.TimedLaps.Where(l => !excluded.Contains(l.Number)).OrderBy(l => l.Duration).FirstOrDefault();
            t.ExcludedLaps = excluded.Count == 0 ? null : excluded.OrderBy(x => x).ToList();
            // Seconds to whole milliseconds, rounding halves up: 61.2345 s gives 61235 ms.
            t.BestLapMs = excluded.Count != 0 && best is not null ? (long?)Math.Round(best.Duration * 1000, MidpointRounding.AwayFromZero) : null;
            t.BestLapNumber = excluded.Count != 0 ? best?.Number : null;
        });
    }

    public void RemoveTags(IEnumerable<string> ids)
    {
        foreach (var id in ids) _f.Tags.Remove(id);
        Save();
    }

    /// <summary>Sets or clears the date and time of the selected sessions.</summary>
    public void SetDate(IEnumerable<string> ids, string? date, string? time) =>
        Update(ids, t => { t.Date = date; t.Time = time; });

    // ------------------------------------------------------------------ lap colors

    /// <summary>
    /// Marks one lap with a color of its own, or puts it back to the standard one when
    /// <paramref name="hex"/> is null.
    /// </summary>
    public void SetLapColor(string id, int lap, string? hex)
    {
        Update([id], t =>
        {
            // Ordinal sort on the key means lap "10" comes before lap "2"; the order is for
            // storage only.
            var c = t.LapColors ?? new SortedDictionary<string, string>(StringComparer.Ordinal);
            var key = lap.ToString(CultureInfo.InvariantCulture);
            if (hex is null) c.Remove(key);
            else c[key] = hex;
            // An empty colour map is stored as null, so IsEmpty can drop the tags altogether.
            t.LapColors = c.Count == 0 ? null : c;
        });
    }

    // ------------------------------------------------------------------ notes

    /// <summary>
    /// Writes one note of the session — created when its id is new, replaced when it is not.
    /// Notes that hold no text are dropped: an empty mark says nothing and would only crowd
    /// the chart. Entirely the driver's business — the data the notes sit on is never touched.
    /// </summary>
    public void SaveNote(string id, LapNote note) =>
        Update([id], t =>
        {
            var n = t.Annotations?.ToList() ?? [];
            var at = n.FindIndex(x => x.Id == note.Id);
            if (at >= 0) n[at] = note; else n.Add(note);
            // Removing blank notes after the upsert also removes the note just saved when its text
            // is empty, so saving empty text deletes it.
            n.RemoveAll(x => x.Text.Length == 0);
            t.Annotations = n.Count == 0 ? null : n;
        });

    public void RemoveNote(string id, Guid note) =>
        Update([id], t =>
        {
            var n = (t.Annotations ?? []).Where(x => x.Id != note).ToList();
            t.Annotations = n.Count == 0 ? null : n;
        });


    private static int Alpha(string a, string b) => Cmp.Compare(a, b, CompareOptions.IgnoreCase);

    public static List<string> Suggestions(IEnumerable<DatabaseEntry> entries, DatabaseField f) =>
        entries.Select(e => e.Value(f)).Where(s => s.Length > 0).Distinct()
            .OrderBy(s => s, Comparer<string>.Create(Alpha)).ToList();

    /// <summary>
    /// Filters sessions by a space-separated text, accent- and case-insensitively, against
    /// every searchable value at once.
    /// </summary>
    public static List<DatabaseEntry> Search(IReadOnlyList<DatabaseEntry> entries, string text)
    {
        var terms = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // A blank query returns every entry, as a new list the caller may change.
        if (terms.Length == 0) return [.. entries];
        // Every term must appear somewhere in the search text; term order does not matter.
        return entries.Where(e => terms.All(t =>
            Cmp.IndexOf(e.SearchText, t, CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace) >= 0)).ToList();
    }

    /// <summary>
    /// Sessions without a date sort last under Newest, and sessions without a positive best lap
    /// sort last under best lap. Ties break on id, so the order is stable between runs.
    /// </summary>
    public static List<DatabaseEntry> Sorted(IEnumerable<DatabaseEntry> entries, DatabaseSort sort) => sort switch
    {
        DatabaseSort.Newest =>
            entries.OrderByDescending(e => e.Session.StartDate ?? DateTime.MinValue).ThenByDescending(e => e.Id, StringComparer.Ordinal).ToList(),
        DatabaseSort.OldestFirst =>
            entries.OrderBy(e => e.Session.StartDate ?? DateTime.MaxValue).ThenBy(e => e.Id, StringComparer.Ordinal).ToList(),
        _ => entries.OrderBy(e => e.Session.BestLapMs is > 0 ? e.Session.BestLapMs.Value : long.MaxValue).ThenBy(e => e.Id, StringComparer.Ordinal).ToList()
    };

    /// <summary>
    /// Splits the list into named sections. Month groups read newest first; an unknown
    /// value goes last either way.
    /// </summary>
    public static List<DatabaseGroup> Groups(IReadOnlyList<DatabaseEntry> entries, DatabaseGrouping g, DatabaseSort sort = DatabaseSort.Newest)
    {
        // Sessions with no value for the field share the empty key and form one group.
        var list = entries.GroupBy(e => DatabaseGroupingText.Key(g, e)).Select(x =>
        {
            var es = x.ToList();
            return new DatabaseGroup(x.Key, DatabaseGroupingText.TitleFor(g, x.Key, es), es.Count, es.Sum(e => e.Session.Laps),
                es.Select(e => e.Session.BestLapMs).Where(v => v is > 0).Min(), es.Max(e => e.Session.StartDate), Sorted(es, sort));
        }).ToList();
        // The empty key always goes last. Month keys sort newest first by ordinal comparison,
        // which assumes the key text sorts the way the dates do; other groups sort by title.
        list.Sort((a, b) => (a.Key.Length == 0) == (b.Key.Length == 0) ? g == DatabaseGrouping.Month ? string.CompareOrdinal(b.Key, a.Key) : Alpha(a.Title, b.Title) : a.Key.Length == 0 ? 1 : -1);
        return list;
    }

    // ------------------------------------------------------------------ registry

    public List<T> Items<T>() where T : IRegistryRecord
    {
        // Any type other than drivers or championships is read as tracks.
        IEnumerable<IRegistryRecord> all =
            typeof(T) == typeof(DriverRecord) ? _f.Drivers :
            typeof(T) == typeof(ChampionshipRecord) ? _f.Championships : _f.Tracks;
        // Returns a fresh sorted list, so callers may edit it before passing it back to SetItems.
        return all.Cast<T>().OrderBy(r => r.Name, Comparer<string>.Create(Alpha)).ToList();
    }

    private void SetItems<T>(List<T> list) where T : IRegistryRecord
    {
        if (typeof(T) == typeof(DriverRecord)) _f.Drivers = list.Cast<DriverRecord>().ToList();
        else if (typeof(T) == typeof(ChampionshipRecord)) _f.Championships = list.Cast<ChampionshipRecord>().ToList();
        else _f.Tracks = list.Cast<TrackRecord>().ToList();
    }

    /// <summary>Re-tags every session that carried the old name, so a rename never orphans them.</summary>
    private void RenameTag(DatabaseField f, string old, string @new)
    {
        if (old.Length == 0 || old == @new) return;
        // Maps, corner names, rotations and offsets name their track by text, so a track rename
        // must carry them along too.
        if (f == DatabaseField.Track)
        {
            foreach (var m in _f.Maps.Where(m => string.Equals(m.Track, old, StringComparison.OrdinalIgnoreCase)))
                m.Track = @new;
            var (from, to) = (CornerKey(old), CornerKey(@new));
            if (_f.Corners.Remove(from, out var corners)) _f.Corners[to] = corners;
            if (_f.Rotations.Remove(from, out var rotation)) _f.Rotations[to] = rotation;
            if (_f.Offsets.Remove(from, out var offset)) _f.Offsets[to] = offset;
        }
        // The keys are copied first because the loop replaces entries in the dictionary.
        foreach (var id in _f.Tags.Keys.ToList())
        {
            var t = _f.Tags[id];
            if (!string.Equals(t[f], old, StringComparison.OrdinalIgnoreCase)) continue;
            var copy = t.Copy();
            copy[f] = @new;
            _f.Tags[id] = copy;
        }
    }

    public T SaveRecord<T>(T record) where T : IRegistryRecord
    {
        // Names are trimmed before the empty and duplicate checks, so "  X " and "X" count as the
        // same name.
        record.Name = record.Name.Trim();
        if (record.Name.Length == 0) throw RegistryException.EmptyName();
        var items = Items<T>();
        if (items.Any(r => r.Id != record.Id && string.Equals(r.Name, record.Name, StringComparison.OrdinalIgnoreCase)))
            throw RegistryException.Duplicate(record.Name);
        // Saving a name again takes it off the dismissed list, so Adopt may see it as known later.
        if (_f.Dismissed.TryGetValue(DatabaseFieldText.Raw(record.Field), out var gone))
            gone.Remove(record.Name.ToLowerInvariant());
        var at = items.FindIndex(r => r.Id == record.Id);
        if (at >= 0)
        {
            // Sessions are re-tagged before the record is replaced, while the old name can still
            // be read.
            RenameTag(record.Field, items[at].Name, record.Name);
            if (items[at].Name != record.Name) record.Renamed(items[at].Name);
            items[at] = record;
        }
        else items.Add(record);
        SetItems(items);
        Save();
        return record;
    }

    /// <summary>
    /// Each category pair is (old name, new name). A blank new name keeps the old one, and a null
    /// old name marks a category that was just added.
    /// </summary>
    public ChampionshipRecord SaveChampionship(ChampionshipRecord c, IReadOnlyList<(string Old, string New)> categories,
        IEnumerable<DatabaseEntry> entries)
    {
        var edits = categories.Select(r => (Old: r.Old, New: r.New.Trim() is { Length: > 0 } n ? n : r.Old ?? "")).ToList();
        // The championship's name before this save, used to find its sessions after a possible
        // rename.
        var was = _f.Championships.FirstOrDefault(x => x.Id == c.Id)?.Name ?? c.Name;
        // The entries are materialised now, because SaveRecord changes the tags that lazy queries
        // would read.
        var group = entries.ToList();

        // The driver's word is the stored category list: one line per name, the order he
        // gave them in.
        c.Category = string.Join("\n", edits.Select(r => r.New));
        c.Categories = c.Categories;

        // SaveRecord moves the sessions that carried the old name over to the new one.
        var saved = SaveRecord(c);

        var moves = new Dictionary<string, string>();
        foreach (var (old, @new) in edits)
            if (old is not null) moves.TryAdd(old.ToLowerInvariant(), @new);

        foreach (var e in SessionsOf(was, group))
        {
            var kart = e.Value(DatabaseField.Kart);
            // Sessions whose kart class is unchanged, or not listed in the edits, are left alone.
            if (!moves.TryGetValue(kart.ToLowerInvariant(), out var to) || to == kart) continue;
            var t = _f.Tags.TryGetValue(e.Id, out var found) ? found.Copy() : new SessionTags();
            t[DatabaseField.Kart] = to;
            _f.Tags[e.Id] = t;
        }
        // Saved a second time, because the category moves come after SaveRecord's own save.
        Save();
        return saved;
    }

    public void DeleteRecord<T>(Guid id) where T : IRegistryRecord
    {
        var items = Items<T>();
        if (items.FirstOrDefault(x => x.Id == id) is { } r)
        {
            // A deleted name is remembered as dismissed, so Adopt does not create it again from
            // the sessions that still use it.
            var key = DatabaseFieldText.Raw(r.Field);
            if (!_f.Dismissed.TryGetValue(key, out var gone))
                _f.Dismissed[key] = gone = [];
            gone.Add(r.Name.ToLowerInvariant());
            // The name the chip gives it is dismissed too, or the sessions would bring it back.
            var dash = r switch { DriverRecord d => d.DashName, TrackRecord t => t.MychronName, _ => "" };
            if (dash.Length > 0) gone.Add(dash.ToLowerInvariant());
        }
        SetItems(items.Where(x => x.Id != id).ToList());
        Save();
    }

    /// <summary>
    /// Creates a record for every name the sessions use, if there isn't one yet. Existing
    /// records are never touched, so this is safe to run any number of times.
    /// </summary>
    public int Adopt(IEnumerable<DatabaseEntry> entries)
    {
        bool Known(IEnumerable<string> names, DatabaseField k, string name) =>
            names.Any(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase))
            || _f.Dismissed.TryGetValue(DatabaseFieldText.Raw(k), out var gone) && gone.Contains(name.ToLowerInvariant());

        var added = 0;
        foreach (var e in entries)
        {
            var driver = e.Value(DatabaseField.Driver).Trim();
            if (driver.Length > 0 && !Known(Drivers.Select(d => d.Name), DatabaseField.Driver, driver))
            {
                var newDriver = new DriverRecord { Name = driver };
                // The dash name is set only when the name came from the chip and not from a tag.
                if (e.Tags.Driver is null) newDriver.DashName = e.Session.Driver;
                _f.Drivers.Add(newDriver);
                added++;
            }
            var track = e.Value(DatabaseField.Track).Trim();
            if (track.Length > 0 && !Known(Tracks.Select(d => d.Name), DatabaseField.Track, track))
            {
                var newTrack = new TrackRecord { Name = track };
                if (e.Tags.Track is null) newTrack.MychronName = e.Session.Track;
                _f.Tracks.Add(newTrack);
                added++;
            }
            var ch = e.Value(DatabaseField.Championship).Trim();
            if (ch.Length > 0 && !Known(Championships.Select(d => d.Name), DatabaseField.Championship, ch))
            {
                _f.Championships.Add(new ChampionshipRecord { Name = ch });
                added++;
            }
        }
        // Nothing is written when no records were added.
        if (added > 0) Save();
        return added;
    }

    public static RegistryStats Stats(IRegistryRecord r, IEnumerable<DatabaseEntry> entries)
    {
        var sessions = entries.Where(e => string.Equals(e.Value(r.Field), r.Name, StringComparison.OrdinalIgnoreCase)).ToList();
        return new RegistryStats(sessions.Count,
            sessions.Select(e => e.Session.BestLapMs).Where(v => v is > 0).Min(),
            sessions.Max(e => e.Session.StartDate));
    }

    private static List<DatabaseEntry> SessionsOf(string name, IEnumerable<DatabaseEntry> entries) =>
        entries.Where(e => string.Equals(e.Value(DatabaseField.Championship), name, StringComparison.OrdinalIgnoreCase)).ToList();

    /// <summary>The track a championship takes — the one on its card, or else the most raced on in it.</summary>
    public static string TrackOf(ChampionshipRecord c, IEnumerable<DatabaseEntry> entries) =>
        c.Track.Trim().Length > 0 ? c.Track :
        SessionsOf(c.Name, entries).Select(e => e.Value(DatabaseField.Track)).Where(s => s.Length > 0)
            .GroupBy(s => s).OrderByDescending(g => g.Count()).ThenBy(g => g.Key, StringComparer.Ordinal).FirstOrDefault()?.Key ?? "";

    public static int DriversOf(ChampionshipRecord c, IEnumerable<DatabaseEntry> entries) =>
        SessionsOf(c.Name, entries).Select(e => e.Value(DatabaseField.Driver).ToLowerInvariant()).Where(s => s.Length > 0).Distinct().Count();

    public static List<ChampionshipCategory> CategoriesOf(ChampionshipRecord c, IEnumerable<DatabaseEntry> entries)
    {
        // Categories are matched without regard to case; the empty key collects sessions with no
        // category.
        var byKey = SessionsOf(c.Name, entries).GroupBy(e => e.Value(DatabaseField.Kart).ToLowerInvariant()).ToDictionary(g => g.Key, g => g.ToList());
        var known = c.Categories.Select(s => s.ToLowerInvariant()).ToHashSet();
        // Kart classes used by the sessions but not declared are listed after the declared ones,
        // spelled as the first session gives them.
        var extra = byKey.Where(p => !known.Contains(p.Key) && p.Key.Length > 0)
            .Select(p => p.Value[0].Value(DatabaseField.Kart)).OrderBy(s => s, Comparer<string>.Create(Alpha));
        // Sessions with no category appear last, under an empty name.
        return c.Categories.Concat(extra).Concat(byKey.ContainsKey("") ? [""] : [])
            .Select(name =>
            {
                var sessions = byKey.GetValueOrDefault(name.ToLowerInvariant()) ?? [];
                return new ChampionshipCategory(name, sessions.Count,
                    sessions.Select(e => e.Value(DatabaseField.Driver).ToLowerInvariant()).Where(s => s.Length > 0).Distinct().Count(),
                    sessions.Select(e => e.Session.BestLapMs).Where(x => x is > 0).Min());
            }).ToList();
    }

    /// <summary>Names already entered for a given category, to suggest in the picker.</summary>
    public List<string> SuggestionsFor(IEnumerable<DatabaseEntry> entries, DatabaseField f)
    {
        IEnumerable<string> stored = f switch
        {
            DatabaseField.Driver => Drivers.Select(d => d.Name),
            DatabaseField.Track => Tracks.Select(d => d.Name),
            DatabaseField.Championship => Championships.Select(d => d.Name),
            _ => Championships.SelectMany(c => c.Categories),
        };
        return Suggestions(entries, f).Concat(stored).Distinct()
            .OrderBy(s => s, Comparer<string>.Create(Alpha)).ToList();
    }

    // ------------------------------------------------------------------ math channels

    public void SaveMathChannel(MathChannel m, string? replacing = null)
    {
        // A channel saved in place of another one takes its slot, so a rename leaves no
        // second channel behind.
        var keys = new[] { m.Id, replacing?.ToLowerInvariant() }.Where(k => k is not null).ToHashSet();
        // Finds the first slot that matches either the new id or the replaced one, lower-cased.
        var at = _f.MathChannels.FindIndex(x => keys.Contains(x.Id));
        if (at >= 0)
        {
            _f.MathChannels[at] = m;
            // Drops any other slot held by the replaced id, so only one channel is left.
            _f.MathChannels.RemoveAll(x => x.Id != m.Id && keys.Contains(x.Id));
        }
        else _f.MathChannels.Add(m);
        Save();
    }

    public void RemoveMathChannels(IEnumerable<string> names)
    {
        var keys = names.Select(n => n.ToLowerInvariant()).ToHashSet();
        _f.MathChannels.RemoveAll(m => keys.Contains(m.Id));
        Save();
    }

    public int ImportMathChannels(IReadOnlyList<MathChannel> list)
    {
        foreach (var m in list)
        {
            var at = _f.MathChannels.FindIndex(x => x.Id == m.Id);
            if (at >= 0) _f.MathChannels[at] = m; else _f.MathChannels.Add(m);
        }
        Save();
        // Counts every channel imported, whether it was new or replaced an existing one.
        return list.Count;
    }

    // ------------------------------------------------------------------ hidden channels

    /// <summary>
    /// Channels this driver turned off. Hiding is a preference, not a fact about the
    /// session, so it is stored in the local database and never written into the data.
    /// </summary>
    public IReadOnlySet<string> HiddenChannels =>
        _f.Dismissed.GetValueOrDefault("channel") ?? (IReadOnlySet<string>)new HashSet<string>();

    public void HideChannels(IEnumerable<string> ids)
    {
        if (!_f.Dismissed.TryGetValue("channel", out var set))
            _f.Dismissed["channel"] = set = [];
        // Hidden channel ids are kept exactly as given, not folded to lower case.
        set.UnionWith(ids);
        Save();
    }

    public void RestoreChannel(string id)
    {
        if (_f.Dismissed.TryGetValue("channel", out var set))
        {
            set.Remove(id);
            // The dismissed entry is removed once it is empty, so nothing blank is saved.
            if (set.Count == 0) _f.Dismissed.Remove("channel");
        }
        Save();
    }
}
