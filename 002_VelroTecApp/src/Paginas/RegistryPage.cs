/*
 * Builds a list-and-editor page for one kind of record: drivers, championships or tracks, chosen
 * by the DatabaseField passed in. The page has a header with a search box and a new-record button,
 * the body, and a side panel. Clicks and keystrokes change the selection, creation, draft, dirty
 * and error fields and then mostly call Refresh. Refresh rebuilds the body from the database as an
 * empty-state message, a column table for drivers, or cards for the other kinds, and then builds
 * the editor panel through RenderPanel. Edits go to a copy of the stored record and reach the
 * database only through Save, which reloads on success and keeps the draft with an error message
 * on a RegistryException. Session counts and best laps come from SessionDatabase over the store's
 * entries.
 */
using VelroTec.App.Infra;
using VelroTec.App.Mapa;
using VelroTec.Core.Analise;
using VelroTec.Core.Database;
using VelroTec.Core.Telemetria;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Windows.System;

namespace VelroTec.App.Paginas;

public sealed class RegistryPage
{
    /// <summary>
    /// The record kind this page lists; it also selects the RegistrySpec that supplies titles,
    /// editable fields, glyph and empty-state text.
    /// </summary>
    public DatabaseField Field { get; }
    /// <summary>
    /// Root element for the window: header row, a padded divider, then _body, whose children
    /// Refresh replaces on every rebuild.
    /// </summary>
    public FrameworkElement View { get; }

    MainWindow _w;
    Palette _p;
    RegistrySpec _spec;
    /// <summary>
    /// Opens the sessions view for this kind and a record name; used by the row menu, double-tap
    /// and the panel's button.
    /// </summary>
    Action<DatabaseField, string> _showSessions;

    Store S => _w.Store;

    Grid _content;     // guarda o conteúdo para não apagar o painel ao recriar a lista
    readonly Grid _body = new();

    /// <summary>
    /// Id of the record open in the panel; null while _creating is false means the panel is closed.
    /// </summary>
    Guid? _selected;
    /// <summary>
    /// True while the panel edits a new, unsaved record; row and card highlighting is suppressed
    /// meanwhile.
    /// </summary>
    bool _creating;
    /// <summary>
    /// Copy being edited, built in RenderPanel; it survives a rebuild only while _dirty is true,
    /// otherwise it is rebuilt from the stored record.
    /// </summary>
    IRegistryRecord _draft;
    bool _dirty;
    /// <summary>
    /// A single panel reused by every rebuild; its width is later clamped from the content width.
    /// </summary>
    readonly Border _panel = new() { Width = 300 };
    /// <summary>
    /// Message of the last RegistryException from Save, shown in red in the panel until the
    /// selection changes or New runs.
    /// </summary>
    string _error;
    /// <summary>
    /// Created on the first table build and kept, so later refreshes reuse the same column table.
    /// </summary>
    ColumnTable _columns;
    /// <summary>
    /// Current search text; Shown splits it on spaces.
    /// </summary>
    string _search = "";
    /// <summary>
    /// Editable categories of a championship draft: Old is the name the sessions use, Name the
    /// edited one, and an empty Old marks the uncategorized bucket.
    /// </summary>
    List<CategoryRow> _categories = new();

    public RegistryPage(
        MainWindow w, Palette p, DatabaseField field, Action<DatabaseField, string> showSessions)
    {
        _w = w; _p = p; Field = field; _spec = RegistrySpec.For(field); _showSessions = showSessions;

        var header = new Grid
        {
            Padding = new Microsoft.UI.Xaml.Thickness(24, 20, 24, 16),
            ColumnSpacing = 12,
        };
        Ui.Col(header, Ui.Star(), Ui.Auto, Ui.Auto);
        var search = new TextBox
        {
            PlaceholderText = $"Buscar {_spec.Title.ToLowerInvariant()}…",
            Width = 200, Height = 30, MinHeight = 30,
            Padding = new Microsoft.UI.Xaml.Thickness(8, 5, 8, 0),
        };
        // Every keystroke rebuilds the whole body to re-filter; a dirty draft in the panel
        // survives because RenderPanel reuses it.
        search.TextChanged += (_, _) => { _search = search.Text; Refresh(); };
        var add = Ui.HeaderButton(p, Icon.Add, _spec.NewTitle, New);
        // Ctrl+N runs the same New action as clicking the button.
        add.KeyboardAccelerators.Add(new KeyboardAccelerator
            { Key = VirtualKey.N, Modifiers = VirtualKeyModifiers.Control });
        // Narrows the search box when the header is under 700 wide, e.g. 650 gives 140 and 900
        // gives 200.
        header.SizeChanged += (_, e) => search.Width = e.NewSize.Width < 700 ? 140 : 200;
        Ui.Add(header, Ui.At(Ui.FittingTitle(_spec.Title), 0, 0),
                       Ui.At(search, 0, 1), Ui.At(add, 0, 2));

        var root = new Grid();
        Ui.Row(root, Ui.Auto, Ui.Auto, Ui.Star());
        Ui.Add(root, Ui.At(header, 0, 0), Ui.At(Ui.Pad(Ui.Line(p), left: 24, right: 24), 1, 0), Ui.At(_body, 2, 0));
        View = root;
    }

