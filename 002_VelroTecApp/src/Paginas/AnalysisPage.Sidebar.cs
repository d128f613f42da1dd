/*
 * Builds the analysis page's sidebar: session, lap and channel sections, plus a flyout picker for
 * choosing which channels the list shows. Channel rows toggle through `_layout`, while picker rows
 * toggle a comma-free settings string under "analiseCanaisMudados" and mark `_sideDirty`, so the
 * page redraws once the picker closes. While live, each channel row registers one text block per
 * lap in `_live`, and `UpdateLive` later fills it with the cursor value in that lap's color. Both
 * halves redraw only when `Signature` differs from the value each half last drew, and model
 * changes bump `_version` to trigger this.
 */
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using AM = VelroTec.Core.Analise.AnalysisModel;
using VelroTec.App.Infra;
using VelroTec.Core.Analise;
using VelroTec.Core.Analise.Input;
using VelroTec.Core.Database;
using VelroTec.Core.Telemetria;
using Microsoft.Graphics.Canvas.UI.Xaml;
using static VelroTec.App.Infra.Ui;
namespace VelroTec.App.Paginas;

public sealed partial class AnalysisPage : IPage
{
    /// <summary>
    /// Builds one sidebar channel row with a tick, a trimmed name, an optional info button and
    /// either per-lap live values or the unit. Tapping it toggles the channel in `_layout` and
    /// calls `LayoutChanged`.
    /// </summary>
    private FrameworkElement SideRow(AM.Channel c, bool on, bool live, List<(LapKey, LapTrace)> laps)
    {
        var row = new Grid { Background = Palette.Clear, MinHeight = 24, CornerRadius = new CornerRadius(4) };
        Ui.Col(row, Ui.Px(22), Ui.Auto, Ui.Auto, Ui.Star(), Ui.Auto);
        var tick = Ui.I(on ? "\uE73A" : "\uE739", 13, on ? Palette.Orange : _p.GrayBrush);
        tick.VerticalAlignment = VerticalAlignment.Center;
        Ui.Add(row, Ui.At(tick, 0));
        var label = Ui.T(c.Name, 13, on ? FontWeights.SemiBold : FontWeights.Normal, null);
        label.VerticalAlignment = VerticalAlignment.Center;
        label.TextTrimming = TextTrimming.CharacterEllipsis;
        // Cap it so a long name can't push this row's columns away from the
        // group rows'. The value columns only take their width while live.
        label.MaxWidth = Math.Max(60, SidebarWidth - 32 - 22 - 20 - (live ? laps.Count * LiveWidth : 44));
        Ui.Add(row, Ui.At(label, 0, 1));

        if (ChannelFacts.Entry(c) is { } entry)
            Ui.Add(row, Ui.At(Info(entry), 0, 2));

        if (live)
        {
            var lanes = Ui.H(0);
            lanes.HorizontalAlignment = HorizontalAlignment.Right;
            lanes.VerticalAlignment = VerticalAlignment.Center;
            // Each lap gets its own lane, starting as a dash. The block is recorded in `_live`
            // with its channel and lap so `UpdateLive` can rewrite it without rebuilding the row.
            foreach (var (lap, _) in laps)
            {
                var v = Ui.T("—", 11, FontWeights.Medium, _p.Secondary).Num();
                v.TextAlignment = TextAlignment.Right;
                // With `DownOnly`, the `Viewbox` shrinks a value wider than 42 pixels instead of
                // enlarging short ones. This keeps every lane at `LiveWidth`.
                lanes.Children.Add(new Border { Width = LiveWidth, Child = new Viewbox { Child = v, MaxWidth = 42, StretchDirection = StretchDirection.DownOnly, HorizontalAlignment = HorizontalAlignment.Right } });
                _live.Add((v, c, lap));
            }
            Ui.Add(row, Ui.At(lanes, 0, 4));
        }
        else
        {
            var unit = Ui.T(c.Unit, 11, null, _p.Secondary);
            unit.VerticalAlignment = VerticalAlignment.Center;
            Ui.Add(row, Ui.At(unit, 0, 4));
        }

        // The id is copied out so the tap handler toggles by id.
        var id = c.Id;
        row.Tapped += (_, e) =>
        {
            // A tap on the info button doesn't toggle the channel
            if (GroupedChannels.InsideButton(e.OriginalSource as DependencyObject, row)) return;
            _layout.ToggleChannel(id);
            LayoutChanged();
        };
        return row;
    }

