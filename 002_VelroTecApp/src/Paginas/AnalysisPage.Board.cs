/*
 * Runs the board half of the analysis page. It provides a Space-key shortcut that toggles a card's
 * video and a Win2D sector ruler drawn over the visible map range. Small actions edit the layout
 * or zoom and then redraw. The Board class positions card frames and divider handles on a
 * scrolling canvas. Board.Place builds a BoardPlacement from the layout tree and the current size,
 * moves each frame, and reuses, creates or removes divider handles by key. A drag starts in Grip:
 * a press marks the card as dragging, each move calls Board.DragMoved to show an orange drop
 * preview, and release calls DragEnded, which applies the move to the layout and then calls
 * LayoutChanged.
 */
using VelroTec.App.Infra;
using VelroTec.Core.Analise;
using VelroTec.Core.Database;
using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.Text;
using Microsoft.Graphics.Canvas.UI.Xaml;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Text;
using System.Numerics;
using Windows.Foundation;
using Windows.UI;

namespace VelroTec.App.Paginas;

public sealed partial class AnalysisPage : IPage
{
    /// <summary>Espaço alterna o vídeo do cartão escolhido (ou do primeiro), exceto quando um campo de texto tem o foco.</summary>
    private void HookSpace()
    {
        // _spaceHooked stops the handler from being added twice. If the window content is not a
        // UIElement yet, the method returns before setting the flag, so a later call can try
        // again.
        if (_spaceHooked || _w.Content is not UIElement root) return;
        _spaceHooked = true;
        // The final false is handledEventsToo, so a Space already handled by a child control never
        // reaches this handler.
        root.AddHandler(UIElement.KeyDownEvent, new KeyEventHandler((_, e) =>
        {
            // WasKeyDown filters auto-repeat, so holding Space toggles only once. Nothing happens
            // while the detail panel is not loaded.
            if (e.Key != Windows.System.VirtualKey.Space || e.KeyStatus.WasKeyDown || !_detail.IsLoaded) return;
            var modifiers = InputKeyboardSource.GetKeyStateForCurrentThread(Windows.System.VirtualKey.Control)
                | InputKeyboardSource.GetKeyStateForCurrentThread(Windows.System.VirtualKey.Menu)
                | InputKeyboardSource.GetKeyStateForCurrentThread(Windows.System.VirtualKey.Shift);
            // The three key states are OR-ed together, so if Ctrl, Alt or Shift is down, Space is
            // left alone.
            if (modifiers.HasFlag(Windows.UI.Core.CoreVirtualKeyStates.Down)) return;
            var focused = _detail.XamlRoot is { } x ? FocusManager.GetFocusedElement(x) : null;
            // Text-entry and combo controls keep Space for their own typing or opening.
            if (focused is TextBox or RichEditBox or PasswordBox or AutoSuggestBox or NumberBox or ComboBox) return;
            // The chosen card wins; otherwise the first key of _onboards is used, in the
            // dictionary's enumeration order.
            var id = M.SpaceCard ?? _onboards.Keys.FirstOrDefault();
            if (!_onboards.TryGetValue(id, out var player) || !player.HasVideo) return;
            // The event is marked handled only when a player with video actually toggles, so in
            // every other case Space keeps its normal routing.
            e.Handled = true;
            player.TogglePlay();
        }), false);
    }