    /// <summary>
    /// Opens the panel on a blank record and discards any unsaved draft; since _draft is null,
    /// RenderPanel then fills it from _spec.Make().
    /// </summary>
    void New()
    {
        _selected = null; _creating = true; _draft = null; _dirty = false;
        _error = null;
        Refresh();
    }

    // Fecha o painel sem gravar nada.
    void Close()
    {
        _selected = null; _creating = false; _draft = null; _dirty = false;
        _error = null;
        Refresh();
    }

    /// <summary>
    /// Clicking the open record again closes the panel; clicking another record, or any record
    /// while creating, opens it. Either way the current draft and error are dropped without asking.
    /// </summary>
    void Toggle(IRegistryRecord r)
    {
        var same = !_creating && _selected == r.Id;
        _creating = false;
        _draft = null;
        _dirty = false;
        _error = null;
        _selected = same ? null : r.Id;
        Refresh();
    }

    /// <summary>
    /// Like Toggle but never closes. The row menu's delete entry uses it to open the record in the
    /// panel, where the Excluir button is. Re-selecting the open record returns early, so its
    /// unsaved edits are kept.
    /// </summary>
    void Select(IRegistryRecord r)
    {
        if (!_creating && _selected == r.Id) { return; }
        _creating = false;
        _draft = null;
        _dirty = false;
        _error = null;
        _selected = r.Id;
        Refresh();
    }

    /// <summary>
    /// Reads the stored records of this page's kind; any Field other than Driver and Championship
    /// falls back to tracks.
    /// </summary>
    List<IRegistryRecord> Items() => Field switch
    {
        DatabaseField.Driver     => S.Database.Items<DriverRecord>().Cast<IRegistryRecord>().ToList(),
        DatabaseField.Championship => S.Database.Items<ChampionshipRecord>().Cast<IRegistryRecord>().ToList(),
        _                        => S.Database.Items<TrackRecord>().Cast<IRegistryRecord>().ToList(),
    };

    /// <summary>
    /// Clones the record so panel edits don't touch the stored instance before Save; a type outside
    /// the three known ones is returned as is.
    /// </summary>
    static IRegistryRecord Copy(IRegistryRecord r) => r switch
    {
        DriverRecord d       => d.Copy(),
        ChampionshipRecord c => c.Copy(),
        TrackRecord t        => t.Copy(),
        _                    => r,
    };

    /// <summary>
    /// Keeps records for which ChannelFacts.Has finds every space-separated term in the spec
    /// fields' values joined by spaces; e.g. "ana silva" yields two terms, and both must pass. A
    /// blank search returns the same list object.
    /// </summary>
    List<IRegistryRecord> Shown(List<IRegistryRecord> all)
    {
        var terms = _search.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (terms.Length == 0) { return all; }
        return all.Where(r =>
        {
            var blob = string.Join(" ", _spec.Fields.Select(f => f.Get(r)));
            return terms.All(t => ChannelFacts.Has(blob, t));
        }).ToList();
    }

    /// <summary>
    /// Rebuilds the body from scratch after each state change, and is also the callback given to
    /// the column table.
    /// </summary>
    public void Refresh()
    {
        _body.Children.Clear();

        var all = Items();
        // With nothing stored the page shows only an empty message, unless a new record is being
        // created, which needs the normal layout for the panel.
        if (all.Count == 0 && !_creating)
        {
            // Emptying the old content also detaches the shared _panel.
            _content?.Children.Clear();
            _content = null;
            var add = Ui.HeaderButton(_p, Icon.Add, _spec.NewTitle, New);
            add.Margin = new Microsoft.UI.Xaml.Thickness(0, 4, 0, 0);
            _body.Children.Add(Ui.Message(_p, _spec.Glyph,
                $"Nenhum {_spec.Singular} cadastrado", _spec.EmptyText, add));
            return;
        }

        // The open record no longer exists, e.g. after a reload, so its id and draft are forgotten
        // and RenderPanel hides the panel.
        if (_selected is { } id && all.All(r => r.Id != id))
        { _selected = null; _dirty = false; _draft = null; }

        var shown = Shown(all);

        var content = new Grid { Margin = new Microsoft.UI.Xaml.Thickness(24, 16, 24, 16), ColumnSpacing = 16 };
        Ui.Col(content, Ui.Star(), Ui.Auto);

        var left = new Grid { RowSpacing = 10 };
        Ui.Row(left, Ui.Auto, Ui.Star());
        // Counts the filtered records: 1 gives the singular, anything else, including 0, the
        // lower-cased plural title.
        int n = shown.Count;
        var title = Ui.H(8, Ui.T(_spec.Title, 18, FontWeights.Bold),
            Ui.T($"{n} {(n == 1 ? _spec.Singular : _spec.Title.ToLowerInvariant())}", 13,
                color: _p.Secondary));
        ((TextBlock)title.Children[1]).VerticalAlignment = VerticalAlignment.Bottom;
        ((TextBlock)title.Children[1]).Margin = new Microsoft.UI.Xaml.Thickness(0, 0, 0, 2);
        // Drivers get the column table; championships and tracks get cards.
        Ui.Add(left, Ui.At(title, 0, 0),
                     Ui.At(Field == DatabaseField.Driver ? Table(shown) : Cards(shown), 1, 0));

        // A XAML element can have only one parent, so the previous content is emptied before
        // _panel is placed in the new grid.
        _content?.Children.Clear();
        _content = content;
        Ui.Add(content, Ui.At(left, 0), Ui.At(_panel, 0, 1));
        // Gives the panel what is left after one card slot (244) and the 16 column spacing, kept
        // within 240..300; e.g. 520 wide gives 260, 700 gives 300 and 400 gives 240.
        content.SizeChanged += (_, e) =>
            _panel.Width = Math.Clamp(e.NewSize.Width - 244 - 16, 240, 300);

        _body.Children.Add(content);
        // Passes the unfiltered list, so a record hidden by the search keeps its panel open.
        RenderPanel(all);
    }

