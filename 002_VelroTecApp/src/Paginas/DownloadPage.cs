/*
 * Builds the Download page: a sidebar of device cards, warnings, per-day filters, the
 * auto-download switch and import button, plus a detail pane with a title row, a download button
 * and a table of sessions. Every visual reads from the downloads store `D` and is rebuilt from
 * scratch by Refresh, so each click handler first changes `D` (or a local filter) and then calls
 * Refresh. Page-local state that must survive a rebuild lives in fields: the chosen device, the
 * chosen day, the hovered card and the set of connected ids seen last time. Dialogs are serialized
 * through the `_dialog` flag, and each dialog re-checks pending password or PIN requests when it
 * closes. The table's columns are created lazily and call Refresh when they change.
 */
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using VelroTec.App.Infra;
using VelroTec.Core.Database;
using VelroTec.Core.Dash;

namespace VelroTec.App.Paginas;

/// Página Download (docs/page-download.md): sidebar dos dispositivos + Downloads.
public sealed class DownloadPage : IPage
{
    /// <summary>
    /// Re-reads the store through the window on every access rather than caching it; every drawing
    /// method below goes through this property.
    /// </summary>
    private DownloadsStore D => _w.Store.Downloads;

    private readonly MainWindow _w;
    private readonly Palette _p;