    /// <summary>
    /// Each call builds a new ruler and registers it in _rulers. A hover change invalidates every
    /// registered ruler, but the hovered index is captured locally by this one.
    /// </summary>
    FrameworkElement SectorRuler()
    {
        var c = new CanvasControl { Height = 22, ClearColor = Microsoft.UI.Colors.Transparent, Margin = new(RulerLeft, 0, 0, 0) };
        _rulers.Add(c);
        ToolTip? tip = new();
        ToolTipService.SetToolTip(c, tip);
        int? hovered = null;
        c.Draw += (cv, e) =>
        {
            if (M.Segments is not { } s || s.Count == 0) return;
            var ds = e.DrawingSession;
            var (start, right) = MapRange();
            var span = right - start;
            // A zero or negative span from MapRange stops drawing, which avoids a division by zero
            // below.
            if (span <= 0) return;
            for (var i = 0; i < s.Count; i++)
            {
                // A sector's pixel X is its offset from the visible range start over the range
                // span, times the width. With start 100, span 400, From 300 and width 800, x0 =
                // 400.
                float x0 = (float)((s[i].From - start) / span * cv.ActualWidth);
                // A sector ends where the next one begins, and the last runs to the right edge.
                // Sectors whose end pixel is at or before their start are skipped, for example
                // when From values are out of order.
                float x1 = i + 1 < s.Count ? (float)((s[i + 1].From - start) / span * cv.ActualWidth) : (float)cv.ActualWidth;
                if (x1 <= x0) continue;
                // Alpha 80 highlights the hovered sector against 36 for the rest.
                var fill = Color.FromArgb(hovered == i ? (byte)80 : (byte)36, 253, 142, 11);
                ds.FillRectangle(new Windows.Foundation.Rect(x0, 1, Math.Max(1, x1 - x0), cv.ActualHeight - 2), fill);
                ds.DrawRectangle(0.5f, 0.5f, (float)(cv.ActualWidth - 1), (float)(cv.ActualHeight - 1), Color.FromArgb(110, 253, 142, 11), 0.5f);
                // The label is drawn only when the sector is at least 26 pixels wide. Its x is
                // clamped to 3, so a sector starting left of the view still shows its label.
                if (x1 - x0 >= 26) ds.DrawText($"S{i + 1}", new Vector2(Math.Max(3, x0 + 3), 3), Color.FromArgb(220, 214, 214, 217),
                    new Microsoft.Graphics.Canvas.Text.CanvasTextFormat { FontFamily = "Segoe UI", FontSize = 10, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold });
            }
        };
        c.PointerMoved += (_, e) =>
        {
            if (M.Segments is not { } s) return;
            var (start, right) = MapRange();
            // This is the inverse of the draw mapping. With start 100, right 500, width 800 and
            // pointer X 400, t = 100 + 0.5 × 400 = 300.
            var t = start + e.GetCurrentPoint(c).Position.X / c.ActualWidth * (right - start);
            int? newHover = null;
            // The last sector whose From is at or before t wins. This assumes From rises with
            // the index; before the first From nothing is hovered.
            for (var i = 0; i < s.Count; i++) if (t >= s[i].From) newHover = i;
            // Hover state and the tooltip change only when the index changes, and the change runs
            // through the dispatcher queue. Without a queue, nothing is updated.
            if (newHover != hovered)
                _w.DispatcherQueue?.TryEnqueue(() =>
                {
                    hovered = newHover;
                    // The tooltip shows the sector number and name, and is cleared when no sector
                    // is under the pointer.
                    tip!.Content = newHover is { } n ? $"Setor {n + 1}\n{s[n].Name}" : null;
                    foreach (var r in _rulers) r.Invalidate();
                });
        };
        // Leaving clears the hover and repaints, but the tooltip content stays as it was.
        c.PointerExited += (_, _) => { _w.DispatcherQueue?.TryEnqueue(() => { hovered = null; foreach (var r in _rulers) r.Invalidate(); }); };
        return c;
    }

    static readonly HashSet<string> ComparisonIds = ["delta", "speedDiff", "sectorDelta"];

    void AddView()
    {
        _layout.AddView();
        LayoutChanged();
    }
    void AddChartCard()
    {
        _layout.AddCard(CardKind.Chart);
        LayoutChanged();
    }
    void ToggleZoom()
    {
        // This only flips the armed flag and redraws; unlike ResetZoom, it leaves M.Range
        // untouched.
        _zoomArmed = !_zoomArmed;
        Redraw();
    }
    void ResetZoom()
    {
        M.Range = null;
        _zoomArmed = false;
        // _version is bumped together with clearing the range, just as AxisSegment does when the
        // axis changes.
        _version++;
        Redraw();
    }

    /// <summary>
    /// The button shows as selected when the stored axis setting (default "distancia") equals tag.
    /// </summary>
    Button AxisSegment(string title, string tag) => Segment(Ui.T(title, 12, FontWeights.Medium), Ajustes.Text("analiseEixo", "distancia") == tag, () =>
    {
        // Clicking the active axis does nothing. Switching stores the tag, then clears cursor,
        // range and zoom arming together before bumping _version and redrawing.
        if (Ajustes.Text("analiseEixo", "distancia") == tag) return;
        Ajustes.Set("analiseEixo", tag);
        M.Cursor = null; M.Range = null; _zoomArmed = false;
        _version++;
        Redraw();
    });

    /// <summary>Texto numérico centrado na célula.</summary>
    internal static TextBlock Cell(string t, Brush? c = null, bool bold = false)
    {
        var cell = Ui.Num(Ui.T(t, 12, bold ? FontWeights.Bold : FontWeights.Normal, c));
        cell.HorizontalAlignment = HorizontalAlignment.Center;
        cell.VerticalAlignment = VerticalAlignment.Center;
        return cell;
    }