    /// <summary>
    /// Excluir… only opens the record in the panel, where the delete button asks for confirmation;
    /// Ver sessões is disabled when no session uses the record.
    /// </summary>
    MenuFlyout RowMenu(IRegistryRecord r, RegistryStats stats) => Ui.Menu(
        Ui.Item("Ver sessões", () => _showSessions(Field, r.Name), stats.Sessions > 0),
        Ui.Item("Excluir…", () => Select(r), true));

    /// <summary>
    /// Name always comes first, then each spec field that declares a ListWidth, then sessions and
    /// best lap.
    /// </summary>
    TableColumn[] Columns() => new[]
    {
        new TableColumn("name", "Nome", 160, 80, true, true),
    }
    .Concat(_spec.Fields.Where(f => f.ListWidth != null).Select(
        f => new TableColumn(f.Id, f.Title, f.ListWidth!.Value, 44, false, true)))
    .Concat(new[]
    {
        new TableColumn("sessions",  "Sessões",      70, 44, false, true),
        new TableColumn("best",      "Melhor volta", 96, 44, false, true),
    })
    .ToArray();

    /// <summary>
    /// Cell text for a column id. A missing or empty field becomes "—", which Table and Card treat
    /// as no value. BestLapMs is in milliseconds and is divided by 1000 for Fmt.Lap, e.g. 83456
    /// becomes 83.456 s.
    /// </summary>
    string Text(IRegistryRecord r, string column, RegistryStats stats) => column switch
    {
        "name"     => r.Name,
        "sessions" => stats.Sessions.ToString(),
        "best"     => stats.BestLapMs is { } ms ? Fmt.Lap(ms / 1000.0) : "—",
        _          => _spec.Fields.FirstOrDefault(f => f.Id == column)?.Get(r) is { Length: > 0 } v
                      ? v : "—",
    };

    FrameworkElement Table(List<IRegistryRecord> shown)
    {
        // Built once with Refresh as its callback, then reused on later table builds.
        _columns ??= new ColumnTable(Columns(), _spec.WidthsKey, null, 12, Refresh);
        _columns.Reset();
        var cols = _columns.Visible;

        var head = _columns.NewGrid();
        head.Height = 32;
        head.Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(
            Palette.WithAlpha(_p.TextColor, 0.05));
        // Header cells and row cells use the same i + 1 offset in grids from the same NewGrid, so
        // they line up.
        for (int i = 0; i < cols.Count; i++)
        { Ui.Add(head, Ui.At(_columns.HeaderCell(_p, cols[i]), 0, i + 1)); }
        head.ContextFlyout = _columns.Menu();

        var rows = Ui.V(0);
        foreach (var r in shown)
        {
            // Stats are computed per row from all session entries and captured by the double-tap
            // and menu handlers.
            var stats = SessionDatabase.Stats(r, S.Entries);
            var row = _columns.NewGrid();
            row.Height = 32;
            row.BorderBrush = _p.Line;
            row.BorderThickness = new Microsoft.UI.Xaml.Thickness(0, 0, 0, 1);
            // Highlights the open record, but not while a new record is being created.
            row.Background = !_creating && _selected == r.Id ? _p.SelectedRow : Palette.Clear;
            for (int i = 0; i < cols.Count; i++)
            {
                var value = Text(r, cols[i].Id, stats);
                // Empty values are grey, best laps orange and the rest normal text; only the name
                // column is semi-bold.
                var cell = Ui.Num(Ui.T(value, 13,
                    cols[i].Id == "name" ? FontWeights.SemiBold : FontWeights.Normal,
                    value == "—" ? _p.Secondary
                    : cols[i].Id == "best" ? _p.PillOrange
                    : _p.Text));
                cell.TextTrimming = TextTrimming.CharacterEllipsis;
                cell.VerticalAlignment = VerticalAlignment.Center;
                cell.Margin = new Microsoft.UI.Xaml.Thickness(0, 0, 8, 0);
                Ui.Add(row, Ui.At(cell, 0, i + 1));
            }
            row.Tapped += (_, _) => Toggle(r);
            // Double-tap opens the sessions only when the record has at least one.
            row.DoubleTapped += (_, _) => { if (stats.Sessions > 0) { _showSessions(Field, r.Name); } };
            row.ContextFlyout = RowMenu(r, stats);
            rows.Children.Add(row);
        }

        // o cabeçalho e as linhas andam juntos
        var inner = new Grid();
        // Only the inner viewer scrolls vertically, so the header stays on top while the outer
        // viewer scrolls both sideways.
        Ui.Row(inner, Ui.Auto, Ui.Auto, Ui.Star());
        Ui.Add(inner,
            Ui.At(head, 0), Ui.At(Ui.Line(_p), 1),
            Ui.At(new ScrollViewer { Content = rows }, 2));

        var scroll = new ScrollViewer
        {
            Content = inner,
            // em telas estreitas as colunas passam lateralmente
            HorizontalScrollMode = ScrollMode.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollMode = ScrollMode.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
        };
        void Fit()
        {
            // a grade tem a largura da área visível, salvo quando os
            // valores pedem mais que isso
            inner.Width = Math.Max(_columns.Total, scroll.ActualWidth);
        }
        _columns.WidthsChanged += Fit;
        // a largura disponível só vale depois do layout; o aviso refaz
        // a conta quando o painel direito abre e fecha.
        scroll.SizeChanged += (_, _) =>
        {
            _columns.Available = scroll.ActualWidth;
            Fit();
        };
        return Ui.Card(_p, scroll);
    }

