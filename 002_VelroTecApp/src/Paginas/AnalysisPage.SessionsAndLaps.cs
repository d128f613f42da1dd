/*
 * Builds the session and lap panels of the analysis page from the state in M and S. Section wraps
 * any panel in a header that collapses it, keeping the collapsed keys in a shared comma-separated
 * setting and redrawing the page on each click. Sessions lists one card per open session plus a
 * picker to add a session, and Laps lists every lap of every session through LapRow. Clicks go
 * straight to M (toggle, reference, colour, remove) or to S.OpenAnalysis; nothing here stores
 * state of its own.
 */
using System; using System.Linq; using VelroTec.App.Infra; using VelroTec.App.Mapa; using VelroTec.Core.Analise; using VelroTec.Core.Database; using VelroTec.Core.Telemetria; using Microsoft.UI; using Microsoft.UI.Text; using Microsoft.UI.Xaml; using Microsoft.UI.Xaml.Automation; using Microsoft.UI.Xaml.Controls; using Microsoft.UI.Xaml.Controls.Primitives; using Microsoft.UI.Xaml.Media; using VelroTec.App.Dialogos;

namespace VelroTec.App.Paginas;

public sealed partial class AnalysisPage : IPage
{
    private FrameworkElement Section(string key, string title, FrameworkElement content, FrameworkElement? trailing = null)
    {
        // The setting holds the keys of every collapsed section, shared by all sections, so one
        // section's click rewrites the whole list.
        var closed = Ajustes.Text("analiseRecolhidas", "").Split(',', StringSplitOptions.RemoveEmptyEntries).ToHashSet();
        var off = closed.Contains(key);
        var head = Ui.H(6, Ui.I(off ? "\uE70D" : "\uE70D", 9, _p.Secondary), Ui.T(title, 11, FontWeights.SemiBold, _p.Secondary));
        head.Children.OfType<TextBlock>().First().CharacterSpacing = 60;
        // Remove returning false means the key was not collapsed, so the click adds it instead.
        // The set is saved sorted, then Redraw rebuilds the page so the new state takes effect.
        var b = Ui.Plain(head, () => { if (!closed.Remove(key)) closed.Add(key); Ajustes.Set("analiseRecolhidas", string.Join(",", closed.OrderBy(x => x))); Redraw(); }, off ? "Mostrar" : "Esconder");
        b.HorizontalContentAlignment = HorizontalAlignment.Left;
        var row = new Grid(); Ui.Col(row, Ui.Star(), Ui.Auto);
        Ui.Add(row, Ui.At(b, 0, 0));
        if (trailing != null) Ui.Add(row, Ui.At(trailing, 0, 1));
        var panel = Ui.V(8, row);
        // A collapsed section still shows its header row, so it can be reopened, but its content
        // is never attached.
        if (!off) panel.Children.Add(content);
        return panel;
    }

    private FrameworkElement Sessions()
    {
        var list = Ui.V(6); for (var i = 0; i < M.Sessions.Count; i++) list.Children.Add(SessionCard(i));
        if (S.AnalysisLoading) list.Children.Add(Ui.H(8, new ProgressRing { Width = 14, Height = 14, IsActive = true }, Ui.T("Lendo a sessão…", 12, null, _p.Secondary)));
        // With one session open the button offers a comparison, and with none it offers the first
        // session. From two sessions on, a session can only be changed through a card's swap
        // button.
        if (M.Sessions.Count < 2)
        {
            var go = Ui.Plain(new Border { Child = Ui.H(6, Ui.I("\uE710", 12, Palette.Orange), Ui.T(M.Sessions.Count == 0 ? "Escolher sessão" : "Comparar com outra sessão", 13, FontWeights.SemiBold, Palette.Orange)), Padding = new(10, 8, 10, 8), BorderBrush = _p.Line, BorderThickness = new(1), CornerRadius = new(4) }, () => { });
            // Index -1 tells Picker that the choice comes from this add button and not from a
            // session card.
            go.Flyout = Picker(-1); list.Children.Add(go);
        }
        return list;
    }