    // Values follow the cursor, in each lap's color.
    private void UpdateLive()
    {
        foreach (var (tb, ch, lap) in _live)
        {
            var trace = M.TraceOf(lap);
            // There is no value when the lap has no trace or the cursor gives none. In that case
            // the lane shows a dash in the secondary brush instead of the lap color.
            var v = trace is null ? null : M.CursorValue(ch.Id, lap, trace, ByTime);
            tb.Text = v is { } val ? Fmt.Channel(val, ch.Unit, ch.Id) : "—";
            tb.Foreground = v is null ? _p.Secondary : Brush(M.ColorHex(lap));
        }
    }

    // Explains a channel in a flyout opened from the ⓘ button
    private Button Info(CatalogChannel e)
    {
        // The click action is empty because the button's `Flyout` opens on its own when clicked.
        var b = Ui.Plain(new Border { Width = 20, Height = 18, Child = Ui.I("\uE946", 11, _p.Secondary) },
            () => { }, "O que é este canal");
        b.VerticalAlignment = VerticalAlignment.Center;
        var body = Ui.V(6,
            Ui.T(e.Name, 13, FontWeights.SemiBold, null),
            Ui.T(e.Note, 12, null, null, wrap: true));
        body.Width = 260;
        b.Flyout = new Flyout { Content = body, Placement = FlyoutPlacementMode.Right };
        return b;
    }

    private FrameworkElement AddChannelButton()
    {
        var btn = Ui.Plain(new Border { Width = 24, Height = 20, Child = Ui.I("\uE710", 12, Palette.Orange) },
            () => { }, "Escolher os canais que aparecem nesta lista");
        SetAutomationName(btn, "Adicionar canal");

        // Opens from the button's right edge, aligned to its top, so the picker sits beside the
        // sidebar.
        var flyout = new Flyout { Placement = FlyoutPlacementMode.RightEdgeAlignedTop };
        // The picker is wider and taller than the default presenter allows.
        flyout.FlyoutPresenterStyle = WidePresenter();
        // The picker is rebuilt on every opening. Each visit therefore starts with an empty
        // search, a clean dirty flag and the channel set as it is now.
        flyout.Opening += (_, _) => { _pickerSearch = ""; _sideDirty = false; flyout.Content = ChannelPicker(); };
        // Changes made in the picker redraw the page once it closes.
        flyout.Closed += (_, _) => { GroupsUi.Renaming = null; if (_sideDirty) Redraw(); };
        btn.Flyout = flyout;
        return btn;
    }

    private static void SetAutomationName(UIElement e, string name) => Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(e, name);

    /// <summary>
    /// The 480 by 720 maximums leave room for the picker's fixed 400 by 560 root, and zero padding
    /// lets it reach the presenter's edges.
    /// </summary>
    private static Style WidePresenter() => new(typeof(FlyoutPresenter))
    {
        Setters =
        {
            new Setter(FrameworkElement.MaxWidthProperty, 480.0),
            new Setter(FrameworkElement.MaxHeightProperty, 720.0),
            new Setter(Control.PaddingProperty, new Thickness(0))
        }
    };