    FrameworkElement Cards(List<IRegistryRecord> shown)
    {
        // Championship cards are 266 tall and the others 248; each slot adds 12, and the 244 item
        // width leaves 12 beside the 232-wide card.
        var height = Field == DatabaseField.Championship ? 266.0 : 248;
        var wrap = new VariableSizedWrapGrid
        {
            Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal,
            ItemWidth = 244, ItemHeight = height + 12,
        };
        foreach (var r in shown) { wrap.Children.Add(Card(r, height)); }

        return new ScrollViewer { Content = wrap, Padding = new Microsoft.UI.Xaml.Thickness(0, 0, 0, 12) };
    }

    FrameworkElement Card(IRegistryRecord r, double height)
    {
        var selected = !_creating && _selected == r.Id;
        var stats = SessionDatabase.Stats(r, S.Entries);
        // A championship's card shows its track's maps, with the track taken from its sessions; a
        // track card uses its own name.
        string track = r is ChampionshipRecord c ? SessionDatabase.TrackOf(c, S.Entries) : r.Name;
        var maps = S.Database.MapsFor(track);

        // A missing city comes back from Text as "—" and is turned into empty so it drops out of
        // the subtitle.
        string city = Text(r, "city", stats);
        if (city == "—") { city = ""; }
        // E.g. a track with no city and 2 maps reads "2 mapas", and a championship at track "X" in
        // city "Y" reads "X · Y"; when every part is empty, "—" is shown.
        var parts = r is ChampionshipRecord
            ? new[] { track, city }
            : new[] { city, maps.Count > 0 ? $"{maps.Count} {(maps.Count == 1 ? "mapa" : "mapas")}" : "" };
        var sub = string.Join(" · ", parts.Where(x => x.Length > 0));

        // não navegar leva o clique ao card mesmo assim
        FrameworkElement preview;
        // Only the first map is previewed.
        if (maps.Count > 0)
        {
            preview = TrackMapPreview.Make(_p, maps[0], framed: false);
        }
        else
        {
            // The hint depends on the kind: tracks are told to create a map from a session,
            // championships without a track to set one, and the rest to create the map under
            // Pistas.
            var hint = Ui.V(6,
                Ui.I(Icon.Map, 26, _p.GrayBrush),
                Ui.T("Sem mapa", 12, FontWeights.SemiBold, _p.Secondary),
                Ui.T(r is not ChampionshipRecord ? "Abra a pista para criar a partir de uma sessão"
                    : track.Length == 0 ? "Defina a pista do campeonato"
                    : $"Crie o mapa em Pistas → {track}",
                    10, color: _p.Secondary));
            foreach (var e in hint.Children.OfType<FrameworkElement>())
            { e.HorizontalAlignment = HorizontalAlignment.Center; }
            ((TextBlock)hint.Children[2]).TextTrimming = TextTrimming.CharacterEllipsis;
            hint.VerticalAlignment = VerticalAlignment.Center;
            hint.Padding = new Microsoft.UI.Xaml.Thickness(6, 0, 6, 0);
            preview = new Grid
            {
                Background = _p.Background, CornerRadius = new CornerRadius(4),
                Children =
                {
                    new Microsoft.UI.Xaml.Shapes.Rectangle
                    {
                        Stroke = _p.Line, StrokeThickness = 1,
                        StrokeDashArray = new DoubleCollection { 4, 3 }, RadiusX = 4, RadiusY = 4,
                    },
                    hint,
                },
            };
        }
        preview.Height = 150;
        preview.IsHitTestVisible = false;

        var nameText = Ui.T(r.Name, 14, FontWeights.SemiBold);
        nameText.TextTrimming = TextTrimming.CharacterEllipsis;
        var subText = Ui.T(sub.Length == 0 ? "—" : sub, 11, color: _p.Secondary);
        subText.TextTrimming = TextTrimming.CharacterEllipsis;
        var info = Ui.V(2, nameText, subText);
        // With no named categories it shows grey "Sem categorias", with one its name, and with
        // more the count.
        if (r is ChampionshipRecord c2)
        {
            var names = SessionDatabase.CategoriesOf(c2, S.Entries)
                .Select(cat => cat.Name).Where(n => n.Length > 0).ToList();
            var cats = Ui.T(names.Count == 0 ? "Sem categorias"
                    : names.Count == 1 ? names[0] : $"{names.Count} categorias", 11,
                FontWeights.SemiBold,
                names.Count == 0 ? _p.Secondary : new SolidColorBrush(Palette.OrangeColor));
            cats.TextTrimming = TextTrimming.CharacterEllipsis;
            info.Children.Add(cats);
        }

        var bottom = new List<string>();
        // Championships also count drivers, e.g. "3 pilotos · 1 sessão".
        if (r is ChampionshipRecord c3)
        { int d = SessionDatabase.DriversOf(c3, S.Entries); bottom.Add($"{d} {(d == 1 ? "piloto" : "pilotos")}"); }
        bottom.Add($"{stats.Sessions} {(stats.Sessions == 1 ? "sessão" : "sessões")}");
        var bottomGrid = new Grid();
        Ui.Col(bottomGrid, Ui.Star(), Ui.Auto);
        var left = Ui.T(string.Join(" · ", bottom), 12, color: _p.Secondary);
        left.VerticalAlignment = VerticalAlignment.Center;
        var bestText = Ui.Num(Ui.T(stats.BestLapMs is { } ms ? Fmt.Lap(ms / 1000.0) : "—", 13,
            FontWeights.SemiBold, stats.BestLapMs is null ? _p.Secondary : _p.PillOrange));
        bestText.VerticalAlignment = VerticalAlignment.Center;
        Ui.Add(bottomGrid, Ui.At(left, 0), Ui.At(bestText, 0, 1));

        var grid = new Grid { RowSpacing = 8 };
        // The star row between info and bottom pushes the session line and best lap to the card's
        // foot.
        Ui.Row(grid, Ui.Px(150), Ui.Auto, Ui.Star(), Ui.Auto);
        Ui.Add(grid, Ui.At(preview, 0), Ui.At(info, 1), Ui.At(bottomGrid, 3));

        // A selected card gets a 2-wide orange border instead of the 1-wide line.
        var card = new Border
        {
            Width = 232, Height = height,
            Padding = new Microsoft.UI.Xaml.Thickness(10),
            CornerRadius = new CornerRadius(4),
            Background = _p.Card,
            BorderBrush = selected ? new SolidColorBrush(Palette.OrangeColor) : _p.Line,
            BorderThickness = new Microsoft.UI.Xaml.Thickness(selected ? 2 : 1),
            Child = grid,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
        };
        var rec = r;
        card.Tapped += (_, _) => Toggle(rec);
        card.ContextFlyout = RowMenu(rec, stats);
        return card;
    }

