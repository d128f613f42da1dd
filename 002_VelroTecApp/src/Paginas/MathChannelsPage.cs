/*
 * Builds a screen that lists analysis channels, taken from the first existing session file per
 * device plus the database's formula channels. It offers search, bulk deletion, categories, a list
 * for restoring hidden channels and a side panel to create or edit a channel. Each user action
 * changes a few fields (_search, _marked, _selected, _creating, _message) and then calls Refresh,
 * which rebuilds the whole body from the database and the "analiseCategorias" setting. Session
 * files are read in the background; when they arrive, Refresh runs again. Changes to channel
 * definitions call Db.Reload before the rebuild so the rebuilt list reflects them.
 */
using VelroTec.App.Infra;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.Storage.Pickers;
using Windows.System;
using WinRT.Interop;

namespace VelroTec.App.Paginas;

using VelroTec.Core.Analise;
using VelroTec.Core.Telemetria;
using System.Diagnostics.CodeAnalysis;

/// <summary>Canais da análise: <b>catálogo</b> e <b>calculados</b> na mesma tela.
/// Formulário no painel lateral.</summary>
[SuppressMessage("Maintainability", "MA0051:Method is too long", Justification =
    "Monta a tela inteira e os painéis; partes do original inline.")]
[SuppressMessage("Design", "CA1031:Do not catch general exception types", Justification =
    "Limite de superfície: I/O do sistema é falível por definição e o motor já traz mensagens em português.")]
public sealed class MathChannelsPage
{
    readonly MainWindow _w;
    readonly Palette _p;
    /// <summary>
    /// Store and database are read through the window on every access, never cached here.
    /// </summary>
    Store S => _w.Store;
    VelroTec.Core.Database.SessionDatabase Db => S.Database;

    readonly Grid _body = new();
    readonly TextBox _searchBox;
    /// <summary>
    /// _message is the import result shown above the list; null hides it, and it stays until a
    /// later import replaces it.
    /// </summary>
    string _search = "", _message;
    /// <summary>
    /// Ids checked for bulk deletion; Refresh trims this set to the channels that are still listed
    /// and not hidden.
    /// </summary>
    readonly HashSet<string> _marked = [];
    readonly GroupedChannels _groups;
    List<XrkSession> _sessions = [];
    /// <summary>
    /// Newline-joined paths of the files last requested, so LoadSessions skips unchanged file sets
    /// and drops results that arrive for an older set.
    /// </summary>
    string _loaded = "";
    /// <summary>
    /// Which side panel Refresh opens: _creating wins and shows an empty form; otherwise _selected
    /// opens its editor only if that id still exists and is not hidden.
    /// </summary>
    string _selected;
    bool _creating;
    /// <summary>
    /// Kept so the next Refresh can read the scroll position before rebuilding and restore it.
    /// </summary>
    ScrollViewer _scroll;
    public FrameworkElement View { get; }

    public MathChannelsPage(MainWindow w, Palette p)
    {
        _w = w; _p = p; _groups = new GroupedChannels(p);
        _searchBox = new TextBox { PlaceholderText = "Buscar canal ou fórmula…", Width = 200, Height = 30, MinHeight = 30, Padding = new Thickness(8, 5, 8, 0) };
        // Every keystroke rebuilds the page with the new filter.
        _searchBox.TextChanged += (_, _) => { _search = _searchBox.Text; Refresh(); };
        var import = Ui.HeaderButton(p, "\uE8B5", "Importar…", () => Ui.Forget(Import()), false, "Arquivo .ajmc exportado dos canais matemáticos do Race Studio 3");
        var newButton = Ui.HeaderButton(p, "\uE710", "Novo canal", New, true, "Novo canal (Ctrl+N)");
        newButton.KeyboardAccelerators.Add(new KeyboardAccelerator { Key = VirtualKey.N, Modifiers = VirtualKeyModifiers.Control });
        var title = Ui.FittingTitle("Canais Matemáticos");

        var head = new Grid { Padding = new Thickness(24, 20, 24, 16), ColumnSpacing = 12 };
        Ui.Col(head, Ui.Star(1), Ui.Auto, Ui.Auto, Ui.Auto);
        // Below 760 px of header width the search box shrinks from 200 to 140.
        head.SizeChanged += (_, e) => _searchBox.Width = e.NewSize.Width < 760 ? 140 : 200;
        Ui.Add(head,
            Ui.At(title, 0, 0, 1), Ui.At(_searchBox, 0, 1, 1), Ui.At(import, 0, 2, 1), Ui.At(newButton, 0, 3, 1));

        var root = new Grid();
        Ui.Row(root, Ui.Auto, Ui.Auto, Ui.Star(1));
        // Row 1 holds the padded divider; row 2 is _body, which Refresh empties and refills.
        Ui.Add(root, Ui.At(head, 0, 0, 1), Ui.At(Ui.Pad(Ui.Line(p), 24, 0, 24, 0), 1), Ui.At(_body, 2));
        View = root;
    }

