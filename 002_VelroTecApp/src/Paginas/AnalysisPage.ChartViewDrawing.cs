using VelroTec.App.Infra;
using VelroTec.App.Paginas;
using VelroTec.Core.Analise;
using VelroTec.Core.Database;
using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.Geometry;
using Microsoft.Graphics.Canvas.Text;
using Microsoft.Graphics.Canvas.UI.Xaml;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Windows.Foundation;
using Windows.System;
using Windows.UI;

namespace VelroTec.App.Paginas;

public sealed partial class AnalysisPage
{

    /// <summary>Painel onde cada canal tem seu gráfico: o cursor aparece em todos, e a zona arrastada é marcada no canal.</summary>
    sealed partial class ChartView
    {
        /// <summary>Abre o editor de uma anotação, como um balão, sob a bandeira — ou na volta, nova.</summary>
        private void OpenEditor(LapKey k, LapNote note, bool isNew)
        {
            _open = note.Id;
            SetHover(null);
            var box = new TextBox { Text = note.Text, PlaceholderText = "Escreva uma anotação…", Width = 240, AcceptsReturn = false, TextWrapping = TextWrapping.Wrap, MaxHeight = 160 };
            // Closing through the Save button, Enter or a light dismiss keeps save true. Only
            // Delete and Escape clear it.
            var save = true;      // Esc/Excluir encerram sem salvar; o que sobrar é gravado ao fechar
            var f = new Flyout();
            var c = _page.Brush(M.ColorHex(k));
            const double r = 6;
            var grab = Ui.H(r,
                Ui.Num(Ui.T($"{M.Label(k)} · {Fmt.Lap(M.LapTime(k, note))}", 11, color: P.Secondary)));
            grab.Children.Insert(0, new Border { Width = 7, Height = 7, CornerRadius = new(4), Background = c, VerticalAlignment = VerticalAlignment.Center });
            var g = new Grid { ColumnSpacing = 6 };
            Ui.Col(g, Ui.Star(1), Ui.Auto, Ui.Auto);
            Ui.Add(g, Ui.At(grab, 0, 0));
            if (!isNew) Ui.Add(g, Ui.At(Ui.Plain(Ui.I("\uE74D", 12, P.Secondary), () =>
            {
                save = false;
                f.Hide();
                // The flyout is hidden before deleting, with save already false, so the Closed
                // handler does not write the note back.
                M.DeleteNote(k, note);
            }, "Excluir anotação"), 0, 1));
            Ui.Add(g, Ui.At(Ui.Plain(Ui.I("\uE74A", 16, Palette.Orange), f.Hide, "Salvar (Enter)"), 0, 2));
            box.KeyDown += (_, e) =>
            {
                // Enter on empty text is not handled, so the flyout stays open.
                if (e.Key == VirtualKey.Enter && box.Text.Trim().Length > 0) { e.Handled = true; f.Hide(); }
                else if (e.Key == VirtualKey.Escape) { e.Handled = true; save = false; f.Hide(); }
            };
            f.Content = Ui.V(10, box, g);
            f.Opened += (_, _) => box.Focus(FocusState.Programmatic);
            f.Closed += (_, _) =>
            {
                _open = null;
                _draft = null;     // rascunho descartado: a bandeira some com o próprio editor
                var t = box.Text.Trim();
                // Text that is empty or unchanged is never saved. An emptied note is not deleted
                // here either.
                if (save && t.Length > 0 && t != note.Text) M.SaveNote(k, note with { Text = t });
                else Canvas.Invalidate();  // o texto voltou ao que era: a bandeira fica do tamanho da anotação salva
            };
            // If the note has no drawn pin, the default tuple gives a zero vector and the flyout
            // falls back to the pointer position.
            var p = _pins.FirstOrDefault(x => x.Item2.Id == note.Id).Item3;   // já está desenhado: o balão abre sob a bandeira
            f.ShowAt(Canvas, new FlyoutShowOptions
            {
                Position = p == default ? _pointer : new Windows.Foundation.Point(p.X, p.Y),
                Placement = FlyoutPlacementMode.Bottom,
            });
        }