    /// <summary>
    /// Builds the side panel for the open or new record, or hides it. Inputs write straight into
    /// _draft; Save, Enter and the delete button then act on the draft or on the stored record.
    /// </summary>
    void RenderPanel(List<IRegistryRecord> all)
    {
        var current = _selected is { } id ? all.FirstOrDefault(r => r.Id == id) : null;
        if (current is null && !_creating)
        {
            _panel.Visibility = Visibility.Collapsed;
            _panel.Child = null;
            return;
        }
        _panel.Visibility = Visibility.Visible;

        // A dirty draft is kept so edits survive rebuilds caused by searching or a failed save;
        // otherwise the draft and the category list are rebuilt from storage.
        if (_draft is null || !_dirty)
        {
            _draft = current is null ? _spec.Make() : Copy(current);
            // Each category starts with Old equal to Name; the editor changes only Name, and Save
            // sends both.
            _categories = _draft is ChampionshipRecord champ
                ? SessionDatabase.CategoriesOf(champ, S.Entries).Select(x =>
                    new CategoryRow { Old = x.Name, Name = x.Name, Stats = x }).ToList()
                : new List<CategoryRow>();
            _dirty = false;
        }
        var draft = _draft;
        bool brandNew = current is null;
        // A new record has no sessions yet: zero counts and no best lap.
        var stats = current is null ? new RegistryStats(0, null, null)
            : SessionDatabase.Stats(current, S.Entries);

        var panel = Ui.V(12);
        panel.Padding = new Microsoft.UI.Xaml.Thickness(14);

        var head = new Grid();
        Ui.Col(head, Ui.Star(), Ui.Auto);
        // The heading shows the draft's name, but it changes only on the next rebuild, not while
        // typing.
        var heading = Ui.T(brandNew ? _spec.NewTitle : draft.Name, 16, FontWeights.Bold);
        heading.TextTrimming = TextTrimming.CharacterEllipsis;
        Ui.Add(head, Ui.At(heading, 0),
                     Ui.At(Ui.Plain(Ui.I(Icon.Close, 12, _p.Secondary), Close, "Fechar"), 0, 1));
        panel.Children.Add(head);

        // Usage figures and the sessions button appear only for stored records.
        if (current is not null)
        {
            var used = new Grid { ColumnSpacing = 14 };
            Ui.Col(used, Ui.Auto, Ui.Auto, Ui.Star());
            Ui.Add(used,
                Ui.At(Ui.V(2,
                    Ui.T("Sessões", 11, color: _p.Secondary),
                    Ui.Num(Ui.T(stats.Sessions.ToString(), 18, FontWeights.Bold))), 0),
                Ui.At(Ui.V(2,
                    Ui.T("Melhor volta", 11, color: _p.Secondary),
                    Ui.Num(Ui.T(stats.BestLapMs is { } ms ? Fmt.Lap(ms / 1000.0) : "—", 18,
                        FontWeights.Bold,
                        stats.BestLapMs is null ? _p.Text : Palette.Orange))), 0, 1));
            var show = new Microsoft.UI.Xaml.Controls.Button
            {
                Content = "Ver sessões",
                IsEnabled = stats.Sessions > 0,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Right,
            };
            show.Click += (_, _) => _showSessions(Field, current.Name);
            Ui.Add(used, Ui.At(show, 0, 2));
            panel.Children.Add(used);
        }

        foreach (var field in _spec.Fields)
        {
            // The field with id "name" gets an asterisk.
            var label = Ui.T(field.Title + (field.Id == "name" ? " *" : ""), 12, color: _p.Secondary);
            FrameworkElement input;
            // A championship's category field is replaced by the list editor. Its changes only set
            // _dirty, while the list itself lives in _categories.
            if (draft is ChampionshipRecord && field.Id == "category")
            {
                input = CategoryEditor(() => _dirty = true);
            }
            else
            {
                var box = new TextBox
                {
                    Text = field.Get(draft),
                    PlaceholderText = field.Placeholder.Length == 0 ? field.Title : field.Placeholder,
                    AcceptsReturn = field.Multiline,
                    TextWrapping = field.Multiline ? TextWrapping.Wrap : TextWrapping.NoWrap,
                };
                if (field.Multiline) { box.Height = 60; }
                box.TextChanged += (_, _) =>
                {
                    // Skips events whose text already equals the draft's value, so only real edits
                    // set _dirty.
                    if (box.Text == field.Get(draft)) { return; }
                    field.Set(draft, box.Text);
                    _dirty = true;
                };
                // Enter saves in single-line boxes; multiline boxes accept returns instead.
                if (!field.Multiline) { box.KeyDown += (_, e) => { if (e.Key == VirtualKey.Enter) { Save(draft); } }; }
                input = box;
                // A championship's track box gets a picker of registered track names, sorted by
                // current culture ignoring case. Picking one sets the text, which runs the
                // TextChanged handler above and updates the draft. The picker is disabled when no
                // track exists.
                if (draft is ChampionshipRecord && field.Id == "track")
                {
                    var tracks = S.Database.Tracks.Select(t => t.Name)
                        .OrderBy(n => n, StringComparer.CurrentCultureIgnoreCase).ToList();
                    var menu = new MenuFlyout { Placement = FlyoutPlacementMode.BottomEdgeAlignedRight };
                    foreach (var x in tracks)
                    {
                        menu.Items.Add(Ui.Item(x, () => box.Text = x, true));
                    }
                    var pick = new Microsoft.UI.Xaml.Controls.Button
                    {
                        Content = Ui.I(Icon.ChevronDown, 10, _p.Secondary),
                        Flyout = menu, IsEnabled = tracks.Count > 0,
                        Width = 28, MinWidth = 28, Padding = new Microsoft.UI.Xaml.Thickness(0),
                        VerticalAlignment = VerticalAlignment.Stretch,
                    };
                    Ui.Tip(pick, "Escolher entre as pistas cadastradas");
                    var row = new Grid { ColumnSpacing = 4 };
                    Ui.Col(row, Ui.Star(), Ui.Auto);
                    Ui.Add(row, Ui.At(box, 0), Ui.At(pick, 0, 1));
                    input = row;
                }
            }
            panel.Children.Add(Ui.V(4, label, input));
        }
        if (current is not null)
        {
            panel.Children.Add(Ui.T("Renomear atualiza as sessões com o nome antigo.",
                11, color: _p.Secondary, wrap: true));
        }

        // Maps are managed under the stored track name, not the name being edited in the draft.
        if (current is TrackRecord track)
        {
            panel.Children.Add(Ui.Pad(Ui.Line(_p), top: 4, bottom: 4));
            panel.Children.Add(new TrackMapsSection(_w, _p, track.Name).View);
        }

        if (_error is not null)
        {
            panel.Children.Add(Ui.H(6,
                Ui.I(Icon.Warning, 12, _p.Red),
                Ui.T(_error, 12, FontWeights.Medium, _p.Red, wrap: true)));
        }

        // The button saves the same draft object the inputs edit; its style is looked up by key in
        // the app resources.
        var save = new Microsoft.UI.Xaml.Controls.Button
        {
            Content = brandNew ? "Cadastrar" : "Salvar",
            Style = (Microsoft.UI.Xaml.Style)Microsoft.UI.Xaml.Application.Current.Resources["AccentButtonStyle"],
        };
        save.Click += (_, _) => Save(draft);

        var footer = new Grid { Padding = new Microsoft.UI.Xaml.Thickness(12), ColumnSpacing = 10 };
        Ui.Col(footer, Ui.Auto, Ui.Star(), Ui.Auto);
        // Delete acts on the stored record and its stats; its task goes to Ui.Forget instead of
        // being awaited.
        if (current is not null)
        {
            var del = new Microsoft.UI.Xaml.Controls.Button { Content = "Excluir" };
            del.Click += (_, _) => Ui.Forget(Delete(current, stats));
            Ui.Add(footer, Ui.At(del, 0));
        }
        Ui.Add(footer, Ui.At(save, 0, 2));

        var outer = new Grid();
        Ui.Row(outer, Ui.Star(), Ui.Auto, Ui.Auto);
        // Fields scroll, while the divider and footer stay fixed at the bottom.
        Ui.Add(outer, Ui.At(new ScrollViewer { Content = panel }, 0), Ui.At(Ui.Line(_p), 1), Ui.At(footer, 2));
        _panel.Child = Ui.Card(_p, outer);
    }