    /// <summary>
    /// Clears any selection so the next Refresh opens the empty form instead of an editor.
    /// </summary>
    void New()
    {
        (_selected, _creating) = (null, true);
        Refresh();
    }

    public void Refresh()
    {
        // May start a background read; when it finishes, it calls Refresh again with the loaded
        // sessions.
        LoadSessions();
        var hidden = Db.HiddenChannels;
        var custom = Db.MathChannels.ToList();
        var model = AnalysisModel.ChannelsIn(_sessions, true, custom);
        // Hidden channels leave the visible list but stay in model so the "Excluídos" section can
        // offer them back.
        var all = model.Where(c => !hidden.Contains(c.Id)).ToList();
        var infos = new Dictionary<string, ChannelInfo>();
        // TryAdd keeps the first entry when two channels share an id.
        foreach (var c in model) infos.TryAdd(c.Id, new ChannelInfo(c, custom));
        var terms = _search.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // A channel is shown only if every space-separated term matches its name plus text, e.g.
        // "gps speed" needs both words; an empty search gives no terms, so every channel passes.
        var shown = all.Where(c => terms.All(t => ChannelFacts.Has($"{c.Name} {infos[c.Id].Text}", t))).Select(c => c.Id).ToHashSet();
        // Drops marks for channels that vanished or were hidden since the last build.
        _marked.IntersectWith(all.Select(c => c.Id));
        // Read before _body is cleared, while the old viewer still holds its position.
        var offset = _scroll?.VerticalOffset ?? 0;
        _body.Children.Clear();

        var body = new Grid { ColumnSpacing = 16, Margin = new Thickness(24, 16, 24, 16) };
        Ui.Col(body, Ui.Star(1), Ui.Auto);
        var toolbar = new Grid { ColumnSpacing = 10 };
        Ui.Col(toolbar, Ui.Auto, Ui.Star(1), Ui.Auto, Ui.Auto);
        var hint = Ui.T("Arraste para organizar.", 12, null, _p.Secondary);
        hint.VerticalAlignment = VerticalAlignment.Center;
        hint.TextTrimming = TextTrimming.CharacterEllipsis;
        Ui.Add(toolbar,
            Ui.At(Ui.T($"{shown.Count} {(shown.Count == 1 ? "canal" : "canais")}", 18, FontWeights.Bold)),
            Ui.At(hint, 0, 1));
        // The bulk delete link appears only while something is marked, and its label counts the
        // marks.
        if (_marked.Count > 0)
        {
            var deleteMarked = Ui.Plain(Ui.T(_marked.Count == 1 ? "Excluir canal" : $"Excluir {_marked.Count} canais", 12, null, _p.Red),
                () => Ui.Forget(Delete([.. _marked], infos)));
            deleteMarked.VerticalAlignment = VerticalAlignment.Center;
            Ui.Add(toolbar, Ui.At(deleteMarked, 0, 2));
        }
        var newGroup = Ui.HeaderButton(_p, "\uE710", "Categoria", () =>
        {
            var groups = new ChannelGroups(Ajustes.Text("analiseCategorias", ""));
            // The new category id goes into rename mode so the group builder shows it ready for a
            // name.
            _groups.Renaming = groups.Add();
            Ajustes.Set("analiseCategorias", groups.Raw);
            _scroll?.ChangeView(null, 0, null, true);
            // Clearing the text raises TextChanged, which already refreshes, so the else branch
            // avoids a second rebuild.
            if (_searchBox.Text.Length > 0) _searchBox.Text = "";
            else Refresh();
        }, false, "Criar uma categoria; depois arraste os canais para ela");
        Ui.Add(toolbar, Ui.At(newGroup, 0, 3));

        var grid = Ui.V(2);
        grid.Padding = new Thickness(12, 0, 12, 12);
        if (shown.Count == 0) grid.Children.Add(Ui.Pad(Ui.T("Nada encontrado.", 13, null, _p.Secondary), 0, 12, 0, 0));
        // The group builder gets the full and the filtered lists, a row factory and Refresh to
        // call after a drag.
        _groups.Build(grid, all, shown, _search.Length > 0, true,
            c => Row(infos[c.Id], infos), Refresh);
        // Restorable hidden channels are listed only when no search is active.
        if (_search.Length == 0) Deleted(grid, model.Where(c => hidden.Contains(c.Id)).ToList());
        _scroll = new ScrollViewer { Content = grid, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        // A local copy ties the handler to this viewer, since _scroll is replaced on the next
        // Refresh.
        var restore = _scroll;
        restore.Loaded += (_, _) => restore.ChangeView(null, offset, null, true);

        var side = new Grid { RowSpacing = 10 };
        Ui.Row(side, Ui.Auto, Ui.Auto, Ui.Star(1));
        Ui.Add(side, Ui.At(toolbar));
        if (_message is { } message)
            Ui.Add(side, Ui.At(Ui.T(message, 12, null, _p.Secondary, true), 1));
        Ui.Add(side, Ui.At(Ui.Card(_p, _scroll), 2));
        Ui.Add(body, Ui.At(side));

        // Abre-se ao criar, editar ou escolher um canal; fica fechada enquanto navega.
        if (_creating) Ui.Add(body, Ui.At(Panel(null, all, infos), 0, 1));
        else if (_selected is { } picked && infos.TryGetValue(picked, out var opened) && !hidden.Contains(picked))
            Ui.Add(body, Ui.At(Panel(opened, all, infos), 0, 1));
        _body.Children.Add(body);
    }

    /// <summary>
    /// The ordered path list acts as the cache key for sessions.
    /// </summary>
    void LoadSessions()
    {
        // Takes the first existing entry for each device, in Store order.
        var latest = S.Entries.Where(e => e.FileExists).GroupBy(e => e.DeviceId).Select(g => g.First().FilePath).ToList();
        var key = string.Join("\n", latest);
        // Same files as last time: nothing to read, which also stops the Refresh this method
        // triggers from looping.
        if (key == _loaded) return;
        _loaded = key;
        _ = Task.Run(() => latest.Select(path =>
        {
            // A file that fails to read yields null, and OfType drops it, so one bad file does not
            // block the others.
            try { return XrkReader.Read(path); } catch (Exception) { return null; }
        }).OfType<XrkSession>().ToList()).ContinueWith(t =>
        {
            // Results are applied on the UI thread, and only if no newer file set was requested
            // meanwhile.
            if (t.IsCompletedSuccessfully)
                _w.DispatcherQueue.TryEnqueue(() =>
                {
                    if (_loaded == key)
                    {
                        _sessions = t.Result;
                        Refresh();
                    }
                });
        });
    }

    FrameworkElement Row(ChannelInfo c, Dictionary<string, ChannelInfo> infos)
    {
        // open is false while creating, so no row is highlighted next to the empty form.
        var marked = _marked.Contains(c.Id);
        var open = !_creating && _selected == c.Id;
        var row = new Grid
        {
            Padding = new Thickness(8, 5, 8, 5), ColumnSpacing = 10, CornerRadius = new CornerRadius(4),
            Background = open ? _p.SelectedRow : Palette.Clear
        };
        Ui.Col(row, Ui.Px(18), Ui.Star(1), Ui.Auto);

        // Só o marcador tem alvo: o resto da linha seleciona o canal.
        var mark = Ui.Plain(Ui.I(marked ? "\uE73A" : "\uE739", 15, marked ? Palette.Orange : _p.GrayBrush),
            () => { if (!_marked.Remove(c.Id)) _marked.Add(c.Id); Refresh(); }, "Marcar para excluir");
        mark.VerticalAlignment = VerticalAlignment.Center;
        // Only computed channels can be marked; for others the marker is invisible and ignores
        // taps but still holds its column.
        if (!c.Computed) { mark.Opacity = 0; mark.IsHitTestVisible = false; }
        Ui.Add(row, Ui.At(mark));

        var text = Ui.H(6, Ui.T(c.Name, 13, FontWeights.SemiBold));
        if (c.Tag is { } tag)
            text.Children.Add(new Border
            {
                Child = Ui.T(tag, 10, null, Palette.Orange), Padding = new Thickness(4, 1, 4, 1), CornerRadius = new CornerRadius(3),
                BorderBrush = new SolidColorBrush(Palette.WithAlpha(Palette.OrangeColor, 0.5)), BorderThickness = new Thickness(1), VerticalAlignment = VerticalAlignment.Center
            });
        // Each formula is checked while the row is built; the error text goes into the warning
        // icon's tooltip.
        if (c.Formula is { } f && MathEngine.Check(f) is { } trouble)
        {
            var icon = Ui.I("\uE7BA", 11, _p.Red);
            icon.VerticalAlignment = VerticalAlignment.Center;
            ToolTipService.SetToolTip(icon, trouble);
            text.Children.Add(icon);
        }
        var formula = Ui.T(c.Text, 11, null, _p.Secondary);
        formula.TextTrimming = TextTrimming.CharacterEllipsis;
        if (c.Formula != null) formula.FontFamily = Ui.Mono;
        Ui.Add(row, Ui.At(Ui.V(2, text, formula)));

        var unit = Ui.T(c.Unit, 12, null, _p.Secondary);
        unit.VerticalAlignment = VerticalAlignment.Center;
        Ui.Add(row, Ui.At(unit, 0, 2));

        row.Tapped += (_, e) =>
        {
            // Taps on buttons inside the row are ignored; tapping the open row closes its panel.
            if (GroupedChannels.InsideButton(e.OriginalSource as DependencyObject, row)) return;
            (_creating, _selected) = (false, open ? null : c.Id);
            Refresh();
        };
        return row;
    }

    /// <summary>
    /// Adds a "Excluídos" section with a restore link per hidden channel; with an empty list
    /// nothing is added.
    /// </summary>
    void Deleted(Panel into, List<AnalysisModel.Channel> list)
    {
        if (list.Count == 0) return;
        into.Children.Add(Ui.Pad(Ui.T("Excluídos", 13, FontWeights.SemiBold, _p.Secondary), 0, 16, 0, 0));
        foreach (var c in list)
        {
            var line = new Grid { Padding = new Thickness(8, 4, 8, 4) };
            Ui.Col(line, Ui.Star(1), Ui.Auto);
            Ui.Add(line, Ui.At(Ui.T(c.Name, 13, null, _p.Secondary)));
            var id = c.Id;
            Ui.Add(line, Ui.At(Ui.Plain(Ui.T("Restaurar", 12, null, Palette.Orange), () =>
                {
                    // Unhides the channel; the next Refresh lists it normally again.
                    Db.RestoreChannel(id);
                    Refresh();
                }), 0, 1));
            into.Children.Add(line);
        }
    }

    /// <summary>
    /// Asks first, then removes user-created channels by name and hides the others by id.
    /// </summary>
    async Task Delete(List<string> ids, Dictionary<string, ChannelInfo> infos)
    {
        var root = _w.Root; if (root == null) return;
        // Ids with no info entry are skipped; if none remain, no dialog appears.
        var picked = ids.Where(infos.ContainsKey).Select(id => infos[id]).ToList();
        if (picked.Count == 0) return;
        var title = picked.Count == 1 ? $"Excluir \"{picked[0].Name}\"?" : $"Excluir {picked.Count} canais?";
        var note = picked.Any(i => i.Own)
            ? "Os canais criados por você são apagados de vez. Os outros dá para restaurar no fim da lista."
            : "Some da Análise. Dá para restaurar no fim da lista.";
        if (await Ui.Ask(root, title, note, "Excluir", null, "Cancelar") != ContentDialogResult.Primary) return;
        // Excluído de fábrica é só escondido — senão reaparecia no próximo carregamento.
        var created = picked.Where(i => i.Own).Select(i => i.Name).ToList();
        if (created.Count > 0) Db.RemoveMathChannels(created);
        var hidden = picked.Where(i => !i.Own).Select(i => i.Id).ToList();
        if (hidden.Count > 0) Db.HideChannels(hidden);
        // Marks and selection are cleared because the deleted ids may be among them.
        _marked.Clear();
        _selected = null;
        Db.Reload();
        Refresh();
    }

    FrameworkElement Panel(ChannelInfo info, List<AnalysisModel.Channel> all, Dictionary<string, ChannelInfo> infos)
    {
        // A new channel, or any channel with a formula, gets unit, frequency and formula fields;
        // others show their text read-only.
        var editable = info == null || info.Formula != null;
        // Only new or user-created channels get a name field and the duplicate-name check.
        var renamable = info == null || info.Own;
        var groups = new ChannelGroups(Ajustes.Text("analiseCategorias", ""));
        // "none" is the category id used for a new channel and compared against on save.
        var before = info == null ? "none" : groups.GroupOf(info.Id, all);
        var name = new TextBox { Text = info?.Name ?? "", PlaceholderText = "Ex.: Brake Distance" };
        var clash = Ui.T("Já existe um canal com esse nome.", 11, null, _p.Red);
        var category = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch };
        foreach (var g in groups.List)
            category.Items.Add(new ComboBoxItem { Content = g.Name, Tag = g.Id });
        // FindIndex gives -1 when the category is not listed, and Math.Max falls back to the first
        // entry.
        category.SelectedIndex = Math.Max(0, groups.List.ToList().FindIndex(x => x.Id == before));
        var unit = new TextBox { Text = info?.Unit ?? "", PlaceholderText = "Ex.: s, m, g" };
        // The override's frequency comes first, then the catalog's, then 10 Hz.
        var frequency = info?.Math?.Frequency ?? info?.Factory?.Frequency ?? 10;
        var freq = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch };
        // The current frequency joins the standard list and Distinct removes it if it is already
        // there, e.g. 15 becomes an extra item between 10 and 20.
        foreach (var p in new[] { 2.0, 5, 10, 20, 25, 50, 100, frequency }.Distinct().OrderBy(x => x))
            freq.Items.Add(new ComboBoxItem { Content = $"{p:0} Hz", Tag = p });
        // Always finds a match, because the current frequency was added to the list above.
        freq.SelectedIndex = freq.Items.Cast<ComboBoxItem>().ToList().FindIndex(x => (double)x.Tag == frequency);
        var formula = new TextBox { Text = info?.Formula ?? "", AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 110, FontFamily = Ui.Mono, FontSize = 12 };
        var check = Ui.T("", 11, null, _p.Secondary, true);
        var save = new Button { Content = "Salvar", Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["AccentButtonStyle"] };
        save.KeyboardAccelerators.Add(new KeyboardAccelerator { Key = VirtualKey.S, Modifiers = VirtualKeyModifiers.Control });
        void Recheck()
        {
            // References are listed only for a formula that passes the check.
            var trouble = formula.Text.Trim().Length == 0 ? "Escreva a fórmula" : MathEngine.Check(formula.Text);
            var refs = trouble == null ? MathEngine.References(formula.Text) : null;
            check.Text = trouble != null ? "⚠ " + trouble : refs is { Length: > 0 } ? "Usa: " + string.Join(", ", refs) : "";
            check.Foreground = trouble == null ? _p.Secondary : _p.Red;
            var typed = name.Text.Trim();
            // A name clashes when another channel has it, ignoring case, or the catalog knows it;
            // the channel being edited is excluded from the first test.
            var duplicate = renamable && (all.Any(c => c.Id != info?.Id && string.Equals(c.Name, typed, StringComparison.OrdinalIgnoreCase))
                || ChannelCatalog.ChannelNamed(typed) != null);
            clash.Visibility = duplicate ? Visibility.Visible : Visibility.Collapsed;
            // Read-only channels can always save, since only their category can change.
            save.IsEnabled = !editable || (typed.Length > 0 && trouble == null && !duplicate);
        }
        name.TextChanged += (_, _) => Recheck();
        formula.TextChanged += (_, _) => Recheck();
        Recheck();
        save.Click += (_, _) =>
        {
            var id = info?.Id ?? "";
            // When the name field is hidden, the stored name is kept.
            var nameNow = renamable ? name.Text.Trim() : info.Name;
            var unitNow = unit.Text.Trim();
            var changed = false;
            if (editable)
            {
                var chosen = freq.SelectedItem as ComboBoxItem;
                // Falls back to 10 Hz if no frequency item is selected.
                var hz = chosen?.Tag is double d ? d : 10;
                var channel = new MathChannel(nameNow, formula.Text.Trim(), unitNow, hz, info?.Math?.Group ?? "", info?.Math?.Comment ?? "");
                // A catalog channel with no override is not saved when formula, unit and frequency
                // still equal its catalog values, so saving a category change creates no override.
                if (!(info is { Math: null } && channel.Formula == info.Formula && channel.Unit == info.Unit
                        && channel.Frequency == info.Factory?.Frequency))
                {
                    // The old override name goes along so a rename can replace the earlier entry.
                    Db.SaveMathChannel(channel, info?.Math?.Name);
                    changed = true;
                }
                // The id is recomputed from the saved channel, so a rename yields a new id.
                id = ChannelCatalog.IdOf(channel);
            }
            var current = new ChannelGroups(Ajustes.Text("analiseCategorias", ""));
            var raw = current.Raw;
            // After a rename, categories and the window's references follow the new id.
            if (info?.Id is { } previous && previous != id) { current.Replace(previous, id); _w.ReplaceChannel(previous, id); }
            var picked = category.SelectedItem as ComboBoxItem;
            var group = picked?.Tag as string ?? "none";
            // The move sees the channel list with the old entry swapped for the new id.
            if (group != before) current.Move(id, group, null, [.. all.Where(c => c.Id != info?.Id), new AnalysisModel.Channel(id, nameNow, unitNow)]);
            // The setting is written only when the category layout changed.
            if (current.Raw != raw) Ajustes.Set("analiseCategorias", current.Raw);
            (_creating, _selected) = (false, null);
            // The database is reloaded only if a channel definition was saved.
            if (changed) Db.Reload();
            Refresh();
        };
        Panel Body()
        {
            var panel = Ui.V(12);
            panel.Padding = new Thickness(16, 0, 16, 12);
            // A catalog note, when present, heads the form.
            if (info?.Factory?.Note is { Length: > 0 } comment) panel.Children.Add(Ui.T(comment, 12, null, _p.Secondary, true));
            if (renamable) panel.Children.Add(Field("Nome", Ui.V(4, name, clash)));
            panel.Children.Add(Field("Categoria", category));
            if (editable)
            {
                var unitFreq = new Grid { ColumnSpacing = 12 };
                Ui.Col(unitFreq, Ui.Star(1), Ui.Star(1));
                Ui.Add(unitFreq, Ui.At(Field("Unidade", unit)), Ui.At(Field("Frequência", freq), 0, 1));
                panel.Children.Add(unitFreq);
                panel.Children.Add(Field("Fórmula", Ui.V(4, formula, check)));
                panel.Children.Add(Ui.T("Sintaxe do Race Studio 3: canal entre aspas, unidade entre colchetes (\"GPS Speed\"[m/s]), LT/GT/EQ, AND/OR, IF, DERIV, INTEG, LAP_INTEG, MEDIAN_FILT, ROLL_AVG… \"{água}\" e \"{escape}\" são as temperaturas do arquivo, com qualquer nome.", 11, null, _p.Secondary, true));
            }
            else if (info is { } c)
                panel.Children.Add(Field("Fórmula", Ui.T(c.Text, 13, null, null, true)));
            return panel;
        }