        private void Draw(CanvasDrawingSession ds)
        {
            var w = W;
            var h = H;
            // Pins are rebuilt on every frame, so hit-testing always matches what was last drawn.
            // An early return leaves the list empty.
            _pins.Clear();
            if (w <= Left + 4 || h <= 8) return;
            var byTime = _page.ByTime;
            var (lo, hi) = Range;
            List<(LapKey k, double[] xs, double?[] vs)> series = Curves();
            var isPhases = _ch.Id == "phase";
            // a escala do canal só conta o que está na janela das voltas ainda visíveis — não a do stint inteiro
            double ymin = double.PositiveInfinity, ymax = double.NegativeInfinity;
            foreach (var (_, xs, vs) in series)
            {
                var n = Math.Min(xs.Length, vs.Length);
                for (var i = 0; i < n; i++)
                {
                    // Samples outside the time window or without a finite value don't count toward
                    // the Y scale.
                    if (xs[i] < lo || xs[i] > hi || vs[i] is not { } v || !double.IsFinite(v)) continue;
                    ymin = Math.Min(ymin, v);
                    ymax = Math.Max(ymax, v);
                }
            }
            if (!double.IsFinite(ymin)) { ymin = 0; ymax = 1; }     // nada visível: escala padrão
            // se o canal é comparável, a reta do zero tem que aparecer
            if (AnalysisPage.IsComparison(_ch.Id)) { ymin = Math.Min(ymin, 0); ymax = Math.Max(ymax, 0); }
            // A flat channel would otherwise divide by zero in Y(). For example, a constant 5
            // becomes the range 4..6 before padding.
            if (ymax - ymin < 1e-9) { ymin -= 1; ymax += 1; }
            // folga nas pontas, para a curva não colar na borda e as extremidades ficarem respiradas
            var pad = (ymax - ymin) * 0.08;
            ymin -= pad; ymax += pad;
            _yRange = (ymin, ymax);     // escala do desenho: o balão de uma anotação se posiciona por aqui
            float Y(double v) => (float)((ymax - v) / (ymax - ymin) * h);   // o maior valor fica no topo
            var grade = P.TextColor;          // grade o mais sutil possível: só texto tem que se destacar
            var text = P.SecondaryColor;
            var grid = new CanvasStrokeStyle { CustomDashStyle = [4, 6] };
            try
            {
                var ticks = isPhases ? new List<double>() : Fmt.Ticks(ymin, ymax, 4);
                var step = ticks.Count > 1 ? ticks[1] - ticks[0] : 1;
                using (var tf = new CanvasTextFormat { FontSize = 10, HorizontalAlignment = CanvasHorizontalAlignment.Right, VerticalAlignment = CanvasVerticalAlignment.Center, WordWrapping = CanvasWordWrapping.NoWrap })
                {
                    foreach (var y in ticks)
                    {
                        var py = Y(y);
                        ds.DrawLine(Left, py, w, py, Palette.WithAlpha(grade, 0.18), 0.5f, grid);
                        if (py > 8 && py < h - 8) ds.DrawText(Fmt.Tick(y, step), Left - 5, py, text, tf);
                    }
                }
                foreach (var tt in Fmt.Ticks(lo, hi, 6))
                    ds.DrawLine(Px(tt), 0, Px(tt), h, Palette.WithAlpha(grade, 0.12), 0.5f, grid);
                ds.DrawLine(Left, 0, Left, h, P.LineColor, 1);   // o eixo do tempo separa o título e os rótulos do Y do gráfico
                DrawTitle(ds, h, text);
                if (AnalysisPage.IsComparison(_ch.Id))
                    ds.DrawLine(Left, Y(0), w, Y(0), Palette.WithAlpha(grade, 0.45), 0.8f);
                using (ds.CreateLayer(1f, new Rect(Left, 0, w - Left, h)))
                {
                    if (isPhases) DrawPhases(ds, series, lo, hi, h);
                    // um Figure aberto ao longo de toda a volta estoura o limite de vértices de uma PathGeometry; cada polilinha vai seu próprio
                    foreach (var (k, xs, vs) in isPhases ? new List<(LapKey k, double[] xs, double?[] vs)>() : series.OrderBy(s => s.Item1.N).ToList())
                    {
                        var n = Math.Min(xs.Length, vs.Length);
                        var i0 = Math.Max(0, LowerBound(xs, lo) - 1);
                        // The range is widened by one sample on each side of the window, so the
                        // curve runs on to the clipped edges and doesn't stop short of them.
                        var i1 = Math.Min(n - 1, LowerBound(xs, hi) + 1);
                        // mais pontos que pixels são redundantes: no máximo dois pontos por pixel
                        var stride = Math.Max(1, (i1 - i0) / (int)Math.Max(1f, (w - Left - 0f) * 2));
                        using (var path = new CanvasPathBuilder(ds))
                        {
                            var open = false;
                            var any = false;
                            for (var i = i0; i <= i1; i += stride)
                            {
                                // A missing or non-finite sample closes the open figure, so the
                                // line breaks there and doesn't jump across the gap.
                                if (vs[i] is not { } v || !double.IsFinite(v))
                                {
                                    if (open) { path.EndFigure(CanvasFigureLoop.Open); open = false; }
                                    continue;
                                }
                                var p = new Vector2(Px(xs[i]), Y(v));
                                if (!open) { path.BeginFigure(p); open = true; any = true; }
                                else path.AddLine(p);
                            }
                            if (open) path.EndFigure(CanvasFigureLoop.Open);
                            // If a lap has no finite point inside the window, it draws nothing and
                            // no empty geometry is created.
                            if (!any) continue;
                            // Each polyline becomes its own path geometry, so a gap in the data
                            // never links the two stretches on either side of it.
                            using var geom = CanvasGeometry.CreatePath(path);
                            ds.DrawGeometry(geom, ColorOf(M.ColorHex(k)), k == M.Reference ? 1.6f : 1.3f);
                        }
                    }
                    if (_dragFrom is { } a && _dragTo is { } b)
                    {
                        var x0 = Math.Min(Px(a), Px(b));
                        var x1 = Math.Max(Px(a), Px(b));
                        ds.FillRectangle(x0, 0, x1 - x0, h, Palette.WithAlpha(Palette.OrangeColor, 0.15));
                    }
                    // o tempo do cursor cai dentro da união das janelas: um canal com menos voltas pode não ter dado ponto nele
                    if (M.Cursor is { } cx && cx >= lo && cx <= hi)
                    {
                        var gx = Px(cx);
                        ds.DrawLine(gx, 0, gx, h, Palette.WithAlpha(grade, 0.85), 1); // cursor forte, para achar no fundo escuro
                        // marca o valor de cada volta no cursor
                        if (!isPhases) foreach (var (k, xs, vs) in series)
                            if (ValueAt(xs, vs, cx) is { } cv)
                                ds.DrawLine(gx - 18, Y(cv), gx + 18, Y(cv), ColorOf(M.ColorHex(k)), 1.5f);
                    }
                }
                // anotações: sobre toda a união das voltas (é ela que ocupa a tela)
                var notes = new List<(LapKey, LapNote)>();
                if (_page.NotesShown) foreach (var (k, _, _) in series)
                    foreach (var note in M.Notes(k, _ch.Id)) notes.Add((k, note));
                if (_draft is { } d)
                {
                    // A draft that has already been saved as a note is not added a second time.
                    if (!notes.Any(x => x.Item2.Id == d.Item2.Id)) notes.Add(d);
                }
                foreach (var (k, note) in notes)
                {
                    var v = M.CursorAt(k, note.Time, byTime);
                    // Notes are only placed when their mapped time falls inside the window and the
                    // lap has a value there. Everything else is skipped, and they get no hit entry
                    // in _pins.
                    if (v is not { } t || t < lo || t > hi) continue;
                    var s = series.FirstOrDefault(x => x.k == k);
                    if (s.xs is null || ValueAt(s.xs, s.vs, t) is not { } yv) continue;
                    var p = new Vector2(Px(t), Y(yv));
                    _pins.Add((k, note, p));
                    // bandeira grande ao passar o mouse ou com o balão aberto
                    var big = _hover == note.Id || _open == note.Id;
                    var rr = big ? 7.5f : 6f;
                    // When the point is too close to the top for the flag to fit above it, the
                    // flag is drawn hanging below the point.
                    var below = p.Y < 2 * rr + 4;
                    var c = new Vector2(p.X + rr, below ? p.Y + rr : p.Y - rr);
                    ds.FillCircle(c, rr, ColorOf(M.ColorHex(k)));
                    ds.FillRectangle(p.X, below ? p.Y : p.Y - rr, rr, rr, ColorOf(M.ColorHex(k)));  // esquina virada para o ponto
                    ds.DrawCircle(c, rr, P.CardColor, 1.5f);
                }
            }
            finally
            {
                // The dashed stroke style is disposed even if drawing throws.
                grid.Dispose();
            }
        }

