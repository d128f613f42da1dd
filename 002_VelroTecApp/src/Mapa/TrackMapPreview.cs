/*
 * Draws a track map's outline on a Win2D canvas in orange, with a tick at each lap boundary,
 * optionally framed by a rounded border. The trace is computed once, and each redraw fits it to
 * the canvas's current size.
 */
using VelroTec.Core.Database;
using VelroTec.Core.Telemetria;
using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.Geometry;
using Microsoft.Graphics.Canvas.UI.Xaml;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Shapes;
using Windows.UI;

namespace VelroTec.App.Mapa;

/// Prévia de pista: a curva do mapa com os ticks de volta, sem telemetria por cima.
public static class TrackMapPreview
{
    public static FrameworkElement Make(Infra.Palette p, TrackMap map, bool framed = true)
    {
        var trace = map.Trace();
        var canvas = new CanvasControl { ClearColor = Colors.Transparent, IsHitTestVisible = false };
        canvas.Draw += (_, a) =>
        {
            var d = a.DrawingSession;
            double w = canvas.ActualWidth, h = canvas.ActualHeight;
            // Skips drawing with fewer than two points or before the canvas has a usable width.
            if (trace.X.Length < 2 || w < 10) return;
            var fit = MapFit.Plain(trace, w, h);
            using var path = MapDraw.Path(d, fit, trace, 0, -1, step: 2);
            d.DrawGeometry(path, Infra.Palette.OrangeColor, 2.5f, MapDraw.Round);
            var bounds = map.Bounds;
            for (int i = 0; i < bounds.Count; i++)
                MapDraw.Tick(d, fit, trace, bounds[i].Item1, i == 0 ? 7 : 5, i == 0 ? p.TextColor : Colors.White, i == 0 ? 2.5f : 1.5f);
        };
        if (!framed) return canvas;
        return new Border
        {
            Background = p.Background, CornerRadius = new(4), BorderBrush = p.Line, BorderThickness = new(1),
            Child = canvas,
        };
    }
}
