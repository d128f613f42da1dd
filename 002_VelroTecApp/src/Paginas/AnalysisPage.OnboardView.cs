/*
 * Draws a telemetry overlay on top of an onboard video using Win2D, and handles the events that
 * feed it. DrawOverlay samples the lap's values at the player position plus the video offset. It
 * then lays out a top row (lap time, delta, mini-map) and a bottom row (speed, rpm, brake/throttle
 * bars, g-force), all sized by one factor derived from the overlay width. Number and Shadowed
 * render shadowed text and return the x where the next item can start, so items chain left to
 * right. Dropped or picked video files are passed by path to Add.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using VelroTec.App.Infra;
using VelroTec.Core.Analise;
using VelroTec.Core.Database;
using VelroTec.Core.Telemetria;
using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.Brushes;
using Microsoft.Graphics.Canvas.Geometry;
using Microsoft.Graphics.Canvas.Text;
using Microsoft.Graphics.Canvas.UI.Xaml;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using WinRT.Interop;
using Windows.Storage.Pickers;
using CanvasTextFormat = Microsoft.Graphics.Canvas.Text.CanvasTextFormat;
using CanvasTextLayout = Microsoft.Graphics.Canvas.Text.CanvasTextLayout;
using CanvasWordWrapping = Microsoft.Graphics.Canvas.Text.CanvasWordWrapping;
using CanvasLineJoin = Microsoft.Graphics.Canvas.Geometry.CanvasLineJoin;

namespace VelroTec.App.Paginas;

public sealed partial class AnalysisPage
{
    /// <summary>Monitor de telemetria sobreposto ao vídeo onboard.</summary>
    internal sealed partial class OnboardView : IDisposable
    {
        // Cores do overlay
        static readonly Windows.UI.Color Red = Palette.Rgb(1, 0.36, 0.32);
        static readonly Windows.UI.Color Green = Palette.Rgb(0.38, 0.92, 0.52);
        static readonly Windows.UI.Color DeltaUp = Palette.Rgb(1, 0.55, 0.5);

        /// <summary>
        /// Draws nothing when Free or Outside is set, when there is no lap or video offset, when no
        /// stat is selected, when no values exist at that instant, or when the overlay has no size
        /// yet.
        /// </summary>
        void DrawOverlay(CanvasDrawingSession ds)
        {
            if (Free || Outside) return;
            if (Lap is not { } lap || Video?.Offset is not { } off) return;
            var shown = Shown;
            if (shown.Count == 0) return;
            if (M.OnboardValuesAt(lap, _player.Current + off) is not { } v) return;
            float W = (float)_overlay.ActualWidth, H = (float)_overlay.ActualHeight;
            if (W <= 0 || H <= 0) return;
            // Every size below is multiplied by s, which is W/300 clamped to 0.72–1.9. For
            // example, W=450 gives 1.5, W=150 gives 0.72 and W=900 gives 1.9.
            float s = (float)Math.Min(1.9, Math.Max(0.72, W / 300));

            // bottom vignette + top shade
            if (shown.Overlaps(new[] { OnboardStat.Speed, OnboardStat.Rpm,
                OnboardStat.Brake, OnboardStat.Throttle, OnboardStat.G }))
            {
                // Darkens only the bottom quarter: transparent down to 74% of the height, then
                // black at alpha 107. It is drawn only when a bottom-row stat is shown.
                using var vg = new CanvasLinearGradientBrush(ds, new[]
                {
                    new CanvasGradientStop { Position = 0.74f, Color = Colors.Transparent },
                    new CanvasGradientStop { Position = 1, Color = Windows.UI.Color.FromArgb(107, 0, 0, 0) },
                }) { StartPoint = new System.Numerics.Vector2(0, 0), EndPoint = new System.Numerics.Vector2(0, H) };
                ds.FillRectangle(0, 0, W, H, vg);
            }
            if (shown.Contains(OnboardStat.Lap) || shown.Contains(OnboardStat.Delta))
            {
                // Mirror of the vignette for the top row: black at alpha 102 at the top edge,
                // fading out by 22% of the height.
                using var bg = new CanvasLinearGradientBrush(ds, new[]
                {
                    new CanvasGradientStop { Position = 0, Color = Windows.UI.Color.FromArgb(102, 0, 0, 0) },
                    new CanvasGradientStop { Position = 0.22f, Color = Colors.Transparent },
                }) { StartPoint = new System.Numerics.Vector2(0, 0), EndPoint = new System.Numerics.Vector2(0, H) };
                ds.FillRectangle(0, 0, W, H, bg);
            }

            float pad = 7 * s, right = W - 7 * s, bottom = H - 5 * s;
            float topY = 5 * s;            // numbers top-aligned
            // Top-row numbers are passed fromTop=true and bottom-row numbers false, so topY is a
            // text top while botY is a baseline.
            float botY = bottom - 3 * s;   // numbers baseline-bottom-aligned

            // top row: lap time · delta · mini-map
            float tx = pad;
            // Number returns the x after the drawn text, so adding a 7*s gap makes the delta start
            // right after the lap time.
            if (shown.Contains(OnboardStat.Lap))
                tx = Number(ds, Fmt.Lap(v.LapTime), "", 11 * s, tx, topY, true, Colors.White) + 7 * s;
            // Zero and positive deltas get an explicit "+", and pt-BR gives a decimal comma. For
            // example, 0.25 becomes "+0,25" in DeltaUp, and -1.3 becomes "-1,30" in green.
            if (shown.Contains(OnboardStat.Delta) && v.Delta is { } dl)
                Number(ds, (dl >= 0 ? "+" : "") + dl.ToString("0.00", CultureInfo.GetCultureInfo("pt-BR")), "", 11 * s, tx, topY, true, dl > 0 ? DeltaUp : Green);
            if (shown.Contains(OnboardStat.Map))
                MiniMap(ds, lap, v.Index, right - 40 * s, topY, 40 * s, s);

            // bottom row (left → right): speed · rpm · brake/gas · force
            tx = pad;
            // The bottom row restarts at pad. A missing speed still takes space as a dash, whereas
            // a missing rpm is skipped and leaves tx unchanged.
            if (shown.Contains(OnboardStat.Speed))
                tx = Number(ds, v.Speed is { } sp ? ((int)Math.Round(sp)).ToString() : "—", "km/h", 17 * s, tx, botY, false, Colors.White) + 9 * s;
            if (shown.Contains(OnboardStat.Rpm) && v.Rpm is { } r)
                tx = Number(ds, ((int)Math.Round(r)).ToString(), "rpm", 11 * s, tx, botY, false, Colors.White) + 9 * s;
            if (shown.Contains(OnboardStat.Brake) || shown.Contains(OnboardStat.Throttle))
            {
                // Bars are 16*s by 2.5*s with their bottom on botY, so they sit on the same
                // baseline as the numbers.
                float bw = 16 * s, bh = 2.5f * s, by = botY - bh;
                if (shown.Contains(OnboardStat.Brake))
                {
                    // Brake fraction comes from the longitudinal value and the brake scale. With
                    // no Lon it is 0 and only the grey track is drawn; otherwise the red fill
                    // covers bw*brake.
                    double brake = v.Lon is { } lo0 ? OnboardValues.Brake(lo0, _scale.Brake) : 0;
                    ds.FillRoundedRectangle(tx, by, bw, bh, bh / 2, bh / 2, Windows.UI.Color.FromArgb(77, 255, 255, 255));
                    if (brake > 0) ds.FillRoundedRectangle(tx, by, (float)(bw * brake), bh, bh / 2, bh / 2, Red);
                    tx += bw + 3 * s;
                }
                if (shown.Contains(OnboardStat.Throttle))
                {
                    // Throttle is on/off only, so the whole bar turns green rather than filling
                    // proportionally.
                    bool gas = v.Lon is { } lo1 && OnboardValues.Throttle(lo1);
                    ds.FillRoundedRectangle(tx, by, bw, bh, bh / 2, bh / 2, gas ? Green : Windows.UI.Color.FromArgb(77, 255, 255, 255));
                }
            }
            if (shown.Contains(OnboardStat.G))
                Force(ds, v, right, botY, s);

            // rev-limiter bar (2 px along the very bottom edge)
            if (shown.Contains(OnboardStat.Rpm) && v.Rpm is { } rr)
                ds.FillRectangle(0, H - 2, (float)(W * Math.Min(1, Math.Max(0, rr / _scale.Rpm))), 2, Palette.OrangeColor);
        }

        /// <summary>Valor (com sombra) + unidade (text, /2). Right-aligned when alignRight; retorna x final.</summary>
        static float Number(CanvasDrawingSession ds, string value, string unit, float size, float x, float y, bool fromTop, Windows.UI.Color color, bool alignRight = false)
        {
            // The 1000x1000 layout box with NoWrap keeps the value on one line; the first line's
            // baseline converts a baseline y into the top y that DrawTextLayout expects.
            using var f = new CanvasTextFormat { FontFamily = "Segoe UI Variable Display", FontSize = size, FontWeight = FontWeights.SemiBold, WordWrapping = CanvasWordWrapping.NoWrap };
            using var l = new CanvasTextLayout(ds, value, f, 1000, 1000);
            float baseline = l.LineMetrics[0].Baseline;
            float topY = fromTop ? y : y - baseline;
            float uw = 0;
            CanvasTextLayout ul = null;
            if (unit.Length > 0)
            {
                // The unit font is half the value size, never below 6.5. uw includes a 2 px gap
                // before the unit.
                using var fu = new CanvasTextFormat { FontFamily = "Segoe UI Variable Text", FontSize = Math.Max(6.5f, size * 0.5f), FontWeight = FontWeights.Medium, WordWrapping = CanvasWordWrapping.NoWrap };
                ul = new CanvasTextLayout(ds, unit, fu, 1000, 1000);
                uw = (float)ul.LayoutBounds.Width + 2;
            }
            float w = (float)l.LayoutBounds.Width;
            // When right-aligned, x is moved left by the full value-plus-unit width, so the
            // returned end x equals the x passed in.
            if (alignRight) x -= w + uw;
            Shadowed(ds, l, x, topY, color);
            if (ul != null)
            {
                float ubase = ul.LineMetrics[0].Baseline;
                // Offsetting by the difference of the two baselines puts the smaller unit text on
                // the value's baseline, at 75% of the colour's alpha.
                Shadowed(ds, ul, x + w + 2, topY + baseline - ubase, Palette.WithAlpha(color, 0.75));
                // ul is created outside a using block because it is conditional, so it is disposed
                // here by hand.
                ul.Dispose();
            }
            return x + w + uw;
        }

        /// <summary>
        /// Two dark copies, one 0.7 px down and one 0.5 px diagonally, go under the coloured text
        /// so it stays readable over bright video.
        /// </summary>
        static void Shadowed(CanvasDrawingSession ds, CanvasTextLayout l, float x, float y, Windows.UI.Color c)
        {
            ds.DrawTextLayout(l, x, y + 0.7f, Windows.UI.Color.FromArgb(150, 0, 0, 0));
            ds.DrawTextLayout(l, x + 0.5f, y + 0.5f, Windows.UI.Color.FromArgb(110, 0, 0, 0));
            ds.DrawTextLayout(l, x, y, c);
        }

        /// <summary>
        /// Missing Lat or Lon count as 0. The circle is 24*s across, with its bottom 2*s below the
        /// baseline and its right edge on right.
        /// </summary>
        void Force(CanvasDrawingSession ds, OnboardValues v, float right, float baseLine, float s)
        {
            double lat = v.Lat ?? 0, lon = v.Lon ?? 0;
            float size = 24 * s;
            // Maps a g value to a pixel offset clamped to the circle's radius. For example, with
            // _scale.G=2 and size=24, 1 g gives 0.5*12=6 px, and 3 g clamps to 12 px.
            float Pos(double x) => (float)(Math.Min(1, Math.Max(-1, x / _scale.G)) * size / 2);
            var c = new System.Numerics.Vector2(right - size / 2, baseLine + 2 * s - size / 2);
            ds.DrawCircle(c, size / 2, Windows.UI.Color.FromArgb(140, 255, 255, 255), 1f);
            // Lateral g is negated on x, and longitudinal g moves the dot down when positive.
            ds.FillCircle(c.X + Pos(-lat), c.Y + Pos(lon), 2.5f * s, Palette.OrangeColor);
            string gt = Math.Sqrt(lat * lat + lon * lon).ToString("0.0", CultureInfo.GetCultureInfo("pt-BR"));
            // The magnitude combines both axes, e.g. lat 0.3 and lon 0.4 give "0,5". It is
            // right-aligned 4*s to the left of the circle.
            Number(ds, gt, "g", 10 * s, right - size - 4 * s, baseLine, false, Colors.White, true);
        }

        void MiniMap(CanvasDrawingSession ds, LapKey k, int index, float x, float y, float size, float s)
        {
            // Traces with fewer than 3 points are not drawn.
            var trace = M.TraceOf(k);
            if (trace == null || trace.X.Length < 3) return;
            // Track rotation in degrees comes from the viewed database when there is one, else the
            // page database, and is converted to radians for R.
            double a = (_page.S.Viewing?.Db ?? _page.S.Database).MapRotation(M.TrackName) * Math.PI / 180;
            (double, double) R((double X, double Y) p) => (p.X * Math.Cos(a) - p.Y * Math.Sin(a), p.X * Math.Sin(a) + p.Y * Math.Cos(a));
            var pts = new System.Collections.Generic.List<(double, double)>();
            // Only every 4th point is used for the outline. Y is negated so positive trace Y
            // points up on screen.
            for (int i = 0; i < trace.X.Length; i += 4)
                pts.Add(R((trace.X[i], -trace.Y[i])));
            double x0 = pts.Min(p => p.Item1), x1 = pts.Max(p => p.Item1), y0 = pts.Min(p => p.Item2), y1 = pts.Max(p => p.Item2);
            // One scale factor for both axes keeps the shape's proportions, fitting the larger
            // extent into size-5. Extents below 1 are floored to 1 so a degenerate trace cannot
            // divide by zero.
            double m = Math.Min((size - 5) / Math.Max(1, x1 - x0), (size - 5) / Math.Max(1, y1 - y0));
            // The outline is placed flush with the box's right side (2.5 px inset) and centred
            // vertically on the box.
            double rightEdge = x + size - 2.5 - (x1 - x0) * m;
            System.Numerics.Vector2 P((double, double) p) => new((float)(rightEdge + (p.Item1 - x0) * m), (float)(y + size / 2 + (p.Item2 - (y0 + y1) / 2) * m));
            using var path = new CanvasPathBuilder(ds);
            path.BeginFigure(P(pts[0]));
            foreach (var p in pts.Skip(1)) path.AddLine(P(p));
            path.EndFigure(CanvasFigureLoop.Closed);
            using var geo = CanvasGeometry.CreatePath(path);
            using var ss = new CanvasStrokeStyle { LineJoin = CanvasLineJoin.Round };
            ds.DrawGeometry(geo, Windows.UI.Color.FromArgb(217, 255, 255, 255), Math.Max(1, s), ss);
            // The position marker uses the full trace rather than the subsampled outline. The
            // index is clamped to the last point and passed through the same rotation and
            // transform.
            int idx = Math.Min(trace.X.Length - 1, index);
            ds.FillCircle(P(R((trace.X[idx], -trace.Y[idx]))), 2.5f * s, Palette.OrangeColor);
        }

        // Overlay handlers
        void OnOverlayDraw(CanvasControl b, CanvasDrawEventArgs a) => DrawOverlay(a.DrawingSession);
        void OnFrameSizeChanged(object a, SizeChangedEventArgs b) => Fit();
        void OnOverlaySizeChanged(object a, SizeChangedEventArgs b) => Fit();
        void OnPlayerTick() => Update();
        /// <summary>
        /// Slider changes made while _settingSlider is set are ignored, so only user moves pause
        /// the player, seek and refresh the clocks.
        /// </summary>
        void OnSliderValueChanged(object a, RangeBaseValueChangedEventArgs e) { if (_settingSlider) return; _player.Pause(); _player.Seek(e.NewValue); ShowClocks(); }
        void OnDragOver(object a, DragEventArgs e)
        {
            // Only drags carrying storage items are accepted; the orange border marks the frame as
            // a drop target until leave or drop.
            if (!e.DataView.Contains(Windows.ApplicationModel.DataTransfer.StandardDataFormats.StorageItems)) return;
            e.AcceptedOperation = Windows.ApplicationModel.DataTransfer.DataPackageOperation.Link;
            e.DragUIOverride.Caption = "Usar este vídeo";
            if (_frame != null) _frame.BorderBrush = Palette.Orange;
        }
        void OnDragLeave(object a, DragEventArgs b) { if (_frame != null) _frame.BorderBrush = P.Line; }
        async void OnDrop(object a, DragEventArgs e)
        {
            if (_frame != null) _frame.BorderBrush = P.Line;
            // Only the first dropped item is used, and only when it is a file; its path goes to
            // Add.
            if (e.DataView.Contains(Windows.ApplicationModel.DataTransfer.StandardDataFormats.StorageItems)
                && (await e.DataView.GetStorageItemsAsync()).FirstOrDefault() is Windows.Storage.StorageFile file)
                await Add(file.Path);
        }
        void OnPointerEntered(object a, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs b) => M.SpaceCard = _id;

        async Task PickVideo()
        {
            var p = new FileOpenPicker { SuggestedStartLocation = PickerLocationId.VideosLibrary, CommitButtonText = "Usar este vídeo" };
            // In a desktop WinUI app the picker has to be bound to the window handle before it is
            // shown.
            InitializeWithWindow.Initialize(p, _page._w.Hwnd);
            foreach (string ex in new[] { ".mp4", ".mov", ".m4v", ".avi", ".mkv", ".wmv", ".mts", ".m2ts", ".3gp" }) p.FileTypeFilter.Add(ex);
            // A cancelled pick returns null, and nothing is added.
            if (await p.PickSingleFileAsync() is { } file) await Add(file.Path);
        }
    }
}
