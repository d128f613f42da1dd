using VelroTec.App.Infra;
using VelroTec.Core.Database;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.Foundation;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace VelroTec.App.Paginas;

/// <summary>A Database: sessões, pilotos, pistas e campeonatos do computador, numa tabela.
///   Da lista vai-se à Análise com um duplo clique.</summary>
public sealed class DatabasePages : IPage
{
    private readonly MainWindow _w;
    private readonly Palette _p;
    private DbSection _section = DbSection.Sessions;
    private string _search = "";
    private DatabaseGrouping _grouping = DatabaseGrouping.Driver;
    private string? _groupKey;
    private DatabaseSort _sort;
    private readonly HashSet<string> _selection = new();
    private readonly Border _overlay;
    private ColumnTable? _columns;
    private Button _export = null!;
    private TextBlock _sortText = null!;
    private RegistryPage? _registry;
    private MathChannelsPage? _math;
    private FontIcon? _allBox;
    private TextBlock? _clear;
    private Border _inspectorHost = null!;
    private DatabaseInspector? _inspector;

    private const double Check = 34;
    private const double RowHeight = 32;

    private Store S => _w.Store;
    /// <summary>A lista à esquerda e o detalhe à direita são entregues separados à janela, que
    ///   os enfia nas colunas da página — como na Análise. Construídos uma única vez.</summary>
    public FrameworkElement Sidebar => _side;
    public FrameworkElement Detail => _detail;

    /// <summary>Colunas da tabela de sessões.</summary>
    private static readonly TableColumn[] Cols =
    [
        new("date", "Data", 136, 90, false, false),
        new("file", "Arquivo", 96, 44, false, true),
        new("driver", "Piloto", 100, 44, false, true),
        new("championship", "Campeonato", 130, 44, false, true),
        new("track", "Pista", 100, 44, true, true),
        new("kart", "Categoria", 96, 44, false, true),
        new("best", "Melhor volta", 92, 44, false, true),
        new("laps", "Voltas", 56, 44, false, true),
        new("device", "Dispositivo", 104, 44, false, true),
    ];

    public DatabasePages(MainWindow w, Palette p)
    {
        _w = w;
        _p = p;
        _overlay = w.DropOverlay();
        // Cabeçalho fixo (barra de ferramentas), filete e corpo que rola.
        Ui.Row(_sessions, Ui.Auto, Ui.Auto, Ui.Star(1));
        Ui.Add(_sessions,
            Ui.At(Header(), 0),
            Ui.At(Ui.Pad(Ui.Line(p), 24, 0, 24, 0), 1),
            Ui.At(_body, 2));
        // A cobertura de soltar arquivos fica sobre as sessões.
        Grid bound = new() { Background = Palette.Clear };
        Ui.Add(bound, _sessions, _overlay);
        w.AcceptDrops(bound, _overlay);
        _sessionsHost = bound;
        Refresh();
    }

    private readonly Grid _sessionsHost;

    /// <summary>As sessões que passam pela busca.</summary>
    private List<DatabaseEntry> Entries => SessionDatabase.Search(S.Entries, _search);

    /// <summary>A barra lê a contagem de <see cref="Store.Entries"/>, que só muda no sinal
    ///   <c>Revision</c> — por isso a lista da esquerda tem de redesenhar em cada um, e não
    ///   só quando a seção muda.</summary>
    private int _adopted = -1;
    private int _drawn = -1;

    /// <summary>
    /// Called on every Store revision and on page visits. Adoption runs at most once per revision,
    /// and the right side redraws only when the revision differs from the last drawn one, so plain
    /// navigation keeps the table, its scroll and the inspector as they were.
    /// </summary>
    public void Refresh()
    {
        // As sessões novas só são adotadas pela base quando a revisão muda.
        if (_adopted != S.Revision)
        {
            _adopted = S.Revision;
            // Reload only when Adopt reports new entries, so the registries see new drivers,
            // tracks and championships without a reload on every revision.
            if (S.Database.Adopt(S.Entries) > 0) S.Database.Reload();
        }
        // Drop marks for sessions that no longer exist (removed or reloaded), so counts, export
        // and the inspector never refer to a missing Id.
        _selection.IntersectWith(S.Entries.Select(e => e.Id));
        RenderSidebar();
        // The sidebar is always rebuilt because its counts follow Store.Entries; the detail is
        // skipped when this revision is already on screen.
        if (_drawn != S.Revision) RenderDetail();
    }

    /// <summary>Abre uma seção da Database.</summary>
    public void ShowSection(DbSection section)
    {
        _section = section;
        Redraw();
    }

    private void Redraw()
    {
        // Resetting the drawn revision forces RenderDetail below and any later Refresh to rebuild,
        // even when the revision did not change.
        _drawn = -1;
        RenderSidebar();
        RenderDetail();
    }

    private int? Count(DbSection s) => s switch
    {
        DbSection.Sessions => S.Entries.Count,
        DbSection.Drivers => S.Database.Drivers.Count,
        DbSection.Tracks => S.Database.Tracks.Count,
        DbSection.Championships => S.Database.Championships.Count,
        _ => null,
    };

