/*
 * Draws the cloud-sync status as a 40×40 button holding a 20×20 glyph with three arc sectors, a
 * slash and a corner dot. Update reads CloudSync.Badge and the tooltip. It starts or stops a 400
 * ms timer that rotates which sector is orange, then repaints. Paint maps the badge to colors and
 * visibility. The flyout summary is rebuilt when it opens, and again on each Update once it has
 * been filled.
 */
using VelroTec.App.Infra;
using VelroTec.Core.Nuvem;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Windows.Foundation;
using Path = Microsoft.UI.Xaml.Shapes.Path;

namespace VelroTec.App;

/// <summary>O indicador da nuvem, na janela: três setores de 120° que acendem um de cada vez quando está
/// trabalhando, cruzado quando não há rede, e um pontinho quando algo errou ou pede atenção.</summary>
public sealed class SyncIndicator : Grid
{
    private readonly CloudSync _cloud;
    private readonly Palette _p;
    /// <summary>
    /// Sector index runs clockwise from the top; it is compared against _lit in Paint.
    /// </summary>
    private readonly Path[] _sectors = new Path[3];
    private readonly Path _slash;
    private readonly Ellipse _dot;
    private readonly Button _button;
    private readonly StackPanel _summary = new() { Spacing = 10, Width = 260 };
    private readonly DispatcherQueueTimer _timer;
    /// <summary>
    /// Index of the orange sector, or -1 when none is lit; it stays 0 from construction if the
    /// first Update finds Syncing.
    /// </summary>
    private int _lit;

    public SyncIndicator(CloudSync cloud, Palette p, DispatcherQueue ui)
    {
        _cloud = cloud;
        _p = p;

        // Os pontos de um setor de círculo — eixo para cima, sentido de relógio — num canvas de 20×20.
        static Point At(double deg) => new(10 + 8 * Math.Sin(deg * Math.PI / 180), 10 - 8 * Math.Cos(deg * Math.PI / 180));

        var glyph = new Grid { Width = 20, Height = 20 };
        for (var i = 0; i < 3; i++)
        {
            // Um arco de 120°, com folga de 9° de cada lado pra não colar nos outros dois.
            var start = At(i * 120 + 9);
            var figure = new PathFigure { StartPoint = start };
            // For i = 1 the arc runs clockwise from 129° to 231°, with radius 8 matching At, so
            // neighbouring sectors are 18° apart.
            figure.Segments.Add(new ArcSegment { Point = At((i + 1) * 120 - 9), Size = new Size(8, 8), SweepDirection = SweepDirection.Clockwise });
            var geometry = new PathGeometry();
            geometry.Figures.Add(figure);
            // Stroke is left unset here; Paint assigns it.
            glyph.Children.Add(_sectors[i] = new Path { Data = geometry, StrokeThickness = 3.5 });
        }
        // A diagonal from lower-left to upper-right across the glyph, shown only when Offline.
        _slash = new Path
        {
            Data = new LineGeometry { StartPoint = new Point(3, 17), EndPoint = new Point(17, 3) },
            StrokeThickness = 2,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
        };
        glyph.Children.Add(_slash);
        // Sits in the top-right corner; the negative margin pushes it 1 px past the glyph edge.
        _dot = new Ellipse { Width = 7, Height = 7, StrokeThickness = 1.5,
            HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, -1, -1, 0) };
        glyph.Children.Add(_dot);

        _summary.Padding = new Thickness(4);
        var flyout = new Flyout { Content = _summary, Placement = FlyoutPlacementMode.Right };
        // Rebuilt on each opening so the flyout reflects the state at that moment.
        flyout.Opening += (_, _) => RenderSummary();

        _button = new Button { Content = glyph, Width = 40, Height = 40, Padding = new Thickness(0),
            Background = Palette.Clear, BorderThickness = new Thickness(0), Flyout = flyout,
            HorizontalAlignment = HorizontalAlignment.Center };
        Children.Add(_button);

