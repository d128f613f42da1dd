using System.Text.Json;
using VelroTec.Core.Formato;
namespace VelroTec.Core.Analise;
/// <summary>Persisted analysis layout: named views with a normalized split tree of cards and
/// session selectors. This changes views only; the session model is untouched.</summary>
public sealed class AnalysisLayout
{
    /// <summary>BoardStore asset key for the per-project layout.</summary>
    public const string StorageKey = "analiseViews";
    /// <summary>Minimum visible dimensions per card.</summary>
    public const double MinWidth = 150, MinHeight = 100, HeaderHeight = 34, Gap = 12;
    /// <summary>Graph carried by every newly added view.</summary>
    public static readonly string[] NewViewChannels = { "gpsSpeed", "delta" };

    private readonly Action<string> _save;
    private int _current;

    public List<AnalysisViewLayout> Views { get; }
    /// <summary>Index of the active view.</summary>
    public int Current
    {
        get => _current;
        // Every assignment saves and raises Changed, so the constructor writes _current directly
        // and loading never triggers a save.
        private set { _current = value; Save(); }
    }

    /// <summary>The chart whose channels the sidebar edits, set when a chart is
    /// selected, dragged or resized.</summary>
    public Guid? ActiveChart { get; set; }
    /// <summary>Transient drag origin; never persisted.</summary>
    public Guid? Dragging { get; set; }
    public event Action? Changed;

    public AnalysisLayout(string? saved, string oldChannels, Action<string>? save = null)
    {
        // A null callback is allowed: changes still raise Changed but nothing is persisted.
        _save = save;
        Views = [];
        try
        {
            if (saved != null)
            {
                using var doc = JsonDocument.Parse(saved);
                if (doc.RootElement.TryGetProperty("views", out var vs) && vs.ValueKind == JsonValueKind.Array)
                    Views.AddRange(vs.EnumerateArray().Select(AnalysisViewLayout.From).OfType<AnalysisViewLayout>());
                if (doc.RootElement.TryGetProperty("current", out var c) && c.ValueKind == JsonValueKind.Number)
                    _current = c.GetInt32();
            }
        }
        catch (JsonException) { Views.Clear(); }
        // The app-level setting seeds only the first view of an empty or invalid store.
        if (Views.Count == 0)
        {
            Views.Add(AnalysisViewLayout.Standard("Tempo-Distância", oldChannels.Split(',', StringSplitOptions.RemoveEmptyEntries)));
            _current = 0;
        }
        // A stored index past the end, or negative, is pulled into range. The list is never empty
        // at this point.
        _current = Math.Clamp(_current, 0, Views.Count - 1);
    }

    public string Json() => new JObj()
        .Raw("views", J.Arr(Views.Select(v => v.Json())))
        .Int("current", _current)
        .ToString();

    private void Save()
    {
        _save?.Invoke(Json());
        Changed?.Invoke();
    }

    /// <summary>
    /// The Math.Min guard keeps View valid even if _current briefly trails a shrunken list.
    /// </summary>
    public AnalysisViewLayout View => Views[Math.Min(_current, Views.Count - 1)];

    public void AddView()
    {
        // The first free name at or above Count + 1 is used. With one view and "View 2" taken, the
        // new view gets "View 3".
        var n = Views.Count + 1;
        while (Views.Any(v => v.Name == $"View {n}")) n++;
        Views.Add(AnalysisViewLayout.Standard($"View {n}", NewViewChannels));
        ActiveChart = null;
        Current = Views.Count - 1;
    }

    public void Select(int i)
    {
        if (i < 0 || i >= Views.Count) return;
        ActiveChart = null;
        Current = i;
    }

    public void Rename(int i, string name)
    {
        var clean = name.Trim();
        if (i < 0 || i >= Views.Count || clean.Length == 0) return;
        Views[i].Name = clean;
        Save();
    }

    public void RemoveView(int i)
    {
        // The last remaining view can never be removed.
        if (Views.Count < 2 || i < 0 || i >= Views.Count) return;
        Views.RemoveAt(i);
        ActiveChart = null;
        // This keeps the same index when possible. Removing the last entry while it is selected
        // moves to the new last entry.
        Current = Math.Min(_current, Views.Count - 1);
    }

    private void SetRoot(LayoutNode? root)
    {
        // Every root change goes through normalization before it is stored.
        View.Root = root?.Normalized();
        Save();
    }

    private void Edit(Func<LayoutNode, LayoutNode> change)
    {
        var root = View.Root;
        // With no root there is nothing to edit, and nothing is saved.
        if (root != null) SetRoot(change(root));
    }

    /// <summary>Finds a card by identity, or null. Callers select by identity, never by row index.</summary>
    public AnalysisCard? Card(Guid id) => View.Cards.FirstOrDefault(c => c.Id == id);

    /// <summary>Replaces a channel in every card of every view (the primary selector may change it).</summary>
    public void ReplaceChannel(string old, string @new)
    {
        foreach (var v in Views)
            foreach (var c in v.Cards.Where(c => c.Channels.Contains(old)))
                c.Channels = [.. c.Channels.Select(x => x == old ? @new : x)];
        Save();
    }

