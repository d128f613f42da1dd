/*
 * Each ChartView is one channel's chart card on the analysis page. The constructor stacks a
 * drawing canvas, a legend of per-lap cursor values, a drag grip and an overlay holding a note
 * preview, and wires their pointer and menu events. Pointer input goes through XAt and Px, which
 * map between canvas pixels and the visible range from the shared model. Hovering moves the
 * model's shared cursor and tells the page. Dragging selects a zoom span, the grip reorders charts
 * through the page, and the recorded pin positions in _pins drive note hit-testing, the hover
 * preview and the context menu. Annotate starts a draft note on the nearest curve.
 */
using VelroTec.Core.Analise;
using Windows.Foundation;
using VelroTec.App.Infra;
using VelroTec.Core.Database;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;

namespace VelroTec.App.Paginas;

public sealed partial class AnalysisPage
{
    private sealed partial class ChartView
    {
        private AnalysisModel M => _page.M;
        private Palette P => _page._p;

        /// <summary>
        /// Children are added to Root in this order so that each later element renders above the
        /// earlier ones: the overlay preview sits on top of everything, and the grip sits above the
        /// canvas and legend.
        /// </summary>
        public ChartView(AnalysisPage page, AnalysisModel.Channel ch, Guid card)
        {
            _page = page;
            _ch = ch;
            Card = card;
            var grab = new Microsoft.UI.Xaml.Controls.Grid
            {
                Width = 22, Background = Palette.Clear,
                HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Left,
            };
            Ui.Tip(grab, "Arraste para reorganizar os gráficos");
            // Capturing the pointer keeps the release event on the grip even after the pointer
            // leaves it. The _movingTitle flag makes a release without a matching press on the
            // grip do nothing.
            grab.PointerPressed += (_, e) =>
            {
                _movingTitle = true;
                grab.CapturePointer(e.Pointer);
                e.Handled = true;
            };
            grab.PointerReleased += (_, e) =>
            {
                if (!_movingTitle) return;
                _movingTitle = false;
                grab.ReleasePointerCapture(e.Pointer);
                page.ChannelDropped(this, e);
            };
            _legend.Background = new SolidColorBrush(Palette.WithAlpha(page._p.CardColor, 0.9));
            _legend.BorderBrush = page._p.Line;
            _legend.Child = _legendRows;
            _preview.Background = new SolidColorBrush(page._p.CardColor);
            _preview.BorderBrush = page._p.Line;
            _preview.Child = Ui.T("", 12, null, null, true);
            ((TextBlock)_preview.Child).MaxLines = 3;
            _overlay.Children.Add(_preview);
            Root.Children.Add(Canvas);
            Root.Children.Add(_legend);
            Root.Children.Add(grab);
            Root.Children.Add(_overlay);
            Canvas.ClearColor = Microsoft.UI.Colors.Transparent;
            Canvas.Draw += (_, a) => Draw(a.DrawingSession);
            Canvas.PointerMoved += Moved;
            Canvas.PointerExited += (_, _) => SetHover(null);
            Canvas.PointerPressed += (_, e) =>
            {
                var p = e.GetCurrentPoint(Canvas);
                if (!p.Properties.IsLeftButtonPressed) return;
                // A hit on a note pin takes priority over starting a zoom drag and marks the event
                // handled.
                if (PinAt(p.Position) is { } hit)
                {
                    OpenEditor(hit.Item1, hit.Item2, false);
                    e.Handled = true;
                    return;
                }
                // Zoom selection starts only while the page has zoom armed, and never from the
                // ruler strip left of RulerLeft.
                if (!_page._zoomArmed || p.Position.X < RulerLeft) return;
                _dragFrom = _dragTo = XAt(p.Position.X);
                Canvas.CapturePointer(e.Pointer);
            };
            Canvas.PointerReleased += (_, e) =>
            {
                if (_dragFrom is not { } a || _dragTo is not { } b) return;
                _dragFrom = _dragTo = null;
                Canvas.ReleasePointerCapture(e.Pointer);
                // Spans of 1% or less of the visible range are treated as clicks. For a visible
                // range of 0 to 200, the drag must cover more than 2 units to zoom. Otherwise the
                // canvas is only redrawn so the drag state it shows is cleared.
                if (Math.Abs(b - a) > (Range.Max - Range.Min) * 0.01) page.Zoomed(a, b);
                else Canvas.Invalidate();
            };
            var menu = new MenuFlyout();
            // The menu is rebuilt each time it opens, using the last pointer position stored by
            // Moved. Adding a note is enabled only when some shown lap has a session id, which
            // Annotate requires.
            menu.Opening += (_, _) =>
            {
                menu.Items.Clear();
                if (PinAt(_pointer) is { } hit)
                {
                    menu.Items.Add(Ui.Item("Excluir anotação", () => M.DeleteNote(hit.Item1, hit.Item2), true));
                    return;
                }
                menu.Items.Add(Ui.Item("Adicionar anotação", Annotate,
                    Curves().Any(c => M.SessionId(c.Lap) is not null)));
            };
            Canvas.ContextFlyout = menu;
            UpdateValues();
        }