    // A wide view control: scrolls, filters live and keeps the search above the body.
    private FrameworkElement ChannelPicker()
    {
        const double W = 400, H = 560;
        var root = new Grid { Width = W, Height = H };
        // Three rows hold the search bar, a separator line and the scrolling list.
        Ui.Row(root, Ui.Auto, Ui.Auto, Ui.Star());

        var top = new Grid { Padding = new Thickness(10), ColumnSpacing = 8 };
        Ui.Col(top, Ui.Star(), Ui.Auto);
        var search = new TextBox { PlaceholderText = "Buscar canal", Text = _pickerSearch ?? "" };
        Ui.Add(top, Ui.At(search, 0));
        var body = Ui.V(2);
        body.Padding = new Thickness(12, 0, 12, 12);
        // Creates an empty category (renamed right after) and shows it here, where it can be filled by dragging.
        var create = Ui.Plain(Ui.H(4,
            Ui.I("\uE710", 11, Palette.Orange),
            Ui.T("Categoria", 12, FontWeights.SemiBold, Palette.Orange)),
            () => Pick(GroupsUi.NewGroup()),
            "Criar uma categoria; depois arraste os canais para ela");
        create.VerticalAlignment = VerticalAlignment.Center;
        Ui.Add(top, Ui.At(create, 0, 1));

        var scroll = new ScrollViewer { Content = body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        search.TextChanged += (_, _) => Render();

        // A categoria nova aparece no alto, com a sua barra, onde se soltam os canais arrastados.
        void Pick(ChannelGroup g)
        {
            // `Render` clears the body, so the new category's bar is inserted at index 0 after it.
            // A later `Render` from the search box removes this bar again.
            Render();
            body.Children.Insert(0, GroupsUi.GroupBar(_layout.CategoryDisplay(g.Name), Render));
        }

        // Rebuilds the picker body from scratch on every search keystroke and every toggle. The
        // current search text is saved first so reopening restores it.
        void Render()
        {
            _pickerSearch = search.Text;
            body.Children.Clear();
            // The layout is given the analysis channels, every channel and the saved groups
            // setting before it is read. This keeps `Channels`, `Candidates` and `FirstDataset` in
            // step with the latest groups.
            _layout.Offer(M.Channels, M.EveryChannel, Ajustes.Text(ChannelGroups.Key, ""));
            var changed = Ajustes.Text("analiseCanaisMudados", "");
            var free = _layout.Channels;
            // When no channel is free, the candidates (if any) are listed as disabled rows and the
            // search is ignored. A note explains which of the two cases applies.
            if (free.Count == 0)
            {
                var candidates = _layout.Candidates.ToArray();
                var reason = candidates.Length == 0
                    ? "Todos os canais do dataset deste piloto, nas sessões carregadas, já são visíveis ou estão em grupos."
                    : "Os canais abaixo vêm de outros datasets; não dá para misturar no mesmo gráfico até que os sensores correspondentes sejam analisados e comparem.";
                body.Children.Add(Ui.Note(reason, italic: true));
                foreach (var c in candidates)
                    body.Children.Add(PickerRow(c, "Análise desabilitada: dataset incompatível", changed, Render));
                return;
            }
            // The search is lowercased once and checked per channel through `Matches`.
            var s = search.Text.ToLowerInvariant();
            string? category = null;
            for (var i = 0; i < free.Count; i++)
            {
                var c = free[i];
                var filtered = !c.Matches(s);
                var cg = _layout.CategoryOf(c)?.Name is { } name ? _layout.CategoryDisplay(name) : null;
                // A category bar is added whenever a channel's category differs from the last one
                // seen. It is added before the search filter is applied, so a category stays
                // visible even when all its channels are filtered out.
                if (cg != null && cg != category)
                {
                    category = cg;
                    body.Children.Add(GroupsUi.GroupBar(cg, Render));
                }
                // Engine input channels are disabled first. Channels indexed before `FirstDataset`
                // are disabled as coming from an incompatible dataset. For example, with
                // `FirstDataset` at 3, free channels 0 to 2 show the dataset reason.
                var why = InputCatalog.IsEngine(c.Id)
                    ? "Sem efeito fora do motor"
                    : i < _layout.FirstDataset ? "Análise desabilitada: dataset incompatível" : null;
                if (!filtered)
                    body.Children.Add(PickerRow(c, why, changed,
                        () => { _sideDirty = true; Render(); }));
            }
        }

        Ui.Add(root, Ui.At(top, 0, 0, 1), Ui.At(Ui.Line(_p, false), 1, 0, 1), Ui.At(scroll, 2, 0, 1));
        Render();
        return root;
    }

    // What a channel lacks in the loaded data; empty when it has no catalog entry.
    private string Missing(AM.Channel c) => ChannelFacts.Entry(c) is { } entry ? M.Missing(entry) : "";

    private FrameworkElement PickerRow(AM.Channel c, string? why, string changed, Action redraw)
    {
        // A row is ticked only when it is available and `ShownChannels` reports it on for the
        // settings string read at render time.
        var on = why == null && ShownChannels.IsOn(c, changed);
        var row = new Grid
        {
            Background = Palette.Clear,
            Padding = new Thickness(0, 4, 0, 4),
            ColumnSpacing = 8,
            CornerRadius = new CornerRadius(4),
            Opacity = why == null ? 1 : 0.5
        };
        Ui.Col(row, Ui.Px(16), Ui.Star());
        var tick = Ui.I(on ? "\uE73A" : "\uE739", 13, on ? Palette.Orange : _p.GrayBrush);
        tick.VerticalAlignment = VerticalAlignment.Top;
        tick.Margin = new Thickness(0, 2, 0, 0);
        Ui.Add(row, Ui.At(tick, 0));

        var head = new Grid { ColumnSpacing = 6 };
        Ui.Col(head, Ui.Auto, Ui.Auto, Ui.Star(), Ui.Auto);
        Ui.Add(head, Ui.At(Ui.T(c.Name, 13, null, null), 0));
        if (ChannelFacts.Computed(c))
        {
            var badge = new Border
            {
                Child = Ui.T("calculado", 10, null, _p.Secondary),
                Padding = new Thickness(4, 1, 4, 1),
                CornerRadius = new CornerRadius(3),
                BorderBrush = _p.Line,
                BorderThickness = new Thickness(1),
                VerticalAlignment = VerticalAlignment.Center
            };
            Ui.Add(head, Ui.At(badge, 0, 1));
        }
        var unit = Ui.T(c.Unit, 11, null, _p.Secondary);
        unit.VerticalAlignment = VerticalAlignment.Center;
        Ui.Add(head, Ui.At(unit, 0, 3));

        var text = Ui.V(2, head);
        // The disabled reason replaces the catalog note, so an unavailable row explains why rather
        // than what the channel is.
        var note = why ?? ChannelFacts.Entry(c)?.Note;
        if (!string.IsNullOrEmpty(note))
            text.Children.Add(Ui.T(note, 11, null, _p.Secondary, wrap: true));
        Ui.Add(row, Ui.At(text, 0, 1));

        var id = c.Id;
        row.Tapped += (_, _) =>
        {
            // Unavailable channels can't be switched
            if (why != null) return;
            // The settings string is read fresh at tap time, toggled by id, saved, and then the
            // caller's redraw rebuilds the rows with the new state.
            Ajustes.Set("analiseCanaisMudados", ShownChannels.Toggle(id, Ajustes.Text("analiseCanaisMudados", "")));
            redraw();
        };
        return row;
    }

    private VelroTec.App.Infra.Store S => _w.Store;
    private AM M => S.Analysis;

    /// <summary>
    /// Axis choice is stored as text. Only "tempo" selects time, and a missing setting defaults to
    /// "distancia", which gives distance.
    /// </summary>
    private bool ByTime => Ajustes.Text("analiseEixo", "distancia") == "tempo";

    // Front-end contract
    public FrameworkElement Sidebar => _side;
    public FrameworkElement Detail => _detail;

    /// <summary>
    /// Each entry pairs a live value block in the sidebar with the channel and lap it shows. It is
    /// filled by `SideRow` and read by `UpdateLive`.
    /// </summary>
    private readonly List<(TextBlock tb, AM.Channel ch, LapKey lap)> _live = [];
    private readonly ScrollViewer _side = new() { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    private readonly Grid _detail = new();
    private readonly Grid _bar = new();
    private readonly Border _content = new();
    private readonly List<CanvasControl> _canvases = [];
    private readonly List<ChartView> _charts = [];
    /// <summary>
    /// -1 stands for "not drawn yet", so the first `Refresh` renders both halves.
    /// </summary>
    private int _drawnSide = -1;
    private int _drawnDetail = -1;
    private readonly List<TextBlock> _cursorInfos = [];
    private double _mapZoom = 1;
    private double _mapRefLength = -1;
    private double _mapHeaderWidth = 400;
    private readonly Dictionary<Guid, OnboardView> _onboards = [];
    private readonly HashSet<Guid> _onboardsShown = [];
    private readonly List<CanvasControl> _rulers = [];

    public AnalysisPage(MainWindow w, Palette p)
    {
        _w = w;
        _p = p;
        SetUpLayout();
        // Model changes bump the version; the page redraws only while it is on screen.
        M.Changed += () => { _version++; if (_detail.XamlRoot != null) Refresh(); };

        Ui.Row(_detail, Ui.Auto, Ui.Auto, Ui.Star());
        // The detail grid stacks the toolbar, a separator line and the content area.
        Ui.Add(_detail, Ui.At(_bar, 0), Ui.At(Ui.Line(p, false), 1, 0, 1), Ui.At(_content, 2));
        Refresh();
    }

    /// <summary>
    /// Every input that changes what is drawn goes into one hash. The last three values are folded
    /// into a nested `HashCode.Combine` because the method accepts at most eight values.
    /// </summary>
    private int Signature => HashCode.Combine(_version, S.AnalysisLoading, S.AnalysisError,
        ByTime, _zoomArmed, _layoutVersion, S.Revision, HashCode.Combine(_renamingView, NotesShown, S.Viewing));

    public void Refresh()
    {
        var sig = Signature;
        // Open tooltips would outlive the controls a redraw replaces.
        if (sig != _drawnSide || sig != _drawnDetail) Ui.CloseToolTips(_detail.XamlRoot ?? _side.XamlRoot);
        // The halves are compared separately, so `Redraw` and a changed signature re-render both,
        // while a half already drawn for this signature is skipped.
        if (sig != _drawnSide) { _drawnSide = sig; RenderSidebar(); }
        if (sig != _drawnDetail) { _drawnDetail = sig; RenderDetail(); }
    }

    // Forces both halves to redraw.
    private void Redraw() { _drawnSide = _drawnDetail = -1; Refresh(); }

    private void RenderSidebar()
    {
        var col = Ui.V(16);
        col.Padding = new Thickness(16);
        col.Children.Add(Section("sessoes", "SESSÕES", Sessions()));
        // Laps and channels exist only once analysis data has loaded. Until then only the sessions
        // section is shown.
        if (M.Data != null) col.Children.Add(Section("voltas", "VOLTAS", Laps()));
        if (M.Data != null) col.Children.Add(Section("canais", "CANAIS", ChannelList(), AddChannelButton()));
        _side.Content = col;
    }
}