    private void Update(Guid id, Action<AnalysisCard> change)
    {
        View.Root?.Update(id, change);
        Save();
    }

    /// <summary>New cards go below the last card of their kind; otherwise cockpits take the right edge,
    /// splits the bottom edge and the rest go below the last card.</summary>
    public void AddCard(CardKind kind, int? session = null)
    {
        var card = new AnalysisCard { Kind = kind, Channels = kind == CardKind.Chart ? [.. NewViewChannels] : [], Session = session };
        var cards = View.Cards;
        if (kind == CardKind.Chart) ActiveChart = card.Id;
        if (cards.Count == 0) { SetRoot(LayoutNode.Leaf(card)); return; }
        // The checks run in order. A card of the same kind wins over the edge rules for videos and
        // splits.
        if (cards.LastOrDefault(c => c.Kind == kind) is { } same) { Edit(r => r.Inserting(card, DropSide.Below, same.Id)); return; }
        if (kind == CardKind.Video) { Edit(r => EdgeOf(card, DropSide.Right, r)); return; }
        if (kind == CardKind.Splits) { Edit(r => EdgeOf(card, DropSide.Below, r)); return; }
        Edit(r => r.Inserting(card, DropSide.Below, cards[^1].Id));
    }

    /// <summary>Adds a cockpit: the last one, when it follows the displayed session, is fixed on
    /// <paramref name="shown"/> before the newcomer opens on <paramref name="other"/>. With no cockpit
    /// yet, the first one is added following the displayed session.</summary>
    public void AddOnboard(int? shown, int? other)
    {
        var last = View.Cards.LastOrDefault(c => c.Kind == CardKind.Video);
        if (last == null) { AddCard(CardKind.Video); return; }
        // Fixing happens only when the last cockpit follows the displayed session and both
        // sessions are known. Otherwise it keeps following.
        if (last.Session == null && shown is { } s && other != null) SetSession(last.Id, s);
        AddCard(CardKind.Video, other);
    }

    public void SetSession(Guid id, int session) => Update(id, c => c.Session = session);
    public void SetStats(Guid id, List<string>? stats) => Update(id, c => c.Stats = stats);
    public void ToggleMinimized(Guid id) => Update(id, c => c.Minimized = !c.Minimized);

    public void Close(Guid id)
    {
        if (ActiveChart == id) ActiveChart = null;
        SetRoot(View.Root?.Removing(id));
    }

    /// <summary>Drop target interaction. Center swaps positions without changing rows, columns or weights.
    /// Edge zones create a 50 percent child on that side, in a same-axis container when one exists.</summary>
    public void Move(Guid id, DropSide side, Guid target)
    {
        // Dropping onto itself or onto an unknown card is ignored.
        if (id == target || Card(id) is not { } card || Card(target) is null) return;
        if (side == DropSide.Center)
        {
            var a = View.Root?.LeafOf(id);
            var b = View.Root?.LeafOf(target);
            if (a != null && b != null)
            {
                (a.Card, b.Card) = (b.Card, a.Card);
                // The root is re-set so it is normalized and saved after the in-place swap.
                SetRoot(View.Root);
            }
        }
        else if (View.Root?.Removing(id) is { } rest)
            SetRoot(rest.Normalized()?.Inserting(card, side, target));
    }

    /// <summary>Dropping onto a strip targets the whole analysis area edge.</summary>
    public void MoveToEdge(Guid id, DropSide side)
    {
        if (Card(id) is not { } card || View.Root?.Removing(id)?.Normalized() is not { } rest) return;
        SetRoot(EdgeOf(card, side, rest));
    }

    private static LayoutNode EdgeOf(AnalysisCard card, DropSide side, LayoutNode root)
    {
        // The existing content is weighted 2 before being wrapped alongside the new leaf.
        root.Weight = 2;
        var axisH = side is DropSide.Above or DropSide.Below;
        var atStart = side is DropSide.Above or DropSide.Left;
        return LayoutNode.Split(axisH, atStart ? [LayoutNode.Leaf(card), root] : [root, LayoutNode.Leaf(card)]);
    }

    /// <summary>Applies a live divider drag from the snapshot taken at drag start.</summary>
    public void Drag(BoardPlacement.Divider d, double[] start, double delta)
    {
        var w = Dragged(start, d.Index, delta, d.Minimums);
        // The weights are computed first. The null check guards against a tree cleared
        // mid-gesture.
        if (View.Root == null) return; // a resize event/close can finish after layout/state clear
        // Persist the value feedback actually used at each side, including transient limit drags.
        View.Root.SetWeights(d.Node, [.. w.Select((x, i) => d.Fixed[i] ? (double?)null : x)]);
        Save();
    }

    /// <summary>Double-click gives every part of this divider's container the same weight.</summary>
    public void Equalize(BoardPlacement.Divider d)
    {
        if (View.Root == null) return; // a resize event/close can finish after layout/state clear
        View.Root.SetWeights(d.Node, [.. d.Lengths.Select(_ => (double?)1)]);
        Save();
    }