        private (double Min, double Max) Range => M.Visible(_page.ByTime);

        private float W => (float)Canvas.ActualWidth;
        private float H => (float)Canvas.ActualHeight;

        private double XAt(double px)
        {
            var (min, max) = Range;
            // The ratio is clamped to 0..1, and the divisor is kept at least 1 so a canvas
            // narrower than Left cannot divide by zero or go negative. With W=1000,
            // Left=RulerLeft=50, px=525 and range 0..100, t=0.5 and the result is 50.
            var t = Math.Clamp((px - RulerLeft) / Math.Max(1f, W - Left), 0, 1);
            return min + t * (max - min);
        }

        private float Px(double x)
        {
            var (min, max) = Range;
            // The 1e-9 floor guards a zero-width range. With range 0..100, x=25, W=1000 and
            // Left=50, the result is 50+0.25*950=287.5.
            return Left + (float)((x - min) / Math.Max(1e-9, max - min)) * (W - Left);
        }

        private void Moved(object sender, PointerRoutedEventArgs e)
        {
            _pointer = e.GetCurrentPoint(Canvas).Position;
            SetHover(PinAt(_pointer) is { } h ? h.Item2.Id : null);
            var x = XAt(_pointer.X);
            if (_dragFrom is not null) _dragTo = x;
            // Because && binds tighter than ||, the shared cursor is left unchanged when a card is
            // playing with no drag, or when the pointer is over the ruler with no drag. During a
            // drag it always follows the pointer.
            if (M.PlayingCard is not null && _dragFrom is null || (_dragFrom is null && _pointer.X < RulerLeft)) return;
            M.Cursor = x;
            _page.CursorMoved();
        }

        public void UpdateValues()
        {
            // The legend rows are rebuilt from scratch on every call.
            _legendRows.Children.Clear();
            var byTime = _page.ByTime;
            var shown = M.ShownLaps.ToList();
            _legend.Visibility = shown.Count == 0 ? Microsoft.UI.Xaml.Visibility.Collapsed : Microsoft.UI.Xaml.Visibility.Visible;
            foreach (var (key, trace) in shown)
            {
                var v = M.CursorValue(_ch.Id, key, trace, byTime);
                var g = new Microsoft.UI.Xaml.Controls.Grid { ColumnSpacing = 5 };
                Ui.Col(g, Ui.Auto, Ui.Auto, Ui.Auto, Ui.Auto);
                // A lap with no value at the cursor shows a dash instead of a number.
                var num = Ui.Num(Ui.T(v is { } x ? Fmt.Channel(x, _ch.Unit, _ch.Id) : "—", 11));
                num.MinWidth = 44;
                num.TextAlignment = TextAlignment.Right;
                Ui.Add(g,
                    Ui.At(new Microsoft.UI.Xaml.Controls.Border { Width = 9, Height = 9, Background = _page.Brush(M.ColorHex(key)), VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center }),
                    Ui.At(Ui.Num(Ui.T(M.Label(key), 11, null, P.Secondary)), 0, 1),
                    Ui.At(num, 0, 2),
                    Ui.At(Ui.T(_ch.Unit, 11, null, P.Secondary), 0, 3));
                _legendRows.Children.Add(g);
            }
            var (min, max) = Range;
            // The legend moves to the side away from the cursor. With range 0..100 and the cursor
            // at 70, it aligns left.
            _legend.HorizontalAlignment = M.Cursor is { } cf && cf >= (min + max) / 2
                ? Microsoft.UI.Xaml.HorizontalAlignment.Left : Microsoft.UI.Xaml.HorizontalAlignment.Right;
            _legend.Margin = new Thickness(80, 6, 6, 6);
        }