    // As categorias do campeonato. A ordem é a da lista, de cima para baixo.
    FrameworkElement CategoryEditor(Action changed)
    {
        // Rows are rebuilt into this stack; the frame around it is hidden when the list is empty,
        // leaving only the add button.
        var list = new StackPanel();
        var frame = new Border
        {
            Background = _p.Background,
            CornerRadius = new CornerRadius(4),
            BorderBrush = _p.Line, BorderThickness = new Microsoft.UI.Xaml.Thickness(1),
            Child = list,
        };
        // The row currently shown as a text box; it is local to this editor, so a panel rebuild
        // ends any edit in progress.
        CategoryRow? editing = null;

        // Rebuilds every row from _categories. Each action changes the list and then calls Render,
        // so the index captured per row always matches the list as shown.
        void Render()
        {
            list.Children.Clear();
            frame.Visibility = _categories.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
            for (int i = 0; i < _categories.Count; i++)
            {
                var idx = i;
                var r = _categories[i];
                // A row with an empty Old is the bucket of sessions without a category: it is
                // shown in italics and cannot be renamed, moved or deleted. New rows have Old
                // null, so they are not treated as this bucket.
                var uncategorized = r.Old == "";
                var sessions = r.Stats?.Sessions ?? 0;

                var name = new Grid { ColumnSpacing = 2 };
                Ui.Col(name, Ui.Star(), Ui.Auto, Ui.Auto, Ui.Auto);
                if (editing == r)
                {
                    var box = new TextBox { Text = r.Name, PlaceholderText = "Ex.: F4 Junior",
                        MinHeight = 24, Padding = new Microsoft.UI.Xaml.Thickness(4, 2, 4, 2) };
                    // Each keystroke writes the name straight into the row and marks the draft
                    // dirty, so Escape ends editing without reverting.
                    box.TextChanged += (_, _) => { r.Name = box.Text; changed(); };
                    box.KeyDown += (_, e) =>
                    {
                        if (e.Key is VirtualKey.Enter or VirtualKey.Escape)
                        { e.Handled = true; editing = null; Render(); }
                    };
                    // Leaving the box ends editing, unless Enter or Escape already did.
                    box.LostFocus += (_, _) => { if (editing == r) { editing = null; Render(); } };
                    // Focus and select-all wait for Loaded, since the box is only in the tree
                    // after Render adds it.
                    box.Loaded += (_, _) => { box.Focus(FocusState.Programmatic); box.SelectAll(); };
                    Ui.Add(name, Ui.At(box, 0));
                }
                else
                {
                    var label = Ui.T(uncategorized ? "Sem categoria" : r.Name.Length == 0 ? "Nova categoria" : r.Name,
                        13, color: uncategorized || r.Name.Length == 0 ? _p.Secondary : _p.Text);
                    if (uncategorized) { label.FontStyle = Windows.UI.Text.FontStyle.Italic; }
                    label.TextTrimming = TextTrimming.CharacterEllipsis;
                    label.VerticalAlignment = VerticalAlignment.Center;
                    var text = new Border { Background = Palette.Clear, Child = label, MinHeight = 18 };
                    if (!uncategorized)
                    {
                        Ui.Tip(text, "Clique para renomear");
                        text.Tapped += (_, _) => { editing = r; Render(); };
                    }
                    Ui.Add(name, Ui.At(text, 0));
                }

                // Sobe, desce e exclui valem por linha e aparecem com o mouse
                var tools = new List<Microsoft.UI.Xaml.Controls.Button>();
                // Tools start collapsed and are dimmed to 0.35 when disabled; the row's pointer
                // handlers show and hide them.
                Microsoft.UI.Xaml.Controls.Button Tool(string glyph, string tip, bool on, Action act)
                {
                    var b = Ui.Plain(Ui.I(glyph, 11, _p.Secondary), act, tip);
                    b.IsEnabled = on; b.Opacity = on ? 1 : 0.35;
                    b.Width = 20; b.Height = 18;
                    b.Visibility = Visibility.Collapsed;
                    return b;
                }
                if (!uncategorized)
                {
                    // Up is disabled on the first row, and down refuses to swap with the
                    // uncategorized row, so it stays below its neighbours.
                    tools.Add(Tool(Icon.ArrowUp, "Mover para cima", idx > 0,
                        () => { (_categories[idx - 1], _categories[idx]) = (_categories[idx], _categories[idx - 1]); changed(); Render(); }));
                    tools.Add(Tool(Icon.ArrowDown, "Mover para baixo",
                        idx + 1 < _categories.Count && _categories[idx + 1].Old != "",
                        () => { (_categories[idx + 1], _categories[idx]) = (_categories[idx], _categories[idx + 1]); changed(); Render(); }));
                    // o que já tem sessão não se exclui
                    tools.Add(Tool(Icon.Trash, sessions > 0 ? "Há sessões nesta categoria" : "Excluir categoria",
                        sessions == 0, () => { _categories.RemoveAt(idx); changed(); Render(); }));
                    for (int t = 0; t < tools.Count; t++) { Ui.Add(name, Ui.At(tools[t], 0, t + 1)); }
                }

                var col = Ui.V(1, name);
                // The stats line appears only for categories with sessions; new rows have no
                // Stats.
                if ((r.Stats is { } s) && sessions > 0)
                {
                    var stats = new Grid();
                    Ui.Col(stats, Ui.Star(), Ui.Auto);
                    Ui.Add(stats, Ui.At(Ui.Num(Ui.T(
                        $"{sessions} {(sessions == 1 ? "sessão" : "sessões")} · {s.Drivers} {(s.Drivers == 1 ? "piloto" : "pilotos")}",
                        11, color: _p.Secondary)), 0));
                    if (s.BestLapMs is { } ms)
                    { Ui.Add(stats, Ui.At(Ui.Num(Ui.T(Fmt.Lap(ms / 1000.0), 11, FontWeights.SemiBold,
                        _p.PillOrange)), 0, 1)); }
                    col.Children.Add(stats);
                }

                var row = new Border
                {
                    Padding = new Microsoft.UI.Xaml.Thickness(8, 4, 8, 4),
                    Background = Palette.Clear,
                    Child = col,
                };
                // Every row but the last gets a separator.
                if (i < _categories.Count - 1)
                {
                    row.BorderBrush = _p.Line;
                    row.BorderThickness = new Microsoft.UI.Xaml.Thickness(0, 0, 0, 1);
                }
                row.PointerEntered += (_, _) => { foreach (var b in tools) { b.Visibility = Visibility.Visible; } };
                row.PointerExited += (_, _) => { foreach (var b in tools) { b.Visibility = Visibility.Collapsed; } };
                list.Children.Add(row);
            }
        }

        // Adds an unnamed row just before the uncategorized one, or at the end if there is none,
        // and opens it for editing; e.g. with [A, B, Sem categoria] the new row lands at index 2.
        void Add()
        {
            var r = new CategoryRow { Old = null };
            var idx = _categories.FindIndex(x => x.Old == "");
            _categories.Insert(idx < 0 ? _categories.Count : idx, r);
            editing = r;
            changed();
            Render();
        }

        var add = Ui.Plain(Ui.H(4, Ui.I(Icon.Add, 11, Palette.Orange),
            Ui.T("Categoria", 12, FontWeights.SemiBold, Palette.Orange)), Add);
        add.HorizontalAlignment = HorizontalAlignment.Left;

        var wrap = Ui.V(8, frame, add);
        Render();
        return wrap;
    }