    /// <summary>
    /// Lays card frames out on a Canvas inside a ScrollViewer that scrolls only vertically. _cards
    /// maps card ids to frames, and _dividers maps placement keys to handle controls that Place
    /// keeps in step with the tree.
    /// </summary>
    sealed class Board
    {
        readonly AnalysisPage _page;
        readonly Canvas _canvas = new();
        /// <summary>
        /// This is the drop preview. It is not hit-test visible, so it never takes pointer input
        /// from the cards under it.
        /// </summary>
        readonly Microsoft.UI.Xaml.Controls.Border _drop = new()
        {
            Visibility = Visibility.Collapsed,
            CornerRadius = new CornerRadius(4),
            BorderThickness = new Thickness(2),
            IsHitTestVisible = false,
        };
        readonly ScrollViewer _scroll;
        readonly Dictionary<Guid, FrameworkElement> _cards = [];
        readonly Dictionary<string, Divider> _dividers = [];
        BoardPlacement? _placed;
        /// <summary>
        /// The scroll viewer's size. Place does nothing until the width is positive.
        /// </summary>
        double _w, _h;
        AnalysisLayout Layout => _page._layout;
        /// <summary>
        /// Written by DragMoved and read by DragEnded: the target card, the side, and whether the
        /// drop lands on an outer board edge instead of on a card.
        /// </summary>
        Guid? _dragTarget;
        DropSide? _dragSide;
        bool _dragEdge;

        /// <summary>
        /// A press stores the divider as it is at that moment, plus the pointer coordinate on its
        /// axis. Each move passes Layout.Drag the lengths from press time and the total offset
        /// since the press, so the offsets do not pile up across moves.
        /// </summary>
        sealed class Divider : Grid
        {
            readonly Board _board;
            readonly Microsoft.UI.Xaml.Controls.Border _mark = new() { CornerRadius = new(2), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            BoardPlacement.Divider _d;
            (BoardPlacement.Divider D, double Start)? _drag;

            public Divider(Board board, BoardPlacement.Divider d)
            {
                _board = board;
                _d = d;
                Background = Palette.Clear;
                _mark.Background = new SolidColorBrush(Palette.WithAlpha(board._page._p.TextColor, 0.25));
                Children.Add(_mark);
                // A Vertical divider follows Y (see the drag code), so it gets the north-south
                // cursor.
                ProtectedCursor = InputSystemCursor.Create(d.Vertical ? InputSystemCursorShape.SizeNorthSouth : InputSystemCursorShape.SizeWestEast);
                ToolTipService.SetToolTip(this, "Arraste para mudar o tamanho (duplo clique: dividir por igual)");
                PointerPressed += (_, e) => { var p = board.Position(e); _drag = (_d, _d.Vertical ? p.Y : p.X); CapturePointer(e.Pointer); e.Handled = true; };
                PointerMoved += (_, e) =>
                {
                    if (_drag is not var (div, start)) return;
                    var p = board.Position(e);
                    board.Layout.Drag(div, div.Lengths, (div.Vertical ? p.Y : p.X) - start);
                    // The board is placed again on every move so cards follow live. Saving waits
                    // for release, capture loss or a double tap.
                    board.Place();
                };
                PointerReleased += (_, e) => { _drag = null; ReleasePointerCapture(e.Pointer); board._page.FlushSave(); };
                PointerCaptureLost += (_, _) => { _drag = null; board._page.FlushSave(); };
                DoubleTapped += (_, _) =>
                {
                    board.Layout.Equalize(_d);
                    board.Place();
                    board._page.FlushSave();
                };
            }

            /// <summary>
            /// Place calls this on every pass. Storing d means the next press starts from the
            /// current lengths. The mark is 36×3 for vertical dividers and 3×36 otherwise.
            /// </summary>
            public void Set(BoardPlacement.Divider d)
            {
                _d = d;
                Canvas.SetLeft(this, d.Rect.X);
                Canvas.SetTop(this, d.Rect.Y);
                Width = d.Rect.W;
                Height = d.Rect.H;
                _mark.Width = d.Vertical ? 36 : 3;
                _mark.Height = d.Vertical ? 3 : 36;
            }
        }

