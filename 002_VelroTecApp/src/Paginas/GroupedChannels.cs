/*
 * Builds the analysis drill-down lists with channels grouped under user-defined categories, and
 * wires rename, reorder, move and drag-and-drop onto them. Each change goes through Edit: it reads
 * the "analiseCategorias" setting into a fresh ChannelGroups, changes it, writes it back and calls
 * the caller's callback, which is expected to rebuild the lists. Renaming and the static _dragItem
 * are the only state kept between rebuilds. Build and GroupBar read that state to show the rename
 * box and to match drag sources with drop targets.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using VelroTec.App.Infra;
using VelroTec.Core.Analise;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Windows.ApplicationModel.DataTransfer;

namespace VelroTec.App.Paginas;

// As listas drill-down da análise com os canais agrupados por categorias do próprio
// usuário (em ajuste único) – renomear, mover e arrastar.
internal sealed class GroupedChannels
{
    private readonly Palette _p;

    public GroupedChannels(Palette p) => _p = p;

    // Diz se o elemento está dentro de um botão, subindo a árvore visual até `stop`.
    public static bool InsideButton(DependencyObject o, FrameworkElement stop)
    {
        // The walk stops before testing `stop` itself, so a button that is `stop` or sits above it
        // does not count.
        for (; o != null && o != stop; o = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetParent(o))
            if (o is ButtonBase) return true;
        return false;
    }

    // Arraste do canal/categoria transportado por DataPackage text/plain. O estado
    // estático casa origem e alvo.
    private static string? _dragItem;

    // Renomeação inline destas listas (ids de categoria).
    public string? Renaming { get; set; }

    public void Build(Panel into, List<AnalysisModel.Channel> all, HashSet<string> shown,
        bool searching, bool large, Func<AnalysisModel.Channel, FrameworkElement> row, Action changed)
    {
        var groups = new ChannelGroups(Ajustes.Text("analiseCategorias", ""));
        foreach (var g in groups.List)
        {
            var inGroup = groups.ChannelsOf(g.Id, all);
            var visible = inGroup.Where(c => shown.Contains(c.Id)).ToList();
            // categorias vazias aparecem fora da busca, exceto a "Sem categoria"
            if (visible.Count == 0 && (inGroup.Count != 0 || searching || g.Id == "none")) continue;

            into.Children.Add(GroupHeader(g, groups, all, large, changed));
            foreach (var c in visible)
            {
                var el = row(c);
                var cid = c.Id;
                Draggable(el, "canal:" + cid);
                var move = new MenuFlyoutSubItem { Text = "Mover para" };
                foreach (var tg in groups.List)
                {
                    var tid = tg.Id;
                    move.Items.Add(Ui.Item(tg.Name, () => Edit(x => x.Move(cid, tid, null, all), changed),
                        tg.Id != g.Id));
                }
                el.ContextFlyout = Ui.Menu(move);
                var gid = g.Id;
                // DropTarget only attaches to Panel elements, so the row becomes a target only if
                // `row` returns a Panel.
                DropTarget(el, item => Dropped(item, gid, cid, all, changed));
                into.Children.Add(el);
            }
        }
    }

    // Cabeçalho da categoria: nome em negrito (e a pergunta, nas listas grandes) e o
    // menu de gestão – renomear, mover, nova e apagar – no próprio título.
    private FrameworkElement GroupHeader(ChannelGroup g, ChannelGroups groups,
        List<AnalysisModel.Channel> all, bool large, Action changed)
    {
        var size = large ? 13 : 11;
        var margin = new Thickness(0, large ? 12 : 8, 0, large ? 2 : 0);
        if (Renaming == g.Id)
        {
            var box = new TextBox { Text = g.Name, PlaceholderText = "Nome da categoria", FontSize = size, Margin = margin };
            // The guard makes later calls no-ops. A LostFocus after Enter or Escape, for example,
            // cannot save a second time or turn a cancel into a save.
            var done = false;
            Action<bool> end = save =>
            {
                if (done) return;
                done = true;
                // Cleared before saving so the rebuild that Edit or changed triggers draws the
                // normal header again.
                Renaming = null;
                if (save) Edit(x => x.Rename(g.Id, box.Text), changed);
                else changed();
            };
            box.Loaded += (_, _) => { box.Focus(FocusState.Programmatic); box.SelectAll(); };
            box.KeyDown += (_, e) =>
            {
                if (e.Key == Windows.System.VirtualKey.Enter) { e.Handled = true; end(true); }
                else if (e.Key == Windows.System.VirtualKey.Escape) { e.Handled = true; end(false); }
            };
            box.LostFocus += (_, _) => end(true);
            return box;
        }

        var panel = Ui.H(6, Ui.T(g.Name, size, FontWeights.SemiBold, large ? null : _p.Secondary));
        if (large)
        {
            var q = g.Question;
            if (q != null) panel.Children.Add(Ui.T(q, 11, null, _p.Secondary));
        }
        foreach (var tb in panel.Children.OfType<TextBlock>())
        {
            tb.VerticalAlignment = VerticalAlignment.Center;
            tb.TextTrimming = TextTrimming.CharacterEllipsis;
        }

        var header = new Grid
        {
            Background = Palette.Clear, Margin = margin, CornerRadius = new CornerRadius(4),
            MinHeight = large ? 22 : 18
        };
        header.Children.Add(panel);
        Ui.Tip(header, "Arraste para mudar de lugar; duplo clique para renomear");
        header.DoubleTapped += (_, _) => { Renaming = g.Id; changed(); };

        // The index comes from the snapshot taken at build time. The neighbour ids below come from
        // that snapshot too, while Edit reloads the setting.
        var i = groups.List.ToList().FindIndex(x => x.Id == g.Id);
        var menu = Ui.Menu(
            Ui.Item("Renomear…", () => { Renaming = g.Id; changed(); }, true),
            Ui.Item("Mover para cima", () => Edit(x => x.MoveGroup(g.Id, groups.List[i - 1].Id), changed),
                i > 0),
            Ui.Item("Mover para baixo", () => Edit(x => x.MoveGroup(g.Id, groups.List[i + 1].Id), changed),
                i + 1 < groups.List.Count),
            new MenuFlyoutSeparator(),
            Ui.Item("Nova categoria", () => Edit(x => Renaming = x.Add(), changed), true));
        if (g.Id != "none")
            menu.Items.Add(Ui.Item("Apagar categoria", () => Edit(x => x.Remove(g.Id, all), changed), true));
        header.ContextFlyout = menu;
        Draggable(header, "categoria:" + g.Id);
        DropTarget(header, item => Dropped(item, g.Id, null, all, changed));
        return header;
    }

    // Cria uma categoria vazia no topo, já em renomeação, e a devolve.
    public ChannelGroup NewGroup()
    {
        var groups = new ChannelGroups(Ajustes.Text("analiseCategorias", ""));
        Renaming = groups.Add();
        // Saved before returning, so a rebuild finds the new id in the setting and shows its
        // rename box.
        Ajustes.Set("analiseCategorias", groups.Raw);
        return groups.List[0];
    }

    // A barra de uma categoria no seletor de canais: o título, e solto ali um canal arrastado destas
    // listas passa para a categoria desse nome (no fim dela).
    public FrameworkElement GroupBar(string categoryTitle, Action rerender)
    {
        // The category being renamed (a new one) shows the rename box of the sidebar's header.
        var groups = new ChannelGroups(Ajustes.Text("analiseCategorias", ""));
        // Matched by name, ignoring case, because the bar only knows the category title.
        if (groups.List.FirstOrDefault(g => g.Id == Renaming) is { } named
            && string.Equals(named.Name, categoryTitle, StringComparison.CurrentCultureIgnoreCase))
            return GroupHeader(named, groups, [], false, rerender);
        var bar = new Grid { Background = Palette.Clear, Margin = new Thickness(0, 8, 0, 0), MinHeight = 18, CornerRadius = new CornerRadius(4) };
        var title = Ui.T(categoryTitle, 11, FontWeights.SemiBold, _p.Secondary);
        title.CharacterSpacing = 60;
        bar.Children.Add(title);
        DropTarget(bar, item =>
        {
            if (!item.StartsWith("canal:")) return false;
            Edit(x =>
            {
                // If no category has this name, nothing changes, yet the setting is still saved,
                // the list is rerendered and the drop counts as handled.
                if (x.List.FirstOrDefault(g => string.Equals(g.Name, categoryTitle, StringComparison.CurrentCultureIgnoreCase)) is not { } to) return;
                // `item[6..]` drops the six characters of "canal:", e.g. "canal:abc" gives "abc".
                // Removing it from every category first keeps a channel in only one.
                foreach (var g in x.List) g.Channels.Remove(item[6..]);
                to.Channels.Add(item[6..]);
            }, rerender);
            return true;
        });
        return bar;
    }

    private static void Edit(Action<ChannelGroups> change, Action changed)
    {
        // Each edit reloads the setting, so changes built on an older ChannelGroups instance are
        // never written back.
        var g = new ChannelGroups(Ajustes.Text("analiseCategorias", ""));
        change(g);
        Ajustes.Set("analiseCategorias", g.Raw);
        changed();
    }

    /// <summary>
    /// `channel` is the row the item was dropped on, or null when it landed on a category header.
    /// </summary>
    private static bool Dropped(string item, string group, string? channel,
        List<AnalysisModel.Channel> all, Action changed)
    {
        if (item.StartsWith("canal:"))
        {
            // For "canal:x" dropped on a header of category g, Move gets ("x", g, null).
            Edit(g => g.Move(item[6..], group, channel, all), changed);
            return true;
        }
        if (item.StartsWith("categoria:"))
        {
            // Ten characters strip "categoria:", so "categoria:abc" moves category "abc" to the
            // target's position.
            Edit(g => g.MoveGroup(item[10..], group), changed);
            return true;
        }
        return false;
    }

    private static void Draggable(UIElement e, string item)
    {
        e.CanDrag = true;
        // The text is also set on the DataPackage, but drops in this class read only _dragItem.
        e.DragStarting += (_, a) => { _dragItem = item; a.Data.SetText(item); a.Data.RequestedOperation = DataPackageOperation.Move; };
        // Clears the source when the drag ends without a drop on one of these targets.
        e.DropCompleted += (_, _) => _dragItem = null;
    }

    // O alvo fica com fundo transparente; durante o arrasto ele brilha.
    private static void DropTarget(FrameworkElement e, Func<string, bool> action)
    {
        if (e is not Panel panel) return;
        // One brush per target, reused on every DragOver.
        var highlight = new SolidColorBrush(Palette.WithAlpha(Palette.OrangeColor, 0.18));
        e.AllowDrop = true;
        e.DragOver += (_, a) =>
        {
            if (_dragItem == null) return;
            a.AcceptedOperation = DataPackageOperation.Move;
            a.DragUIOverride.IsCaptionVisible = false;
            panel.Background = highlight;
        };
        e.DragLeave += (_, _) => panel.Background = Palette.Clear;
        e.Drop += (_, _) =>
        {
            panel.Background = Palette.Clear;
            var item = _dragItem;
            // Cleared before running the action, which rebuilds the lists, so a stale value cannot
            // feed a later drop. The action's result is ignored.
            _dragItem = null;
            if (item != null) action(item);
        };
    }
}