    /// <summary>
    /// Writes the draft through the database method for its type. A championship also sends each
    /// (Old, Name) pair except the uncategorized row, with new rows carrying a null old name.
    /// </summary>
    void Save(IRegistryRecord r)
    {
        try
        {
            switch (r)
            {
                case DriverRecord d: S.Database.SaveRecord(d); break;
                case ChampionshipRecord c:
                    // as categorias levam o nome antigo e o novo
                    S.Database.SaveChampionship(c,
                        _categories.Where(x => x.Old != "").Select(x => (x.Old!, x.Name)).ToList(),
                        S.Entries);
                    break;
                case TrackRecord t: S.Database.SaveRecord(t); break;
            }
            // On success the panel state is cleared before the database is reloaded.
            _selected = null; _creating = false; _draft = null; _dirty = false; _error = null;
            S.Database.Reload();
        }
        catch (RegistryException e)
        {
            // Setting _dirty keeps the failed draft, so the following Refresh shows the message
            // above the user's edits; other exception types are not caught here.
            _error = e.Message; _dirty = true;
            Refresh();
        }
    }

    /// <summary>
    /// Needs the window root to host the confirmation and does nothing without it. The prompt says
    /// how many sessions keep the name in their tags.
    /// </summary>
    async Task Delete(IRegistryRecord r, RegistryStats stats)
    {
        var root = _w.Root;
        if (root is null) { return; }
        if (await Ui.Ask(root, $"Excluir {_spec.Singular} \"{r.Name}\"?",
                stats.Sessions > 0
                    ? $"As {stats.Sessions} sessões continuam com esse nome nas etiquetas."
                    : "Nenhuma sessão usa esse cadastro.",
                "Excluir", null, "Cancelar") != ContentDialogResult.Primary)
        { return; }

        // Deletes by id under the record's type; anything that is not a driver or championship is
        // deleted as a track.
        switch (r)
        {
            case DriverRecord d: S.Database.DeleteRecord<DriverRecord>(r.Id); break;
            case ChampionshipRecord c: S.Database.DeleteRecord<ChampionshipRecord>(r.Id); break;
            default: S.Database.DeleteRecord<TrackRecord>(r.Id); break;
        }
        // Clears the selection and draft before reloading.
        _selected = null; _draft = null; _dirty = false; _error = null;
        S.Database.Reload();
    }
}
