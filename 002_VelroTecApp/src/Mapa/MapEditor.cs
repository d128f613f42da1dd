/*
 * Opens a modal sheet for editing a working copy of a track map. The user clicks the trace to add
 * sector splits, drags split handles to move them, selects and names sectors in the side bar,
 * zooms and pans, and nudges the trace against an optional background image. Closure locals hold
 * all editor state: selection, drag index, zoom, pan, offset and `result`. The draw handler, the
 * pointer handlers and the side-bar rebuilders all read and write that shared state. The editor
 * returns the edited draft only when Save or Ctrl+S sets `result`; any other close returns null.
 */
using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.UI.Xaml;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.Foundation;
using Windows.System;
using VelroTec.Core.Database;
using VelroTec.Core.Telemetria;
using VelroTec.App.Infra;

namespace VelroTec.App.Mapa;

/// <summary>Editor do mapa em etapas: cada divisão vira um setor, nomeado na barra lateral.</summary>
public static class MapEditor
{
    /// <summary>
    /// Every edit goes to `draft`. The caller receives it only through `result`, so cancelling or
    /// dismissing the sheet leaves the returned value null.
    /// </summary>
    public static async Task<TrackMap?> Show(XamlRoot root, Palette p, TrackMap map, SessionDatabase? db)
    {
        var draft = map.Copy();
        // The trace is taken once here and reused by every drawing call and hit test. No handler
        // recomputes it.
        var trace = draft.Trace();
        // `selected` indexes both `draft.Bounds` and the side-bar rows. `dragging` indexes a
        // split, meaning the end of sector k, where k is below `Sectors.Count - 1`.
        int? selected = null;
        int? dragging = null;
        // Every path that changes `zoom` keeps it between 1 and 12. Pan is reset to zero whenever
        // zoom returns to 1.
        double zoom = 1, panX = 0, panY = 0;
        // The background alignment is stored per track in the database. Without a database it
        // starts at (0,0) and is never persisted.
        var offset = db?.MapOffsetFor(draft.Track) ?? new MapOffset(0, 0);
        TrackMap? result = null;

        var panel = new Grid { Background = p.Card };
        var d = Sheet.Make(root, panel, 1000, 680);
        Ui.Row(panel, Ui.Auto, Ui.Auto, Ui.Star(1), Ui.Auto, Ui.Auto);

        var count = Ui.T("", 12, color: p.Secondary);
        count.VerticalAlignment = VerticalAlignment.Center;

        // ---- topo ----
        var top = new Grid { Padding = new Thickness(16), ColumnSpacing = 12 };
        Ui.Col(top, Ui.Star(1), Ui.Auto, Ui.Auto);
        var bgHost = new Border { VerticalAlignment = VerticalAlignment.Center };
        Ui.Add(top,
            Ui.At(Ui.T($"Mapa de {draft.Track}", 16, Microsoft.UI.Text.FontWeights.Bold), 0, 0),
            Ui.At(count, 0, 1), Ui.At(bgHost, 0, 2));

        // ---- plano ----
        var canvas = new CanvasControl { ClearColor = Microsoft.UI.Colors.Transparent };
        Windows.Foundation.TypedEventHandler<CanvasControl, CanvasDrawEventArgs>? draw = null;

        // ---- menus ----
        var side = new StackPanel { Spacing = 10, Padding = new Thickness(16) };
        var alignHost = new Border { HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(10) };
        var backdrop = new MapBackdrop();
        // Repaints once the backdrop reports it has loaded, so the image appears without waiting
        // for user input.
        backdrop.Loaded += () => canvas.Invalidate();

        // Filled by RebuildSide in the same order as the sectors. SectorHighlights uses it to
        // recolour rows without rebuilding the panel.
        var sectorRows = new List<(Grid row, TextBlock label)>();

        void Count()
        {
            // The int cast truncates the length. For example, a length of 1234.7 with 3 sectors
            // shows "1234 m · 3 setores".
            count.Text = $"{(int)draft.Length} m · {draft.Sectors.Count} setores";
        }

        // Builds the screen mapping with a 30 px margin and the current zoom and pan. The
        // alignment offset is applied only while a background is shown.
        MapFit Fit() => MapFit.Plain(trace, canvas.ActualWidth, canvas.ActualHeight, 30, zoom, panX, panY,
            MapSetting.Current == MapBackground.None ? null : offset);

        draw = (b, a) =>
        {
            var d = a.DrawingSession;
            var w = canvas.ActualWidth;
            var hgt = canvas.ActualHeight;
            // Nothing is drawn for a trace with fewer than two points or a canvas narrower than 10
            // px.
            if (trace.X.Length < 2 || w < 10) return;
            var f = Fit();
            var bg = MapSetting.Current;
            if (bg != MapBackground.None && draft.Points.Count > 0)
            {
                var ref0 = draft.Points[0];
                // The backdrop is requested for the region of an unzoomed, unpanned fit without
                // offset, scaled by 1.6, and `w * 3` is also passed. It is then drawn with the
                // current fit minus the shift, while the trace itself is drawn with `f`, which
                // includes the offset.
                backdrop.Want(bg, MapFit.Plain(trace, w, hgt, 30, 1, 0, 0, null).Region(w, hgt, ref0).Scaled(1.6), w * 3);
                backdrop.Draw(d, f.WithShift(null).Region(w, hgt, ref0), w, hgt);
            }
            // A dark 8 px path under the whole trace acts as the base that the coloured sectors
            // are drawn over.
            using (var path = MapDraw.Path(d, f, trace, 0, -1, 2))
                d.DrawGeometry(path, Palette.Rgb(0, 0, 0, 0.55), 8, MapDraw.Round);

            var bounds = draft.Bounds;
            // Sectors alternate orange and blue by parity, and the selected one is drawn in
            // `Picked` and wider. A sector whose end maps to the same trace index as its start is
            // skipped.
            for (int b2 = 0; b2 < bounds.Count; b2++)
            {
                var (from, to) = bounds[b2];
                if (Index(to) > Index(from))
                    using (var path = MapDraw.Path(d, f, trace, Index(from), Index(to), 2))
                        d.DrawGeometry(path,
                            selected == b2 ? Picked : b2 % 2 == 0 ? Palette.OrangeColor : Blue,
                            selected == b2 ? 6 : 4, MapDraw.Round);
            }
            MapDraw.Tick(d, f, trace, 0, 12, p.TextColor, 3);
            // A handle is drawn at the end of every sector except the last. These are the same
            // points that PointerPressed tests for dragging.
            for (int k = 0; k < draft.Sectors.Count - 1; k++)
            {
                var pt = MapDraw.V(At(f, draft.Sectors[k].End));
                d.FillCircle(pt, 7, Palette.OrangeColor);
                d.DrawCircle(pt, 7, p.CardColor, 2);
            }
            // The numbered markers sit 16 px off the trace at each sector's midpoint distance. The
            // release handler tests clicks at this same position, so both places must stay in
            // sync.
            for (int b2 = 0; b2 < bounds.Count; b2++)
            {
                var (from, to) = bounds[b2];
                var at = Index((from + to) / 2);
                MapDraw.Marker(d, MapDraw.V(f.OffsetPoint(trace.X[at], trace.Y[at], (from + to) / 2, trace, 16)),
                    b2 + 1, p, selected == b2);
            }
            // O licenciamento das imagens que estão no mapa em baixo.
            MapDraw.Credit(d, bg, w, hgt, p);
        };
        canvas.Draw += draw;

        // `Index` turns a distance along the track into a trace index via MapDraw.Index. `At` then
        // projects that trace point through the given fit.
        int Index(double dist) => MapDraw.Index(trace, dist);
        (double x, double y) At(MapFit f, double dist)
        {
            var idx = Index(dist);
            return f.Point(trace.X[idx], trace.Y[idx]);
        }

        void Redraw()
        {
            Count();
            canvas.Invalidate();
        }

        (double, double)? press = null;
        (double, double)? panStart = null;
        bool panning = false;

        canvas.PointerPressed += (_, e) =>
        {
            var p0 = e.GetCurrentPoint(canvas).Position;
            var fit = Fit();
            dragging = null;
            // The hit box is 9 px in each direction around each handle. The first match wins, so
            // overlapping handles resolve to the lower split.
            for (var k = 0; k < draft.Sectors.Count - 1; k++)
            {
                var at = At(fit, draft.Sectors[k].End);
                if (Math.Abs(at.x - p0.X) <= 9 && Math.Abs(at.y - p0.Y) <= 9) { dragging = k; break; }
            }
            // Press and pan origin are recorded for every press. Pointer capture keeps move and
            // release events arriving when the pointer leaves the canvas.
            press = (p0.X, p0.Y);
            panStart = (panX, panY);
            panning = false;
            canvas.CapturePointer(e.Pointer);
        };
        canvas.PointerMoved += (_, e) =>
        {
            // Moves without a press, such as hovering, are ignored.
            if (press is null) return;
            var now = e.GetCurrentPoint(canvas).Position;
            if (dragging is int k)
            {
                // While dragging, the split jumps to the track distance nearest the pointer. The
                // side bar is rebuilt only on release; Redraw refreshes the header count
                // meanwhile.
                draft.MoveSplit(k, Fit().Nearest(trace, now.X, now.Y).Item1);
                Redraw();
                return;
            }
            // Panning starts only after the pointer travels 4 px in Manhattan distance. For
            // example, 2 px right plus 1 px down sums to 3, which still counts as a click. Once
            // panning starts, it lasts until release.
            if (!panning && Math.Abs(now.X - press.Value.Item1) + Math.Abs(now.Y - press.Value.Item2) < 4) return;
            panning = true;
            // The new pan is the pan at press time plus the pointer displacement since the press.
            panX = panStart!.Value.Item1 + now.X - press.Value.Item1;
            panY = panStart!.Value.Item2 + now.Y - press.Value.Item2;
            canvas.Invalidate();
        };
        canvas.PointerReleased += (_, e) =>
        {
            var p0 = e.GetCurrentPoint(canvas).Position;
            var wasDrag = dragging is not null;
            var wasPan = panning;
            // All gesture state is cleared first, so every return path below leaves the editor
            // idle.
            press = null; panStart = null; panning = false; dragging = null;
            canvas.ReleasePointerCapture(e.Pointer);
            if (wasDrag) { RebuildSide(); return; }        // a divisa já mexeu no plano
            if (wasPan) return;
            // A plain click is resolved in order: first against sector markers, then against the
            // trace line.
            var bounds = draft.Bounds;
            var fit = Fit();

            // Clicar no número do setor seleciona o setor.
            for (int i = 0; i < bounds.Count; i++)
            {
                var (from, to) = bounds[i];
                var mid = (from + to) / 2;
                var idx = Index(mid);
                var lp = fit.OffsetPoint(trace.X[idx], trace.Y[idx], mid, trace, 16);
                // Markers use a 10 px box, slightly larger than the 9 px handle box.
                if (Math.Abs(lp.Item1 - p0.X) <= 10 && Math.Abs(lp.Item2 - p0.Y) <= 10)
                {
                    selected = i;
                    SectorHighlights();
                    canvas.Invalidate();
                    return;
                }
            }

            // Clique na linha do traçado cria uma divisa ali.
            var near = fit.Nearest(trace, p0.X, p0.Y);
            // `Item2` at or beyond 24 counts as a click away from the trace. It clears the
            // selection instead of adding a split.
            if (near.Item2 >= 24) { selected = null; SectorHighlights(); canvas.Invalidate(); return; }
            draft.AddSplit(near.Item1);
            var after = draft.Bounds;
            // After the split is added, the bound starting within 0.5 of the clicked distance is
            // selected, which is the sector that begins at the new split. If none matches, the
            // selection is cleared.
            var idx2 = after.FindIndex(bnd => Math.Abs(bnd.Item1 - near.Item1) < 0.5);
            selected = idx2 < 0 ? null : idx2;
            RebuildSide();
            Redraw();
        };
        // Losing capture, for instance to another window, abandons any press, pan or drag in
        // progress.
        canvas.PointerCaptureLost += (_, _) => { press = null; panning = false; dragging = null; };
        canvas.PointerWheelChanged += (_, e) =>
        {
            var wheel = e.GetCurrentPoint(canvas).Properties.MouseWheelDelta;
            if (wheel == 0) return;
            e.Handled = true;
            // Each 120-unit wheel notch multiplies zoom by e^0.25, about 1.284. For example, zoom
            // 1 becomes 1.284 after one notch forward, while a notch back from 1 stays clamped at
            // 1.
            zoom = Math.Min(12, Math.Max(1, zoom * Math.Exp(wheel / 120.0 * 0.25)));
            if (zoom == 1) panX = panY = 0;
            canvas.Invalidate();
        };

        // Every zoom button runs its action and then repaints.
        Button ZoomBtn(string glyph, string tip, Action a) => Ui.Plain(new Border
        { Width = 26, Height = 22, Child = Ui.I(glyph, 12, p.Text) }, () => { a(); canvas.Invalidate(); }, tip);

        Button AlignBtn(string glyph, string tip, double e, double n) => Ui.Plain(new Border
        { Width = 26, Height = 22, Child = Ui.I(glyph, 12, p.Text) },
            () =>
            {
                // Holding Alt (`VirtualKey.Menu`) makes each nudge 5 m instead of 0.5 m. The `e`
                // and `n` arguments are direction signs along east and north.
                var step = Microsoft.UI.Input.InputKeyboardSource.GetKeyStateForCurrentThread(VirtualKey.Menu)
                    .HasFlag(Windows.UI.Core.CoreVirtualKeyStates.Down) ? 5 : 0.5;
                // The new offset is saved and then read back, so the editor keeps whatever the
                // database holds. Without a database only the local value changes.
                offset = new MapOffset(offset.East + e * step, offset.North + n * step);
                db?.SetMapOffset(draft.Track, offset);
                offset = db?.MapOffsetFor(draft.Track) ?? offset;
                RebuildAlign();
                canvas.Invalidate();
            }, tip);

        void RebuildAlign()
        {
            // The alignment panel exists only while a background is selected.
            if (MapSetting.Current == MapBackground.None)
            { alignHost.Child = null; return; }
            var reset = Ui.Plain(new Border { Width = 26, Height = 22, Child = Ui.I("\uE777", 12, p.Text) },
                () => { offset = new MapOffset(0, 0); db?.SetMapOffset(draft.Track, offset); RebuildAlign(); canvas.Invalidate(); },
                "Zerar o alinhamento");
            reset.IsEnabled = !offset.IsZero;
            // Under a culture with '.' as the decimal separator, East 1.5 and North -0.5 display
            // as "L +1,5 m · N -0,5 m".
            var note = offset.IsZero ? "sem ajuste"
                : $"L {offset.East:+0.0;-0.0;0,0} m · N {offset.North:+0.0;-0.0;0,0} m".Replace('.', ',');
            alignHost.Child = new Border
            {
                Padding = new Thickness(6), CornerRadius = new CornerRadius(4),
                Background = p.Card, BorderBrush = p.Line, BorderThickness = new Thickness(1),
                Child = Ui.V(4,
                    Ui.T("Alinhar traçado ao mapa", 11, Microsoft.UI.Text.FontWeights.SemiBold),
                    Ui.H(2,
                        AlignBtn("\uE72B", "Traçado 0,5 m para oeste (Alt: 5 m)", -1, 0),
                        AlignBtn("\uE74B", "Traçado 0,5 m para o sul (Alt: 5 m)", 0, -1),
                        AlignBtn("\uE74A", "Traçado 0,5 m para o norte (Alt: 5 m)", 0, 1),
                        AlignBtn("\uE72A", "Traçado 0,5 m para leste (Alt: 5 m)", 1, 0),
                        reset),
                    Ui.Num(Ui.T(note, 10, color: p.Secondary))),
            };
        }

        // ---------------------------------------------------------------- barra lateral
        void RebuildSide()
        {
            // The panel is rebuilt from scratch, which recreates every row and handler. This keeps
            // each captured `idx` consistent with the current sector list.
            side.Children.Clear();
            sectorRows.Clear();

            var name = new TextBox { Text = draft.Name, PlaceholderText = "Ex.: Curvas, 3 setores" };
            // The version name is written straight into the draft on every keystroke.
            name.TextChanged += (_, _) => draft.Name = name.Text;
            side.Children.Add(Ui.V(4, Ui.T("Nome da versão", 12, color: p.Secondary), name));

            // Both presets replace the whole sector list, so the old selection no longer applies
            // and is cleared.
            var corner = Sheet.Normal("1 setor por curva", () =>
            {
                draft.SetCornerSectors();
                selected = null;
                RebuildSide();
                Redraw();
            });
            var equal = new DropDownButton { Content = "Setores iguais" };
            var flyout = new MenuFlyout();
            // Offers 2 through 8 equal sectors. `k` copies `n` so each menu item captures its own
            // count.
            for (int n = 2; n <= 8; n++)
            {
                var k = n;
                flyout.Items.Add(Ui.Item($"{n} setores", () =>
                {
                    draft.SetEqualSectors(k);
                    selected = null;
                    RebuildSide();
                    Redraw();
                }, true));
            }
            equal.Flyout = flyout;
            side.Children.Add(Ui.H(6, corner, equal));
            side.Children.Add(Ui.Pad(Ui.T("Setores", 12, color: p.Secondary), 0, 4, 0, 0));

            var list = new StackPanel { Spacing = 4 };
            var bounds = draft.Bounds;
            for (int k = 0; k < draft.Sectors.Count; k++)
            {
                int idx = k;
                var sector = draft.Sectors[k];
                // `bounds[k]` relies on Bounds having one entry per sector, in the same order.
                var (from, to) = bounds[k];
                var row = new Grid
                {
                    Background = selected == k ? new SolidColorBrush(Palette.WithAlpha(Palette.OrangeColor, 0.12)) : Palette.Clear,
                    Padding = new Thickness(4), ColumnSpacing = 6, CornerRadius = new CornerRadius(3),
                };
                Ui.Col(row, Ui.Px(18), Ui.Star(1), Ui.Px(46), Ui.Auto);
                var num = Ui.T($"{k + 1}", 10, Microsoft.UI.Text.FontWeights.Bold,
                    selected == k ? Palette.Orange : p.Secondary);
                num.VerticalAlignment = VerticalAlignment.Center;
                num.HorizontalAlignment = HorizontalAlignment.Center;
                var box = new TextBox { Text = sector.Name, PlaceholderText = $"Setor {k + 1}" };
                box.TextChanged += (_, _) => draft.Sectors[idx].Name = box.Text;
                // Focusing a name box only recolours the rows. A full rebuild here would remove
                // the box that is receiving focus.
                box.GotFocus += (_, _) =>
                {
                    if (selected != idx) { selected = idx; SectorHighlights(); canvas.Invalidate(); }
                };
                // The shown length is `to - from` truncated to whole metres.
                var len = Ui.Num(Ui.T($"{(int)(to - from)} m", 11, color: p.Secondary));
                len.VerticalAlignment = VerticalAlignment.Center;
                len.HorizontalAlignment = HorizontalAlignment.Right;
                var merge = Ui.Plain(new Border
                {
                    Width = 22, Height = 22,
                    Child = Ui.I("\uE738", 12, p.Secondary),
                }, () =>
                {
                    // This removes the split at the end of this sector. For the last sector, it
                    // removes the preceding split instead. For example, with 3 sectors, merging
                    // sector 3 (idx 2) calls RemoveSplit(1).
                    draft.RemoveSplit(idx == draft.Sectors.Count - 1 ? idx - 1 : idx);
                    selected = null;
                    RebuildSide();
                    Redraw();
                }, "Juntar com o setor seguinte");
                // Merging is disabled when only one sector remains.
                merge.IsEnabled = draft.Sectors.Count >= 2;
                Ui.Add(row, Ui.At(num, 0, 0), Ui.At(box, 0, 1), Ui.At(len, 0, 2), Ui.At(merge, 0, 3));
                row.Tapped += (_, _) =>
                {
                    if (selected == idx) return;
                    selected = idx;
                    SectorHighlights();
                    canvas.Invalidate();
                };
                list.Children.Add(row);
                sectorRows.Add((row, num));
            }
            side.Children.Add(list);
        }

        // Recolours existing rows to match `selected` without rebuilding them, so text boxes keep
        // their focus and caret.
        void SectorHighlights()
        {
            for (int k = 0; k < sectorRows.Count; k++)
            {
                sectorRows[k].row.Background = selected == k
                    ? new SolidColorBrush(Palette.WithAlpha(Palette.OrangeColor, 0.12)) : Palette.Clear;
                sectorRows[k].label.Foreground = selected == k ? Palette.Orange : p.Secondary;
            }
        }

        // ---- zoom ----
        var zoomBox = new Border
        {
            Padding = new Thickness(3), CornerRadius = new CornerRadius(4),
            Background = p.Card, BorderBrush = p.Line, BorderThickness = new Thickness(1),
            HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(10),
            Child = Ui.H(2,
                ZoomBtn("\uE71F", "Afastar", () => { zoom = Math.Max(1, zoom / 1.5); if (zoom == 1) panX = panY = 0; }),
                ZoomBtn("\uE8A3", "Aproximar", () => zoom = Math.Min(12, zoom * 1.5)),
                ZoomBtn("\uE740", "Ajustar: pista inteira", () => { zoom = 1; panX = panY = 0; })),
        };
        // The canvas fills the plan area, with the zoom buttons overlaid top-right and the
        // alignment panel bottom-left.
        var plan = new Grid { Margin = new Thickness(16), Background = p.Background, CornerRadius = new CornerRadius(4) };
        plan.Children.Add(canvas);
        plan.Children.Add(zoomBox);
        plan.Children.Add(alignHost);
        var body = new Grid();
        Ui.Col(body, Ui.Star(1), Ui.Px(1), Ui.Px(320));
        Ui.Add(body,
            Ui.At(plan, 0, 0),
            Ui.At(Ui.Line(p, true), 0, 1),
            Ui.At(new ScrollViewer { Content = side }, 0, 2));

        // The footer is a local function declared further down. It closes over the dialog `d` to
        // hide the sheet.
        var footer = foot();

        // Ctrl+S salva.
        var accel = new KeyboardAccelerator { Key = VirtualKey.S, Modifiers = VirtualKeyModifiers.Control };
        // Ctrl+S behaves like Save: it stores the draft as the result and closes the sheet.
        accel.Invoked += (_, e) => { e.Handled = true; result = draft; d.Hide(); };
        panel.KeyboardAccelerators.Add(accel);

        Ui.Add(panel,
            Ui.At(top, 0, 0),
            Ui.At(Ui.Line(p, false), 1, 0),
            Ui.At(body, 2, 0),
            Ui.At(Ui.Line(p, false), 3, 0),
            Ui.At(footer, 4, 0));

        // The header, background menu, alignment panel and side bar are filled before the sheet is
        // shown. `ShowAsync` then waits until the sheet closes.
        Count();
        RebuildBg();
        RebuildAlign();
        RebuildSide();
        await d.ShowAsync();
        // The backdrop is cleared once the sheet closes, whichever way it was closed.
        backdrop.Clear();
        return result;

        // ------------------------------------------------------------ base
        void RebuildBg()
        {
            // Changing the background clears the cached backdrop and rebuilds the menu. The
            // alignment panel is also rebuilt because its visibility depends on
            // `MapSetting.Current`.
            bgHost.Child = BackgroundMenu.Make(p, () => { backdrop.Clear(); RebuildBg(); RebuildAlign(); canvas.Invalidate(); });
        }

        // ------------------------------------------------------------ rodapé
        Grid foot()
        {
            var panel = new Grid { Padding = new Thickness(12), ColumnSpacing = 8 };
            Ui.Col(panel, Ui.Star(1), Ui.Auto, Ui.Auto);
            var hint = Ui.T("Clique no traçado para dividir um setor · arraste uma divisão para mover",
                11, color: p.Secondary);
            hint.VerticalAlignment = VerticalAlignment.Center;
            Ui.Add(panel,
                Ui.At(hint, 0, 0),
                Ui.At(Sheet.Normal("Cancelar", () => d.Hide()), 0, 1),
                Ui.At(Sheet.Primary("Salvar", () => { result = draft; d.Hide(); }), 0, 2));
            return panel;
        }
    }

    /// <summary>
    /// Odd-indexed sectors use `Blue` and even-indexed ones use orange. `Picked` marks the selected
    /// sector.
    /// </summary>
    private static readonly Windows.UI.Color Blue = Palette.Rgb(0.31, 0.63, 1, 1);
    private static readonly Windows.UI.Color Picked = Palette.Rgb(1, 0.78, 0.35, 1);
}