        private void DrawTitle(CanvasDrawingSession ds, float h, Color color)
        {
            using var fmt = new CanvasTextFormat { FontSize = 11, FontWeight = FontWeights.Medium, WordWrapping = CanvasWordWrapping.NoWrap };
            CanvasTextLayout Make(string t) => new(ds, t, fmt, 1000, 40);     // altura cabe a fonte e sua descida, com folga
            var text = _ch.Unit.Length == 0 ? _ch.Name : $"{_ch.Name} [{_ch.Unit}]";
            var layout = Make(text);
            // Rotated text has to fit in the canvas height minus 8 px. The width is clamped to at
            // least 1 to avoid dividing by zero.
            var scale = Math.Min(1f, (h - 8) / Math.Max(1f, (float)layout.LayoutBounds.Width));
            if (scale < 1f)      // sem a unidade, o título lê melhor que comprimido
            {
                layout.Dispose();
                layout = Make(_ch.Name);
                scale = Math.Min(1f, (h - 8) / Math.Max(1f, (float)layout.LayoutBounds.Width));
            }
            using var _l = layout;
            var old = ds.Transform;
            var width = (float)layout.LayoutBounds.Width;
            var height = (float)layout.LayoutBounds.Height;
            // The order is scale, then rotate a quarter turn counter-clockwise, then move to x=11
            // and the vertical middle. Because of this, the title is drawn centred around its own
            // origin.
            ds.Transform = Matrix3x2.CreateScale(scale) * Matrix3x2.CreateRotation(-MathF.PI / 2) * Matrix3x2.CreateTranslation(11, h / 2) * old;
            ds.DrawTextLayout(layout, -width / 2, -height / 2, color);
            // The transform is restored so that later drawing is not rotated.
            ds.Transform = old;
        }

