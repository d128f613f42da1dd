/*
 * Supplies the app's colours and brushes, with the Dark flag picking a dark-theme or light-theme
 * value for each instance colour. Static members hold the colours that do not change with theme.
 * Each instance brush property wraps the Color property of the same name, and Rgb, Gray and
 * WithAlpha turn fractional channels into byte colours.
 */
using Microsoft.UI.Xaml.Media;
using Windows.UI;

namespace VelroTec.App.Infra;

public sealed class Palette
{
    public bool Dark { get; }
    public Palette(bool dark) { Dark = dark; }

    /// <summary>
    /// Fractions of 255 round back to the exact bytes 242, 107, 29.
    /// </summary>
    public static readonly Color OrangeColor = Rgb(242 / 255.0, 107 / 255.0, 29 / 255.0);
    public static readonly SolidColorBrush Orange = new(OrangeColor);
    public Color GreenStrongColor => Dark ? Rgb(0.35, 0.92, 0.5) : Rgb(0.05, 0.45, 0.18);
    public Color PillOrangeColor => Dark ? Rgb(1.0, 0.62, 0.3) : Rgb(0.8, 0.34, 0.0);
    public Color GreenColor => Dark ? Rgb(0.3, 0.85, 0.45) : Rgb(0.08, 0.55, 0.24);
    public Color RedColor => Dark ? Rgb(255 / 255.0, 107 / 255.0, 102 / 255.0) : Rgb(209 / 255.0, 38 / 255.0, 38 / 255.0);
    public Color GrayColor => Dark ? Gray(0.62) : Gray(0.48);
    public Color BackgroundColor => Dark ? Gray(0.09) : Gray(0.975);
    public Color SidebarColor => Dark ? Gray(0.07) : Gray(0.93);
    public Color CardColor => Dark ? Gray(0.135) : Gray(1.0);
    /// <summary>
    /// Alpha 0.10 gives Math.Round(25.5) = 26 under banker's rounding.
    /// </summary>
    public Color LineColor => Dark ? Gray(1, 0.10) : Gray(0, 0.10);
    public Color TextColor => Dark ? Gray(0.93) : Gray(0.10);
    public Color SecondaryColor => Dark ? Gray(0.93, 0.55) : Gray(0.10, 0.55);

    /// <summary>
    /// Each get builds a new brush, so repeated reads return distinct objects.
    /// </summary>
    public SolidColorBrush GreenStrong => new(GreenStrongColor);
    public SolidColorBrush PillOrange => new(PillOrangeColor);
    public SolidColorBrush Green => new(GreenColor);
    public SolidColorBrush Red => new(RedColor);
    public SolidColorBrush GrayBrush => new(GrayColor);
    public SolidColorBrush Background => new(BackgroundColor);
    public SolidColorBrush Sidebar => new(SidebarColor);
    public SolidColorBrush Card => new(CardColor);
    public SolidColorBrush Line => new(LineColor);
    public SolidColorBrush Text => new(TextColor);
    public SolidColorBrush Secondary => new(SecondaryColor);
    /// <summary>
    /// Alpha bytes work out to 64 for dark (0.25 × 255 = 63.75) and 51 for light.
    /// </summary>
    public SolidColorBrush SelectedRow => new(WithAlpha(OrangeColor, Dark ? 0.25 : 0.20));
    public SolidColorBrush OrangeSoft => new(WithAlpha(OrangeColor, 0.15));
    public static readonly Color OrangeDeepColor = Rgb(0.62, 0.25, 0.04);
    public static readonly SolidColorBrush White = new(Microsoft.UI.Colors.White);
    public static readonly SolidColorBrush Clear = new(Microsoft.UI.Colors.Transparent);

    /// <summary>
    /// Channels are fractions of 1, scaled and rounded; for example, Gray(0.975) gives 248.625,
    /// which rounds to 249 per channel.
    /// </summary>
    public static Color Rgb(double r, double g, double b, double a = 1) =>
        Microsoft.UI.ColorHelper.FromArgb((byte)Math.Round(a * 255), (byte)Math.Round(r * 255), (byte)Math.Round(g * 255), (byte)Math.Round(b * 255));
    public static Color Gray(double w, double a = 1) => Rgb(w, w, w, a);
    /// <summary>
    /// Replaces only the alpha and keeps c's RGB bytes unchanged.
    /// </summary>
    public static Color WithAlpha(Color c, double a) =>
        Microsoft.UI.ColorHelper.FromArgb((byte)Math.Round(a * 255), c.R, c.G, c.B);
}