        public Board(AnalysisPage page)
        {
            _page = page;
            _drop.BorderBrush = Palette.Orange;
            _scroll = new ScrollViewer
            {
                Content = _canvas,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            };
            var host = new Grid { Padding = new Thickness(24) };
            host.Children.Add(_scroll);
            // When the view has no cards, a centred hint is layered over the scroll area inside
            // the padded host.
            if (Layout.View.Cards.Count == 0)
                host.Children.Add(new TextBlock
                { Text = "Use o botão Cartão para montar esta view.", Foreground = page._p.Secondary, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center });
            Root = host;
            // Frames are created only here, from the cards present at construction. Place
            // positions only cards found in _cards.
            foreach (var card in Layout.View.Cards)
            {
                var f = page.CardFrame(card);
                _cards[card.Id] = f;
                _canvas.Children.Add(f);
            }
            // Adding _drop after all the frames puts it above them in z-order.
            _canvas.Children.Add(_drop);
            // Every resize stores the new size and places the board again.
            _scroll.SizeChanged += (_, e) =>
            {
                _w = e.NewSize.Width;
                _h = e.NewSize.Height;
                Place();
            };
        }

        public FrameworkElement Root { get; }

        public void Place()
        {
            if (_w <= 0) return;
            Ui.CloseToolTips(_scroll.XamlRoot); // ToolTips vivem no popup global: colunas que zeram somem do layout e deixavam o do mouse preso no canto
            var root = Layout.View.Root;
            // A página se estica para caber o conteúdo (cota mínima das caixas): nunca overflow.
            var height = Math.Max(_h, root?.Minimum(true) ?? 0);
            _canvas.Width = _w;
            _canvas.Height = height;
            // A new placement is built on every call from the root, the width and the stretched
            // height. DragMoved tests the pointer against this placement.
            _placed = new(root, _w, height);
            // Placed cards with no frame are skipped, and negative sizes clamp to 0.
            foreach (var (card, box) in _placed.Cards)
                if (_cards.TryGetValue(card.Id, out var f))
                {
                    Canvas.SetLeft(f, box.X);
                    Canvas.SetTop(f, box.Y);
                    f.Width = Math.Max(0, box.W);
                    f.Height = Math.Max(0, box.H);
                }
            // As alças dos divisores acompanham a mesma árvore.
            var seen = new HashSet<string>();
            // Handles are reused by key, so the element being dragged stays the same when Place
            // runs during its own drag. Keys missing from this pass are removed below.
            foreach (var d in _placed.Dividers)
            {
                seen.Add(d.Key);
                if (!_dividers.TryGetValue(d.Key, out var h)) { _dividers[d.Key] = h = new(this, d); _canvas.Children.Add(h); }
                h.Set(d);
            }
            // ToList snapshots the stale keys first, because the loop removes entries from
            // _dividers.
            foreach (var key in _dividers.Keys.Where(k => !seen.Contains(k)).ToList())
            { _canvas.Children.Remove(_dividers[key]); _dividers.Remove(key); }
        }

        /// <summary>Marca o ponto onde o cartão arrastado vai cair.</summary>
        public void DragMoved(Guid card, Point p)
        {
            // Drag state is reset on every move, so a stale target never reaches DragEnded.
            _dragTarget = null; _dragSide = null; _dragEdge = false;
            // With no placement yet, or fewer than two placed cards, there is nowhere to drop.
            if (_placed is not { Cards.Count: >= 2 })
            {
                _drop.Visibility = Visibility.Collapsed;
                return;
            }
            Box? b = null;
            // A point up to 22 pixels outside an edge targets that edge, shown as a 12-pixel
            // strip. Left and right are tested first, so a corner counts as a side. For example, X
            // = -10 gives Left, while X = -30 matches nothing.
            if (p.X is < 0 and > -22) { _dragSide = DropSide.Left; _dragEdge = true; b = new(0, 0, 12, _canvas.Height); }
            else if (p.X > _w && p.X < _w + 22) { _dragSide = DropSide.Right; _dragEdge = true; b = new(_w - 12, 0, 12, _canvas.Height); }
            else if (p.Y is < 0 and > -22) { _dragSide = DropSide.Above; _dragEdge = true; b = new(0, 0, _w, 12); }
            else if (p.Y > _canvas.Height && p.Y < _canvas.Height + 22) { _dragSide = DropSide.Below; _dragEdge = true; b = new(0, _canvas.Height - 12, _w, 12); }
            else foreach (var (c, box) in _placed.Cards)
                    if (c.Id != card && p.X >= box.X && p.X <= box.Right && p.Y >= box.Y && p.Y <= box.Bottom)
                    {
                        // The target is the first other card containing the point, edges included.
                        // The preview covers the half named by Side, or the whole box for any
                        // other side value.
                        var side = AnalysisLayout.Side(p.X - box.X, p.Y - box.Y, box.W, box.H);
                        _dragTarget = c.Id; _dragSide = side;
                        b = side switch
                        {
                            DropSide.Left => box with { W = box.W / 2 },
                            DropSide.Right => box with { X = box.X + box.W / 2, W = box.W / 2 },
                            DropSide.Above => box with { H = box.H / 2 },
                            DropSide.Below => box with { Y = box.Y + box.H / 2, H = box.H / 2 },
                            _ => box,
                        };
                        break;
                    }
            if (b is not { } bb) { _drop.Visibility = Visibility.Collapsed; return; }
            // Edge strips are nearly opaque (0.9). Card halves use 0.28 so the card below stays
            // visible.
            _drop.Background = new SolidColorBrush(Palette.WithAlpha(Palette.OrangeColor, _dragEdge ? 0.9 : 0.28));
            Canvas.SetLeft(_drop, bb.X);
            Canvas.SetTop(_drop, bb.Y);
            _drop.Width = Math.Max(0, bb.W);
            _drop.Height = Math.Max(0, bb.H);
            _drop.Visibility = Visibility.Visible;
        }