    // ===== Lista à esquerda =====

    /// <summary>A lista da esquerda rola inteira.</summary>
    private readonly ScrollViewer _side = new() { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    private readonly Grid _detail = new();
    private readonly Grid _sessions = new();

    private void RenderSidebar()
    {
        StackPanel stack = Ui.V(6);
        stack.Padding = new Thickness(12, 18, 12, 20);
        stack.Children.Add(Ui.Heading(_p, "Database"));
        foreach (DbSection section in DbSectionText.All)
        {
            stack.Children.Add(Ui.SidebarItem(_p, DbSectionText.Title(section), DbSectionText.Glyph(section),
                _section == section, Count(section), () => { _section = section; Redraw(); }));
        }

        // "Organizar por" só vale para a seção de sessões.
        if (_section == DbSection.Sessions) SessionGroups(stack);

        _side.Content = stack;
    }

    private void SessionGroups(StackPanel s)
    {
        List<DatabaseEntry> entries = Entries;

        s.Children.Add(Ui.Pad(Ui.Heading(_p, "Organizar por"), 0, 18, 0, 0));
        MenuFlyout order = new();
        foreach (DatabaseGrouping option in DatabaseGroupingText.All)
        {
            ToggleMenuFlyoutItem item = new()
            {
                Text = DatabaseGroupingText.Title(option), IsChecked = option == _grouping,
            };
            // A new grouping makes the old group key meaningless, so the open group is closed.
            item.Click += (_, _) => { _grouping = option; _groupKey = null; Redraw(); };
            order.Items.Add(item);
        }

        // Menu, e não uma lista à vista: a combinação de organização é escolhida de vez em
        // quando, e o resto do painel precisa do espaço que um seletor permanente ocuparia.
        Grid change = new() { Padding = new Thickness(10, 6, 10, 6) };
        Ui.Col(change, Ui.Star(1), Ui.Auto);
        Ui.Add(change,
            Ui.At(Ui.T(DatabaseGroupingText.Title(_grouping), 13), 0),
            Ui.At(Ui.I("\uE8CB", 10, _p.Secondary), 0, 1));
        Button trigger = new() { Content = change, Flyout = order, Padding = new Thickness(0),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Background = _p.Card, BorderBrush = _p.Line, BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4), Margin = new Thickness(0, 0, 0, 10) };
        AutomationProperties.SetName(trigger, "Organizar por " + DatabaseGroupingText.Title(_grouping));
        s.Children.Add(trigger);
        s.Children.Add(Ui.Heading(_p, DatabaseGroupingText.Plural(_grouping)));
        s.Children.Add(GroupRow("Todas as sessões", entries.Count, new DatabaseStats(entries).Best?.Session.BestLapMs,
            _groupKey == null, false, () => { _groupKey = null; Redraw(); }));

        foreach (DatabaseGroup g in SessionDatabase.Groups(entries, _grouping))
        {
            string key = g.Key;
            // An empty key is the group of sessions without that field; it is shown muted and in
            // italics.
            s.Children.Add(GroupRow(g.Title, g.Count, g.BestLapMs, _groupKey == g.Key, g.Key.Length == 0,
                () => { _groupKey = key; Redraw(); }));
        }
    }

    private Button GroupRow(string title, int count, long? best, bool on, bool muted, Action onClick)
    {
        Brush ink = on ? Palette.White : muted ? _p.Secondary : _p.Text;
        TextBlock name = Ui.T(title, 13, on ? FontWeights.SemiBold : FontWeights.Normal, ink);
        if (muted) name.FontStyle = Windows.UI.Text.FontStyle.Italic;
        StackPanel text = Ui.V(1, name);
        if (best is { } ms) text.Children.Add(Ui.Num(Ui.T($"Melhor {Fmt.Lap(ms / 1000.0)}", 11, null,
            on ? new SolidColorBrush(Palette.WithAlpha(Microsoft.UI.Colors.White, 0.85)) : _p.Secondary)));

        Grid row = new() { Padding = new Thickness(10, 6, 10, 6), CornerRadius = new CornerRadius(4),
            Background = on ? Palette.Orange : Palette.Clear };
        Ui.Col(row, Ui.Star(1), Ui.Auto);
        TextBlock number = Ui.Num(Ui.T($"{count}", 12, FontWeights.SemiBold,
            on ? Palette.White : _p.Secondary));
        number.VerticalAlignment = VerticalAlignment.Center;
        Ui.Add(row, Ui.At(text, 0), Ui.At(number, 0, 1));
        return Ui.Wide(Ui.Plain(row, onClick));
    }

    // ===== Registro do piloto / pista / campeonato, e lista de sessões =====