        /// <summary>Canal de fase: uma faixa por volta, de cor contínua por duração de fase
        /// (vermelho negativo, verde positivo, amarelo nem um nem outro). A faixa enche a altura do canal,
        /// sem bordas: a borda ficava num contraste forte contra a preenchida e o corte parecia diferente por faixa.</summary>
        private void DrawPhases(CanvasDrawingSession ds, List<(LapKey k, double[] xs, double?[] vs)> series, double lo, double hi, float h)
        {
            // Each lap gets an equal horizontal band. When there are no series, the divisor is
            // clamped to 1.
            float band = h / Math.Max(1, series.Count);
            for (var bi = 0; bi < series.Count; bi++)
            {
                var s = series[bi];
                float y = bi * band;
                int n = Math.Min(s.xs.Length, s.vs.Length);
                int i = 0;
                while (i < n)
                {
                    int j = i + 1;
                    while (j < n && s.vs[j] == s.vs[i]) j++;
                    // The end index is clamped to the last sample, so the final run ends at the
                    // last timestamp and doesn't read past the array.
                    int end = Math.Min(j, n - 1);
                    if (s.vs[i] is { } v && s.xs[i] <= hi && s.xs[end] >= lo)
                    {
                        float x0 = Px(s.xs[i]), x1 = Px(s.xs[end]);
                        Color fill = v < 0 ? Windows.UI.Color.FromArgb(255, 255, 59, 48)
                            : v > 0 ? Windows.UI.Color.FromArgb(255, 52, 199, 89)
                            : Windows.UI.Color.FromArgb(255, 255, 204, 0);
                        // The minimum width and height keep very short phases and very thin bands
                        // visible, instead of letting them collapse to nothing.
                        ds.FillRectangle(x0, y + 7, Math.Max(0.5f, x1 - x0), Math.Max(3f, band - 11), Palette.WithAlpha(fill, 0.75));
                    }
                    i = j;
                }
                // faixa da cor do canal no seu lado, para saber de quem é cada linha
                ds.FillRectangle(Left, y + 3, 4000, 3, ColorOf(M.ColorHex(s.k)));
            }
        }

