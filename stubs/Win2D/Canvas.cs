// Substituto do Win2D (Microsoft.Graphics.Win2D), um renderizador por GPU que o registro de pacotes
// daqui não serve. Tem só os tipos e membros que o App chama, com a forma da API real, para o App
// compilar fora do Windows; não desenha nada (aqui não há GPU). No Windows o App usa o pacote real,
// que substitui este projeto (ver 002_VelroTecApp/VelroTec.App.csproj e o README).
using System.Numerics;
using Microsoft.Graphics.Canvas.Brushes;
using Microsoft.Graphics.Canvas.Geometry;
using Microsoft.Graphics.Canvas.Text;
using Windows.Foundation;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;
using Windows.UI;

namespace Microsoft.Graphics.Canvas;

public interface ICanvasResourceCreator { CanvasDevice Device { get; } }

public sealed class CanvasDevice : ICanvasResourceCreator
{
    private static readonly CanvasDevice Shared = new();
    public static CanvasDevice GetSharedDevice() => Shared;
    public CanvasDevice Device => this;
}

public enum CanvasImageInterpolation { NearestNeighbor, Linear, Cubic, MultiSampleLinear, Anisotropic, HighQualityCubic }

/// <summary>Uma imagem de <see cref="Bounds"/> em píxeis lógicos (DIPs).</summary>
public class CanvasBitmap : ICanvasResourceCreator, IDisposable
{
    protected CanvasBitmap(ICanvasResourceCreator rc, float width, float height) { Device = rc.Device; Bounds = new Rect(0, 0, width, height); }
    public CanvasDevice Device { get; }
    public Rect Bounds { get; }

    /// <summary>Lê o tamanho da imagem codificada (PNG, JPEG…) do fluxo; <paramref name="dpi"/> converte píxeis em DIPs.</summary>
    public static async Task<CanvasBitmap> LoadAsync(ICanvasResourceCreator rc, IRandomAccessStream stream, float dpi)
    {
        var decoder = await BitmapDecoder.CreateAsync(stream);
        return new CanvasBitmap(rc, decoder.PixelWidth * 96f / dpi, decoder.PixelHeight * 96f / dpi);
    }

    public void Dispose() { }
}

/// <summary>Uma imagem em branco de <c>width</c>×<c>height</c> DIPs onde se desenha.</summary>
public sealed class CanvasRenderTarget(ICanvasResourceCreator rc, float width, float height, float dpi)
    : CanvasBitmap(rc, width, height)
{
    public CanvasDrawingSession CreateDrawingSession() => new(this);
}

/// <summary>Devolvida por <see cref="CanvasDrawingSession.CreateLayer"/>: fechá-la encerra a camada.</summary>
public sealed class CanvasActiveLayer : IDisposable { public void Dispose() { } }

/// <summary>
/// A sessão de desenho. Guarda o estado que quem desenha lê de volta (<see cref="Transform"/>); as
/// chamadas de desenho não têm onde pintar aqui.
/// </summary>
public sealed class CanvasDrawingSession : ICanvasResourceCreator, IDisposable
{
    internal CanvasDrawingSession(ICanvasResourceCreator target) => Device = target.Device;
    public CanvasDevice Device { get; }
    public Matrix3x2 Transform { get; set; } = Matrix3x2.Identity;

    public void Clear(Color color) { }
    public CanvasActiveLayer CreateLayer(float opacity, Rect clipRectangle) => new();
    public void DrawCircle(Vector2 center, float radius, Color color, float strokeWidth) { }
    public void DrawGeometry(CanvasGeometry geometry, Color color, float strokeWidth) { }
    public void DrawGeometry(CanvasGeometry geometry, Color color, float strokeWidth, CanvasStrokeStyle strokeStyle) { }
    public void DrawImage(CanvasBitmap image, Rect destinationRectangle) { }
    public void DrawImage(CanvasBitmap image, Rect destinationRectangle, Rect sourceRectangle, float opacity, CanvasImageInterpolation interpolation) { }
    public void DrawLine(float x0, float y0, float x1, float y1, Color color, float strokeWidth) { }
    public void DrawLine(float x0, float y0, float x1, float y1, Color color, float strokeWidth, CanvasStrokeStyle strokeStyle) { }
    public void DrawRectangle(float x, float y, float w, float h, Color color, float strokeWidth) { }
    public void DrawText(string text, Rect layoutRectangle, Color color, CanvasTextFormat format) { }
    public void DrawText(string text, Vector2 point, Color color, CanvasTextFormat format) { }
    public void DrawText(string text, float x, float y, Color color, CanvasTextFormat format) { }
    public void DrawTextLayout(CanvasTextLayout textLayout, float x, float y, Color color) { }
    public void FillCircle(Vector2 centerPoint, float radius, Color color) { }
    public void FillCircle(float x, float y, float radius, Color color) { }
    public void FillRectangle(Rect rect, Color color) { }
    public void FillRectangle(float x, float y, float w, float h, Color color) { }
    public void FillRectangle(float x, float y, float w, float h, ICanvasBrush brush) { }
    public void FillRoundedRectangle(Rect rect, float radiusX, float radiusY, Color color) { }
    public void FillRoundedRectangle(float x, float y, float w, float h, float radiusX, float radiusY, Color color) { }
    public void Dispose() { }
}
