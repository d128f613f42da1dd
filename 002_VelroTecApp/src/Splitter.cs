using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using VelroTec.App.Infra;

namespace VelroTec.App;

/// <summary>A faixa de arrasto entre dois painéis. Não sabe o que redimensiona: reporta o quanto o ponteiro
/// andou na horizontal, e quem está na ponta da alça decide o que isso é.</summary>
public sealed class Splitter : Grid
{
    /// <summary>
    /// Null while no drag is active; otherwise the last pointer X in window coordinates, so each
    /// move reports only the step since the previous event.
    /// </summary>
    private double? _last;

    /// <summary>O movimento da corrente, em pixels de tela.</summary>
    public event Action<double>? Moved;

    /// <summary>Soltou o arrasto — ali se persiste, nunca a cada pixel.</summary>
    public event Action? Done;

    /// <summary>A linha: uma casca só, a parte visível da alça.</summary>
    public Border Line { get; } = new()
    {
        Width = 1,
        HorizontalAlignment = HorizontalAlignment.Right,
    };

    public Splitter()
    {
        Background = Palette.Clear;
        Children.Add(Line);
        ProtectedCursor = InputSystemCursor.Create(InputSystemCursorShape.SizeWestEast);
        PointerPressed += (_, e) =>
        {
            // Coordinates are taken relative to the window, not this element, so the value stays
            // stable while the panel being resized shifts the splitter itself.
            _last = e.GetCurrentPoint(null).Position.X;
            // Capture keeps move and release events coming here even when the pointer leaves the
            // thin strip mid-drag.
            CapturePointer(e.Pointer);
            e.Handled = true;
        };
        PointerMoved += (_, e) =>
        {
            // Ignores hover movement when no press started here.
            if (_last is not { } last) return;
            var now = e.GetCurrentPoint(null).Position.X;
            // A delta, not an absolute position: moving from 300 to 312 reports 12, then 312 to
            // 310 reports -2.
            Moved?.Invoke(now - last);
            _last = now;
        };
        PointerReleased += (_, e) =>
        {
            _last = null;
            ReleasePointerCapture(e.Pointer);
            Done?.Invoke();
        };
        PointerCaptureLost += (_, _) =>
        {
            // Release already cleared the state and raised Done; this guard keeps a capture loss
            // that follows release from raising Done twice.
            if (_last is null) return;
            _last = null;
            Done?.Invoke();
        };
    }
}
