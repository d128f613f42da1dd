/*
 * Shows a modal sheet that lists every lap of a session and previews the chosen lap as an orange
 * path over the other laps in translucent gray, optionally on a map backdrop. It returns the
 * chosen lap number, or null when the sheet closes without confirming. The local lap variable is
 * shared by the row click handlers, the create button, the Enter key handler and the canvas Draw
 * handler. Picking a row updates lap, rebuilds the list and invalidates the canvas so the preview
 * follows.
 */
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.UI.Xaml;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using VelroTec.App.Infra;
using VelroTec.Core.Database;
using VelroTec.Core.Telemetria;

namespace VelroTec.App.Mapa;

/// <summary>
/// Escolhe manualmente a volta de referência do traçado e mostra como ela ficaria
/// em cima do mapa antes de criá-lo. As outras voltas aparecem em cinza; apenas a
/// volta escolhida é desenhada em laranja.
/// </summary>
public static class ReferenceLapChooser
{
    public static async Task<int?> Show(XamlRoot root, Palette p, DatabaseEntry entry, AnalysisData data, MapOffset offset)
    {
        MapBackdrop backdrop = new();
        int? suggested = TrackMap.SuggestedLap(data);
        // Starts on the suggested lap, else the first lap's number, else 1. If that lap has no
        // trace, the canvas draws nothing until another row is picked.
        int lap = suggested ?? data.Laps.FirstOrDefault()?.Number ?? 1;
        // frameLap never changes, so the map is always framed on the initial lap's trace and does
        // not rescale or shift as the selection moves. It falls back to the selected trace only if
        // that initial trace is missing.
        int frameLap = lap;
        // Stays null unless the create button or Enter sets it, so Cancel or any other close
        // returns null.
        int? result = null;

        Grid root2 = new Grid { Background = p.Card };
        SheetWindow d = Sheet.Make(root, root2, 900, 600);
        Ui.Row(root2, Ui.Auto, Ui.Auto, Ui.Star(1), Ui.Auto, Ui.Auto);
        Grid header = new Grid
        {
            Padding = new Thickness(16)
        };
        Ui.Col(header, Ui.Star(1), Ui.Auto);
        // Keeps only the first five characters of the time, e.g. "14:32:10" becomes "14:32".
        // Shorter strings are shown whole.
        string start = entry.Session.Time.Length > 5 ? entry.Session.Time[..5] : entry.Session.Time;
        Ui.Add(header, Ui.At(Ui.V(2, Ui.T("Volta de referência do mapa", 16, FontWeights.Bold),
            Ui.T($"{entry.Session.FileName} · {entry.Session.Date} {start} · nas primeiras voltas o GPS ainda está acertando",
                11, null, p.Secondary)), 0));
        Border bgHost = new Border { VerticalAlignment = VerticalAlignment.Center };
        Ui.Add(header, Ui.At(bgHost, 0, 1));

        CanvasControl canvas = new CanvasControl { ClearColor = Colors.Transparent };
        // Repaints once backdrop imagery arrives, since Draw only shows what the backdrop already
        // holds.
        backdrop.Loaded += () => canvas.Invalidate();
        // The callback given to the menu clears the backdrop, recreates the menu through
        // SetBackdrop itself, and repaints the canvas.
        void SetBackdrop() => bgHost.Child = BackgroundMenu.Make(p, () =>
        {
            backdrop.Clear();
            SetBackdrop();
            canvas.Invalidate();
        });
        SetBackdrop();
        StackPanel list = new StackPanel { Spacing = 2, Padding = new Thickness(10) };
        // The label starts with the initial lap and is rewritten by each row click.
        Button create = Sheet.Primary("Criar mapa com a volta " + lap, () =>
        {
            result = lap;
            d.Hide();
        });
        void Rebuild()
        {
            // Every row is recreated on each selection, so the highlight, icon and bold weight
            // always match the current lap.
            list.Children.Clear();
            foreach (XrkLap l in data.Laps)
            {
                int n = l.Number;
                bool current = n == lap;
                Grid row = new Grid
                {
                    Padding = new Thickness(8, 6, 8, 6), ColumnSpacing = 8,
                    Background = current ? new SolidColorBrush(Palette.WithAlpha(Palette.OrangeColor, 0.12)) : Palette.Clear,
                    CornerRadius = new CornerRadius(3)
                };
                Ui.Col(row, Ui.Auto, Ui.Star(1), Ui.Auto);
                StackPanel info = Ui.H(8, Ui.T("Volta " + n, 13, current ? FontWeights.SemiBold : FontWeights.Normal));
                if (l.Kind == LapKind.Out) info.Children.Add(Chip("SAÍDA", p.GrayBrush));
                if (l.Kind == LapKind.In) info.Children.Add(Chip("ENTRADA", p.GrayBrush));
                if (n == suggested) info.Children.Add(Chip("SUGERIDA", Palette.Orange));
                Ui.Add(row,
                    Ui.At(Ui.I(current ? "\uECCC" : "\uEA3A", 13,
                        current ? Palette.Orange : p.GrayBrush), 0),
                    Ui.At(info, 0, 1),
                    Ui.At(Ui.Num(Ui.T(Fmt.Lap(l.Duration), 13, null, n == data.BestLap?.Number ? p.Green : p.Secondary)), 0, 2));
                list.Children.Add(Ui.Wide(Ui.Plain(row, () =>
                {
                    // n is a per-iteration local, so each row's handler selects its own lap
                    // number.
                    lap = n;
                    create.Content = "Criar mapa com a volta " + lap;
                    Rebuild();
                    canvas.Invalidate();
                })));
                ((Button)list.Children[list.Children.Count - 1]).HorizontalContentAlignment = HorizontalAlignment.Stretch;
            }
        }
        Rebuild();

        canvas.Draw += (_, a) =>
        {
            CanvasDrawingSession ds = a.DrawingSession;
            double w = canvas.ActualWidth;
            double h = canvas.ActualHeight;
            // Nothing is drawn if the selected lap has no trace or the canvas is under 10 px wide.
            if (!data.Traces.TryGetValue(lap, out LapTrace? selected) || w < 10) return;
            LapTrace framing = data.Traces.TryGetValue(frameLap, out LapTrace? frame) ? frame : selected;
            MapBackground bg = MapSetting.Current;
            // The map offset is applied only when a backdrop is shown.
            MapFit fit = MapFit.Plain(framing, w, h, 30, 1, 0, 0, bg == MapBackground.None ? null : offset);
            if (bg != MapBackground.None)
            {
                backdrop.Want(bg, fit.Region(w, h, data), w * 2);
                backdrop.Draw(ds, fit.Region(w, h, data), w, h);
            }
            // Other laps are drawn first so the thicker orange path of the selected lap lies on
            // top.
            foreach (XrkLap other in data.Laps.Where(x => x.Number != lap))
                if (data.Traces.TryGetValue(other.Number, out LapTrace? lt))
                    using (var g = MapDraw.Path(ds, fit, lt, 0, -1, 2))
                        ds.DrawGeometry(g, Palette.WithAlpha(p.TextColor, 0.18), 1f);
            using (var g = MapDraw.Path(ds, fit, selected, 0, -1, 2))
                ds.DrawGeometry(g, Palette.OrangeColor, 2.5f, MapDraw.Round);
            MapDraw.Credit(ds, bg, w, h, p);
        };

        Grid body = new Grid();
        Ui.Col(body, Ui.Px(290), Ui.Px(1), Ui.Star(1));
        Ui.Add(body,
            Ui.At(new ScrollViewer { Content = list }, 0),
            Ui.At(Ui.Line(p, true), 1),
            Ui.At(new Border
            {
                Margin = new Thickness(16), Background = p.Background,
                CornerRadius = new CornerRadius(4), Child = canvas
            }, 2));
        StackPanel bottom = Ui.H(8, Sheet.Normal("Cancelar", d.Hide), create);
        bottom.HorizontalAlignment = HorizontalAlignment.Right;
        bottom.Margin = new Thickness(12);
        Ui.Add(root2,
            Ui.At(header, 0),
            Ui.At(Ui.Line(p, false), 1),
            Ui.At(body, 2),
            Ui.At(Ui.Line(p, false), 3),
            Ui.At(bottom, 4));
        // Enter confirms the current lap exactly like the create button.
        root2.KeyDown += (_, e) =>
        {
            if (e.Key == Windows.System.VirtualKey.Enter)
            {
                result = lap;
                d.Hide();
            }
        };

        await d.ShowAsync();
        // Backdrop state is released after the sheet closes, however it was closed.
        backdrop.Clear();
        return result;
    }

    /// <summary>
    /// Small outlined tag whose border and text share the same brush.
    /// </summary>
    internal static FrameworkElement Chip(string t, Microsoft.UI.Xaml.Media.Brush c) =>
        new Border
        {
            BorderBrush = c, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(3),
            Padding = new Thickness(3, 0, 3, 0), VerticalAlignment = VerticalAlignment.Center,
            Child = Ui.T(t, 9, FontWeights.Bold, c)
        };
}
