/*
 * Full-window first-run overlay built in code: a near-opaque background, a card with the brand
 * mark inside a progress ring, a status line and a button that invokes the supplied close
 * callback. Update reads the cloud sync's file total and missing count, rewrites the status text
 * and redraws the ring via Arc. The constructor calls Update once; later refreshes depend on the
 * caller calling it again.
 */
namespace VelroTec.App;

using VelroTec.App.Infra;
using VelroTec.Core.Nuvem;
using Microsoft.UI;
using Microsoft.UI.Composition;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.UI.Xaml.Media.Imaging;
using System.IO;
using CG = global::Microsoft.UI.Xaml.Controls;
using Math = System.Math;
using Windows.Foundation;
using Windows.UI;
using Size = Windows.Foundation.Size;

/// <summary>Primeira execução: mostra que o download das sessões da nuvem começou e reporta o progresso pelo anel em torno
/// da marca; o botão fecha o aviso sem esperar o fim do download.</summary>
public sealed class WelcomeOverlay : Grid
{
    private readonly CloudSync _cloud;
    private readonly Microsoft.UI.Xaml.Shapes.Path _ring;
    private readonly TextBlock _status;

    public WelcomeOverlay(CloudSync cloud, Palette p, Action close)
    {
        _cloud = cloud;
        Background = new SolidColorBrush(Palette.WithAlpha(p.BackgroundColor, 0.97));

        // Arc is drawn around centre 60 with radius 56, so the 8-wide stroke reaches 56+4 = 60 and
        // stays inside this 120 box.
        var emblem = new Grid { Width = 120, Height = 120, HorizontalAlignment = HorizontalAlignment.Center };
        emblem.Children.Add(new Ellipse { Stroke = p.Line, StrokeThickness = 8 });
        _ring = new Microsoft.UI.Xaml.Shapes.Path { StrokeThickness = 8, Stroke = Palette.Orange, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round };
        emblem.Children.Add(_ring);
        var marca = EntryWindow.Marca(48, p.Text);
        marca.HorizontalAlignment = HorizontalAlignment.Center;
        marca.VerticalAlignment = VerticalAlignment.Center;
        emblem.Children.Add(marca);

        _status = Ui.T("", 13, null, p.Secondary);

        var continuar = new Button { Content = Ui.T("Começar a usar", 14, FontWeights.SemiBold, Palette.White),
            Background = Palette.Orange, CornerRadius = new CornerRadius(8), BorderThickness = new Thickness(0),
            Width = 220, Height = 44, HorizontalAlignment = HorizontalAlignment.Center };
        continuar.Click += (_, _) => close();

        var card = Ui.V(18, emblem,
            Ui.T("Bem-vindo ao VelroTec", 22, FontWeights.SemiBold),
            _status,
            Ui.T("Pode começar a usar agora: o resto continua descendo em segundo plano.", 12, null, p.Secondary),
            continuar);
        // Centres every child of the card, not only the card itself.
        foreach (var child in card.Children)
        {
            if (child is FrameworkElement f) f.HorizontalAlignment = HorizontalAlignment.Center;
        }
        card.HorizontalAlignment = HorizontalAlignment.Center;
        card.VerticalAlignment = VerticalAlignment.Center;
        Children.Add(card);
        Update();
    }

    public void Update()
    {
        int total = (int)Math.Max(_cloud.Profile?.Files ?? 0, 0);
        // Clamped so a missing count above the total shows 0 done instead of a negative number.
        int done = Math.Max(total - _cloud.MissingFiles, 0);
        // With no total known, the ring shows a 5% sliver while syncing and a full ring otherwise;
        // e.g. total 40, missing 10 gives done 30 and fraction 0.75.
        double fraction = total == 0 ? (_cloud.State is CloudState.Syncing ? 0.05 : 1.0) : (double)done / total;
        _status.Text = total == 0 ? "Buscando suas sessões na nuvem…" : $"Trazendo suas sessões: {done} de {total}";
        // Capped below 1 because a full circle would end at its own start point, and an arc whose
        // endpoints coincide draws nothing.
        _ring.Data = Arc(60, 56, Math.Min(fraction, 0.9999));
    }

    private static Microsoft.UI.Xaml.Media.Geometry Arc(double c, double r, double fraction)
    {
        // Maps a fraction to a point clockwise from the top: f=0 gives (c, c−r), f=0.25 gives
        // (c+r, c).
        Point At(double f) => new(c + r * Math.Sin(f * 2 * Math.PI), c - r * Math.Cos(f * 2 * Math.PI));
        var fig = new Microsoft.UI.Xaml.Media.PathFigure { StartPoint = At(0) };
        // Past half a turn the large arc must be chosen, or the shorter way round would be drawn.
        fig.Segments.Add(new Microsoft.UI.Xaml.Media.ArcSegment { Point = At(fraction), Size = new Size(r, r), SweepDirection = Microsoft.UI.Xaml.Media.SweepDirection.Clockwise, IsLargeArc = fraction > 0.5 });
        var geo = new Microsoft.UI.Xaml.Media.PathGeometry();
        geo.Figures.Add(fig);
        return geo;
    }
}
