// Substituto do Win2D (Microsoft.Graphics.Win2D, um renderizador): texto, geometria e pincéis com a
// forma da API real, só os membros que o App chama. No Windows o pacote real o substitui (ver o README).
using System.Numerics;
using Windows.Foundation;
using Windows.UI;
using Windows.UI.Text;

namespace Microsoft.Graphics.Canvas.Text
{
    public enum CanvasHorizontalAlignment { Left, Right, Center, Justified }
    public enum CanvasVerticalAlignment { Top, Bottom, Center }
    public enum CanvasWordWrapping { Wrap, NoWrap, EmergencyBreak, WholeWord, Character }

    public sealed class CanvasTextFormat : IDisposable
    {
        public string FontFamily { get; set; } = "Segoe UI";
        public float FontSize { get; set; } = 20;
        public FontWeight FontWeight { get; set; } = new() { Weight = 400 };
        public CanvasHorizontalAlignment HorizontalAlignment { get; set; }
        public CanvasVerticalAlignment VerticalAlignment { get; set; }
        public CanvasWordWrapping WordWrapping { get; set; }
        public void Dispose() { }
    }

    public struct CanvasLineMetrics { public float Baseline { get; set; } }

    /// <summary>
    /// Texto medido sem fonte à mão: cada caractere ocupa meio em, a linha 4/3 de em e a linha de base
    /// fica a um em do topo (as proporções da Segoe UI), cortado ao tamanho pedido.
    /// </summary>
    public sealed class CanvasTextLayout(ICanvasResourceCreator rc, string text, CanvasTextFormat format, float requestedWidth, float requestedHeight) : IDisposable
    {
        public Rect LayoutBounds { get; } = new(0, 0,
            Math.Min(requestedWidth, text.Length * format.FontSize / 2), Math.Min(requestedHeight, format.FontSize * 4 / 3));
        public CanvasLineMetrics[] LineMetrics { get; } = [new() { Baseline = format.FontSize }];
        public void Dispose() { }
    }
}

namespace Microsoft.Graphics.Canvas.Geometry
{
    public enum CanvasCapStyle { Flat, Square, Round, Triangle }
    public enum CanvasLineJoin { Miter, Bevel, Round, MiterOrBevel }
    public enum CanvasFigureLoop { Open, Closed }

    public sealed class CanvasStrokeStyle : IDisposable
    {
        public CanvasLineJoin LineJoin { get; set; }
        public CanvasCapStyle StartCap { get; set; }
        public CanvasCapStyle EndCap { get; set; }
        public float[] CustomDashStyle { get; set; } = [];
        public void Dispose() { }
    }

    /// <summary>Junta as figuras (polilinhas, abertas ou fechadas) de um caminho.</summary>
    public sealed class CanvasPathBuilder(ICanvasResourceCreator rc) : IDisposable
    {
        internal readonly List<(List<Vector2> Points, CanvasFigureLoop Loop)> Figures = [];
        public void BeginFigure(Vector2 start) => Figures.Add(([start], CanvasFigureLoop.Open));
        public void AddLine(Vector2 end) => Figures[^1].Points.Add(end);
        public void EndFigure(CanvasFigureLoop loop) => Figures[^1] = (Figures[^1].Points, loop);
        public void Dispose() { }
    }

    public sealed class CanvasGeometry : IDisposable
    {
        private CanvasGeometry(CanvasPathBuilder b) => Figures = b.Figures;
        internal IReadOnlyList<(List<Vector2> Points, CanvasFigureLoop Loop)> Figures { get; }
        public static CanvasGeometry CreatePath(CanvasPathBuilder pathBuilder) => new(pathBuilder);
        public void Dispose() { }
    }
}

namespace Microsoft.Graphics.Canvas.Brushes
{
    public interface ICanvasBrush { }

    public struct CanvasGradientStop { public float Position; public Color Color; }

    public sealed class CanvasLinearGradientBrush(ICanvasResourceCreator rc, CanvasGradientStop[] stops) : ICanvasBrush, IDisposable
    {
        public CanvasGradientStop[] Stops { get; } = stops;
        public Vector2 StartPoint { get; set; }
        public Vector2 EndPoint { get; set; }
        public void Dispose() { }
    }
}
