using System.Numerics;
using VelroTec.App.Infra;
using VelroTec.Core.Telemetria;
using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.Geometry;
using Microsoft.Graphics.Canvas.Text;
using Microsoft.UI.Text;

namespace VelroTec.App.Mapa;

public static class MapDraw
{
    /// <summary>
    /// Map points are doubles; Win2D takes floats.
    /// </summary>
    public static Vector2 V((double X, double Y) p) => new((float)p.X, (float)p.Y);

    /// <summary>
    /// Caminho de um troço da volta, de <paramref name="from"/> a <paramref name="to"/>, uma amostra em
    /// cada <paramref name="step"/>.
    /// </summary>
    public static CanvasGeometry Path(ICanvasResourceCreator rc, MapFit fit, LapTrace t, int from = 0, int to = -1, int step = 2)
    {
        // A negative end means the last sample.
        if (to < 0) to = t.X.Length - 1;
        from = Math.Max(0, Math.Min(from, t.X.Length - 1));
        to = Math.Max(from, Math.Min(to, t.X.Length - 1));
        using var b = new CanvasPathBuilder(rc);
        b.BeginFigure(V(fit.Point(t.X[from], t.Y[from])));
        // Stops before the end so the last sample is added once below, whatever the step. Example:
        // from 0 to 7 with step 2 gives 0, 2, 4, 6, 7.
        for (int i = from + step; i < to; i += step) b.AddLine(V(fit.Point(t.X[i], t.Y[i])));
        // A single-sample range stays a lone start point with no line.
        if (to > from) b.AddLine(V(fit.Point(t.X[to], t.Y[to])));
        b.EndFigure(CanvasFigureLoop.Open);
        return CanvasGeometry.CreatePath(b);
    }

    public static readonly CanvasStrokeStyle Round = new() { LineJoin = CanvasLineJoin.Round, StartCap = CanvasCapStyle.Round, EndCap = CanvasCapStyle.Round };

    /// <summary>Índice da amostra à distância <paramref name="d"/> do início da volta (uma amostra por metro).</summary>
    public static int Index(LapTrace t, double d) => Math.Max(0, Math.Min(t.X.Length - 1, (int)d));

    /// <summary>
    /// Marcador de posição numa distância da volta, desenhado perpendicular ao traçado.
    /// </summary>
    public static void Tick(CanvasDrawingSession ds, MapFit fit, LapTrace t, double d, float half, Windows.UI.Color color, float width)
    {
        if (t.X.Length < 2) return;
        // Clamped to Length-2 so that i+1 is always a valid sample.
        int i = Math.Max(0, Math.Min(t.X.Length - 2, (int)d));
        var a = fit.Point(t.X[i], t.Y[i]);
        var b = fit.Point(t.X[i + 1], t.Y[i + 1]);
        // Rotating the segment by 90° gives the tick direction; half is the length on each side of
        // the point.
        double nx = -(b.Y - a.Y), ny = b.X - a.X;       // perpendicular ao segmento do traço
        // The floor stops a division by zero when two consecutive samples coincide.
        double len = Math.Max(1e-3, Math.Sqrt(nx * nx + ny * ny));
        ds.DrawLine((float)(a.X + nx / len * half), (float)(a.Y + ny / len * half),
                    (float)(a.X - nx / len * half), (float)(a.Y - ny / len * half), color, width);
    }

    /// <summary>
    /// Marcador de volta no mapa: um círculo com o número. <paramref name="p"/> já está em píxeis do mapa;
    /// com <paramref name="on"/> o contorno é laranja, senão cinzento.
    /// </summary>
    public static void Marker(CanvasDrawingSession ds, Vector2 p, int number, Palette pal, bool on = true)
    {
        ds.FillCircle(p, 10f, Palette.WithAlpha(pal.CardColor, 0.92f));
        ds.DrawCircle(p, 10f, on ? Palette.OrangeColor : Palette.WithAlpha(pal.TextColor, 0.3), 1.5f);
        using CanvasTextFormat f = new() { FontSize = 10f, FontWeight = FontWeights.Bold, HorizontalAlignment = CanvasHorizontalAlignment.Center, VerticalAlignment = CanvasVerticalAlignment.Center };
        // The 20×20 box is centred on p, matching the radius-10 circle, so the number sits in the
        // middle.
        ds.DrawText(number.ToString(), new Windows.Foundation.Rect(p.X - 10f, p.Y - 10f, 20f, 20f), pal.TextColor, f);
    }

    /// <summary>
    /// Crédito do fundo, no canto inferior direito do mapa; nada quando o fundo não pede crédito.
    /// </summary>
    public static void Credit(CanvasDrawingSession ds, MapBackground bg, double w, double h, Palette pal)
    {
        string? text = MapBackgrounds.Credit(bg);
        if (text is null) return;
        using CanvasTextFormat f = new() { FontSize = 9f };
        // The layout is capped at 300×20; longer credits wrap or are cut within that box.
        using var l = new CanvasTextLayout(ds, text, f, 300, 20);
        // Measured from the layout bounds so the text keeps 12 px from the right edge and 6 px
        // from the bottom.
        double x = w - l.LayoutBounds.Width - 12, y = h - l.LayoutBounds.Height - 6;
        // caixa da cor do fundo atrás do texto, para o crédito se ler sobre o mapa
        ds.FillRoundedRectangle(new Windows.Foundation.Rect(x - 4, y - 1, l.LayoutBounds.Width + 8, l.LayoutBounds.Height + 2), 2, 2, pal.BackgroundColor);
        ds.DrawTextLayout(l, (float)x, (float)y, pal.TextColor);
    }
}

/// <summary>
/// O fundo do mapa escolhido, guardado nos ajustes.
/// </summary>
public static class MapSetting
{
    /// <summary>
    /// Falls back to "none" when the setting has never been saved.
    /// </summary>
    public static MapBackground Current => MapBackgrounds.Parse(Ajustes.Text("analiseFundoMapa", "none"));
    public static void Set(MapBackground b) => Ajustes.Set("analiseFundoMapa", MapBackgrounds.Raw(b));

    /// <summary>Mapa e satélite ainda não está disponível.</summary>
    public static bool Available(MapBackground b) => b != MapBackground.Satellite;
}