        /// <summary>
        /// This expects xs to be sorted ascending. It returns xs.Length when every value is below
        /// v.
        /// </summary>
        private static int LowerBound(double[] xs, double v)   // primeira posição com xs[i] >= v
        {
            int lo = 0, hi = xs.Length;
            while (lo < hi)
            {
                // On arrays whose length fits in an int, the sum lo + hi can't overflow.
                int mid = (lo + hi) / 2;
                if (xs[mid] < v) lo = mid + 1;
                else hi = mid;
            }
            return lo;
        }

        private void OnDraw(CanvasControl b, CanvasDrawEventArgs a) => Draw(a.DrawingSession);
        private void OnPointerExited(object a, PointerRoutedEventArgs b) => SetHover(null);               // saiu do gráfico: a anotação volta ao tamanho de sempre

        private void OnPointerPressed(object a, PointerRoutedEventArgs e)
        {
            var pt = e.GetCurrentPoint(Canvas);
            if (!pt.Properties.IsLeftButtonPressed) return;
            if (PinAt(pt.Position) is { } pin) { OpenEditor(pin.Item1, pin.Item2, isNew: false); e.Handled = true; return; }
            // Presses to the left of RulerLeft, or made while zoom is not armed, never start a
            // drag.
            if (!_page._zoomArmed || pt.Position.X < RulerLeft) return;       // só o modo Zoom arrasta
            _dragFrom = _dragTo = XAt(pt.Position.X);
            Canvas.CapturePointer(e.Pointer);
        }

        private void OnPointerReleased(object a, PointerRoutedEventArgs e)
        {
            if (_dragFrom is not { } from || _dragTo is not { } to) return;
            // The drag state is cleared before zooming, so the next draw no longer shows the
            // selection.
            _dragFrom = _dragTo = null;
            Canvas.ReleasePointerCapture(e.Pointer);
            // A drag shorter than 1% of the visible span counts as a click. The drag rectangle is
            // cleared and no zoom is applied.
            if (Math.Abs(to - from) > (Range.Max - Range.Min) * 0.01)
                _page.Zoomed(from, to);
            else
                Canvas.Invalidate();
        }

        private bool HasSession((LapKey k, double[] xs, double?[] vs) c) => M.SessionId(c.k) is not null;
    }
}