    private FrameworkElement SessionCard(int i)
    {
        var head = new Grid(); Ui.Col(head, Ui.Star(), Ui.Auto, Ui.Auto);
        // The date and time part always has text, so the filter only drops an empty track name and
        // its separator.
        var sub = string.Join(" · ", new[] { $"{M.Date(i)} · {M.Time(i)}", M.Track(i) }.Where(x => x.Length > 0));
        Ui.Add(head, Ui.At(Ui.V(2, Ui.T(M.Driver(i), 13, FontWeights.SemiBold), Ui.T(sub, 11, null, _p.Secondary)), 0, 0));
        var swap = Ui.Plain(new Border { Width = 22, Height = 22, Child = Ui.I("\uE8AB", 12, _p.Secondary) }, () => { }, "Trocar a sessão"); swap.Flyout = Picker(i);
        int idx = i; var close = Ui.Plain(new Border { Width = 22, Height = 22, Child = Ui.I("\uE711", 11, _p.Secondary) }, () => M.Remove(idx), "Fechar a sessão");
        Ui.Add(head, Ui.At(swap, 0, 1), Ui.At(close, 0, 2));
        var laps = Ui.V(6, head, Ui.Line(_p));
        // Only laps of this session that are in M.Selected are listed, in lap-number order.
        var selected = M.Selected.Where(k => k.S == i).OrderBy(k => k.N).ToList();
        if (selected.Count == 0) laps.Children.Add(Ui.T("Nenhuma volta em análise", 11, null, _p.Secondary));
        foreach (var k in selected)
        {
            var row = new Grid(); Ui.Col(row, Ui.Px(18), Ui.Auto, Ui.Star(), Ui.Auto);
            Ui.Add(row, Ui.At(new Border { Width = 10, Height = 3, CornerRadius = new(1), Background = Brush(M.ColorHex(k)), VerticalAlignment = VerticalAlignment.Center }, 0, 0));
            var name = Ui.H(8, Ui.T($"Volta {k.N}", 12, FontWeights.SemiBold));
            if (k == M.Reference) name.Children.Add(Badge("REF", Palette.Orange));
            Ui.Add(row, Ui.At(name, 0, 1));
            // The time column stays empty when M.Lap finds no lap for the key.
            if (M.Lap(k) is { } l) Ui.Add(row, Ui.At(Ui.Num(Ui.T(Fmt.Lap(l.Duration), 12)), 0, 3));
            laps.Children.Add(row);
        }
        var card = Ui.Card(_p, laps, 0); card.Padding = new(10, 8, 10, 8);
        return card;
    }

    private Flyout Picker(int i)
    {
        // Sessions whose files are gone are not offered, and the ids of open sessions are passed
        // as a set beside the list.
        return SessionPicker.Make(_p, () => S.AnalysisEntries.Where(e => e.FileExists).ToList(), () => M.Sessions.Select(x => x.Entry?.Id).OfType<string>().ToHashSet(),
            entry => { if (i == 0 || (i == -1 && M.Sessions.Count == 0)) S.OpenAnalysis(entry, false); else S.OpenAnalysis(entry, true); }, FlyoutPlacementMode.Right);
    }

    private FrameworkElement Laps()
    {
        var list = Ui.V(2);
        for (var i = 0; i < M.Sessions.Count; i++)
        {
            var data = M.Sessions[i].Data;
            // Session titles only appear when there are several sessions, and every title but the
            // first gets 8 px above it to separate the groups.
            if (M.Sessions.Count > 1) list.Children.Add(Ui.Pad(Ui.T(M.Title(i), 11, FontWeights.SemiBold, _p.Secondary), 0, i > 0 ? 8 : 0, 0, 0));
            // When a session has no best lap, best is null and no row is marked best.
            int? best = data.BestLap?.Number;
            foreach (var lap in data.Laps) list.Children.Add(LapRow(new LapKey(i, lap.Number), lap, lap.Number == best));
        }
        return list;
    }