        _timer = ui.CreateTimer();
        _timer.Interval = TimeSpan.FromMilliseconds(400);
        // Advances 0→1→2→0, so one full turn takes 1.2 s.
        _timer.Tick += (_, _) => { _lit = (_lit + 1) % 3; Paint(); };
        // Gives the initial visibility, tooltip and paint before the first state change.
        Update();
    }

    private Brush Gray => _p.Secondary;

    /// <summary>
    /// Only halts the animation; a later Update that sees Syncing starts it again.
    /// </summary>
    public void Stop() => _timer.Stop();

    /// <summary>Relê o estado — chamado quando ele muda.</summary>
    public void Update()
    {
        var badge = _cloud.Badge;
        Visibility = badge is SyncBadge.Hidden ? Visibility.Collapsed : Visibility.Visible;
        // The IsRunning check avoids restarting a running timer; any other badge resets _lit to
        // -1, so no sector is orange.
        if (badge is SyncBadge.Syncing) { if (!_timer.IsRunning) _timer.Start(); }
        else { _timer.Stop(); _lit = -1; }
        ToolTipService.SetToolTip(_button, _cloud.BadgeTooltip);
        AutomationProperties.SetName(_button, "Sincronização: " + _cloud.BadgeTooltip);
        Paint();
        // The summary is empty until the flyout first opens. After that it stays filled, so each
        // Update refreshes it even while the flyout is closed.
        if (_summary.Children.Count > 0) RenderSummary();
    }

    private void Paint()
    {
        var badge = _cloud.Badge;
        for (var i = 0; i < 3; i++)
        {
            // The lit sector is orange at full opacity; the others are gray at 0.7.
            _sectors[i].Stroke = i == _lit ? Palette.Orange : Gray;
            _sectors[i].Opacity = i == _lit ? 1 : 0.7;
        }
        _slash.Stroke = Gray;
        _slash.Visibility = badge is SyncBadge.Offline ? Visibility.Visible : Visibility.Collapsed;
        _dot.Fill = badge is SyncBadge.Error ? _p.Red : Palette.Orange;
        _dot.Stroke = _p.Sidebar;
        // Red dot for Error, orange for Pending, hidden otherwise.
        _dot.Visibility = badge is SyncBadge.Error or SyncBadge.Pending ? Visibility.Visible : Visibility.Collapsed;
    }

    private void RenderSummary()
    {
        var cloud = _cloud;
        _summary.Children.Clear();
        // Any other badge, Pending included, shows "Em dia".
        var title = cloud.Badge switch
        {
            SyncBadge.Syncing => "Sincronizando…",
            SyncBadge.Offline => "Sem conexão",
            SyncBadge.Error => "Erro na sincronização",
            _ => "Em dia",
        };
        _summary.Children.Add(Ui.T(title, 14, FontWeights.SemiBold));
        var detail = cloud.State.Detail;
        if (detail is not null) _summary.Children.Add(Ui.T(detail, 12, null, cloud.Badge == SyncBadge.Error ? _p.Red : _p.Secondary, true));

        // Count(1, …) gives "1 " plus the singular; Count(3, …) gives "3 " plus the plural.
        string Count(int n, string one, string many) => n == 1 ? "1 " + one : $"{n} {many}";
        var lines = Ui.V(4,
            Ui.T(cloud.Pending == 0 ? "Nada esperando envio" : Count(cloud.Pending, "mudança esperando envio", "mudanças esperando envio"), 12, null, _p.Secondary));
        if (cloud.MissingFiles > 0)
            lines.Children.Add(Ui.T(Count(cloud.MissingFiles, "arquivo descendo", "arquivos descendo"), 12, null, _p.Secondary));
        if (cloud.LastSync is { } last)
            lines.Children.Add(Ui.T("Última sincronização: " + last.ToString("HH:mm"), 12, null, _p.Secondary));

        // The retry time is shown only when a next attempt exists and the badge is Offline or
        // Error.
        if (cloud.NextAttempt is { } next && cloud.Badge is SyncBadge.Offline or SyncBadge.Error)
            lines.Children.Add(Ui.T("Tenta de novo às " + next.ToString("HH:mm:ss"), 12, null, _p.Secondary));
        _summary.Children.Add(lines);

        // Disabled while syncing; on Error the label reads as a retry, and both labels call Wake.
        var go = new Button { Content = cloud.Badge is SyncBadge.Error ? "Tentar de novo" : "Sincronizar agora",
            IsEnabled = cloud.Badge != SyncBadge.Syncing };
        go.Click += (_, _) => cloud.Wake();
        _summary.Children.Add(go);
    }
}
