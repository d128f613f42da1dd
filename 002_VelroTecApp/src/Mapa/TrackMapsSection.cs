/*
 * Builds a panel listing the track maps stored for one track, with edit, duplicate and delete
 * actions per map and a button that creates a map from a recorded session. Render clears and
 * rebuilds every child from the database, so the only state kept between renders is the busy flag
 * and the last error. Creating a map reads the session off the UI thread, asks for a reference
 * lap, builds the map, opens the editor and saves only if the editor returns a result. Each change
 * ends by rebuilding the list and reloading the database.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using VelroTec.App.Infra;
using VelroTec.Core.Database;
using VelroTec.Core.Telemetria;

namespace VelroTec.App.Mapa;

/// <summary>
/// Seção "Mapas da pista" na aba Pistas: lista os mapas da pista e cria novos a partir de uma sessão.
/// </summary>
public sealed class TrackMapsSection
{
    readonly MainWindow _w;
    readonly Palette _p;
    readonly string _track;

    readonly StackPanel _view = new() { Spacing = 8 };
    public FrameworkElement View => _view;

    /// <summary>
    /// While true, the create button is disabled and its label says the session is being read;
    /// Create sets and clears it.
    /// </summary>
    bool _creating;
    /// <summary>
    /// The last creation failure, shown in red under the button; each new creation attempt clears
    /// it first.
    /// </summary>
    string? _error;

    SessionDatabase Db => _w.Store.Database;

    public TrackMapsSection(MainWindow w, Palette p, string track)
    {
        _w = w;
        _p = p;
        _track = track;
        Render();
    }

    void Render()
    {
        // Every row is recreated on each call, so the menu and double-tap handlers capture the map
        // object from this render.
        _view.Children.Clear();
        var maps = Db.MapsFor(_track);
        _view.Children.Add(Ui.T("Mapas da pista", 12, color: _p.Secondary));
        if (maps.Count == 0)
            _view.Children.Add(Ui.T("Nenhum mapa ainda. Crie a partir de uma sessão: o app usa a melhor volta como traçado e sugere um setor por curva.", 11, color: _p.Secondary, wrap: true));
        foreach (var map in maps)
        {
            var row = new Grid { Padding = new Thickness(8), ColumnSpacing = 8,
                Background = _p.Background, BorderBrush = _p.Line, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(4) };
            Ui.Col(row, Ui.Auto, Ui.Star(1), Ui.Auto);
            var icon = Ui.I("\uE707", 14, Palette.Orange);
            icon.VerticalAlignment = VerticalAlignment.Center;
            // For a map with 5 sectors, length 1234.7 and an empty Source, this gives "5 setores ·
            // 1234 m"; the int cast truncates the length.
            var meta = $"{map.Sectors.Count} setores · {(int)map.Length} m" + (map.Source.Length == 0 ? "" : " · " + map.Source);
            var detail = Ui.T(meta, 11, color: _p.Secondary);
            detail.TextTrimming = TextTrimming.CharacterEllipsis;
            var name = Ui.T(map.Name, 13, Microsoft.UI.Text.FontWeights.SemiBold);
            name.TextTrimming = TextTrimming.CharacterEllipsis;
            // The click action is empty; the flyout assigned next is what opens on click.
            var menu = Ui.Plain(new Border { Width = 24, Height = 24, Child = Ui.I("\uE712", 13, _p.Secondary) }, () => { }, tip: "Editar, duplicar ou excluir");
            menu.Flyout = Ui.Menu(
                Ui.Item("Editar setores…", () => Ui.Forget(Edit(map))),
                Ui.Item("Duplicar", () => { Db.DuplicateMap(map.Id); Changed(); }),
                new MenuFlyoutSeparator(),
                Ui.Item("Excluir…", () => Ui.Forget(Delete(map))));
            Ui.Add(row, Ui.At(icon, 0), Ui.At(Ui.V(1, name, detail), 1), Ui.At(menu, 2));
            row.DoubleTapped += (_, _) => Ui.Forget(Edit(map));
            _view.Children.Add(row);
        }
        var newRow = Ui.H(6, Ui.I("\uE710", 12, Palette.Orange),
            Ui.T(_creating ? "Lendo a sessão…" : "Novo mapa a partir de uma sessão", 12, Microsoft.UI.Text.FontWeights.SemiBold, Palette.Orange));
        newRow.HorizontalAlignment = HorizontalAlignment.Center;
        var wrap = new Grid { MinHeight = 32 };
        wrap.Children.Add(new Microsoft.UI.Xaml.Shapes.Rectangle
        {
            Stroke = new Microsoft.UI.Xaml.Media.SolidColorBrush(Palette.WithAlpha(Palette.OrangeColor, 0.6)),
            StrokeDashArray = { 4, 3 },
            RadiusX = 4, RadiusY = 4,
        });
        wrap.Children.Add(newRow);
        newRow.VerticalAlignment = VerticalAlignment.Center;
        var entries = Sessions();
        var create = Ui.Wide(Ui.Plain(wrap, () => { }, null));
        create.HorizontalContentAlignment = HorizontalAlignment.Stretch;
        // Disabled during a read or when no session file exists, so a second creation cannot start
        // from this button while one is running.
        create.IsEnabled = !_creating && entries.Count > 0;
        create.Flyout = SessionPicker.Make(_p,
            () => entries,
            () => new HashSet<string>(),
            e => Ui.Forget(Create(e)));
        _view.Children.Add(create);
        if (_error is { } message)
            _view.Children.Add(Ui.H(6, Ui.I("\uE946", 12, _p.Red), Ui.T(message, 11, color: _p.Red, wrap: true)));
    }

    /// <summary>Sessões cujo arquivo ainda existe, no máximo 200.</summary>
    List<DatabaseEntry> Sessions() =>
        _w.Store.Entries.Where(e => e.FileExists).Take(200).ToList();

    void Changed()
    {
        Render();
        _w.Store.Database.Reload();
    }

    async Task Delete(TrackMap map)
    {
        var root = _w.Root;
        // The dialogs need a root element; without one the action does nothing.
        if (root is null) return;
        var ok = await Ui.Ask(root, "Excluir o mapa \"" + map.Name + "\"?",
            "As sessões não mudam; só esta versão do mapa some.", "Excluir");
        // Only the primary button deletes; cancelling or closing the dialog leaves the map in
        // place.
        if (ok != ContentDialogResult.Primary) return;
        Db.DeleteMap(map.Id);
        Changed();
    }

    async Task Edit(TrackMap map)
    {
        var root = _w.Root;
        if (root is null) return;
        var edited = await MapEditor.Show(root, _p, map, Db);
        // A null result means the editor was cancelled, so nothing is saved.
        if (edited is null) return;
        Db.SaveMap(edited);
        Changed();
    }

    async Task Create(DatabaseEntry entry)
    {
        var root = _w.Root;
        if (root is null) return;
        _creating = true;
        _error = null;
        // Rendering before the await shows the busy label and the disabled button while the
        // session loads.
        Render();
        AnalysisData? data = null;
        try
        {
            // Runs the read on the thread pool to keep the UI responsive; any exception becomes
            // the on-screen error instead of propagating.
            data = await Task.Run(() => VelroTec.Core.Analise.AnalysisModel.Read(entry, null, Db.MathChannels));
        }
        catch (Exception ex)
        {
            _error = ex.Message;
        }
        _creating = false;
        // A session that loads but has no laps is treated as a failure with its own message.
        if (data is not null && data.Laps.Count == 0)
        {
            _error = "Esta sessão não tem uma volta completa com GPS.";
            data = null;
        }
        // This second render clears the busy state and shows any error set above.
        Render();
        if (data is null) return;
        var lapNumber = await ReferenceLapChooser.Show(root, _p, entry, data, Db.MapOffsetFor(_track));
        // A null lap number means the user cancelled lap selection.
        if (lapNumber is not { } lap) return;
        // Copies the track and database into locals that the corner-name callback below captures.
        var track = _track;
        var db = Db;
        var map = TrackMap.FromSession(
            track,
            db.MapsFor(track).Count,
            $"{entry.Session.FileName} · {entry.Session.Date} · volta {lap}",
            data, lap,
            (_, g) => db.CornerName(track, g.Lat, g.Lon));
        var edited = await MapEditor.Show(root, _p, map, db);
        if (edited is null) return;
        // The new map is stored only after editing; cancelling the editor discards it.
        db.SaveMap(edited);
        Changed();
    }
}