    /// <summary>A página da direita: as sessões, os canais matemáticos ou o Registro, com o
    ///   mesmo desenho para pilotos, pistas e campeonatos.</summary>
    private void RenderDetail()
    {
        // Recorded first, so a Refresh during this same revision does not draw a second time.
        _drawn = S.Revision;
        _detail.Children.Clear();
        switch (_section)
        {
            case DbSection.Sessions: _detail.Children.Add(_sessionsHost); RenderSessions(); return;
            case DbSection.Math:
                _math ??= new MathChannelsPage(_w, _p);
                _math.Refresh();
                _detail.Children.Add(_math.View);
                return;
        }
        DatabaseField field = _section == DbSection.Drivers ? DatabaseField.Driver
            : _section == DbSection.Tracks ? DatabaseField.Track : DatabaseField.Championship;
        // The registry is rebuilt only when the field changes; switching between sections of the
        // same kind reuses it and keeps its state.
        if (_registry?.Field != field)
            _registry = new RegistryPage(_w, _p, field, ShowSessionsOf);
        _registry.Refresh();
        _detail.Children.Add(_registry.View);
    }

    /// <summary>As sessões de um piloto/pista/campeonato (o botão do cabeçalho). Vai para a
    ///   seção de sessões já agrupada por aquele campo e com o grupo aberto.</summary>
    private void ShowSessionsOf(DatabaseField f, string name)
    {
        _section = DbSection.Sessions;
        _grouping = f == DatabaseField.Driver ? DatabaseGrouping.Driver
            : f == DatabaseField.Track ? DatabaseGrouping.Track : DatabaseGrouping.Championship;
        // The registry name may differ in case from the group key. The stored key wins when one
        // matches case-insensitively, because the table filters groups with an exact comparison.
        // Otherwise the name is kept as given and the table may show an empty group.
        _groupKey = SessionDatabase.Groups(Entries, _grouping)
            .FirstOrDefault(g => string.Equals(g.Key, name, StringComparison.OrdinalIgnoreCase))?.Key
            ?? name;
        Redraw();
    }

