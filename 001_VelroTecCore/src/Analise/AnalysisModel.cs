using VelroTec.Core.Database;
using VelroTec.Core.Nucleo;
using VelroTec.Core.Telemetria;

namespace VelroTec.Core.Analise;

/// <summary>
/// State of the lap analysis: the sessions shown, the laps selected and their reference, their
/// colours, the track maps and sectors, with the derived data cached.
/// </summary>
    public sealed class AnalysisModel
    {
	    public const string DefaultChannels = "gpsSpeed,brakeG,invRadius,delta";

	    /// <summary>Laps marked as ignored, flagged as such in the splits.</summary>
	    public HashSet<LapKey> Ignored { get; } = new();
	    public SessionDatabase? Database { get; set; }
    private readonly List<Loaded> _sessions = new();
    private readonly List<LapKey> _selected = new();
    private readonly Dictionary<LapKey, int> _colorIndex = new();
    private readonly Dictionary<string, double?[]> _cache = new();
    private readonly Dictionary<string, double[]> _along = new();
    private readonly Dictionary<LapKey, double[]> _times = new();
    private readonly Dictionary<int, Dictionary<int, LapTrace>> _cutLaps = new();
    private string _alignerKey = "";

    public IReadOnlyList<Loaded> Sessions => _sessions;
    public IReadOnlyList<LapKey> Selected => _selected;
    public LapKey? Reference { get; private set; }
    public TrackMap? ChosenMap { get; private set; }
    public TrackMap? AutoMap { get; private set; }
    public bool MapMismatch { get; private set; }

    public IReadOnlyList<Segment> Segments { get; private set; } = Array.Empty<Segment>();

    public double? Cursor { get; set; }
    (double From, double To)? _range;
    public (double From, double To)? Range
    {
        get => _range; set
        {
	        _range = value;
	        // Clearing the range also drops a zoomed sector focus; a focus that is not zoomed
	        // stays.
	        if (value == null && Focus is { Zoom: true }) Focus = null;
        }
    }

    /// <summary>Which sector the range is showing — the index and whether it was zoomed in on.</summary>
    public SectorFocus? Focus { get; private set; }
    public readonly record struct SectorFocus(int Index, bool Zoom);

    /// <summary>
    /// Picking the focused sector again clears the focus; any other index focuses that sector
    /// without zooming.
    /// </summary>
    public void ToggleFocus(int i) { Focus = Focus is { } f && f.Index == i ? null : new(i, false); Notify(); }

    public event Action? Changed;

    /// <summary>The first analysed session.</summary>
    public AnalysisData? Data => _sessions.Count > 0 ? _sessions[0].Data : null;
    public DatabaseEntry? Entry => _sessions.Count > 0 ? _sessions[0].Entry : null;

    private void Notify() => Changed?.Invoke();

    public sealed record Loaded(DatabaseEntry? Entry, AnalysisData Data);

    public sealed record Channel(string Id, string Name, string Unit);

    /// <summary>
    /// Reads the file together with its maths channels and the lap origin, ready to show, without
    /// touching the model, so several sessions can be read at once.
    /// </summary>
    public static AnalysisData Read(DatabaseEntry e, GpsSample? origin, IReadOnlyCollection<MathChannel> math) =>
	    new(WithMath(XrkReader.Read(e.FilePath), math), origin, e.ExcludedLaps);

    /// <summary>
    /// Removes the session's own channels that have a calculated counterpart with the same meaning,
    /// and any maths channels, then adds the derived and maths channels.
    /// </summary>
    public static XrkSession WithMath(XrkSession s, IReadOnlyCollection<MathChannel> list) {
	    // The derived channels are computed from the reduced set and then added to it.
	    var replaced = s.Channels
		    .Where(c => !c.Id.StartsWith("math:") && ChannelCatalog.ReplacedBy(c.Name)?.Id != c.Id)
		    .ToList();
	    var c = s.CopyWith(replaced);
	    // Derived channels are computed from the copy with the reduced channel set, so a replaced
	    // original is never used as their input.
	    return c.CopyWith(replaced.Concat(ChannelCatalog.Channels(c, list)).ToList());
    }

    /// <summary>
    /// Shows a single session: its best lap becomes the reference, the fastest other timed lap is
    /// selected too, and the first saved map that fits is chosen.
    /// </summary>
    public void Show(AnalysisData d, DatabaseEntry? e = null)
    {
	    _sessions.Clear(); _sessions.Add(new(e, d));
	    ResetCaches();
	    Range = null; Cursor = null;
	    Ignored.Clear();
	    var laps = d.Laps.Where(l => l.Kind == LapKind.Timed).OrderBy(l => l.Duration).ToList();
	    // Falls back to the first lap when the session has no best lap; with no laps at all there
	    // is no reference.
	    var reference = (d.BestLap ?? d.Laps.FirstOrDefault()) is { } best ? new LapKey(0, best.Number) : (LapKey?)null;
	    _selected.Clear();
	    if (reference is { } r) _selected.Add(r);
	    // Adds at most one other lap: the fastest timed lap that is not the reference.
	    foreach (var l in laps.Where(l => l.Number != reference?.N).Take(1)) _selected.Add(new(0, l.Number));
	    Reference = reference;
	    _colorIndex.Clear();
	    foreach (var k in _selected) AssignColor(k);

	    RefreshMaps(true);
	    Notify();
    }

    /// <summary>
    /// Compares the analysed session with <paramref name="d"/>. With nothing displayed yet this is the
    /// same as showing — there is nothing to compare yet.
    /// </summary>
    public void Compare(AnalysisData d, DatabaseEntry? e = null)
    {
	    // With nothing shown, comparing behaves exactly like showing.
	    if (_sessions.Count == 0) { Show(d, e); return; }
	    // Only two sessions are compared: the second one is replaced.
	    if (_sessions.Count > 1) _sessions.RemoveRange(1, _sessions.Count - 1);
	    _sessions.Add(new(e, d));
	    // Laps, ignored flags and colours of the old second session are dropped; session 0 keeps
	    // its own.
	    _selected.RemoveAll(k => k.S > 0);
	    Ignored.RemoveWhere(k => k.S > 0);
	    foreach (var c in _colorIndex.Keys.Where(k => k.S > 0).ToList()) _colorIndex.Remove(c);
	    if (BestKey(1) is { } best) { _selected.Add(best); AssignColor(best); }
	    ResetCaches();
	    // A reference in the replaced session gives way to the best lap of the first session, as
	    // when its session is closed.
	    if (Reference is { S: > 0 } && BestKey(0) is { } first) SetReference(first);
	    Notify();
    }

    /// <summary>Closes an analysed session; closing the only one empties the analysis.</summary>
    public void Remove(int i)
    {
	    if (i >= _sessions.Count) return;
	    // Only session; nothing left to show.
	    if (_sessions.Count == 1)
	    {
		    _sessions.Clear(); _selected.Clear(); Reference = null; _colorIndex.Clear();
		    Cursor = null; Range = null; ChosenMap = null; AutoMap = null;
		    Segments = Array.Empty<Segment>(); Ignored.Clear(); ResetCaches();
		    Notify();
		    return;
	    }

    _sessions.RemoveAt(i);
    // Later sessions move down one index; laps of the closed one are dropped.
    LapKey? Shift(LapKey k) => k.S == i ? null : new(k.S > i ? k.S - 1 : k.S, k.N);
    var kept = _selected.Select(Shift).OfType<LapKey>().ToList();
    _selected.Clear(); _selected.AddRange(kept);
    var missed = Ignored.Select(Shift).OfType<LapKey>().ToList();
    Ignored.Clear(); Ignored.UnionWith(missed);
    var colors = _colorIndex.Select(p => (Shift(p.Key), p.Value)).Where(p => p.Item1 is not null).ToList();
    _colorIndex.Clear();
    // TryAdd keeps the first entry should two shifted keys ever collide.
    foreach (var (k, v) in colors) _colorIndex.TryAdd(k!.Value, v);
    ResetCaches();
    // The reference follows its session's new index. If its session was the one closed, the best
    // lap of the new first session takes over.
    if (Reference is { } r && Shift(r) is { } shifted) { Reference = shifted; RefreshMaps(false); }
    else if (BestKey(0) is { } first) SetReference(first);
    Notify();
}

    LapKey? BestKey(int s)
    {
	    if (s >= _sessions.Count) return null;
	    var d = _sessions[s].Data;
	    return (d.BestLap ?? d.Laps.FirstOrDefault()) is { } best ? new LapKey(s, best.Number) : null;
    }

    public string Driver(int s)
    {
	    if (s >= _sessions.Count) return "";
	    var l = _sessions[s];
	    var d = l.Entry?.Value(DatabaseField.Driver) ?? "";
	    // The database entry's driver comes first, then the file's, then a fixed placeholder.
	    return d.Length > 0 ? d : l.Data.Session.Driver.Length > 0 ? l.Data.Session.Driver : "Sem piloto";
    }

    public string Track(int s) {
	    if (s >= _sessions.Count) return "";
	    var t = _sessions[s].Entry?.Value(DatabaseField.Track) ?? "";
	    return t.Length > 0 ? t : _sessions[s].Data.Session.Track;
    }

    public string Date(int s) => s < _sessions.Count ? _sessions[s].Entry?.Session.Date ?? _sessions[s].Data.Session.Date : "";
    /// <summary>
    /// The time is cut to its first five characters.
    /// </summary>
    public string Time(int s) { var t = s < _sessions.Count ? _sessions[s].Entry?.Session.Time ?? _sessions[s].Data.Session.Time : ""; return t.Length > 5 ? t[..5] : t; }
    public string Title(int s) => $"{Driver(s)} · {Date(s)} · {Time(s)}";
    /// <summary>
    /// The time is added to the label only when two sessions are shown, to tell their laps apart.
    /// </summary>
    public string Label(LapKey k) => _sessions.Count > 1 ? $"V{k.N} · {Time(k.S)}" : $"V{k.N}";

    /// <summary>Track of the first session, from the database entry or else from the file.</summary>
    public string TrackName
    {
	    get
	    {
		    var t = Entry?.Value(DatabaseField.Track) ?? "";
		    return t.Length > 0 ? t : Data?.Session.Track ?? "";
	    }
    }

    /// <summary>Volta de <paramref name="k"/> ou nula se o arquivo não a tem mais.</summary>
    public XrkLap? Lap(LapKey k) => k.S < _sessions.Count ? _sessions[k.S].Data.Laps.FirstOrDefault(l => l.Number == k.N) : null;

    /// <summary>
    /// Turns a lap on or off. Turning off the reference replaces it with the best-ranked of the
    /// other selected laps, or of the session's laps if it was the only one.
    /// </summary>
    public void Toggle(LapKey k)
    {
	    var i = _selected.IndexOf(k);
	    if (i >= 0)
	    {
		    if (k == Reference)
		    {
			    var others = _selected.Where(x => x != k).ToList();
			    var pool = others.Count > 0 ? others
				    : _sessions.Count > k.S ? _sessions[k.S].Data.Laps.Select(l => new LapKey(k.S, l.Number)).Where(x => x != k).ToList()
				    : [];
			    // The reference is left on when there is no other lap to take its place.
			    if (pool.Count == 0) return;
			    var repl = pool.OrderBy(Rank).First();
			    _selected.RemoveAt(i);
			    _colorIndex.Remove(k);
			    // The replacement is added and coloured only if it was not already selected, so it
			    // keeps any colour it had.
			    if (!_selected.Contains(repl)) { _selected.Add(repl); AssignColor(repl); }
			    SetReference(repl);
			    return;
		    }
		    _selected.RemoveAt(i); _colorIndex.Remove(k);
	    }
	    else { _selected.Add(k); AssignColor(k); }
	    Notify();
    }

    /// <summary>Order of substitution: timed laps, then the others, then missing ones; among them, the fastest.</summary>
    (int, double) Rank(LapKey k)
    {
	    var l = Lap(k);
	    return l is null ? (2, double.PositiveInfinity) : (l.Kind == LapKind.Timed ? 0 : 1, l.Duration);
    }

    /// <summary>Sets <paramref name="k"/> as the reference, turning it on if necessary.</summary>
    public void SetReference(LapKey k)
    {
	// A lap without a trace cannot become the reference.
	if (TraceOf(k) is null) return;
	Reference = k;
	// The new reference goes to the front of the selection.
	if (!_selected.Contains(k)) _selected.Insert(0, k);
	AssignColor(k);
	// The reference decides each lap's alignment, so every shifted reading is stale; redrawing
	// recomputes them against the new reference.
	_cache.Clear(); _along.Clear();
	// Zoom follows the displayed curve.
	Range = null;

	RefreshMaps(false);
	Notify();
    }

    /// <summary>Lap colour: custom if any, otherwise the assigned one.</summary>
    public string ColorHex(LapKey k) => CustomColor(k) ?? LapColors.All[_colorIndex.GetValueOrDefault(k) % LapColors.All.Length];

    /// <summary>Lap colour saved by the user, if set.</summary>
    public string? CustomColor(LapKey k)
    {
	    if (k.S >= _sessions.Count || _sessions[k.S].Entry is not { } e || Database is null) return null;
	    return Database.Tags.GetValueOrDefault(e.Id)?.LapColors?.GetValueOrDefault(k.N.ToString());
    }

    /// <summary>
    /// Records the lap's colour, if the database of the analysed session is known.
    /// </summary>
    public void SetColor(LapKey k, string hex)
    {
	    if (k.S >= _sessions.Count || _sessions[k.S].Entry is not { } e || Database is null) return;
	    Database.SetLapColor(e.Id, k.N, hex);
	    Notify();
    }

    /// <summary>
    /// Records the lap's colour only while the lap still belongs to the session the choice was made
    /// for; a colour chosen before the analysis changed its sessions is dropped.
    /// </summary>
    public void SetColor(LapKey k, string? hex, string? session)
    {
	    if (SessionId(k) == session) SetColor(k, hex!);
    }

    /// <summary>Fixed colour of the lap, recorded the first time it is used and kept afterwards.</summary>
    void AssignColor(LapKey k)
    {
	    if (_colorIndex.ContainsKey(k)) return;
	    var used = _colorIndex.Values.ToHashSet();
	    // The lap colours not yet in use that do not clash with a colour still displayed, so that two
	    // laps on screen never share it — even a lap taking another's after it was turned off.
	    var shown = _selected.Where(x => x != k).Select(CustomColor).OfType<string>().ToHashSet();
	    var paletteSize = LapColors.All.Length;
	    // Picks the first palette index that is unused and not equal to a custom colour of another
	    // shown lap. Once the palette is used up, an index past its end is taken; ColorHex wraps
	    // it with a modulo, so colours start to repeat.
	    _colorIndex[k] = Enumerable.Range(0, paletteSize).Cast<int?>()
		    .FirstOrDefault(i => !used.Contains(i!.Value) && !shown.Contains(LapColors.All[i!.Value]))
		    ?? Enumerable.Range(0, int.MaxValue).First(i => !used.Contains(i));
    }

    void ResetCaches()
    {
	    _alignerKey = ""; _aligner = null; _cutLaps.Clear();
	    _cache.Clear(); _along.Clear(); _times.Clear();
    }

    /// <summary>
    /// Carries the laps over the chosen map, or over their own line when no map is chosen or it does
    /// not fit. Rebuilt only when the sessions, their excluded laps or the chosen map change, which
    /// are part of the key.
    /// </summary>
    LapAligner? _aligner;
    public LapAligner? Aligner
    {
	    get
	    {
		    // The key carries each session's file or track, its GPS sample count and its excluded
		    // laps, plus the chosen map's id and point count. A change to any of them rebuilds the
		    // aligner and empties every cache that depends on it.
		    var key = $"{string.Join("#", _sessions.Select(s => $"{s.Entry?.Session.FileName ?? s.Data.Session.Track}|{s.Data.Session.Gps.Count}|{string.Join(",", s.Data.Excluded.Order())}"))}|{(ChosenMap is { } m ? $"{m.Id}|{m.Points.Count}" : "auto")}";
		    if (key == _alignerKey) return _aligner;
		    _alignerKey = key; _cutLaps.Clear(); _cache.Clear(); _along.Clear(); _times.Clear();
		    _aligner = null; _mapFits = false;
		    if (Data is { } d && ChosenMap is { } map)
		    {
			    var made = LapAligner.For(d, map);
			    if (made is not null && d.BestLap is { } best)
			    {
				    var laps = made.AlignedLaps(d, made.ShiftFor(d));
				    // The map is kept only if the best lap, carried over it, follows it. Otherwise
				    // _mapFits stays false and the fallback below is taken.
				    if (laps.TryGetValue(best.Number, out var trace) && made.Follows(trace)) { _aligner = made; _mapFits = true; _cutLaps[0] = laps; }
			    }
		    }
		    // No map chosen, or it did not match: still carry the laps by their own line.
		    if (!_mapFits && Data is { } d2) _aligner = LapAligner.For(d2, null);
		    return _aligner;
	    }
    }
    // Whether the chosen map fits the session; set when the aligner is built.
    bool _mapFits;

    /// <summary>
    /// Laps of a session carried by the aligner, cached per session. Null when there is no alignment.
    /// </summary>
    Dictionary<int, LapTrace>? CutLaps(int s)
    {
	    if (Aligner is not { } cut) return null;
	    if (_cutLaps.TryGetValue(s, out var cached)) return cached;
	    var f = _sessions[s].Data;
	    // Session 0 without a fitting map is aligned on its own line, so it is not shifted. Other
	    // sessions are always shifted onto the aligner.
	    var shift = s == 0 && !_mapFits ? Shift.Zero : cut.ShiftFor(f);
	    var laps = cut.AlignedLaps(f, shift);
	    _cutLaps[s] = laps;
	    return laps;
    }

    /// <summary>The lap's trace, carried over the map when the alignment reaches it; null if the lap has no trace.</summary>
    public LapTrace? TraceOf(LapKey k)
    {
	    if (k.S >= _sessions.Count || !_sessions[k.S].Data.Traces.TryGetValue(k.N, out var tr)) return null;
	    // A lap the alignment cannot carry keeps its own trace.
	    var cut = CutLaps(k.S)?.GetValueOrDefault(k.N);
	    return cut ?? tr;
    }

    public LapTrace? RefTrace => Reference is { } k ? TraceOf(k) : null;

    /// <summary>Applied laps that have a trace, in their current colour.</summary>
    public List<(LapKey K, LapTrace T)> ShownLaps =>
	    _selected.Select(k => (k, T: TraceOf(k))).Where(p => p.T is not null).Select(p => (p.k, p.T!)).ToList();

    public List<Channel> Channels => Visible(ChannelsIn(_sessions.Select(s => s.Data.Session), false));

    /// <summary>
    /// Every channel the data can produce, even if none carries real values — so a missing one can
    /// be told apart from data that is not there.
    /// </summary>
    public List<Channel> EveryChannel => Visible(ChannelsIn(_sessions.Select(s => s.Data.Session), every: true));

    /// <summary>Strips out the channels the session has chosen to hide.</summary>
    List<Channel> Visible(List<Channel> all)
    {
	    var hidden = Database?.HiddenChannels ?? new HashSet<string>();
	    return all.Where(c => !hidden.Contains(c.Id)).ToList();
    }

    /// <summary>Channels that can be compared across laps — data that does not vary over a lap has nothing interesting to show.</summary>
    static readonly HashSet<string> Comparisons = ChannelCatalog.All.Where(c => c.ComparesLaps).Select(c => c.Id).ToHashSet();

    static readonly Dictionary<string, int> Order = ChannelCatalog.All.Select((c, i) => (c.Id, i + 1)).ToDictionary(p => p.Item1, p => p.Item2);

    internal static int OrderOf(Channel c) => Order.TryGetValue(c.Id, out var i) ? i : ChannelCatalog.IsBasic(c.Id, c.Name, c.Unit) ? 0 : int.MaxValue;

    /// <summary>
    /// Catalogued channels come first and in the catalogue's order, so the most used ones are
    /// easy to find; then those the session brought which the catalogue does not know.
    /// </summary>
    public static List<Channel> ChannelsIn(IEnumerable<XrkSession> sessions, bool every, IReadOnlyCollection<MathChannel>? math = null)
    {
	    // Catalogue channels that compare laps are always listed, even when no session carries
	    // them.
	    var seen = new HashSet<string>(Comparisons);
	    var list = ChannelCatalog.All.Where(c => c.ComparesLaps)
		    .Select(c => new Channel(c.Id, c.Name, c.Unit)).ToList();
	    foreach (var ch in sessions)
		    foreach (var c in ch.Channels)
			    if (seen.Add(c.Id)) list.Add(new(c.Id, ChannelCatalog.Channel(c.Id)?.Name ?? c.Name, c.Unit));
	    if (every)
	    {
		    foreach (var c in math ?? []) if (seen.Add(ChannelCatalog.IdOf(c))) list.Add(new(ChannelCatalog.IdOf(c), c.Name, c.Unit));
		    list.AddRange(ChannelCatalog.All.Where(c => seen.Add(c.Id)).Select(c => new Channel(c.Id, c.Name, c.Unit)));
	    }
	    // The sort is stable, with the original position as tie-breaker. Known channels follow the
	    // catalogue's order, basic ones come first with 0, and unknown ones keep their arrival
	    // order at the end.
	    return list.Select((c, i) => (c, i)).OrderBy(p => OrderOf(p.c)).ThenBy(p => p.i).Select(p => p.c).ToList();
    }

    /// <summary>What the session lacks for this channel to be available — empty when it has it.</summary>
    public string Missing(CatalogChannel e) => Data?.Session is { } s ? ChannelCatalog.Missing(e, s) : "";

    public TelemetryChannel? ChannelOf(string id, LapKey k) => k.S < _sessions.Count ? _sessions[k.S].Data.Session.Channel(id) : null;

    /// <summary>
    /// Values of a channel at each of the lap's points. Calculated channels (the delta) are
    /// computed over the trace, as they have no data in the session.
    /// </summary>
    public double?[] Values(string id, LapKey k)
    {
	    // Reading Aligner may clear _cache when its key has changed, so it has to run before the
	    // lookup below or a stale entry could be returned.
	    var _ = Aligner; // builds the alignment first, so the caches below belong to it
	    var key = $"{id}#{k.S}#{k.N}";
	    if (_cache.TryGetValue(key, out var cached)) return cached;

	    var t = TraceOf(k);
	    if (t is null) return [];

	    // The sector delta is not cached here; it is rebuilt from the cached delta on every call.
	    if (id == "sectorDelta") return ChannelCatalog.SectorDelta(
		    Values("delta", k), Distances(t),
		    Segments.Select(s => s.Pieces).ToList());

	    double?[] result;
	    switch (id)
	    {
		    case "delta":
			    result = RefTrace is { } r
				    ? (Aligner?.Delta(t, r) ?? t.DeltaTo(r)).Select(x => (double?)x).ToArray()
				    : [];
			    break;
		    case "speedDiff":
			    if (RefTrace is not { } rt || Reference is not { } rk) return [];
			    result = ChannelCatalog.Difference(
				    Values("gpsSpeed", k), Distances(t),
				    Values("gpsSpeed", rk), rt.Distance);
			    break;
		    default:
			    result = ChannelOf(id, k) is { } c ? t.Values(c) : [];
			    break;
	    }
	    // An empty result is cached as well, so a channel with no data is not looked up again.
	    _cache[key] = result;
	    return result;
    }

    /// <summary>X values on the chosen axis.</summary>
    public double[] Xs(LapTrace t, bool time) => time ? t.Time : Distances(t);

    /// <summary>The index of the point at the X coordinate.</summary>
    public int IndexAt(LapTrace t, double x, bool time) =>
	    time ? t.IndexAtTime(x) : LapTrace.Index(Distances(t), x);

    /// <summary>Value at the cursor on the (lap, channel). Null if there is no value there.</summary>
    public double? CursorValue(string id, LapKey k, LapTrace t, bool time)
    {
	    if (Cursor is not { } x) return null;
	    var i = IndexAt(t, x, time);
	    var values = Values(id, k);
	    // A non-finite value, or an index past the values, reads as no value.
	    return i < values.Length && values[i] is { } v && double.IsFinite(v) ? v : null;
    }

    /// <summary>Distance of each lap point along the reference lap.</summary>
    /// <remarks>
    /// Kept by start and path rather than by value: relocating a lap shifts the whole trace, so a
    /// key on the values alone would serve one lap's mapping to every even-lengthed lap.
    /// </remarks>
    double[] Distances(LapTrace t)
    {
	    // The reference lap's distances are its own.
	    if (RefTrace is not { } r || ReferenceEquals(r, t)) return t.Distance;
	    // The key holds the lap number, the start times and the first X of both traces, so a
	    // relocated trace gets its own entry.
	    var key = $"{t.Lap.Number}|{t.Lap.Start}|{(t.X.Length > 0 ? t.X[0] : 0)}|{r.Lap.Start}|{(r.X.Length > 0 ? r.X[0] : 0)}";
	    if (_along.TryGetValue(key, out var d)) return d;
	    d = Aligner?.ReferenceDistances(t, r) ?? t.ReferenceDistances(r);
	    _along[key] = d;
	    return d;
    }

    /// <summary>
    /// Delta quality of the lap against the reference — <see langword="null"/> if there is nothing
    /// to warn about, or if there is no reference.
    /// </summary>
    public DeltaCheck? Check(LapKey k)
    {
	    var a = Aligner;
	    // The reference is not checked against itself, and there is nothing to check without an
	    // alignment.
	    if (a is null || k == Reference || TraceOf(k) is not { } t || RefTrace is not { } r ||
	        Reference is not { } rk) return null;
	    var lap = Lap(k);
	    var pair = Lap(rk);
	    var dto = lap is not null && pair is not null
		    ? (double?)(lap.Duration - pair.Duration)
		    : null;
	    var d = a.Check(t, r, dto);
	    return d.Issues.Count > 0 ? d : null;
    }

    /// <summary>Full extent of the X axis.</summary>
    public (double From, double To) FullRange(bool time)
    {
	    // On the time axis the end is the longest shown lap; on the distance axis it is the
	    // reference lap's length. The axis is always at least 1 long.
	    var end = time ? ShownLaps.Select(p => p.T.Time.Length == 0 ? 0 : p.T.Time[^1]).DefaultIfEmpty(1).Max() : RefTrace?.Length ?? 1;
	    return (0, Math.Max(end, 1));
    }

    public (double From, double To) Visible(bool time) => Range ?? FullRange(time);

    public void SetRange(double a, double b, bool time)
    {
	    var full = FullRange(time);
	    var span = Math.Abs(b - a);
	    // What covers all of it counts as no zoom at all, so the next one starts from there.
	    if (span >= (full.To - full.From) * 0.999 || span <= 0) { Range = null; Notify(); return; }
	    // The range is moved, not shrunk, to stay inside the axis. On a 0–1000 axis, a span of 200
	    // starting at 900 becomes 800–1000.
	    var from = Math.Max(full.From, Math.Min(Math.Min(a, b), full.To - span));
	    Range = (from, from + span);
	    Notify();
    }

    /// <summary>Map active in the chart; null until there is a possible one to choose.</summary>
    public TrackMap? ActiveMap => MapMismatch ? AutoMap : ChosenMap ?? AutoMap;

    /// <summary>Saved maps of the analysed session's track, or that match its reference lap; empty if unknown.</summary>
    public List<TrackMap> AvailableMaps
    {
	    get
	    {
		    if (Database is null || RefTrace is null || Data?.Origin is not { } origin) return new();
		    var track = TrackName;
		    return Database.Maps.Where(m => string.Equals(m.Track, track, StringComparison.OrdinalIgnoreCase) || m.Matches(RefTrace, origin)).ToList();
	    }
    }

    /// <summary>Chooses the map of the session and redraws the sectors. Null uses the automatic map.</summary>
    public void SelectMap(TrackMap? m) { ChosenMap = m; RefreshMaps(false); Notify(); }

    /// <summary>
    /// Optionally chooses the first saved map that fits, then rebuilds the automatic map from the
    /// reference lap and the sectors.
    /// </summary>
    void RefreshMaps(bool autoSelect)
    {
	    if (autoSelect)
	    {
		    ChosenMap = null;
		    // The first saved map that fits the session; if none does, the automatic one is used.
		    foreach (var m in AvailableMaps) { ChosenMap = m; var _ = Aligner; if (_mapFits) break; ChosenMap = null; }
	    }

	    if (RefTrace is { } r && Data is { } d)
	    {
		    var track = TrackName;
		    var db = Database;
		    // Without a fitting map the aligner's own line is drawn.
		    var line = _mapFits ? r : Aligner?.Line ?? r;
		    AutoMap = TrackMap.Make(track, "Automático", "", line, d, (_, g) => db?.CornerName(track, g.Lat, g.Lon));
	    }
	    else AutoMap = null;
	    RefreshSegments();
    }

    /// <summary>Rebuilds the sectors over the reference lap, forgetting the sector times.</summary>
    void RefreshSegments()
    {
	    _times.Clear();
	    Focus = null;
	    if (RefTrace is not { } r) { MapMismatch = false; Segments = Array.Empty<Segment>(); return; }

	    var _ = Aligner;
	    // The map was chosen but does not fit, so ActiveMap falls back to the automatic one.
	    MapMismatch = ChosenMap is not null && !_mapFits;
	    if (ActiveMap is not { Sectors.Count: > 0 } m) { Segments = Array.Empty<Segment>(); return; }

	    // Cut positions scaled from the map's length onto the reference lap; the first is 0 and
	    // the last sector's end is dropped because the wrap closes it. With a map 1000 long,
	    // sectors ending at 300, 700 and 1000, and a lap 1200 long, the cuts are 0, 360 and 840.
	    // Math.Max keeps a map of zero length from dividing by zero.
	    var scaled = new[] { 0.0 }.Concat(m.Sectors.SkipLast(1).Select(s => s.End * r.Length / Math.Max(1, m.Length))).ToArray();
	    // The aligner's own cuts are preferred; the scaled ones are used only when there is no
	    // aligner.
	    var cuts = Aligner?.Cuts(r, m.Sectors) ?? scaled;

	    var list = new List<Segment>();
	    for (var i = 0; i < m.Sectors.Count && i < cuts.Length; i++)
	    {
		    // The modulo wraps the last sector round to the first cut, which is always 0 because
		    // scaled starts with 0, so the last sector ends at the lap's start.
		    var to = cuts[(i + 1) % cuts.Length];
		    // A sector ending where it starts, or a last one ending at the very start, runs to the
		    // end of the lap.
		    var end = to == cuts[i] || (i == m.Sectors.Count - 1 && to < 1) ? r.Length : to;
		    list.Add(new(i, m.Sectors[i].Name, cuts[i], end, r.Length));
	    }
	    Segments = list;
    }

    /// <summary>Renames a sector, persisted when saving the chosen map.</summary>
    public void RenameSector(int i, string name)
    {
	    var m = ActiveMap?.Copy();
	    if (m is null || i >= m.Sectors.Count || Database is null) return;
	    var n = name.Trim();
	    m.Sectors[i].Name = n.Length == 0 ? $"Setor {i + 1}" : n;
	    // Renaming a sector of the automatic map, or of a map that does not fit, saves a new map
	    // rather than changing the chosen one.
	    if (ChosenMap is null || MapMismatch)
	    {
		    m.Id = Guid.NewGuid(); m.Name = "Curvas";
		    m.Track = TrackName.Length == 0 ? "Sem pista" : TrackName;
		    m.Source = SessionSource;
	    }
	    ChosenMap = Database.SaveMap(m);
	    RefreshSegments();
	    Notify();
    }

    /// <summary>Saves the automatic map under the track, joining the selection.</summary>
    public void SaveAutoMap()
    {
	    var m = AutoMap?.Copy();
	    if (m is null || Database is null) return;
	    m.Id = Guid.NewGuid(); m.Name = "Curvas";
	    m.Track = TrackName.Length == 0 ? "Sem pista" : TrackName;
	    m.Source = SessionSource;
	    ChosenMap = Database.SaveMap(m);
	    RefreshSegments();
	    Notify();
    }

    /// <summary>
    /// Zooms in on the sector's longest piece, turning the lap on if needed. Zooming again on the
    /// zoomed sector returns to the full view.
    /// </summary>
    public void ZoomSector(int i, LapKey k, bool time)
    {
	    if (i < 0 || i >= Segments.Count) return;
	    var p = Segments[i].Pieces.MaxBy(p => p.To - p.From);
	    double X(double g) => time ? RefTrace?.TimeAtDistance(g) ?? g : g;
	    var kept = _selected.Contains(k);
	    // Zooming again on the sector that is already zoomed only clears the range.
	    if (kept && Focus == new SectorFocus(i, true)) { Range = null; Notify(); return; }

	    if (!kept) Toggle(k);
	    var focus = new SectorFocus(i, true);
	    SetRange(X(p.From), X(p.To), time);
	    // Focus is set after SetRange, because setting the range can clear a zoomed focus.
	    Focus = focus;
	    Notify();
    }

    /// <summary>Where a saved map came from: the reference lap's file, day and number.</summary>
    public string SessionSource
    {
	    get
	    {
		    if (Reference is not { } k || k.S >= _sessions.Count) return "";
		    var file = _sessions[k.S].Entry?.Session.FileName ?? _sessions[k.S].Data.Session.Track;
		    return $"{file} · {Date(k.S)} · volta {k.N}";
	    }
    }

    /// <summary>Time of the lap in each sector of the active map; null when there is no alignment, map or trace.</summary>
    public double[]? SectorTimes(LapKey k)
    {
	    var a = Aligner;
	    // Cached times are served before the null checks; RefreshSegments and a rebuilt aligner
	    // empty the cache.
	    if (_times.TryGetValue(k, out var cached)) return cached;
	    if (a is null || ActiveMap is not { } m || TraceOf(k) is not { } t) return null;
	    var times = a.SectorTimes(t, m.Sectors);
	    _times[k] = times;
	    return times;
    }

    /// <summary>
    /// Timed laps of each session with their sector times, scaled so they add up to the lap's
    /// duration, and whether the lap is ignored.
    /// </summary>
    public List<List<SplitReport.Lap>> Splits =>
	    _sessions.Select((l, s) => l.Data.Laps.Where(x => x.Kind == LapKind.Timed).Select(lap =>
	    {
		    var k = new LapKey(s, lap.Number);
		    var times = SectorTimes(k);
		    var sum = times?.Sum() ?? 0;
		    return new SplitReport.Lap(lap.Number, lap.Duration,
			    times?.Select(x => x * lap.Duration / Math.Max(sum, 1e-6)).ToArray(), Ignored.Contains(k));
	    }).ToList()).ToList();

    public void ToggleIgnored(LapKey k)
    {
	    if (!Ignored.Remove(k)) Ignored.Add(k);
	    Notify();
    }

    /// <summary>Point of the reference trace at the middle of the sector, for placing its label.</summary>
    public (double X, double Y)? Middle(Segment seg)
    {
	    if (RefTrace is not { } r || r.X.Length == 0) return null;
	    // The midpoint is a distance, used as a point index and clamped to the trace.
	    var i = Math.Max(0, Math.Min(r.X.Length - 1, (int)seg.Middle));
	    return (r.X[i], r.Y[i]);
    }

    /// <summary>Database id of the lap's session, if it has one.</summary>
    public string? SessionId(LapKey k) => k.S < _sessions.Count ? _sessions[k.S].Entry?.Id : null;

    /// <summary>The moment a point of a lap's trace fell at, in the recording itself.</summary>
    public double? SessionTime(LapKey k, double x, bool time)
    {
	    if (TraceOf(k) is not { } t || t.Time.Length < 2) return null;
	    // A point is a time already; a distance has to be turned into one.
	    if (time) { var e = Math.Max(0, x); return t.Lap.Start + (e < t.Time[^1] ? e : t.Time[^1]); }
	    return t.Lap.Start + Interpolate(x, Distances(t), t.Time);
    }

    /// <summary>The point of a lap's trace nearest a moment of the recording, in the chosen axis.</summary>
    public double? CursorAt(LapKey k, double sessionTime, bool time)
    {
	    if (TraceOf(k) is not { } t || t.Time.Length < 2) return null;
	    var o = sessionTime - t.Lap.Start;
	    return time ? o : Interpolate(o, t.Time, Distances(t));
    }

    /// <summary>The extent of a lap in the recording.</summary>
    public (double Start, double End)? LapSpan(LapKey k) =>
	    TraceOf(k) is { Time: [_, ..] } t && t.Time[^1] > 0 ? (t.Lap.Start, t.Lap.Start + t.Time[^1]) : null;

    /// <summary>The sample of <paramref name="b"/> matching position <paramref name="v"/> along <paramref name="a"/>.</summary>
    public static double Interpolate(double v, double[] a, double[] b)
    {
	    int n = Math.Min(a.Length, b.Length);
	    // Before the first position, or with fewer than two samples, the first sample of b stands,
	    // or 0 when b is empty, so the loop below always has i >= 1.
	    if (n < 2 || v <= a[0]) return b.Length > 0 ? b[0] : 0;
	    int lo = 0, hi = n;
	    // Binary search for the first position not below v; a must be ascending for it to hold.
	    while (lo < hi) { int mid = (lo + hi) / 2; if (a[mid] < v) lo = mid + 1; else hi = mid; }
	    int i = Math.Min(n - 1, lo);
	    double span = a[i] - a[i - 1];
	    // When v lies beyond the last sample, or two positions repeat, the sample at i is returned
	    // as is instead of interpolating; otherwise the value is linear between i-1 and i. With a
	    // = [0, 10, 20], b = [0, 2, 5] and v = 15, the search stops at i = 2 and the result is 2 +
	    // 3 * 5 / 10 = 3.5.
	    return !(span > 0 && v <= a[i]) ? b[i] : b[i - 1] + (b[i] - b[i - 1]) * (v - a[i - 1]) / span;
    }

    /// <summary>
    /// Annotations of the lap, optionally of one channel, ordered by time. A null channel takes
    /// every channel.
    /// </summary>
    public List<LapNote> Notes(LapKey k, string? channel = null) =>
	    SessionId(k) is { } id && Database?.Tags.GetValueOrDefault(id)?.Annotations is { } a
		    ? a.Where(n => n.Lap == k.N && (channel == null || n.Channel == channel)).OrderBy(n => n.Time).ToList()
		    : new();

    /// <summary>Saves an annotation on the lap's session, replacing one with the same id.</summary>
    public void SaveNote(LapKey k, LapNote note)
    {
	    if (SessionId(k) is not { } id || Database is null) return;
	    Database.SaveNote(id, note with { Text = note.Text.Trim() });
	    Notify();
    }

    public void DeleteNote(LapKey k, LapNote note)
    {
	    if (SessionId(k) is not { } id || Database is null) return;
	    Database.RemoveNote(id, note.Id);
	    Notify();
    }

    /// <summary>How far along the lap the annotation lies, which is what is shown rather than its moment in the recording.</summary>
    public double LapTime(LapKey k, LapNote note) =>
	    Math.Max(0, note.Time - (LapSpan(k)?.Start ?? note.Time));

    /// <summary>
    /// Brings a lap on and points at the annotation's place on its trace — what a click on one does,
    /// so a note is shown where it was written rather than against whatever range happened to be on.
    /// </summary>
    public void ShowNote(LapKey k, LapNote note, bool time)
    {
	    if (!_selected.Contains(k)) Toggle(k);
	    Range = null;
	    Cursor = CursorAt(k, note.Time, time);
	    Notify();
    }

    public Guid? PlayingCard { get; set; }
    public Guid? SpaceCard { get; set; }

    /// <summary>The recorded video of a session, if it has one.</summary>
    public SessionVideo? Video(int s) => SessionId(new LapKey(s, 0)) is { } id && Database?.Tags.GetValueOrDefault(id)?.Video is { } v ? v : null;

    public void SetVideo(int s, SessionVideo? v)
    {
	    if (SessionId(new LapKey(s, 0)) is not { } id || Database is null) return;
	    Database.Update(new[] { id }, t => t.Video = v);
    }

    /// <summary>
    /// The lap to show the onboard with: the reference, then the laps shown, then any of the
    /// session with the footage — so evaluating a lap that has none shows another that does.
    /// </summary>
    public LapKey? OnboardLap(int? session = null)
    {
	    var laps = (Reference is { } r ? new[] { r } : []).Concat(_selected).ToList();
	    // When a session is asked for, its first lap in this list is returned, the reference
	    // first.
	    if (session is { } s && laps.Any(k => k.S == s)) return laps.First(k => k.S == s);
	    foreach (var k in laps) if (Video(k.S) is not null) return k;
	    return Reference;
    }

    /// <summary>The engine speed of a session, however the file calls its channel.</summary>
    public TelemetryChannel? RpmChannel(int s) => s < _sessions.Count
	    ? _sessions[s].Data.Session.Channels.FirstOrDefault(c => string.Equals(c.Name, "RPM", StringComparison.OrdinalIgnoreCase)) : null;

    /// <summary>
    /// The readings over the footage for a lap: speed, engine speed, the two accelerations, the
    /// time into the lap and the gap to the reference, plus the point of its trace at that moment.
    /// </summary>
    public OnboardValues? OnboardValuesAt(LapKey k, double sessionTime)
    {
	    if (TraceOf(k) is not { Time.Length: > 0 } t || k.S >= _sessions.Count) return null;
	    var s = _sessions[k.S].Data.Session;
	    double? V(string id) => s.Channel(id)?.ValueAt(sessionTime);

	    var o = sessionTime - t.Lap.Start;
	    var point = t.IndexAtTime(o);
	    var delta = k == Reference ? null : Values("delta", k);
	    return new(V("gpsSpeed"), RpmChannel(k.S)?.ValueAt(sessionTime),
		    V("gpsLonAcc"), V("gpsLatAcc"),
		    Math.Min(Math.Max(0, o), t.Time[^1]), delta is not null && point < delta.Length ? delta[point] : null,
		    point);
    }

    /// <summary>
    /// Ceilings of an onboard's three gauges — about the highest of each over the session's timed
    /// laps, so every lap of the session is read off one shared scale.
    /// </summary>
    public OnboardScale OnboardScaleOf(int s)
    {
	    // Only finite readings inside timed laps count, and the top is taken near the highest value
	    // so a lone spike does not set it.
	    if (s >= _sessions.Count) return new();
	    var session = _sessions[s].Data.Session;
	    var laps = session.TimedLaps.ToList();
	    // Rounds up to a multiple of step, never below one step. A top of 8400 rpm with step 1000
	    // gives 9000.
	    double? Ceiling(double? v, double step) => v is { } x ? Math.Max(step, Math.Ceiling(x / step) * step) : null;
	    double? Top(TelemetryChannel? c, Func<double, double>? f = null)
	    {
		    if (c is null) return null;
		    var values = new List<double>();
		    for (var i = 0; i < Math.Min(c.Times.Length, c.Values.Length); i++)
		    {
			    double t = c.Times[i], value = c.Values[i];
			    if (double.IsFinite(value) && laps.Any(l => t >= l.Start && t < l.End)) values.Add(f?.Invoke(value) ?? value);
		    }
		    if (values.Count == 0) return null;
		    values.Sort();
		    // Uses the value at the 99.5th percentile: with 1000 readings, index 995 of the sorted
		    // list.
		    return values[Math.Min(values.Count - 1, (int)(values.Count * 0.995))];
	    }
	    var lat = Top(session.Channel("gpsLatAcc"), Math.Abs);
	    var lon = Top(session.Channel("gpsLonAcc"), Math.Abs);
	    var basic = new OnboardScale();
	    var rpm = Ceiling(Top(RpmChannel(s)), 1000) ?? basic.Rpm;
	    // Braking is negative longitudinal acceleration, so it is negated to read its top as a
	    // positive value.
	    var brake = Top(session.Channel("gpsLonAcc"), x => -x) ?? basic.Brake;
	    return new OnboardScale(rpm, brake, Ceiling(lat is null && lon is null ? null : Math.Max(lat ?? 0, lon ?? 0), 1) ?? basic.G);
    }

    public SavedAnalysis Saved => new(_sessions.Select(s => s.Entry?.Id ?? "").ToList(),
	    _selected.ToList(), Reference, new Dictionary<LapKey, int>(_colorIndex),
	    ChosenMap?.Id, Range, Cursor,
	    Ignored.OrderBy(k => k.S).ThenBy(k => k.N).ToList());

    /// <summary>The views that can be reopened and in what order; files gone from disk are left out.</summary>
    public static List<(int Session, DatabaseEntry E)> Reopenable(SavedAnalysis v, IReadOnlyList<DatabaseEntry> entries) =>
	    v.Sessions.Select((id, i) => (Session: i, E: entries.FirstOrDefault(e => e.Id == id && e.FileExists)))
		    .Where(p => p.E is not null).Select(p => (p.Session, p.E!)).ToList();

    /// <summary>Reinstates a saved view over sessions read off the main thread.</summary>
    public void Restore(SavedAnalysis v, IReadOnlyList<(int Session, DatabaseEntry E, AnalysisData D)> opened)
    {
	    // A view is restored only into an empty model.
	    if (opened.Count == 0 || _sessions.Count > 0) return;
	    Show(opened[0].D, opened[0].E);
    if (opened.Count > 1) Compare(opened[1].D, opened[1].E);

    // A saved lap moves to the position its session was reopened at, or is dropped if that
    // session or lap is no longer there.
    LapKey? Remap(LapKey k)
    {
	    // k.S is the saved session index; its position in opened is the new index.
	    var i = opened.ToList().FindIndex(o => o.Session == k.S);
	    return i >= 0 && i < _sessions.Count && _sessions[i].Data.Traces.ContainsKey(k.N) ? new LapKey(i, k.N) : null;
    }

    Ignored.Clear();
    foreach (var k in v.Ignored) if (Remap(k) is { } ignored) Ignored.Add(ignored);

    var kept = v.Selected.Select(Remap).OfType<LapKey>().Distinct().ToList();
    // With no saved lap left, the selection made by Show and Compare stays.
    if (kept.Count == 0) { Notify(); return; } // Laps gone from disk: keep the default selection.
    _selected.Clear(); _selected.AddRange(kept);
    _colorIndex.Clear();
    // Saved colours are restored first, so only laps without one get a new colour.
    foreach (var (k0, value) in v.Colors) if (Remap(k0) is { } mapped) _colorIndex.TryAdd(mapped, value);
    foreach (var k in kept) AssignColor(k);
    // A saved map that is no longer in the database leaves the map picked by Show.
    if (v.Map is { } id) { var m = Database?.Maps.FirstOrDefault(x => x.Id == id); if (m is not null) ChosenMap = m; }
    else ChosenMap = null;
    var reference = v.Reference is { } r ? Remap(r) : null;
    // SetReference clears the range, so the cursor and range are restored after it, and only when
    // the saved reference came back.
    SetReference(reference ?? kept[0]);
    if (reference is null) return;
    Cursor = v.Cursor; Range = v.Range;
	    Notify();
    }

/// <summary>Portion of the lap between two sector borders; wraps near the start/finish.</summary>
/// <param name="Index">Position in the map, in the lap's direction.</param>
public sealed record Segment(int Index, string Name, double From, double To, double Length)
{
	/// <summary>True if the sector crosses the start/finish.</summary>
	public bool Wraps => From > To;

	/// <summary>Intervals <c>[from, to)</c> that cover the sector, one or two.</summary>
	public IReadOnlyList<(double From, double To)> Pieces =>
		Wraps ? [(From, Length), (0, To)] : [(From, To)];

	/// <summary>True if position <paramref name="d"/> (0–Length) lies in the sector.</summary>
	public bool Contains(double d) => Wraps ? d >= From || d < To : d >= From && d < To;

	/// <summary>Midpoint of the sector along the lap, for placing the label.</summary>
	public double Middle => (From + (Wraps ? Length - From + To : To - From) / 2) % Math.Max(Length, 1);
}
}
