// Substituto do Win2D (Microsoft.Graphics.Win2D, um renderizador): o CanvasControl é um controle
// WinUI de verdade, para as páginas se disporem; não pinta nada. No Windows o pacote real o
// substitui (ver o README).
using Microsoft.UI.Xaml.Controls;
using Windows.Foundation;
using Windows.UI;

namespace Microsoft.Graphics.Canvas.UI.Xaml;

public sealed class CanvasDrawEventArgs(CanvasDrawingSession session)
{
    public CanvasDrawingSession DrawingSession { get; } = session;
}

/// <summary>Um controle onde se desenha: <see cref="Draw"/> corre a cada <see cref="Invalidate"/> e quando o tamanho muda.</summary>
public sealed class CanvasControl : UserControl, ICanvasResourceCreator
{
    public CanvasControl() => SizeChanged += (_, _) => Invalidate();

    public CanvasDevice Device => CanvasDevice.GetSharedDevice();
    public Color ClearColor { get; set; }
    public event TypedEventHandler<CanvasControl, CanvasDrawEventArgs>? Draw;

    public void Invalidate()
    {
        if (Draw is null || ActualWidth <= 0 || ActualHeight <= 0) return;
        using var ds = new CanvasDrawingSession(this);
        ds.Clear(ClearColor);
        Draw(this, new CanvasDrawEventArgs(ds));
    }

    /// <summary>Sai da árvore visual e larga quem desenha, para a página fechada não ficar presa ao controle.</summary>
    public void RemoveFromVisualTree()
    {
        Draw = null;
        (Parent as Panel)?.Children.Remove(this);
    }
}