    /// <summary>A seção de sessões, em três faixas: a da busca e dos botões, a das estatísticas
    ///   e a tabela. A barra de busca e dos botões fica no topo e nunca rola.</summary>
    private FrameworkElement Header()
    {
        Grid bar = new() { Padding = new Thickness(24, 20, 24, 16), ColumnSpacing = 12 };
        Ui.Col(bar, Ui.Auto, Ui.Star(1), Ui.Auto, Ui.Auto, Ui.Auto, Ui.Auto);
        // The search column is a star column held between 140 and 240, so it takes leftover width
        // without pushing the buttons out; column 1 is the spacer between the title and the
        // buttons.
        bar.ColumnDefinitions[4] = new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star),
            MinWidth = 140, MaxWidth = 240 };

        TextBlock title = Ui.PageTitle("Sessões");
        title.VerticalAlignment = VerticalAlignment.Center;

        Button import = Ui.HeaderButton(_p, "\uE8B5", "Importar…", () => Ui.Forget(_w.ImportFiles()),
            false, "Adicionar arquivos .xrk/.xrz (ex.: baixados no celular) sem passar pelo Download (Ctrl+Shift+I)");

        // A marca escolhe o que sai.
        _export = Ui.HeaderButton(_p, "\uEDE1", "Exportar…", () => Ui.Forget(Export(_selection.ToHashSet())));

        Microsoft.UI.Xaml.Controls.TextBox box = new()
        {
            PlaceholderText = "Buscar piloto, pista, arquivo…",
            MinWidth = 70, Height = 30, MinHeight = 30,
            Padding = new Thickness(8, 5, 8, 0), Text = _search,
        };
        // Each keystroke redraws and closes the open group, because the filtered set may no longer
        // contain it.
        box.TextChanged += (_, _) => { _search = box.Text; _groupKey = null; Redraw(); };

        MenuFlyout sortMenu = new();
        _sortText = Ui.T(DatabaseGroupingText.Title(_sort), 13);
        foreach (DatabaseSort s in new[] { DatabaseSort.Newest, DatabaseSort.OldestFirst })
        {
            sortMenu.Items.Add(Ui.Item(DatabaseGroupingText.Title(s), () =>
            { _sort = s; _sortText.Text = DatabaseGroupingText.Title(s); Redraw(); }));
        }
        StackPanel sortFace = Ui.H(8, _sortText, Ui.I("\uE8CB", 10, _p.Secondary));
        Button sortButton = new()
        {
            Content = sortFace, Flyout = sortMenu, Padding = new Thickness(10, 0, 10, 0), Height = 30,
            CornerRadius = new CornerRadius(4), Background = _p.Card, BorderBrush = _p.Line, BorderThickness = new Thickness(1),
        };
        Ui.Tip(sortButton, "Ordem das sessões");

        Ui.Add(bar, Ui.At(title, 0, 0), Ui.At(import, 0, 2), Ui.At(_export, 0, 3),
            Ui.At(box, 0, 4), Ui.At(sortButton, 0, 5));
        Ui.Tip(_export, "Exportar…");

        // Numa janela estreita, os dois botões ficam só com o ícone.
        bar.SizeChanged += (_, e) =>
        {
            // Below 760 px the label (the second child of the button content) is collapsed.
            // Buttons whose content is not a StackPanel with at least two children are left alone.
            bool compact = e.NewSize.Width < 760;
            foreach (Button b in new[] { import, _export })
                if ((b.Content as StackPanel)?.Children is { Count: > 1 } c) c[1].Visibility = compact ? Visibility.Collapsed : Visibility.Visible;
        };
        return bar;
    }

    /// <summary>O corpo da seção de sessões: a faixa de estatísticas e a tabela, com linhas
    ///   agrupadas. O cabeçalho — a barra de ferramentas da página — fica fora, no topo do
    ///   Grid que monta esta área, e por isso nunca rola.</summary>
    private readonly Grid _body = new();
    /// <summary>Os ícones de cada linha, para virar ✓/○ quando a marca muda — redesenhar a
    ///   tabela inteira a cada clique desfazia a rolagem e a página voltava ao topo.</summary>
    private readonly Dictionary<string, (Grid Row, FontIcon Icon)> _rows = new();
    /// <summary>As sessões exibidas, na ordem da tabela — para o ✓/○ do cabeçalho.</summary>
    private List<DatabaseEntry> _shown = new();

    private void RenderSessions()
    {
        _body.Children.Clear();
        _body.RowDefinitions.Clear();
        _rows.Clear();
        UpdateExportButton();
        // The empty message appears only when the Store has no sessions at all. A search with no
        // matches still draws the table, with zero rows.
        if (S.Entries.Count == 0)
        {
            _body.Children.Add(Ui.Message(_p, "\uE8F1", "Nenhuma sessão na Database",
                "As sessões baixadas na página Download aparecem aqui,\norganizadas por piloto, campeonato, pista e categoria.\n\n"
                + "Tem arquivos .xrk ou .xrz do celular? Clique em Importar… ou arraste-os para cá."));
            return;
        }

        List<DatabaseEntry> all = Entries;
        List<DatabaseGroup> raw = SessionDatabase.Groups(all, _grouping, _sort);
        // Key comparison is exact (ordinal). A key that matches no group leaves the table empty
        // instead of showing everything.
        List<DatabaseGroup> selected = _groupKey == null ? raw : raw.Where(g => g.Key == _groupKey).ToList();
        // _shown keeps the table order and is what "select all" and the header mark act on, so
        // hidden sessions are never touched by them.
        _shown = selected.SelectMany(g => g.Entries).ToList();

        // Um grupo aberto é dividido em faixas por categoria; sem elas, uma faixa só com tudo.
        List<DatabaseGroup> bands = _groupKey == null ? selected
            : CategoryGroups(_shown) ?? new List<DatabaseGroup> { new DatabaseGroup("", "", 0, 0, null, null, _shown) };
        // Headers are hidden only when one open group yields a single untitled band. Example: an
        // open driver group gives one band with key "", so no header is drawn.
        bool headers = _groupKey == null || bands.Count > 1 || bands[0].Key.Length > 0;

        Ui.Row(_body, Ui.Auto, Ui.Star(1));
        _body.Children.Add(Ui.At(Ui.Pad(StatsRow(new DatabaseStats(_shown)), 24, 16, 24, 0), 0));

        // A tabela à esquerda e o inspetor da seleção à direita.
        Grid content = new() { ColumnSpacing = 16, Margin = new Thickness(24, 16, 24, 16) };
        Ui.Col(content, Ui.Star(1), Ui.Auto);
        Grid table = new() { RowSpacing = 10 };
        Ui.Row(table, Ui.Auto, Ui.Star(1));

        Grid summary = new();
        Ui.Col(summary, Ui.Auto, Ui.Star(1), Ui.Auto);
        TextBlock label = Ui.T(_groupKey == null ? "Todas as sessões" :
            DatabaseGroupingText.TitleFor(_grouping, _groupKey, all), 18, FontWeights.Bold);
        TextBlock count = Ui.Pad(Ui.T(Sessions(_shown.Count), 13, null, _p.Secondary), 8, 0, 0, 0);
        count.VerticalAlignment = VerticalAlignment.Bottom;
        _clear = Ui.T("Limpar seleção", 12, null, Palette.Orange);
        _clear.Tapped += (_, _) => { _selection.Clear(); UpdateMarks(); };
        Ui.Add(summary,
            Ui.At(Ui.H(0, label, count), 0),
            Ui.At(_clear, 0, 2));
        Ui.Add(table,
            Ui.At(summary, 0),
            Ui.At(Table(bands, headers), 1));
        // Detaches the inspector view from the old host before a new host is made, because a
        // UIElement can have only one parent and the inspector may be reused.
        if (_inspectorHost != null) _inspectorHost.Child = null;
        _inspectorHost = new Border { Width = 300 };
        Ui.Add(content,
            Ui.At(table, 0),
            Ui.At(_inspectorHost, 0, 1));
        _body.Children.Add(Ui.At(content, 1));
        UpdateMarks();
    }

    /// <summary>As faixas por categoria de um campeonato aberto, na ordem das categorias
    ///   cadastradas nele; as que não estão lá vão por último, na ordem em que vieram.
    ///   Nulo quando não há o que dividir.</summary>
    private List<DatabaseGroup>? CategoryGroups(List<DatabaseEntry> shown)
    {
        // Only an open championship group is split by category; other groupings and the empty-key
        // group return null.
        if (_grouping != DatabaseGrouping.Championship || string.IsNullOrEmpty(_groupKey)) return null;
        List<DatabaseGroup> groups = SessionDatabase.Groups(shown, DatabaseGrouping.Kart, _sort);
        // When no session has a category, there is nothing to split.
        if (!groups.Any(g => g.Key.Length > 0)) return null;

        ChampionshipRecord? champ = S.Database.Championships
            .FirstOrDefault(c => string.Equals(c.Name, _groupKey, StringComparison.OrdinalIgnoreCase));
        List<string>? order = champ?.Categories.Select(c => c.ToLowerInvariant()).ToList();
        order ??= new List<string>();
        int Rank(DatabaseGroup g)
        {
            // Categories missing from the registry rank at order.Count, after all known ones.
            // ThenBy on the original index keeps their incoming order stable. Example: order [a,b]
            // and groups x,b,y give b,x,y.
            int i = order.IndexOf(g.Key.ToLowerInvariant());
            return i < 0 ? order.Count : i;
        }
        return groups.Select((g, i) => (g, i)).OrderBy(p => Rank(p.g)).ThenBy(p => p.i).Select(p => p.g).ToList();
    }

    private static string Sessions(int n) => $"{n} {(n == 1 ? "sessão" : "sessões")}";

    private FrameworkElement StatsRow(DatabaseStats s)
    {
        Grid row = new() { ColumnSpacing = 12 };
        Ui.Col(row, Ui.Star(1), Ui.Star(1), Ui.Star(1), Ui.Star(1));
        DatabaseEntry? best = s.Best;
        string bestValue = best?.Session.BestLapMs is { } ms ? Fmt.Lap(ms / 1000.0) : "—";
        string bestDetail = best == null ? "" : string.Join(" · ",
            new[] { best.Value(DatabaseField.Driver), best.Value(DatabaseField.Track) }
                .Where(x => x.Length > 0));
        // When neither driver nor track is set, the session date fills the detail line so the tile
        // is not blank.
        if (best != null && bestDetail.Length == 0) bestDetail = best.Session.Date;
        Ui.Add(row,
            Ui.At(Tile("Sessões", s.Sessions.ToString(), $"{s.Laps} voltas"), 0, 0),
            Ui.At(Tile("Melhor volta", bestValue, bestDetail, accent: true), 0, 1),
            Ui.At(Tile("Pilotos", s.Drivers.ToString(), s.Drivers == 0 ? "defina nas etiquetas" : ""), 0, 2),
            Ui.At(Tile("Pistas", s.Tracks.ToString(), ""), 0, 3));
        return row;
    }

    private Border Tile(string title, string value, string detail, bool accent = false)
    {
        TextBlock number = Ui.Num(Ui.T(value, 22, FontWeights.Bold,
            accent && value != "—" ? Palette.Orange : _p.Text));
        StackPanel body = Ui.V(4, Ui.T(title, 12, FontWeights.SemiBold, _p.Secondary),
            number, Ui.T(detail.Length == 0 ? " " : detail, 11, null, _p.Secondary));
        Border card = Ui.Card(_p, body);
        card.Padding = new Thickness(14, 10, 14, 10);
        return card;
    }

    // ===== Colunas =====

    private static string Or(string s) => s.Length == 0 ? "—" : s;

    /// <summary>O texto de uma célula. A data vem da própria sessão, com a hora de início.</summary>
    private static string Text(string col, DatabaseEntry e) => col switch
    {
        "date" => $"{e.Session.Date}  {e.Session.StartHHMM}",
        "file" => e.Session.FileName,
        "driver" => Or(e.Value(DatabaseField.Driver)),
        "championship" => Or(e.Value(DatabaseField.Championship)),
        "track" => Or(e.Value(DatabaseField.Track)),
        "kart" => Or(e.Value(DatabaseField.Kart)),
        "best" => e.Session.BestLapSeconds is > 0 and var s ? Fmt.Lap(s) : "—",
        "laps" => e.Session.Laps > 0 ? $"{e.Session.Laps}" : "—",
        _ => e.DeviceName,
    };

    /// <summary>
    /// Created lazily and kept. Column changes made from its menu call Redraw, which rebuilds rows
    /// with the new layout.
    /// </summary>
    private ColumnTable Columns => _columns ??= new ColumnTable(Cols, "colunasDatabase", "colunasDatabaseOcultas", Check, Redraw);

    private FrameworkElement Table(List<DatabaseGroup> sections, bool headers)
    {
        ColumnTable table = Columns;
        // Reset before the header and rows are built, so every NewGrid in this draw shares the
        // same column definitions.
        table.Reset();

        Grid head = table.NewGrid();
        head.Height = RowHeight;
        head.Background = new SolidColorBrush(Palette.WithAlpha(_p.TextColor, 0.05));
        _allBox = Ui.I("\uE739", 15, _p.Secondary);
        Button all = Ui.Plain(_allBox, () =>
        {
            HashSet<string> ids = _shown.Select(e => e.Id).ToHashSet();
            // When every shown session is already marked, a click unmarks only those; otherwise it
            // adds them. Marks outside the current view are kept either way.
            if (ids.IsSubsetOf(_selection)) _selection.ExceptWith(ids); else _selection.UnionWith(ids);
            UpdateMarks();
        }, "Selecionar todas");
        all.HorizontalAlignment = HorizontalAlignment.Left;
        Ui.Add(head, Ui.At(all, 0));
        List<TableColumn> shown = table.Visible;
        for (int i = 0; i < shown.Count; i++) Ui.Add(head, Ui.At(table.HeaderCell(_p, shown[i]), 0, i + 1));
        head.ContextFlyout = table.Menu();

        ListView list = new() { SelectionMode = ListViewSelectionMode.None, IsItemClickEnabled = false, Padding = new Thickness(0) };
        list.ItemContainerStyle = RowStyle;
        foreach (DatabaseGroup section in sections)
        {
            if (headers && section.Title.Length > 0)
            {
                TextBlock label = Ui.T(section.Title, 13, FontWeights.Bold);
                if (section.Key.Length == 0) label.FontStyle = Windows.UI.Text.FontStyle.Italic;
                label.VerticalAlignment = VerticalAlignment.Center;
                list.Items.Add(new Border
                {
                    Height = 28, Padding = new Thickness(12, 0, 12, 0), Child = label,
                    BorderBrush = _p.Line, BorderThickness = new Thickness(0, 0, 0, 1),
                    Background = new SolidColorBrush(_p.Dark ? Palette.Gray(0.16) : Palette.Gray(0.95)),
                });
            }
            foreach (DatabaseEntry e in section.Entries) list.Items.Add(Row(e));
        }

        Grid inner = new();
        Ui.Row(inner, Ui.Auto, Ui.Auto, Ui.Star(1));
        Ui.Add(inner, Ui.At(head, 0), Ui.At(Ui.Line(_p), 1), Ui.At(list, 2));

        // Rola só na horizontal: o cabeçalho acompanha as colunas.
        ScrollViewer scroll = new()
        {
            Content = inner,
            HorizontalScrollMode = ScrollMode.Auto, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollMode = ScrollMode.Disabled, VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
        };
        // The inner grid is never narrower than the viewport, so rows fill the card; wider columns
        // make it scroll horizontally.
        table.WidthsChanged += () => inner.Width = Math.Max(table.Total, scroll.ActualWidth);
        // Available is updated before the width is set, so the table can fit columns to the space
        // it really has.
        scroll.SizeChanged += (_, _) => { table.Available = scroll.ActualWidth; inner.Width = Math.Max(table.Total, scroll.ActualWidth); };
        return Ui.Card(_p, scroll);
    }

    private static readonly Style RowStyle = MakeRowStyle();

    /// <summary>O contêiner de cada linha sem margem nem altura mínima, esticado.</summary>
    private static Style MakeRowStyle()
    {
        Style style = new(typeof(ListViewItem));
        style.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(0)));
        // The default ListViewItem minimum height would make rows taller than RowHeight.
        style.Setters.Add(new Setter(FrameworkElement.MinHeightProperty, 0d));
        style.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch));
        style.Setters.Add(new Setter(Control.VerticalContentAlignmentProperty, VerticalAlignment.Stretch));
        return style;
    }

    /// <summary>Se <paramref name="e"/> está dentro de <paramref name="parent"/> na árvore visual.</summary>
    private static bool IsInside(DependencyObject? e, DependencyObject? parent)
    {
        for (DependencyObject? p = e; p != null; p = VisualTreeHelper.GetParent(p))
            if (p == parent) return true;
        return false;
    }

    /// <summary>Uma linha da tabela: o ✓ de marcação, uma célula por coluna visível, e os
    ///   eventos de tocar, de abrir e do menu de contexto.</summary>
    private FrameworkElement Row(DatabaseEntry e)
    {
        Grid row = Columns.NewGrid();
        row.Height = RowHeight;
        row.BorderBrush = _p.Line;
        row.BorderThickness = new Thickness(0, 0, 0, 1);

        FontIcon check = Ui.I("\uE739", 15, _p.GrayBrush);
        Button toggle = Ui.Plain(check, () =>
        {
            // Remove returns false when the Id was not marked, so one call toggles the mark.
            if (!_selection.Remove(e.Id)) _selection.Add(e.Id);
            UpdateMarks();
        });
        toggle.HorizontalAlignment = HorizontalAlignment.Left;
        Ui.Add(row, Ui.At(toggle, 0));
        List<TableColumn> shown = Columns.Visible;
        for (int i = 0; i < shown.Count; i++)
        {
            string value = Text(shown[i].Id, e);
            TextBlock cell = Ui.Num(Ui.T(value, 13, null, value == "—" ? _p.Secondary : _p.Text));
            cell.TextTrimming = TextTrimming.CharacterEllipsis;
            cell.VerticalAlignment = VerticalAlignment.Center;
            cell.Margin = new Thickness(0, 0, 10, 0);
            FrameworkElement face = cell;
            // Only the date cell gets the missing-file mark; the row still shows, but it cannot be
            // opened in the Analysis.
            if (shown[i].Id == "date" && !e.FileExists)
            {
                FontIcon gone = Ui.I("\uE7BA", 12, _p.Red);
                Ui.Tip(gone, "Arquivo não encontrado no disco");
                face = Ui.H(4, gone, cell);
                face.VerticalAlignment = VerticalAlignment.Center;
            }
            Ui.Add(row, Ui.At(face, 0, i + 1));
        }
        // Fundo transparente, para que a linha inteira receba o clique.
        row.Background = Palette.Clear;

        // Um toque na linha seleciona só ela (ou desfaz, se já era a única); o toque no ✓
        // fica com o botão, por isso os eventos da linha consultam o alvo original.
        row.Tapped += (_, a) =>
        {
            // Taps that land inside the check button are ignored, so the button's own toggle is
            // not undone by the row.
            if (a.OriginalSource is FrameworkElement fe && IsInside(fe, toggle)) return;
            // Tapping the only marked row unmarks it; any other tap replaces the selection with
            // this row.
            bool solo = _selection.Contains(e.Id) && _selection.Count == 1;
            _selection.Clear();
            if (!solo) _selection.Add(e.Id);
            UpdateMarks();
        };
        row.DoubleTapped += (_, _) => { if (e.FileExists) OpenAnalysis(e); };
        row.ContextRequested += (_, a) =>
        {
            // O menu é da seleção: se a linha clicada está fora dela, vale só ela.
            HashSet<string> many = _selection.Contains(e.Id) ? _selection.ToHashSet() : new HashSet<string> { e.Id };
            int n = many.Count;
            MenuFlyout menu = new();
            if (e.FileExists) menu.Items.Add(Ui.Item("Abrir na Análise", () => OpenAnalysis(e)));
            menu.Items.Add(Ui.Item("Mostrar no Explorador", () => Store.Reveal(e.FilePath)));
            menu.Items.Add(Ui.Item(n > 1 ? $"Exportar {n} sessões…" : "Exportar sessão…", () => Ui.Forget(Export(many))));
            menu.Items.Add(Ui.Item(n > 1 ? $"Excluir {n} sessões…" : "Excluir sessão…", () => Ui.Forget(Remove(many))));
            // Keyboard or other requests without a pointer position fall back to the default
            // placement.
            if (a.TryGetPosition(row, out Windows.Foundation.Point p)) menu.ShowAt(row, p);
            else menu.ShowAt(row);
            a.Handled = true;
        };
        // Indexed by Id for UpdateMarks; the dictionary is cleared in RenderSessions before rows
        // are rebuilt.
        _rows[e.Id] = (row, check);
        return row;
    }

    /// <summary>Abre a sessão na Análise — o que o duplo clique e o menu fazem.</summary>
    private void OpenAnalysis(DatabaseEntry e)
    {
        S.OpenAnalysis(e);
        _w.Show(MainTab.Analise);
    }

    /// <summary>O ✓ de cada linha, o do cabeçalho e o "Limpar seleção". Atualiza o que já está
    ///   na tela, sem redesenhar a tabela, para não perder a rolagem.</summary>
    private void UpdateMarks()
    {
        foreach (var (id, (row, check)) in _rows)
        {
            bool on = _selection.Contains(id);
            row.Background = on ? _p.SelectedRow : Palette.Clear;
            check.Glyph = on ? "\uE73A" : "\uE739";
            check.Foreground = on ? Palette.Orange : _p.GrayBrush;
        }
        if (_allBox != null)
        {
            // Counts only visible sessions: none gives the empty box, all gives the check, and
            // partial gives the third glyph.
            int in_shown = _shown.Count(e => _selection.Contains(e.Id));
            _allBox.Glyph = in_shown == 0 ? "\uE739" : in_shown == _shown.Count ? "\uE73A" : "\uE73C";
            _allBox.Foreground = in_shown == 0 ? _p.Secondary : Palette.Orange;
        }
        if (_clear != null) _clear.Visibility = _selection.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        UpdateExportButton();
        UpdateInspector();
    }

    /// <summary>O Exportar só vale com sessões marcadas; a dica diz o que fazer.</summary>
    private void UpdateExportButton()
    {
        _export.IsEnabled = _selection.Count > 0;
        _export.Opacity = _export.IsEnabled ? 1 : 0.45;
        Ui.Tip(_export, _selection.Count == 0
            ? "Marque as sessões que quer exportar"
            : "Copiar os arquivos das sessões marcadas para uma pasta");
    }

    /// <summary>O inspetor à direita da tabela, com as sessões marcadas; some sem marcação.</summary>
    private void UpdateInspector()
    {
        if (_inspectorHost == null) return;
        List<DatabaseEntry> selected = S.Entries.Where(e => _selection.Contains(e.Id)).ToList();
        if (selected.Count == 0) { _inspectorHost.Child = null; _inspectorHost.Visibility = Visibility.Collapsed; _inspector = null; return; }
        // Sorted ordinal join of the Ids, so the same set always gives the same key whatever the
        // marking order.
        string key = string.Join(",", selected.Select(e => e.Id).OrderBy(x => x, StringComparer.Ordinal));
        _inspectorHost.Visibility = Visibility.Visible;
        // Mesma seleção com alterações pendentes: mantém o inspetor, para não perder o que foi digitado.
        if (_inspector is { } inspector && inspector.Key == key && inspector.Dirty) { _inspectorHost.Child = inspector.View; return; }
        _inspector = new DatabaseInspector(_w, _p, selected, S.Entries, key,
            () => { _selection.Clear(); UpdateMarks(); },
            () => Ui.Forget(Remove(selected.Select(e => e.Id).ToHashSet())));
        _inspectorHost.Child = _inspector.View;
    }

    /// <summary>Exclui as sessões da Database depois de confirmar, movendo os arquivos para a
    ///   Lixeira ou mantendo-os no disco.</summary>
    private async Task Remove(HashSet<string> ids)
    {
        // Without a root there is nowhere to show the dialog, so nothing is done.
        if (ids.Count == 0 || _w.Root is not { } root) return;

        ContentDialogResult choice = await Ui.Ask(root, $"Excluir {Sessions(ids.Count)} da Database?",
            "Saem da Database e voltam a \"Nova\" na página Download (dá para baixar de novo do dispositivo). As etiquetas são apagadas.",
            "Excluir e mover os arquivos para a Lixeira", "Excluir e manter os arquivos", "Cancelar");
        // None is Cancel or a dismissed dialog. Primary also moves the files to the Recycle Bin;
        // Secondary keeps them on disk.
        if (choice == ContentDialogResult.None) return;
        S.Remove(ids, choice == ContentDialogResult.Primary);
        // The marks are cleared here; the redraw comes through the Store revision.
        _selection.ExceptWith(ids);
    }

    // ===== Exportar: cópia dos arquivos, sem mexer na Database =====

    /// <summary>Copia os arquivos das sessões para uma pasta escolhida na hora. Se já houver
    ///   arquivos com o mesmo nome, pergunta se substitui ou mantém os dois.</summary>
    private async Task Export(HashSet<string> ids)
    {
        if (ids.Count == 0 || _w.Root is not { } root) return;
        var folder = new FolderPicker { CommitButtonText = "Exportar", FileTypeFilter = { "*" } };
        // WinUI 3 desktop pickers need the owner window handle, or PickSingleFolderAsync fails.
        InitializeWithWindow.Initialize(folder, _w.Hwnd);
        Windows.Storage.StorageFolder? dest = await folder.PickSingleFolderAsync();
        // Null when the picker is cancelled.
        if (dest == null) return;

        // Sem conflito não há por que perguntar: "manter os dois" e "substituir" são a mesma cópia.
        List<string> clashes = Library.ExportConflicts(S.Entries, ids, dest.Path);
        bool replace = false;
        if (clashes.Count > 0)
        {
            string title = clashes.Count == 1 ? $"Já existe \"{clashes[0]}\" nessa pasta"
                : $"{clashes.Count} arquivos já existem nessa pasta";
            string detail = (clashes.Count == 1 ? "" : $"{string.Join(", ", clashes.Take(5))}{(clashes.Count > 5 ? "…" : "")}\n\n")
                + "Substituir troca o que está na pasta. Manter os dois grava com um número no nome.";
            ContentDialogResult choice = await Ui.Ask(root, title, detail, "Manter os dois", "Substituir", "Cancelar");
            if (choice == ContentDialogResult.None) return;
            // Secondary is "Substituir"; Primary ("Manter os dois") keeps replace false.
            replace = choice == ContentDialogResult.Secondary;
        }

        // The copy runs off the UI thread so large files do not freeze the window.
        var (copied, failed) = await Task.Run(() => Library.ExportFiles(S.Entries, ids, dest.Path, replace));

        if (failed.Count > 0)
            await Ui.Tell(root, copied.Count > 0 ? $"{failed.Count} não {(failed.Count == 1 ? "foi exportada" : "foram exportadas")}" : "Nada exportado", string.Join("\n", failed.Take(5).Select(p => $"{p.Key}: {p.Value}")));
        else if (copied.Count > 0) Store.Reveal(copied[0]);
    }
}