    private FrameworkElement LapRow(LapKey k, XrkLap lap, bool best)
    {
        bool on = M.Selected.Contains(k);
        var color = Brush(M.ColorHex(k));
        // A selected lap's row is tinted with its own colour at 12% opacity.
        var row = new Grid { Height = 26, CornerRadius = new(3), Background = on ? new SolidColorBrush(Palette.WithAlpha(ColorOf(M.ColorHex(k)), 0.12)) : Palette.Clear };
        Ui.Col(row, Ui.Px(26), Ui.Px(26), Ui.Star(), Ui.Auto, Ui.Auto);
        var toggle = Ui.Plain(new Border { Width = 26, Height = 26, Child = Ui.I(on ? "\uE73A" : "\uE739", 14, on ? color : _p.GrayBrush) }, () => M.Toggle(k));
        Ui.Add(row, Ui.At(toggle, 0, 0));
        // On an unselected lap the dot only selects the lap. Once selected, the button gets the
        // colour flyout below, so the same click opens the colour choice.
        var dot = Ui.Plain(new Border { Width = 26, Height = 26, Background = Palette.Clear, Child = new Border { Width = 10, Height = 3, CornerRadius = new(1), Background = on ? color : Palette.Clear } }, () => { if (!on) M.Toggle(k); }, on ? "Mudar a cor da volta" : null);
        AutomationProperties.SetName(dot, $"Cor da volta {lap.Number}");
        if (on) dot.Flyout = ColorPicker(k, lap.Number);
        Ui.Add(row, Ui.At(dot, 0, 1));

        var mid = Ui.H(8, Ui.T($"Volta {lap.Number}", 13, on ? FontWeights.SemiBold : FontWeights.Normal)); mid.VerticalAlignment = VerticalAlignment.Center;
        if (k == M.Reference) mid.Children.Add(Badge("REF", Palette.Orange));
        // Delta warnings only show for selected laps, red when the worst level is Bad and
        // orange for any other level that is not Ok.
        if (on) { var ck = M.Check(k); if (ck != null && ck.Worst != DeltaCheck.Level.Ok) { var w = Ui.I("\uE7BA", 11, ck.Worst == DeltaCheck.Level.Bad ? _p.Red : Palette.Orange); Ui.Tip(w, "O delta desta volta pode não estar certo.\n" + ck.Summary); mid.Children.Add(w); } }
        if (lap.Kind == LapKind.Out) mid.Children.Add(Badge("SAÍDA", _p.GrayBrush));
        if (lap.Kind == LapKind.In) mid.Children.Add(Badge("ENTRADA", _p.GrayBrush));
        // The tooltip points to the right-click menu set on the whole row further down.
        var pick = Ui.Plain(mid, () => M.Toggle(k), "Botão direito: usar como referência"); pick.HorizontalContentAlignment = HorizontalAlignment.Left;
        Ui.Add(row, Ui.At(Ui.Wide(pick), 0, 2));

        int n = M.Notes(k).Count;
        // The notes button is only added when the lap has notes, so column 3 stays empty
        // otherwise.
        if (n > 0)
        {
            var note = Ui.Plain(new Border { Width = 22, Height = 26, Child = Ui.I("\uE90A", 11, _p.Secondary) }, () => { }, n == 1 ? "1 anotação" : $"{n} anotações");
            note.Flyout = NotesList(k); Ui.Add(row, Ui.At(note, 0, 3));
        }
        // The best lap is always green and semibold. Other times use the normal text colour when
        // selected and the secondary colour otherwise.
        var t = Ui.Num(Ui.T(Fmt.Lap(lap.Duration), 13, best ? FontWeights.SemiBold : FontWeights.Normal, best ? _p.Green : (on ? _p.Text : _p.Secondary)));
        t.VerticalAlignment = VerticalAlignment.Center;
        Ui.Add(row, Ui.At(Ui.Plain(Ui.Pad(t, 8, 0, 6, 0), () => M.Toggle(k)), 0, 4));
        // The third argument is true only when the lap is not already the reference.
        row.ContextFlyout = Ui.Menu(Ui.Item("Usar como referência", () => M.SetReference(k), k != M.Reference));
        return row;
    }

    private Flyout ColorPicker(LapKey k, int number)
    {
        var f = new Flyout { Placement = FlyoutPlacementMode.Right };
        var choose = new Button { Content = "Outra cor…", FontSize = 12 };
        // "Automática" is only enabled while the lap has a custom colour. Setting null returns the
        // lap to the app's colour.
        var auto = new Button { Content = "Automática", FontSize = 12, IsEnabled = M.CustomColor(k) != null };
        Ui.Tip(auto, "Voltar à cor escolhida pelo app");
        auto.Click += (_, _) => { M.SetColor(k, null); f.Hide(); };
        // The session id is read when the flyout is built and passed to SetColor from the dialog's
        // callback.
        var session = M.SessionId(k);
        // The flyout is hidden before the dialog opens, so the two are not shown at once.
        choose.Click += (_, _) => { f.Hide(); Dialogs.PickColor(_w, M.ColorHex(k), $"Cor da volta {number}", hex => M.SetColor(k, hex, session)); };
        var foot = new Grid(); Ui.Col(foot, Ui.Star(), Ui.Auto); Ui.Add(foot, Ui.At(choose, 0, 0), Ui.At(auto, 0, 1));
        // The swatches fill columns of four, top to bottom; each one sets the lap's colour.
        var swatches = new Grid();
        Ui.Row(swatches, Ui.Auto, Ui.Auto, Ui.Auto, Ui.Auto);
        for (var i = 0; i < Dialogs.Swatches.Count; i++)
        {
            var hex = Dialogs.Swatches[i];
            if (i % 4 == 0) Ui.Col(swatches, Ui.Px(67));
            // A swatch click sets the colour without a session id, unlike the dialog path above.
            var sw = Ui.Plain(new Border { Height = 22, Margin = new(5, 3, 5, 3), CornerRadius = new(3), Background = Brush(hex) }, () => { M.SetColor(k, hex); f.Hide(); });
            // Swatch i goes to row i % 4 and column i / 4. With 10 swatches, swatch 9 lands in row
            // 1, column 2, and three columns are created at i = 0, 4 and 8.
            Ui.Add(swatches, Ui.At(sw, i % 4, i / 4));
        }
        f.Content = Ui.V(10, swatches, foot);
        // The footer matches the width of the swatch columns, 67 px each. For 10 swatches that is
        // 67 × ceil(2.5) = 201 px, so the buttons line up with the grid.
        f.Opening += (_, _) => foot.Width = 67.0 * Math.Ceiling(Dialogs.Swatches.Count / 4.0);
        return f;
    }
}