    /// <summary>
    /// The containers in these fields are created once and reused: each Refresh clears and refills
    /// their children, so the layout built in the constructor keeps pointing at the same objects.
    /// </summary>
    private readonly ScrollViewer _side = new() { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    private readonly StackPanel _sideStack = new() { Spacing = 8, Padding = new Thickness(16, 18, 16, 16) };
    private readonly Grid _detail = new() { Background = Palette.Clear };
    private readonly StackPanel _top, _filters;
    private readonly Grid _tableHost;
    /// <summary>
    /// Row container kept as a field so DrawTable can clear it and add one StackPanel per session.
    /// </summary>
    private readonly StackPanel _rows = new();

    private readonly CheckBox _onlyNew = new() { Content = "Somente novas" };
    private readonly CheckBox _onlyValid = new() { Content = "Somente voltas válidas" };

    private string? _picked;            // o dispositivo escolhido pelo usuário
    private string? _day;               // o filtro "Sessões por dia"
    /// <summary>
    /// Id of the card under the pointer, kept across rebuilds so the pencil icon on that card stays
    /// visible after a Refresh.
    /// </summary>
    private string? _hover;
    /// <summary>
    /// Ids of the devices that were connected at the previous Refresh, compared against the current
    /// list to spot a newly connected device.
    /// </summary>
    private HashSet<string> _seen = [];
    /// <summary>
    /// True while one of this page's ContentDialogs is open; only one ContentDialog can be shown at
    /// a time, so every dialog method checks and sets it.
    /// </summary>
    private bool _dialog;

    public FrameworkElement Sidebar => _side;
    public FrameworkElement Detail => _detail;

    public DownloadPage(MainWindow w, Palette p)
    {
        _w = w;
        _p = p;
        _side.Content = _sideStack;
        // Only the valid-laps choice is also written to Ajustes; the only-new checkbox changes
        // just the store property.
        _onlyNew.IsChecked = D.OnlyNew;
        _onlyNew.Click += (_, _) => D.OnlyNew = _onlyNew.IsChecked == true;
        _onlyValid.IsChecked = D.OnlyValidLaps;
        _onlyValid.Click += (_, _) =>
        {
            D.OnlyValidLaps = _onlyValid.IsChecked == true;
            Ajustes.Set("somenteVoltasValidas", D.OnlyValidLaps);
        };
        // Title row container, refilled by DrawTop.
        _top = new()
        {
            Spacing = 10,
            Padding = new Thickness(24, 20, 24, 12),
        };
        // Horizontal strip with the "Sessões" label and the two filter checkboxes; built once and
        // never cleared.
        _filters = new() { Orientation = Orientation.Horizontal, Spacing = 18, Padding = new Thickness(24, 12, 24, 10) };
        _filters.Children.Add(Ui.T("Sessões", 17, FontWeights.SemiBold));
        _filters.Children.Add(_onlyNew);
        _filters.Children.Add(_onlyValid);
        // Holder for the table or the no-device message, refilled by DrawTable.
        _tableHost = new() { Padding = new Thickness(24, 0, 24, 20) };

        // The drop overlay spans all four rows so it covers the whole detail pane, and it is added
        // after the other children so it draws on top of them.
        var drop = w.DropOverlay();
        Ui.Row(_detail, Ui.Auto, Ui.Auto, Ui.Auto, Ui.Star());
        Grid.SetRowSpan(drop, 4);
        Ui.Add(_detail,
            Ui.At(_top, 0),
            Ui.At(Ui.Pad(Ui.Line(p), 24, 0, 24, 0), 1),
            Ui.At(_filters, 2),
            Ui.At(_tableHost, 3),
            drop);
        w.AcceptDrops(_detail, drop);
        // First draw, so the page is populated before it is shown.
        Refresh();
    }

    #region Atualização

    /// Tudo que estiver nesta página lê `D`. Chame depois de mexer nele.
    public void Refresh()
    {
        // Ids are captured before the selection logic so a chosen device that has vanished can be
        // detected below.
        var ids = D.Devices.Select(d => d.Id).ToList();
        // Must run before `_seen` is replaced: it compares last Refresh's connected set with the
        // current devices, and a non-null result replaces the user's choice, otherwise the old
        // choice is kept.
        _picked = DeviceEntry.NewlyConnected(_seen, D.Devices) ?? _picked;
        // Only devices with Connected status count, so a device that drops and reconnects will be
        // compared as new again on a later Refresh.
        _seen = D.Devices.Where(d => d.Status is ConnectionStatus.Connected)
            .Select(d => d.Id).ToHashSet();
        // A chosen device no longer in the list is cleared, and SelectedId then falls back to the
        // first device.
        if (_picked is not null && !ids.Contains(_picked)) _picked = null;

        var rows = DeviceRows();
        // A day filter with no matching rows for the current device (for example after switching
        // devices) is dropped so the table does not go empty.
        if (_day is not null && !rows.Any(r => r.Session.Date == _day)) _day = null;
        DrawSidebar(rows);
        DrawTop();
        DrawTable(DaySummary.Filter(rows, _day));
        // Runs last so a pending password or PIN request opens over an up-to-date page.
        Dialogs();
    }

    #endregion

    #region Seleção

    /// O cartão mostrado na direita. Sem escolha, o primeiro da lista.
    private string? SelectedId => _picked ?? D.Devices.FirstOrDefault()?.Id;

    /// Sessões do dispositivo escolhido (já com o filtro somente-novas).
    private List<SessionRow> DeviceRows()
    {
        var id = SelectedId;
        // Returns an empty list when there is no device; otherwise keeps only the visible sessions
        // whose DeviceId matches the shown device.
        return id is null ? [] : [.. D.VisibleSessions.Where(r => r.DeviceId == id)];
    }

    #endregion

    #region Sidebar

    private void DrawSidebar(List<SessionRow> rows)
    {
        // The sidebar is rebuilt in full on every Refresh, so no control created here outlives the
        // next Refresh.
        var c = _sideStack.Children;
        c.Clear();
        c.Add(Ui.Heading(_p, "Dispositivos"));

        // When the store reports local-network access denied, the banner's button opens the
        // Windows Firewall control panel applet.
        if (D.LocalNetworkDenied)
            c.Add(Notice("\uE7BA", "O Firewall do Windows está bloqueando a busca do MyChron na rede.",
                "Abrir o Firewall", () => Launch("control.exe", "firewall.cpl")));

        // Shown only when the activity counts as a problem and also has text; a problem without
        // text shows nothing.
        if (AutoDownloadActivityText.IsProblem(D.AutoActivity)
            && AutoDownloadActivityText.Text(D.AutoActivity) is { } problem)
            c.Add(Notice("\uE7BA", problem, "Permitir", D.AllowLocation));

        if (D.ShowsSearching)
        {
            var ring = new ProgressRing { IsActive = true, Width = 14, Height = 14 };
            // The activity text is used only while scanning, falling back to "Procurando..." when
            // it has none.
            var note = D.AutoActivity == AutoDownloadActivity.Scanning
                ? AutoDownloadActivityText.Text(D.AutoActivity) ?? "Procurando..." : "Procurando...";
            c.Add(Ui.H(8, ring, Ui.T(note, 12, color: _p.Secondary)));
        }

        // Known devices are listed first, then dashes that were found but are not in the device
        // list.
        foreach (var entry in D.Devices)
            c.Add(DeviceCard(entry));
        foreach (var dash in D.UnlistedDashes)
            c.Add(DashCard(dash));

        // The day section appears only when the shown device has at least one session.
        var days = DaySummary.Days(rows);
        if (days.Count > 0)
        {
            c.Add(Ui.Pad(Ui.Heading(_p, "Sessões por dia"), 0, 14, 0, 0));
            // The "all days" item shows the row count; the per-day items show no count.
            c.Add(Ui.SidebarItem(_p, "Todos os dias", "\uE8FD", _day is null, rows.Count, () =>
            {
                _day = null;
                Refresh();
            }));
            foreach (var day in days)
            {
                // Each item's lambda captures its own day key, so clicking sets that exact day and
                // refreshes.
                var key = day.Day;
                c.Add(Ui.SidebarItem(_p, day.Label, "\uE8FD", _day == key, null, () =>
                {
                    _day = key;
                    Refresh();
                }));
            }
        }

        c.Add(Ui.Pad(Ui.Heading(_p, "Download automático"), 0, 14, 0, 0));
        var toggle = new ToggleSwitch
        {
            IsOn = D.AutoDownloadEnabled,
            OnContent = "Ligado",
            OffContent = "Desligado",
        };
        // Returns early when the switch already matches the store, so the setting and the toggle
        // task run only when the two differ.
        toggle.Toggled += (_, _) =>
        {
            if (toggle.IsOn == D.AutoDownloadEnabled) return;
            Ajustes.Set("downloadAutomatico", toggle.IsOn);
            // Ui.Forget starts the returned task without awaiting it; the handler returns at once.
            Ui.Forget(D.ToggleAutoDownload(toggle.IsOn));
        };
        c.Add(toggle);
        c.Add(Ui.T("Liga o Wi-Fi do MyChron sozinho quando ele aparece e baixa as sessões novas.",
            12, color: _p.Secondary, wrap: true));

        c.Add(Ui.Pad(Ui.Heading(_p, "Arquivos"), 0, 14, 0, 0));
        var importButton = new Button { Content = "Importar sessões…" };
        // Import runs through the window without being awaited here.
        importButton.Click += (_, _) => Ui.Forget(_w.ImportFiles());
        c.Add(importButton);
        c.Add(Ui.T("Ou arraste arquivos .xrk e .xrz para esta janela.", 12,
            color: _p.Secondary, wrap: true));
    }

    /// Aviso no padrão WarningBanner (docs/components.md): título + causa +
    /// ação.
    private FrameworkElement Notice(string glyph, string text, string action, Action onClick)
    {
        // Builds a soft orange warning box: icon and "Atenção" header, the cause text, then a
        // button that invokes the given action.
        var button = new Button
        {
            Content = action,
            Margin = new Thickness(0, 4, 0, 0),
        };
        button.Click += (_, _) => onClick();
        return new Border
        {
            Background = _p.OrangeSoft,
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(10),
            Child = Ui.V(4,
                Ui.H(6, Ui.I(glyph, 13, _p.PillOrange),
                    Ui.T("Atenção", 13, FontWeights.SemiBold)),
                Ui.T(text, 12, color: _p.Secondary, wrap: true),
                button),
        };
    }

    /// <summary>
    /// Opens a program through the shell; any failure to start it is logged and not rethrown, so a
    /// click never breaks the page.
    /// </summary>
    private static void Launch(string file, string args)
    {
        try
        {
            System.Diagnostics.Process.Start(
                new System.Diagnostics.ProcessStartInfo(file, args) { UseShellExecute = true });
        }
        catch (Exception e) { Log.Write($"não abriu {file}: {e.Message}"); }
    }

    /// Cartão de dispositivo (DeviceCard em docs/components.md).
    private FrameworkElement DeviceCard(DeviceEntry entry)
    {
        // CardStatus decides the label, the green state and which button shows; the state below
        // picks only the icon.
        var status = DeviceCards.CardStatus(D, entry);
        var state = D.State(entry);
        var selected = entry.Id == SelectedId;

        // The dash currently found for this device, if any; it supplies the id used to connect and
        // the secured flag.
        var dash = D.AvailableDashFor(entry);
        var title = D.Title(entry);
        // Searching shows a spinner; states without their own icon fall back to a green or gray
        // icon based on status.Green.
        FrameworkElement icon = state switch
        {
            DeviceState.Searching => new ProgressRing { IsActive = true, Width = 16, Height = 16 },
            DeviceState.WrongNetwork => Ui.I("\uE896", 16, Palette.Orange),
            DeviceState.Connected => Ui.I("\uE73E", 16, _p.Green),
            DeviceState.Connecting => Ui.I("\uE895", 16, _p.Green),
            _ => status.Green ? Ui.I("\uE701", 16, _p.Green) : Ui.I("\uEB55", 16, _p.GrayBrush),
        };
        // Connect prefers the found dash's id over the device's own id; every other button kind
        // gets no action.
        Action? onButton = status.Button switch
        {
            CardButton.Connect => () => Ui.Forget(D.Connect(dash?.Id ?? entry.Id)),
            CardButton.Disconnect => () => Ui.Forget(D.Disconnect(entry.Id)),
            _ => null,
        };
        // Connected devices get no remove action, so Card draws no remove button for them.
        Action? onForget = entry.Status == ConnectionStatus.Connected ? null : () => D.Forget(entry.Id);
        var border = Card(title, DeviceModelText.Raw(entry.Info.Model),
            dash?.Secured, icon, status, onButton, selected, entry.Id, onForget);
        // A tap makes this device the shown one and rebuilds the page.
        border.Tapped += (_, _) =>
        {
            _picked = entry.Id;
            Refresh();
        };
        // Marked handled before opening the rename dialog.
        border.DoubleTapped += (_, e) =>
        {
            e.Handled = true;
            Ui.Forget(Rename(entry.Id, title, entry.Info.Title));
        };
        // Forgetting downloads is disabled while a download runs.
        border.ContextFlyout = Ui.Menu(
            Ui.Item("Renomear…", () => Ui.Forget(Rename(entry.Id, title, entry.Info.Title))),
            Ui.Item("Esquecer downloads…", () => Ui.Forget(ForgetDownloads(entry.Id, title)),
                enabled: !D.IsDownloading));
        return border;
    }

    /// Dash achado que ainda não está na lista de dispositivos.
    private FrameworkElement DashCard(AvailableDash dash)
    {
        // Same status logic as DeviceCard, applied to a dash that has no device entry.
        var status = DeviceCards.CardStatus(D, dash);
        // A spinner while connecting or disconnecting, a green icon otherwise.
        FrameworkElement icon = status.Button is CardButton.Connecting or CardButton.Disconnecting
            ? new ProgressRing { IsActive = true, Width = 16, Height = 16 }
            : Ui.I("\uE701", 16, _p.Green);
        // Only the Connect button gets an action here; dash cards never show Disconnect or remove,
        // and are never drawn selected.
        Action? onButton = status.Button == CardButton.Connect
            ? () => Ui.Forget(D.Connect(dash.Id)) : null;
        return Card(dash.Name, DeviceModelText.Raw(dash.Model), dash.Secured, icon, status, onButton, false, dash.Id, null);
    }

    /// <summary>
    /// Three columns: a 4 px selection bar, the name, model and status block, and a right-aligned
    /// action column.
    /// </summary>
    private Grid Card(string title, string subtitle, bool? secured, FrameworkElement icon,
        DeviceCardStatus status, Action? onButton, bool selected, string id, Action? onForget)
    {
        var grid = new Grid
        {
            Background = selected ? _p.SelectedRow : _p.Card,
            CornerRadius = new CornerRadius(6),
            BorderBrush = _p.Line,
            BorderThickness = new Thickness(1),
        };
        Ui.Col(grid, Ui.Px(4), Ui.Star(), Ui.Auto);

        // Barra vertical laranja na seleção.
        Ui.Add(grid, Ui.At(new Border
        {
            Background = selected ? Palette.Orange : Palette.Clear,
            CornerRadius = new CornerRadius(6, 0, 0, 6),
        }, 0));

        var pencil = Ui.I("\uE70F", 11, _p.Secondary);
        // Uses the hover field so the pencil stays visible on the hovered card after a Refresh
        // rebuilds it.
        pencil.Visibility = _hover == id ? Visibility.Visible : Visibility.Collapsed;
        var name = Ui.H(6, Ui.T(title, 16, FontWeights.Bold), pencil);
        // Only when secured is known: a lock icon is inserted at index 1, between the title and
        // the pencil.
        if (secured is { } enc)
            name.Children.Insert(1, Ui.I(enc ? "\uE72E" : "\uE785", 12, _p.Secondary));

        var state = Ui.H(6, icon, Ui.T(status.Label, 12, FontWeights.SemiBold, status.Green ? _p.Green : _p.Secondary));
        var info = Ui.V(4, name, Ui.T(subtitle, 12, color: _p.Secondary), state);
        info.Padding = new Thickness(10, 10, 6, 10);
        Ui.Add(grid, Ui.At(info, 1));

        var actions = Ui.V(8);
        actions.Padding = new Thickness(0, 8, 8, 8);
        actions.HorizontalAlignment = HorizontalAlignment.Right;
        if (onForget is not null)
        {
            var forget = Ui.Plain(Ui.I("\uE711", 10, _p.Secondary), onForget, "Remover da lista");
            forget.HorizontalAlignment = HorizontalAlignment.Right;
            actions.Children.Add(forget);
        }
        // The orange Connect button needs both the Connect status and an action; a status without
        // an action draws nothing.
        if (status.Button == CardButton.Connect && onButton is not null)
        {
            var button = new Button
            {
                Content = Ui.T("Conectar", 12, FontWeights.SemiBold, Palette.White),
                Background = Palette.Orange,
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(12, 3, 12, 3),
                BorderThickness = new Thickness(0),
            };
            button.Click += (_, _) => onButton();
            actions.Children.Add(button);
        }
        else if (status.Button == CardButton.Disconnect && onButton is not null)
        {
            var button = new Button
            {
                Content = Ui.T("Desconectar", 12),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(12, 3, 12, 3),
                IsEnabled = !D.IsDownloading,
            };
            button.Click += (_, _) => onButton();
            actions.Children.Add(button);
        }

        Ui.Add(grid, Ui.At(actions, 2));
        // Hover also updates the field so the state carries over the next rebuild.
        grid.PointerEntered += (_, _) => { _hover = id; pencil.Visibility = Visibility.Visible; };
        // Clears the field only if it still points at this card, so entering another card before
        // this exit fires keeps that card's hover.
        grid.PointerExited += (_, _) => { if (_hover == id) _hover = null; pencil.Visibility = Visibility.Collapsed; };
        return grid;
    }

    #endregion

    #region Detalhe

    /// <summary>
    /// Title row in three columns: the title stretches, then the optional Cancel button, then the
    /// download button.
    /// </summary>
    private void DrawTop()
    {
        _top.Children.Clear();
        var head = new Grid();
        Ui.Col(head, Ui.Star(), Ui.Auto, Ui.Auto);
        Ui.Add(head, Ui.At(Ui.PageTitle("Download"), 0));

        // Cancel appears only during a download.
        if (D.IsDownloading)
        {
            var cancel = new Button
            {
                Content = "Cancelar",
                Height = 34,
                Margin = new Thickness(0, 0, 10, 0),
            };
            cancel.Click += (_, _) => D.CancelDownload();
            Ui.Tip(cancel, "Parar o download (o que faltou continua \"Nova\")");
            Ui.Add(head, Ui.At(cancel, 0, 1));
        }

        FrameworkElement download = DownloadButton();
        Ui.Add(head, Ui.At(download, 0, 2));
        // Título e botões centralizados na vertical.
        foreach (var control in head.Children.OfType<FrameworkElement>())
            control.VerticalAlignment = VerticalAlignment.Center;

        _top.Children.Add(head);
        // The first matching case wins: a listing error in red; otherwise the "not responding"
        // text if the dash was not found and no search is shown; otherwise the last summary when
        // idle and not empty.
        switch (D.ListingError)
        {
            case { } failure:
                _top.Children.Add(Ui.T(failure, 12, color: _p.Red, wrap: true));
                break;
            case null when D.DashNotFound && !D.ShowsSearching:
                _top.Children.Add(Ui.T("O MyChron não respondeu. Confira se ele está ligado e no Wi-Fi.", 12, color: _p.Secondary, wrap: true));
                break;
            case null when !D.IsDownloading && D.LastSummary is { IsEmpty: false } summary:
                _top.Children.Add(Ui.T(summary.Message, 12, color: _p.Secondary, wrap: true));
                break;
        }
    }

    /// Botão primário de baixar, com a barra de progresso dentro
    /// (docs/components.md, ProgressButton).
    private FrameworkElement DownloadButton()
    {
        // While a download runs, this grid stands in for the button: orange background, darker
        // fill and centered text, with no click.
        var grid = new Grid { Width = 200, Height = 34, CornerRadius = new CornerRadius(6) };
        if (D.OverallProgress is { } overall)
        {
            grid.Background = Palette.Orange;
            // The fill width scales with progress clamped to 0..1, e.g. a fraction of 0.35 gives
            // 200 × 0.35 = 70 px.
            var fill = new Border
            {
                Background = new SolidColorBrush(Palette.OrangeDeepColor),
                HorizontalAlignment = HorizontalAlignment.Left,
                Width = 200 * Math.Clamp(overall.Fraction, 0, 1),
            };
            var label = Ui.T(overall.Text, 12, FontWeights.SemiBold, Palette.White);
            label.HorizontalAlignment = HorizontalAlignment.Center;
            label.VerticalAlignment = VerticalAlignment.Center;
            Ui.Add(grid, fill, label);
            return grid;
        }
        // Selected rows take priority over the new-session default for both the label and the
        // click.
        var selected = D.SelectedRows.Count;
        // Tudo baixado vira o estado final "baixado" (docs/components.md):
        // desativado, verde, sem enfeite. Selecionar arquivo reativa.
        var complete = D.Sessions.Count > 0 && D.NewSessionCount == 0 && selected == 0;
        // Worked examples: 1 selected gives "Baixar 1 selecionada", 3 give "Baixar 3
        // selecionadas", none selected with new sessions gives "Baixar novas".
        var text = selected > 0 ? $"Baixar {selected} {(selected == 1 ? "selecionada" : "selecionadas")}"
            : complete ? "Tudo baixado" : "Baixar novas";
        // Com o download automático ocupado, o botão fica desativado.
        var enabled = !complete && (selected > 0 || D.NewSessionCount > 0) && !D.AutoBusy;

        var button = new Button
        {
            Width = 200,
            Height = 34,
            CornerRadius = new CornerRadius(6),
            BorderThickness = new Thickness(0),
            IsEnabled = enabled,
            // Preenchido em laranja (docs/componentes-filho-download.md).
            Background = complete ? Palette.Clear : Palette.Orange,
            Content = Ui.H(6,
                Ui.I(complete ? "\uE73E" : "\uE896", 13, complete ? _p.Green : Palette.White),
                Ui.T(text, 13, FontWeights.SemiBold,
                    complete ? _p.Green : Palette.White)),
        };
        // `selected` is captured when the button is drawn; the next Refresh draws a new button
        // with the new count.
        button.Click += (_, _) => Ui.Forget(selected > 0 ? D.DownloadSelected() : D.DownloadNew());
        return button;
    }

    private void DrawTable(List<SessionRow> rows)
    {
        // Re-syncs the filter checkboxes with the store, since the store can change without a
        // click on them.
        _onlyNew.IsChecked = D.OnlyNew;
        _onlyValid.IsChecked = D.OnlyValidLaps;
        _tableHost.Children.Clear();

        // Without any device, a help message replaces the table and nothing else is built.
        if (SelectedId is null)
        {
            Ui.Add(_tableHost, Ui.Message(_p, "\uE896", "Nenhum dispositivo ainda",
                "Ligue o MyChron e conecte o Windows ao Wi-Fi dele (AiM-MYC…), ou ligue o download automático. Arquivos .xrk e .xrz também podem ser importados ou arrastados para esta janela."));
            return;
        }

        var cols = Columns;
        cols.Reset();
        var table = new Grid();
        // Three rows: header, separator, and a star row holding the vertical scroller of rows.
        Ui.Row(table, Ui.Auto, Ui.Auto, Ui.Star());
        Ui.Add(table, Ui.At(Header(rows), 0), Ui.At(Ui.Line(_p), 1));
        _rows.Children.Clear();
        foreach (var row in rows) _rows.Children.Add(Row(row));
        // The empty-table text depends on whether D.Sessions is empty or only the filters remove
        // every row.
        if (rows.Count == 0)
            _rows.Children.Add(Ui.Pad(Ui.T(
                D.Sessions.Count == 0 ? "Nenhuma sessão neste dispositivo." : "Nenhuma sessão com esses filtros.",
                13, color: _p.Secondary), 12, 14, 12, 14));
        // Rows scroll vertically inside; the outer viewer below scrolls only horizontally, so the
        // header stays on top while the rows scroll.
        var rowsScroll = new ScrollViewer { Content = _rows, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        Ui.Add(table, Ui.At(rowsScroll, 2));

        // Scroll horizontal com a altura cheia: só revela colunas.
        var horizontal = new ScrollViewer
        {
            Content = table,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
            HorizontalScrollMode = ScrollMode.Auto,
            VerticalScrollMode = ScrollMode.Disabled,
        };
        // Ao redimensionar, só a largura da tabela muda: atualiza na hora, sem
        // re-renderizar as linhas (docs/components.md).
        cols.WidthsChanged += () => table.Width = Math.Max(cols.Total, horizontal.ActualWidth);
        horizontal.SizeChanged += (_, _) =>
        {
            // Tells the column table how much room there is before recomputing the width.
            cols.Available = horizontal.ActualWidth;
            table.Width = Math.Max(cols.Total, horizontal.ActualWidth);
        };
        Ui.Add(_tableHost, Ui.Card(_p, horizontal));
    }

    private Grid Header(List<SessionRow> rows)
    {
        // Header and rows build their grids through the same ColumnTable so their columns line up.
        var g = Columns.NewGrid();
        g.Padding = new Thickness(0, 8, 0, 8);

        // Targets come from the rows after the day filter, so select-all acts only on what the
        // table shows.
        var targets = DownloadsStore.SelectAllTargets(rows);
        // Tri-state: all targets selected gives checked, some gives indeterminate (null), none
        // gives unchecked; an empty target list is unchecked and disabled.
        var all = targets.Count > 0 && targets.All(D.SelectedSessionIds.Contains);
        var some = !all && targets.Any(D.SelectedSessionIds.Contains);
        var selectAll = new CheckBox
        {
            IsChecked = all ? true : some ? null : false,
            MinWidth = 0,
            IsEnabled = targets.Count > 0 && !D.IsDownloading,
        };
        selectAll.Click += (_, _) =>
        {
            // The store decides whether this selects or clears the targets; the page only redraws.
            D.ToggleSelectAll(targets);
            Refresh();
        };
        Ui.Tip(selectAll, all ? "Desmarcar todas" : "Selecionar todas");
        // Mesma margem do checkbox das linhas.
        selectAll.Margin = new Thickness(8, 0, 0, 0);
        Ui.Add(g, Ui.At(selectAll, 0));

        var visible = Columns.Visible;
        for (var i = 0; i < visible.Count; i++)
            Ui.Add(g, Ui.At(Columns.HeaderCell(_p, visible[i]), 0, i + 1));
        // Menu de colunas no cabeçalho.
        g.ContextFlyout = Columns.Menu();
        return g;
    }

    private FrameworkElement Row(SessionRow row)
    {
        var s = row.Session;
        // Selection state is read from the store, not kept in the row.
        var selected = D.SelectedSessionIds.Contains(row.Id);
        var g = Columns.NewGrid();
        g.Padding = new Thickness(0, 6, 0, 6);

        // Linha com erro em vermelho claro; selecionada, destacada.
        g.Background = row.Error is not null
            ? new SolidColorBrush(Palette.WithAlpha(_p.RedColor, 0.12))
            : selected ? _p.SelectedRow : Palette.Clear;

        var check = new CheckBox
        {
            IsChecked = selected,
            MinWidth = 0,
            Margin = new Thickness(8, 0, 0, 0),
            IsEnabled = !D.IsDownloading,
        };
        check.Click += (_, _) =>
        {
            D.ToggleSelection(row.Id);
            Refresh();
        };
        Ui.Add(g, Ui.At(check, 0));

        var visible = Columns.Visible;
        for (var i = 0; i < visible.Count; i++)
        {
            var id = visible[i].Id;
            // The status column gets a widget instead of text and skips the text formatting below.
            if (id == "status")
            {
                FrameworkElement status = Status(row, selected);
                status.VerticalAlignment = VerticalAlignment.Center;
                Ui.Add(g, Ui.At(status, 0, i + 1));
                continue;
            }

            // Missing driver or track, and a best lap that is absent or not positive, show a dash;
            // the default branch shows the lap count.
            var text = id switch
            {
                "date" => s.Date,
                "time" => s.StartHHMM,
                "file" => s.FileName,
                "driver" => s.Driver.Length > 0 ? s.Driver : "—",
                "track" => s.Track.Length > 0 ? s.Track : "—",
                "best" => s.BestLapSeconds is { } b && b > 0 ? Fmt.Lap(b) : "—",
                _ => s.Laps.ToString(),
            };
            var label = Ui.Num(Ui.T(text, 13));
            label.VerticalAlignment = VerticalAlignment.Center;
            label.TextTrimming = TextTrimming.CharacterEllipsis;
            label.Margin = new Thickness(0, 0, 8, 0);
            Ui.Add(g, Ui.At(label, 0, i + 1));
        }

        // Clicar na linha marca e desmarca; o clique no próprio checkbox já é
        // tratado por ele.
        g.Tapped += (_, e) =>
        {
            // Ignores taps while downloading and taps that come straight from the checkbox, whose
            // Click already toggled the selection.
            if (D.IsDownloading || e.OriginalSource is CheckBox) return;
            D.ToggleSelection(row.Id);
            Refresh();
        };
        // "Baixar de novo" is offered only on rows already downloaded.
        if (row.Status == SessionStatus.Downloaded)
        {
            g.ContextFlyout = Ui.Menu(
                Ui.Item("Baixar de novo", () => Ui.Forget(D.Redownload(new HashSet<string> { row.Id })),
                    enabled: !D.IsDownloading));
        }
        // Row plus its separator line, stacked.
        var box = new StackPanel();
        box.Children.Add(g);
        box.Children.Add(Ui.Line(_p));
        return box;
    }

    /// <summary>
    /// Priority order: error, then progress, then queued, then new, then downloaded.
    /// </summary>
    private FrameworkElement Status(SessionRow r, bool selected)
    {
        if (r.Error is not null)
        {
            var retry = new HyperlinkButton { Content = "Tentar de novo", Padding = new Thickness(4, 0, 4, 0), IsEnabled = !D.IsDownloading };
            // Retry downloads only this row's id.
            retry.Click += (_, _) => Ui.Forget(D.Download(new HashSet<string> { r.Id }));
            var error = Pill("Erro", _p.Red, false);
            Ui.Tip(error, r.Error);
            return Ui.H(6, error, retry);
        }

        // Progress is a 0..1 fraction: 0.426 sets the bar to 42.6 of 100 and the label to "43%".
        if (r.Progress is { } progress)
            return Ui.H(8,
                new ProgressBar { Value = progress * 100, Maximum = 100, Width = 120, VerticalAlignment = VerticalAlignment.Center },
                Ui.Num(Ui.T($"{(int)Math.Round(progress * 100)}%", 12, color: _p.Secondary)));

        // "Na fila" marks new rows that belong to the current run but have no progress yet.
        if (D.IsDownloading && r.Status == SessionStatus.New && D.RunRowIds.Contains(r.Id))
            return Pill("Na fila", _p.GrayBrush, false);

        // Any status other than Downloaded shows as "Nova".
        if (r.Status != SessionStatus.Downloaded)
        {
            return Pill("Nova", _p.PillOrange, false);
        }

        // The downloaded pill turns solid on a selected row.
        return Pill("Baixada", _p.GreenStrong, selected);
    }

    /// Pílula de estado da sessão ("Nova"/"Baixada"/"Na fila"/"Erro", esta com a
    /// causa no tooltip) — sólida (texto branco) quando `solid`, ou fraca
    /// (fundo da mesma cor a 15% + texto nela) quando não.
    private static Border Pill(string text, SolidColorBrush color, bool solid) => new Border
    {
        Background = solid ? color : new SolidColorBrush(Palette.WithAlpha(color.Color, 0.15)),
        CornerRadius = new CornerRadius(9),
        Padding = new Thickness(9, 2, 9, 2),
        HorizontalAlignment = HorizontalAlignment.Left,
        Child = Ui.T(text, 12, FontWeights.SemiBold, solid ? Palette.White : color),
    };

    #endregion

    #region Diálogos

    /// <summary>
    /// Skips when a dialog is already open or the window has no XamlRoot; a password request takes
    /// precedence over a PIN request, and only one is opened per call.
    /// </summary>
    private void Dialogs()
    {
        if (_dialog || _w.Root is null) return;
        if (D.PasswordRequest is { } dash) { Ui.Forget(PasswordDialog(dash)); return; }
        if (D.AlfanoPinRequest is { } req) Ui.Forget(PinDialog(req));
    }

    /// <summary>
    /// Each dialog method sets `_dialog` before the await and clears it in finally, then calls
    /// Dialogs again to show whatever request is still pending.
    /// </summary>
    private async Task PasswordDialog(AvailableDash dash)
    {
        _dialog = true;
        try
        {
            var box = new PasswordBox { PlaceholderText = "Senha" };
            var content = new StackPanel { Spacing = 10 };
            content.Children.Add(Ui.T(dash.Ssid ?? dash.Name, 13, color: _p.Secondary));
            content.Children.Add(box);
            // Shows the wrong-password warning when the store says the previous attempt was
            // rejected.
            if (D.PasswordRejected)
                content.Children.Add(Ui.H(6,
                    Ui.I("\uE7BA", 12, _p.Red),
                    Ui.T("Senha incorreta. Tente de novo.", 12, FontWeights.Medium, _p.Red)));
            var d = new ContentDialog
            {
                XamlRoot = _w.Root,
                Title = $"Senha do Wi-Fi do {dash.Name}",
                Content = content,
                PrimaryButtonText = "Conectar",
                CloseButtonText = "Cancelar",
                DefaultButton = ContentDialogButton.Primary,
                IsPrimaryButtonEnabled = false,
            };
            // Conectar is enabled only once something has been typed.
            box.PasswordChanged += (_, _) => d.IsPrimaryButtonEnabled = box.Password.Length > 0;
            var result = await d.ShowAsync();
            // Any other result, including closing the dialog, cancels the request in the store.
            if (result == ContentDialogResult.Primary && box.Password.Length > 0)
                Ui.Forget(D.SubmitPassword(box.Password, dash));
            else
                D.CancelPasswordRequest();
        }
        finally { _dialog = false; }
        // Called after the finally block so `_dialog` is already false; otherwise Dialogs would
        // return at once.
        Dialogs();
    }

    private async Task PinDialog(AlfanoPinRequest req)
    {
        _dialog = true;
        try
        {
            // The PIN field takes at most 8 characters.
            var box = new PasswordBox { PlaceholderText = "PIN", MaxLength = 8 };
            var content = Ui.V(10,
                Ui.T("O Alfano pediu o PIN de acesso (o de fábrica é 000000).", 13, wrap: true),
                box);
            // `Wrong` on the request shows the retry warning.
            if (req.Wrong) content.Children.Add(Ui.T("PIN incorreto. Tente de novo.", 12, FontWeights.SemiBold, _p.Red));
            var d = new ContentDialog
            {
                XamlRoot = _w.Root,
                Title = $"PIN do {req.Name}",
                Content = content,
                PrimaryButtonText = "Conectar",
                CloseButtonText = "Cancelar",
                DefaultButton = ContentDialogButton.Primary,
            };
            // Conectar is never disabled here, so an empty PIN confirmed with Conectar goes to the
            // cancel branch.
            var result = await d.ShowAsync();
            if (result == ContentDialogResult.Primary && box.Password.Length > 0)
                D.SubmitAlfanoPin(box.Password);
            else
                D.CancelAlfanoPin();
        }
        finally { _dialog = false; }
        // Re-checks for a pending request now that this dialog has closed.
        Dialogs();
    }

    private async Task Rename(string deviceId, string current, string panelName)
    {
        // Checked here because rename is opened from card events, not from Dialogs.
        if (_dialog || _w.Root is null) return;
        _dialog = true;
        try
        {
            // Abre com o nome atual todo selecionado.
            var box = new TextBox { Text = current, PlaceholderText = panelName };
            box.Loaded += (_, _) =>
            {
                box.Focus(FocusState.Programmatic);
                box.SelectAll();
            };
            var content = Ui.V(10,
                Ui.T("O nome fica só no VelroTec (nada é gravado no MyChron) e continua valendo se o painel mudar de nome ou for resetado.",
                    13, color: _p.Secondary, wrap: true),
                box);
            var d = new ContentDialog
            {
                XamlRoot = _w.Root,
                Title = "Renomear dispositivo",
                Content = content,
                PrimaryButtonText = "Salvar",
                SecondaryButtonText = "Usar o nome do painel",
                CloseButtonText = "Cancelar",
                DefaultButton = ContentDialogButton.Primary,
            };
            var result = await d.ShowAsync();
            // Salvar stores the typed text; the secondary button passes null for the "use the
            // panel's name" choice; Cancel changes nothing.
            if (result == ContentDialogResult.Primary) D.Rename(deviceId, box.Text);
            else if (result == ContentDialogResult.Secondary) D.Rename(deviceId, null);
        }
        finally { _dialog = false; }
        Dialogs();
    }

    /// Esquecer os downloads de um painel: as sessões voltam a "Nova", e os
    /// arquivos ficam onde estão ou vão para a Lixeira.
    private async Task ForgetDownloads(string deviceId, string title)
    {
        // Same single-dialog guard as Rename, since this is opened from the card's context menu.
        if (_dialog || _w.Root is null) return;
        _dialog = true;
        try
        {
            var answer = await Ui.Ask(_w.Root, $"Esquecer os downloads de {title}?",
                "As sessões voltam a \"Nova\" para baixar de novo e saem da Database.",
                "Esquecer e manter os arquivos", "Esquecer e mover os arquivos para a Lixeira", "Cancelar");
            // The primary answer keeps the files, the secondary answer passes deleteFiles: true,
            // and Cancel does nothing.
            if (answer == ContentDialogResult.Primary) D.ForgetDownloads(deviceId, deleteFiles: false);
            else if (answer == ContentDialogResult.Secondary) D.ForgetDownloads(deviceId, deleteFiles: true);
        }
        finally { _dialog = false; }
        Dialogs();
    }

    #endregion

    /// Colunas da tabela; só as marcadas como ocultáveis podem sair.
    private static readonly TableColumn[] Cols =
    [
        new("date", "Data", 94, 44, Hideable: false),
        new("time", "Horário", 58, 44, Hideable: true),
        new("file", "Arquivo", 98, 44, Hideable: true),
        new("driver", "Piloto", 74, 44, Hideable: true),
        new("track", "Pista", 104, 44, Hideable: true),
        new("best", "Melhor volta", 92, 44, Hideable: true),
        new("laps", "Quantidade de voltas", 112, 44, Hideable: true),
        new("status", "Status", 200, 160, Hideable: false),
    ];

    #region Colunas

    /// <summary>
    /// Width of the checkbox column, passed to ColumnTable to sit before the data columns.
    /// </summary>
    private const double Check = 36;

    /// <summary>
    /// Created on first use of Columns with the column list, two Ajustes keys and a callback that
    /// redraws the page whenever the columns change.
    /// </summary>
    private ColumnTable? _columns;

    /// As colunas da tabela, criadas na primeira vez.
    private ColumnTable Columns =>
        _columns ??= new ColumnTable(Cols, "colunasDownload", "colunasDownloadOcultas", Check, () => Refresh());

    #endregion
}