        var header = new Grid { Padding = new Thickness(16) };
        Ui.Col(header, Ui.Star(1), Ui.Auto);
        var title = Ui.T(info?.Name ?? "Novo canal", 18, FontWeights.Bold);
        title.TextTrimming = TextTrimming.CharacterEllipsis;
        // Closing clears both selection and creation mode.
        Ui.Add(header, Ui.At(title), Ui.At(Ui.Plain(Ui.I("\uE711", 12, _p.Secondary),
            () => { (_selected, _creating) = (null, false); Refresh(); }, "Fechar"), 0, 1));

        var footer = new Grid { Padding = new Thickness(12), ColumnSpacing = 10 };
        Ui.Col(footer, Ui.Auto, Ui.Auto, Ui.Star(1), Ui.Auto);
        // Delete appears only for computed channels; for others the footer shows just Save.
        if (info is { Computed: true })
        {
            Ui.Add(footer, Ui.At(Ui.Plain(Ui.I("\uE74D", 14, _p.Red), () => Ui.Forget(Delete([info.Id], infos)), "Excluir canal")));
            // For an override of a channel that is not user-created, removing it by name brings
            // back the catalog formula.
            if (info.Math is { } ajmc && !info.Own)
            {
                var restore = new Button { Content = "Restaurar original" };
                ToolTipService.SetToolTip(restore, "Volta à fórmula de fábrica");
                restore.Click += (_, _) =>
                {
                    Db.RemoveMathChannels([info.Name]);
                    _selected = null;
                    Db.Reload();
                    Refresh();
                };
                Ui.Add(footer, Ui.At(restore, 0, 1));
            }
        }
        Ui.Add(footer, Ui.At(save, 0, 3));

