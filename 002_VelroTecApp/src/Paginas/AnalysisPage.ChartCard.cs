/*
 * Builds the analysis board's detail view and the chart cards inside it. RenderDetail clears the
 * previous canvases and registries, then shows a loading, error, empty or board state depending on
 * S and M. ChartCard assembles one chart card from a header with a cursor readout, a sector ruler,
 * a scrolling stack of ChartView rows and an x axis, and registers each canvas and readout in the
 * page's shared lists. CursorMoved walks those same lists to repaint after pan, zoom or cursor
 * changes. NotesList, ChannelDropped and Zoomed send note, layout and range changes back to the
 * model.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Windows.Foundation;
using Microsoft.UI.Text;
using VelroTec.App.Infra;
using VelroTec.Core.Analise;
using VelroTec.Core.Database;
using VelroTec.Core.Telemetria;
using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.Text;
using Microsoft.Graphics.Canvas.UI.Xaml;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;

namespace VelroTec.App.Paginas;

/// Board de análise: cards de mapa e gráfico, um stage editável (pan/zoom/cursor/ruler).
public sealed partial class AnalysisPage : IPage
{
    /// Popover de anotações, anexado a um baloon: uma linha por anotação — texto, “Volta · canal”, “Ir até este
    /// ponto”, e uma lixeira depois do texto. Montado na hora do clique. O nome do canal é resolvido pelo id, com
    /// `GetValueOrDefault`.
    private Flyout NotesList(LapKey k)
    {
        var f = new Flyout { Placement = FlyoutPlacementMode.Right };
        // Grouping by Id and keeping the first name avoids the exception ToDictionary would throw
        // on duplicate ids. The map is built once, when the flyout is created, so a channel it
        // lacks is shown by its raw id.
        var names = M.Channels.GroupBy(c => c.Id).ToDictionary(x => x.Key, x => x.First().Name);
        // The rows are rebuilt on every opening, so notes added or deleted since the last opening
        // show up correctly.
        f.Opening += (_, _) =>
        {
            var sp = Ui.V(0);
            sp.Width = 260;
            var notes = M.Notes(k);
            for (int i = 0; i < notes.Count; i++)
            {
                var n = notes[i];
                var row = new Grid { Padding = new Thickness(0, 8, 0, 8), ColumnSpacing = 8 };
                Ui.Col(row, Ui.Star(1), Ui.Auto);
                var stack = Ui.V(3, Ui.T(n.Text, 12, wrap: true), Ui.Num(Ui.T($"{Fmt.Lap(M.LapTime(k, n))} · {names.GetValueOrDefault(n.Channel, n.Channel)}", 10, color: _p.Secondary)));
                // Clicking the text first hides the flyout, then turns on note display if it was
                // off, then asks the model to jump to the note in the current axis mode.
                var edit = Ui.Plain(stack, () => { f.Hide(); if (!NotesShown) Ajustes.Set(LapNoteShownKey, true); M.ShowNote(k, n, ByTime); }, "Ir até este ponto");
                edit.HorizontalContentAlignment = HorizontalAlignment.Left;
                Ui.Add(row, Ui.At(Ui.Wide(edit), 0, 0));
                Ui.Add(row, Ui.At(Ui.Plain(Ui.I("\uE74D", 11, _p.Secondary), () => { f.Hide(); M.DeleteNote(k, n); }, "Excluir anotação"), 0, 1));
                sp.Children.Add(row);
                // Separators go only between rows. With 3 notes, lines follow rows 0 and 1 but not
                // row 2.
                if (i < notes.Count - 1) sp.Children.Add(Ui.Line(_p, false));
            }
            f.Content = sp;
        };
        return f;
    }

    private static TextBlock Badge(string text, Brush color) => new()
    {
        Text = text, FontSize = 9, FontWeight = FontWeights.Bold, Foreground = color, VerticalAlignment = VerticalAlignment.Center, // mesma altura do ícone gráfico no topo de um card de gráfico
    };

    // --- layout de uma sessão: um cartão de mapa + N de gráfico --------------
    private void RenderDetail()
    {
        // Detaching and clearing first keeps CursorMoved from invalidating canvases of the
        // previous layout, and keeps the lists from growing on each render.
        foreach (var c in _canvases) c.RemoveFromVisualTree();
        _canvases.Clear(); _charts.Clear(); _rulers.Clear(); _cursorInfos.Clear(); _map = null;
        _board = null;
        RenderBar();

        // Loading and error replace the board only while no data is loaded. If M.Data exists, the
        // board is shown even while loading or after an error.
        if (S.AnalysisLoading && M.Data == null)
            _content.Child = Centered(Ui.V(10,
                new ProgressRing { IsActive = true, Width = 28, Height = 28 },
                Ui.T("Lendo a sessão…", 13, color: _p.Secondary)));
        else if (S.AnalysisError is { } error && M.Data == null)
            _content.Child = Ui.Message(_p, "\uE7BA", "Não foi possível abrir esta sessão", error);
        else if (M.Data != null)
            _content.Child = BoardView();
        else
        {
            // padrão ao entrar na aba: a sessão mais recente da Database
            var recent = S.AnalysisEntries.FirstOrDefault(e => e.FileExists);
            // The button stays null when no entry has an existing file, and the message then
            // appears without an action.
            Button open = null;
            if (recent != null)
            {
                open = new Button { Content = "Abrir a sessão mais recente", Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["AccentButtonStyle"] };
                open.Click += (_, _) => S.OpenAnalysis(recent);
            }
            _content.Child = Ui.Message(_p, "\uE9D2", "Escolha uma sessão",
                "Na barra lateral, ou com o botão direito numa sessão da Database.", open);
        }
        PruneOnboards();
    }

    /// Mensagens do board (abrindo, erro, vazio): um bloco do tamanho do texto posicionado no meio da área.
    private static StackPanel Centered(StackPanel s)
    {
        s.HorizontalAlignment = HorizontalAlignment.Center;
        s.VerticalAlignment = VerticalAlignment.Center;
        // Each child is centered too, so narrower items sit in the middle of the stack, which is
        // as wide as its widest child.
        foreach (var t in s.Children.OfType<FrameworkElement>()) t.HorizontalAlignment = HorizontalAlignment.Center;
        return s;
    }

    // --- componentes de UI ----------------------------------------------------
    private Border Box(params UIElement[] items) => Box(Ui.H(2, items));
    private Border Box(UIElement child) => new()
    {
        Child = child, Padding = new Thickness(3), CornerRadius = new CornerRadius(4),
        Background = _p.Card, BorderBrush = _p.Line, BorderThickness = new Thickness(1),
    };
    private Button Segment(UIElement content, bool on, Action click, string tip = null, bool orange = false)
    {
        // When on, the background is orange or the text color at 13% alpha. When off, it is clear.
        var b = Ui.Plain(new Border
        {
            Child = content, Height = 24, Padding = new Thickness(10, 0, 10, 0), CornerRadius = new CornerRadius(3),
            Background = on ? (orange ? Palette.Orange : new SolidColorBrush(Palette.WithAlpha(_p.TextColor, 0.13))) : Palette.Clear,
        }, click, tip);
        if (content is FrameworkElement f) f.VerticalAlignment = VerticalAlignment.Center;
        return b;
    }
    private static bool IsComparison(string id) => ComparisonIds.Contains(id);

    /// Um cartão de gráfico: selo + faixa do setor acima e as curvas embaixo, com um cursor de valor à direita do
    /// cabeçalho (qual curva aponta) e um outro à esquerda, alinhado à faixa do setor (qual setor aponta).
    private void ChartCard(AnalysisCard card, Grid g, Border frame)
    {
        // The orange marker appears only when there are at least two chart cards and this one
        // receives the sidebar channels. A lone chart card never gets it.
        bool orange = _layout.View.Cards.Count(c => c.Kind == CardKind.Chart) > 1 && _layout.ChartForSidebar?.Id == card.Id;
        var head = Ui.H(6, Ui.T("Gráfico", 12, FontWeights.SemiBold));
        if (orange)
        {
            // bolinha depois do nome: “recebe os canais marcados na barra lateral”
            var dot = new Border { Width = 6, Height = 6, CornerRadius = new CornerRadius(3), Background = Palette.Orange, VerticalAlignment = VerticalAlignment.Center };
            Ui.Tip(dot, "Recebe os canais marcados na barra lateral");
            head.Children.Add(dot);
            frame.BorderBrush = new SolidColorBrush(Palette.WithAlpha(Palette.OrangeColor, 0.6));
        }
        // The readout is registered in _cursorInfos so CursorMoved keeps it current. It is also
        // filled once here, so it is not blank before the first move.
        var info = Ui.Num(Ui.T("", 12, FontWeights.Medium, wrap: false));
        _cursorInfos.Add(info);
        UpdateCursorInfo(info);
        Ui.Add(g, Ui.At(CardHeader(card, head, info), 0, 0));

        var known = M.Channels.ToDictionary(c => c.Id);
        // Channels unknown to the model are dropped. Comparison channels are hidden unless more
        // than one lap is selected. Card order is kept.
        var shown = card.Channels.Where(known.ContainsKey).Where(id => M.Selected.Count > 1 || !IsComparison(id)).ToList();
        var stagePart = new Grid();
        // The rows are, in order, the sector ruler, the charts (which take the remaining height)
        // and the x axis.
        Ui.Row(stagePart, Ui.Auto, Ui.Star(1), Ui.Auto);
        var ruler = SectorRuler();
        // Adding the ruler to _canvases lets the next RenderDetail remove it from the visual tree.
        _canvases.Add((CanvasControl)ruler);
        Ui.Add(stagePart, Ui.At(ruler, 0, 0));
        Ui.Add(g, Ui.At(stagePart, 1, 0));
        // With no channels there is no x axis. The hint and a top border line share row 1.
        if (shown.Count == 0)
        {
            var hint = Ui.T("Marque canais na barra lateral para ver os gráficos.", 13, color: _p.Secondary, wrap: true);
            hint.HorizontalAlignment = HorizontalAlignment.Center;
            hint.VerticalAlignment = VerticalAlignment.Center;
            Ui.Add(stagePart,
                Ui.At(new Border { Height = 1, Background = _p.Line, VerticalAlignment = VerticalAlignment.Top }, 1, 0),
                Ui.At(hint, 1, 0));
        }
        else
        {
            var stack = new StackPanel();
            var views = new List<ChartView>();
            for (int i = 0; i < shown.Count; i++)
            {
                if (i > 0) stack.Children.Add(new Border { Height = 1, Background = _p.Line });
                var v = new ChartView(this, known[shown[i]], card.Id);
                _charts.Add(v); _canvases.Add(v.Canvas);
                views.Add(v); stack.Children.Add(v.Root);
            }
            var scroll = new ScrollViewer
            {
                Content = stack, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                BorderBrush = _p.Line, BorderThickness = new Thickness(0, 1, 0, 0),
            };
            scroll.SizeChanged += (_, e) =>
            {
                // Height is split equally after subtracting 1 px per separator, with a floor of
                // 96. For example, 500 px with 3 views gives (500−2)/3 ≈ 166 each. 400 px with 6
                // views gives ≈ 65.8, which is raised to 96, and the scroll bar appears.
                var h = Math.Max(96, (e.NewSize.Height - (views.Count - 1)) / views.Count);
                foreach (var v in views) v.Root.Height = h;
            };
            Ui.Add(stagePart, Ui.At(scroll, 1, 0));
            var x = XAxis();
            _canvases.Add(x);
            Ui.Add(stagePart, Ui.At(new Border { BorderBrush = _p.Line, BorderThickness = new Thickness(0, 1, 0, 0), Child = x }, 2, 0));
        }
        var id = card.Id;
        // handledEventsToo is true, so taps that inner controls already handled still activate the
        // card. A full LayoutChanged runs only when the active chart changes and at least two
        // chart cards exist. Otherwise the id is just stored.
        frame.AddHandler(UIElement.TappedEvent, new TappedEventHandler((_, _) => { if (_layout.ActiveChart != id && _layout.View.Cards.Count(c => c.Kind == CardKind.Chart) >= 2) { _layout.ActiveChart = id; LayoutChanged(); } else _layout.ActiveChart = id; }), true);
    }

    private CanvasControl XAxis()
    {
        var c = new CanvasControl { Height = 30, ClearColor = Microsoft.UI.Colors.Transparent };
        c.Draw += (_, a) =>
        {
            var ds = a.DrawingSession;
            // The plotting width starts at ChartView.Left so the ticks line up with the chart
            // curves. At 4 px or less nothing is drawn.
            float w = (float)c.ActualWidth - ChartView.Left, left = ChartView.Left;
            if (w <= 4) return;
            var (lo, hi) = M.Visible(ByTime);
            var ticks = Fmt.Ticks(lo, hi);
            // The spacing of the first two ticks sets the label precision in Fmt.Tick. A single
            // tick falls back to a step of 1.
            double step = ticks.Count > 1 ? ticks[1] - ticks[0] : 1;
            using var norm = new CanvasTextFormat { FontSize = 10, HorizontalAlignment = CanvasHorizontalAlignment.Center, VerticalAlignment = CanvasVerticalAlignment.Center, WordWrapping = CanvasWordWrapping.NoWrap };
            foreach (var v in ticks)
                ds.DrawText(Fmt.Tick(v, step), left + (float)((v - lo) / Math.Max(1e-9, hi - lo)) * w, 9, _p.SecondaryColor, norm);
            // rótulo do eixo logo abaixo dos valores
            norm.FontWeight = FontWeights.Medium;
            ds.DrawText(ByTime ? "Tempo [s]" : "Distância [m]", left + w / 2, 23, _p.SecondaryColor, norm);
        };
        return c;
    }

    private void UpdateCursorInfo(TextBlock t)
    {
        // The readout needs both a cursor and a reference trace with at least one sample.
        // Otherwise it is cleared. Time and distance come from the same index, found in the
        // current axis mode.
        if (M.Cursor is { } x && M.RefTrace is { Time.Length: > 0 } tr)
        {
            int i = M.IndexAt(tr, x, ByTime);
            t.Text = $"{Fmt.Lap(tr.Time[i])}   {Fmt.Decimal(tr.Distance[i], 1)} [m]";
        }
        else t.Text = "";
    }

    /// Chamado pelos cards (pan/zoom/cursor) ou por qualquer mudança de posicionamento: refresca todas as telas e as infos.
    internal void CursorMoved()
    {
        // Everything that shows cursor or range is refreshed here. A new view must be registered
        // in these lists or it will not follow the cursor.
        foreach (var c in _charts) { c.Canvas.Invalidate(); c.UpdateValues(); }
        foreach (var r in _rulers) r.Invalidate();
        foreach (var t in _cursorInfos) UpdateCursorInfo(t);
        UpdateLive();
        _map?.Invalidate();
        OnboardsFollowCursor();
    }

    /// Joga o canal de um gráfico para outro: aciona o gráfico sob o cursor.
    private void ChannelDropped(ChartView from, PointerRoutedEventArgs e)
    {
        foreach (var to in _charts)
        {
            // The source chart and charts in other cards are skipped, so a channel only moves
            // within its own card.
            if (ReferenceEquals(to, from) || to.Card != from.Card) continue;
            var p = e.GetCurrentPoint(to.Root).Position;
            // Bounds are tested in each target's own coordinates. The first chart containing the
            // pointer gets the channel, so at most one move happens per drop.
            if (p.X >= 0 && p.Y >= 0 && p.X <= to.Root.ActualWidth && p.Y <= to.Root.ActualHeight)
            {
                _layout.MoveChannel(from.Id, to.Id, from.Card);
                LayoutChanged();
                return;
            }
        }
    }

    /// <summary>
    /// The zoom is disarmed before the new range is applied in the current axis mode. Then
    /// everything is redrawn.
    /// </summary>
    internal void Zoomed(double a, double b) { _zoomArmed = false; M.SetRange(a, b, ByTime); Redraw(); }
}