        public void DragEnded(Guid card)
        {
            _drop.Visibility = Visibility.Collapsed;
            // Without a side from the last DragMoved, the layout is left unchanged and
            // LayoutChanged is not called.
            if (_dragSide is not { } side)
            {
                return;
            }

            if (_dragEdge)
            {
                Layout.MoveToEdge(card, side);
            }
            else
            {
                if (_dragTarget is not { } target)
                {
                    return;
                }

                // A card drop needs a target as well as a side; edge drops need only the side.
                Layout.Move(card, side, target);
            }
            _page.LayoutChanged();
        }

        public Point Position(PointerRoutedEventArgs e) => e.GetCurrentPoint(_canvas).Position;
    }

    /// <summary>Alça de arraste de um cartão.</summary>
    private sealed class Grip : Grid
    {
        /// <summary>
        /// Pointer capture keeps moves routed to this grip while the pointer crosses other cards.
        /// Positions are taken in board-canvas coordinates.
        /// </summary>
        public Grip(AnalysisPage page, AnalysisCard card)
        {
            Width = 18; Height = 18; Background = Palette.Clear;
            Children.Add(Ui.I("\uE700", 11, page._p.Secondary));
            ProtectedCursor = InputSystemCursor.Create(InputSystemCursorShape.SizeAll);
            ToolTipService.SetToolTip(this, "Arraste para o lado, para cima ou para baixo de outro cartão; no meio dele, trocam de lugar");
            bool dragging = false;
            PointerPressed += (_, e) =>
            {
                dragging = true;
                // The card id stays in _layout.Dragging for the whole drag and is cleared on
                // release or on capture loss.
                page._layout.Dragging = card.Id;
                CapturePointer(e.Pointer);
                e.Handled = true;
            };
            PointerMoved += (_, e) =>
            {
                if (dragging)
                    page._board?.DragMoved(card.Id, page._board.Position(e));
            };
            PointerReleased += (_, e) =>
            {
                if (!dragging) return;
                dragging = false;
                page._layout.Dragging = null;
                ReleasePointerCapture(e.Pointer);
                page._board?.DragEnded(card.Id);
            };
            PointerCaptureLost += (_, _) =>
            {
                if (!dragging) return;
                dragging = false;
                page._layout.Dragging = null;
                // Losing capture never drops the card. DragMoved with a point far outside every
                // card and edge band clears target and side and hides the preview, and DragEnded
                // is not called.
                page._board?.DragMoved(card.Id, new Windows.Foundation.Point(-1_000_000_000, -1_000_000_000));
            };
        }
    }

    sealed partial class ChartView
    {
        /// <summary>
        /// Holds the page and channel for one chart. Id is the channel id, and Card is the id of
        /// the card showing the chart.
        /// </summary>
        readonly AnalysisPage _page;
        readonly AnalysisModel.Channel _ch;

        /// <summary>
        /// Only the left plot margin is non-zero (74), and Pin is 6.
        /// </summary>
        internal const float Left = 74;
        const float Right = 0, Top = 0, Bottom = 0;
        const float Pin = 6;

        readonly StackPanel _legendRows = new() { Spacing = 1 };
        readonly Border _legend;
        readonly Canvas _overlay;
        readonly Border _preview;
        double? _dragFrom, _dragTo;
        bool _movingTitle;
        Windows.Foundation.Point _pointer;
        readonly List<(LapKey Key, LapNote Note, Vector2 At)> _pins = [];
        (LapKey Key, LapNote Note)? _draft;
        Guid? _hover, _open;
        public CanvasControl Canvas { get; }
        public Grid Root { get; }
        (double Min, double Max) _yRange = default;
        public Guid Card { get; }
        public string Id => _ch.Id;
    }

}