        // Fixed 340 px width; the body scrolls between the fixed header and footer.
        var panelGrid = new Grid { Width = 340 };
        Ui.Row(panelGrid, Ui.Auto, Ui.Star(1), Ui.Auto, Ui.Auto);
        Ui.Add(panelGrid, Ui.At(header), Ui.At(new ScrollViewer { Content = Body() }, 1), Ui.At(Ui.Line(_p), 2), Ui.At(footer, 3));
        return Ui.Card(_p, panelGrid);
    }

    /// <summary>
    /// Stacks a small caption above a form control.
    /// </summary>
    FrameworkElement Field(string title, UIElement content)
    {
        return Ui.V(4,
            Ui.T(title, 12, null, _p.Secondary),
            content
        );
    }

    async Task Import()
    {
        var picker = new FileOpenPicker();
        // A desktop app must give the picker its window handle before it opens.
        InitializeWithWindow.Initialize(picker, _w.Hwnd);
        picker.FileTypeFilter.Add(".ajmc");
        picker.FileTypeFilter.Add(".json");
        var file = await picker.PickSingleFileAsync();
        // A cancelled picker returns null and leaves the page as it was.
        if (file == null) return;
        try
        {
            var channels = MathEngine.ImportAjmc(await File.ReadAllBytesAsync(file.Path));
            // The database reports how many channels were added; that count drives the singular or
            // plural message.
            var added = Db.ImportMathChannels(channels);
            _message = $"{added} {(added == 1 ? "canal importado" : "canais importados")} de {file.Name}.";
            Db.Reload();
        }
        catch (Exception ex) when (ex is System.IO.IOException or
                System.Text.Json.JsonException or VelroTec.Core.Nucleo.NucleoException or InvalidOperationException)
        { _message = $"Não foi possível ler {file.Name}: não parece um .ajmc do Race Studio 3."; }
        // Runs in both outcomes so the new message appears.
        Refresh();
    }
}