        /// As curvas do canal para cada volta exibida.
        private List<(LapKey Lap, double[] Xs, double?[] Vs)> Curves()
        {
            var byTime = _page.ByTime;
            var list = new List<(LapKey, double[], double?[])>();
            foreach (var (key, trace) in M.ShownLaps)
            {
                var vs = M.Values(_ch.Id, key);
                // Laps with no values for this channel are skipped, so the result can be shorter
                // than ShownLaps.
                if (vs.Length > 0) list.Add((key, M.Xs(trace, byTime), vs));
            }
            return list;
        }

        private static double? ValueAt(double[] xs, double?[] vs, double x)
        {
            // The index from LowerBound is capped at the last index both arrays share. An empty
            // array gives -1, which returns null, and so do missing and non-finite values.
            var i = Math.Min(Math.Min(xs.Length, vs.Length) - 1, LowerBound(xs, x));
            if (i < 0 || vs[i] is not { } v || !double.IsFinite(v)) return null;
            return v;
        }

        /// A anotação sob o ponto, a mais recente primeiro.
        private (LapKey, LapNote)? PinAt(Point p)
        {
            foreach (var (lap, note, at) in _pins.AsEnumerable().Reverse())
            {
                // The hit box is 10 px on each side horizontally and 16 px above and below the pin
                // point.
                if (Math.Abs(p.X - at.X) <= 10 && p.Y >= at.Y - 16f && p.Y <= at.Y + 16f)
                    return (lap, note);
            }
            return null;
        }

        private void SetHover(Guid? id)
        {
            // Returning early avoids a redraw on every move over the same pin.
            if (_hover == id) return;
            _hover = id;
            Canvas.Invalidate();
            var pin = _pins.FirstOrDefault(x => x.Item2.Id == id);
            // FirstOrDefault yields a default tuple with a null note when nothing matches. The
            // preview also stays hidden for the note open in the editor and for notes with empty
            // text.
            if (id is null || _open == id || pin.Item2 is null || pin.Item2.Text.Length == 0)
            {
                _preview.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
                return;
            }
            ((TextBlock)_preview.Child).Text = pin.Item2.Text;
            _preview.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
            // Measuring within 220 by 80 gives the preview's size before it is placed.
            _preview.Measure(new Size(220, 80));
            var w = _preview.DesiredSize.Width;
            var h = _preview.DesiredSize.Height;
            // The preview goes 22 px to the right of the pin if it fits, otherwise 8 px to its
            // left. Vertically it is centred 6 px above the pin and clamped inside the canvas.
            var right = pin.Item3.X + 22f + w < W;
            Microsoft.UI.Xaml.Controls.Canvas.SetLeft(_preview, right ? pin.Item3.X + 22f : pin.Item3.X - 8f - w);
            Microsoft.UI.Xaml.Controls.Canvas.SetTop(_preview, Math.Clamp(pin.Item3.Y - 6f - h / 2, 0, Math.Max(0, H - h)));
        }

        /// Cria uma anotação na volta cuja curva passa mais perto do cursor.
        private void Annotate()
        {
            var x = XAt(_pointer.X);
            var (lo, hi) = _yRange;
            LapKey? best = null;
            var bestDist = double.MaxValue;
            foreach (var (lap, xs, vs) in Curves())
            {
                if (M.SessionId(lap) is null || ValueAt(xs, vs, x) is not { } v) continue;
                // The value maps to a pixel row with hi at the top. With lo=0, hi=100, H=200 and
                // v=75, y is 50.
                var y = (hi - v) / Math.Max(1e-9, hi - lo) * H;
                if (Math.Abs(y - _pointer.Y) < bestDist)
                {
                    bestDist = Math.Abs(y - _pointer.Y);
                    best = lap;
                }
            }
            // Nothing is created if no curve has a value at x or the model has no session time for
            // it.
            if (best is not { } key || M.SessionTime(key, x, _page.ByTime) is not { } t) return;
            // Note display is switched on so the new note is visible.
            if (!_page.NotesShown) Ajustes.Set(LapNoteShownKey, true);
            // The draft with empty text is kept in _draft so it can be drawn before the editor
            // opens.
            _draft = (key, new LapNote(Guid.NewGuid(), key.N, t, _ch.Id, ""));
            Canvas.Invalidate();
            OpenEditor(key, _draft.Value.Item2, true);
        }
    }
}