    /// <summary>Changes only the two neighbouring weights from an immutable gesture snapshot.</summary>
    public static double[] Dragged(double[] w, int i, double dx, double[] m)
    {
        // The last part has no right neighbour, so the snapshot comes back unchanged.
        if (i + 1 >= w.Length) return w;
        double[] r = [.. w];
        var total = w[i] + w[i + 1];
        // A part already below its minimum may stay there but cannot shrink further. With
        // w=[300,200], m=[150,150] and dx=-200, the result is [150,350].
        var min = Math.Min(m[i], w[i]);
        var max = total - Math.Min(m[i + 1], w[i + 1]);
        r[i] = Math.Min(Math.Max(w[i] + dx, min), max);
        // The pair's sum is preserved, so the other parts never move.
        r[i + 1] = total - r[i];
        return r;
    }

    /// <summary>Drop side from the pointer position inside a cell: the central box is the center,
    /// elsewhere the nearest edge.</summary>
    public static DropSide Side(double px, double py, double w, double h)
    {
        // Max(1, …) avoids dividing by a zero-sized cell.
        var x = px / Math.Max(1, w);
        var y = py / Math.Max(1, h);
        // The center box spans 34 percent of each axis around the middle.
        if (Math.Abs(x - 0.5) < 0.17 && Math.Abs(y - 0.5) < 0.17) return DropSide.Center;
        return new[] { (x, DropSide.Left), (1 - x, DropSide.Right), (y, DropSide.Above), (1 - y, DropSide.Below) }
            .MinBy(t => t.Item1).Item2;
    }

    /// <summary>The sidebar edits one chart; the active one wins, the first is shown otherwise.</summary>
    public AnalysisCard? ChartForSidebar
    {
        get
        {
            var charts = View.Cards.Where(c => c.Kind == CardKind.Chart).ToList();
            return charts.FirstOrDefault(c => c.Id == ActiveChart) ?? charts.FirstOrDefault();
        }
    }

    // ---- o seletor de canais: o que a página oferece, o dataset de que cada canal vem e a categoria ----
    private List<AnalysisModel.Channel> _loaded = [], _others = [];
    private ChannelGroups _groups = new();

    /// <summary>Põe os canais à escolha: os das sessões carregadas (o dataset deste piloto), os demais que os
    /// dados podem dar (de outros datasets) e as categorias do usuário (<see cref="ChannelGroups.Raw"/>).</summary>
    public void Offer(IEnumerable<AnalysisModel.Channel> loaded, IEnumerable<AnalysisModel.Channel> every, string groups)
    {
        _loaded = loaded.ToList();
        var ids = _loaded.Select(c => c.Id).ToHashSet();
        _others = every.Where(c => !ids.Contains(c.Id)).ToList();
        _groups = new ChannelGroups(groups);
    }

    /// <summary>Os canais livres, que o gráfico da barra lateral ainda não mostra: primeiro os de outros
    /// datasets (os índices abaixo de <see cref="FirstDataset"/>), depois os deste; cada parte na ordem
    /// das categorias, para os canais de uma categoria virem juntos.</summary>
    public List<AnalysisModel.Channel> Channels => [.. ByCategory(_others.Where(Free)), .. ByCategory(_loaded.Where(Free))];

    /// <summary>Onde começam, em <see cref="Channels"/>, os canais do dataset deste piloto.</summary>
    public int FirstDataset => _others.Count(Free);

    /// <summary>Os canais de outros datasets, livres ou não: o que resta mostrar quando nada está livre.</summary>
    public IEnumerable<AnalysisModel.Channel> Candidates => _others;

    /// <summary>A categoria do usuário em que o canal está hoje.</summary>
    public ChannelGroup? CategoryOf(AnalysisModel.Channel c)
    {
        var id = _groups.GroupOf(c.Id, [.. _loaded, .. _others]);
        return _groups.List.FirstOrDefault(g => g.Id == id);
    }

    /// <summary>O nome da categoria como título de barra, em maiúsculas como os das seções da barra lateral.</summary>
    public string CategoryDisplay(string name) => name.ToUpperInvariant();

    private bool Free(AnalysisModel.Channel c) => ChartForSidebar?.Channels.Contains(c.Id) != true;

    private IEnumerable<AnalysisModel.Channel> ByCategory(IEnumerable<AnalysisModel.Channel> cs)
    {
        var order = _groups.List.Select(g => g.Id).ToList();
        return cs.OrderBy(c => order.IndexOf(CategoryOf(c)?.Id ?? ChannelGroups.None));
    }

    public void ToggleChannel(string channel)
    {
        if (ChartForSidebar?.Id is not { } id) return;
        // Remove returning false means the channel was absent, so it is added at the end.
        Update(id, c => { if (!c.Channels.Remove(channel)) c.Channels.Add(channel); });
    }

    /// <summary>Card channel reorder: drag a row of the chart's own list onto another row.</summary>
    public void MoveChannel(string channel, string target, Guid card) => Update(card, c =>
    {
        if (channel == target || !c.Channels.Remove(channel)) return;
        var i = c.Channels.IndexOf(target);
        // A target that is missing appends the channel at the end.
        c.Channels.Insert(i < 0 ? c.Channels.Count : i, channel);
    });
}
