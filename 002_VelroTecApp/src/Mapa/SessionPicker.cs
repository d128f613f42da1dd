/*
 * Builds a flyout that lists database sessions, filtered by a search box and grouped under date
 * headers. Fill rebuilds the whole list from entries() and open() on every keystroke and each time
 * the flyout opens, so the rows reflect the data at that moment. Choosing a row hides the flyout
 * and passes the entry to pick.
 */
using VelroTec.App.Infra;
using VelroTec.Core.Database;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Ui = VelroTec.App.Infra.Ui;

namespace VelroTec.App.Mapa;

/// Seletor de sessão — a Database inteira, com a busca no topo e as datas separando o que
/// aconteceu em cada dia.
public static class SessionPicker
{
    public static Flyout Make(Infra.Palette p, Func<IReadOnlyList<DatabaseEntry>> entries,
        Func<ISet<string>> open, Action<DatabaseEntry> pick, FlyoutPlacementMode placement = FlyoutPlacementMode.Right)
    {
        // Declared before the closures so row buttons can hide the flyout, which is only assigned
        // near the end.
        Flyout? f = null;
        // Assigned after Fill is defined; Fill runs only from events that fire after both
        // assignments.
        StackPanel list = null!;
        TextBox search = null!;

        void Fill()
        {
            list.Children.Clear();
            var all = entries();
            var shown = SessionDatabase.Search(all.ToList(), search.Text);
            var openNow = open();
            // An empty database and a search with no matches get different messages, told apart by
            // the unfiltered count.
            if (shown.Count == 0)
                list.Children.Add(Ui.Pad(Ui.T(all.Count == 0 ? "Nenhuma sessão na Database." : "Nada encontrado.", 13, null, p.Secondary), 16));
            // A header is added whenever the date differs from the previous row, so a date repeats
            // if Search returns its entries non-contiguously.
            string? date = null;
            // Only the first 200 matches get rows.
            foreach (var e in shown.Take(200))
            {
                if (e.Session.Date != date)
                {
                    date = e.Session.Date;
                    list.Children.Add(Ui.Pad(Ui.T(date, 11, FontWeights.SemiBold, p.Secondary), 12, 10, 12, 4));
                }
                var driver = e.Value(DatabaseField.Driver);
                var titleRow = Ui.H(6, Ui.T(driver.Length == 0 ? "Sem piloto" : driver, 13));
                if (openNow.Contains(e.Id))
                {
                    var badge = Ui.T("em análise", 10, FontWeights.SemiBold, Infra.Palette.Orange);
                    badge.VerticalAlignment = VerticalAlignment.Center;
                    titleRow.Children.Add(badge);
                }
                // Empty parts are skipped, e.g. track "Interlagos" and file "s1.csv" give
                // "Interlagos · s1.csv", and an empty track gives just "s1.csv".
                var track = string.Join(" · ", new[] { e.Value(DatabaseField.Track), e.Session.FileName }.Where(x => x.Length > 0));
                // Keeps hours and minutes only, e.g. "14:32:07" becomes "14:32"; times of five or
                // fewer characters stay as they are.
                var time = e.Session.Time.Length > 5 ? e.Session.Time[..5] : e.Session.Time;
                var row = new Grid { Padding = new(12, 7, 12, 7), ColumnSpacing = 10 };
                Ui.Col(row, Ui.Auto, Ui.Star(1), Ui.Auto);
                var clock = Ui.Num(Ui.T(time, 13, FontWeights.SemiBold));
                clock.VerticalAlignment = VerticalAlignment.Center;
                var trackText = Ui.T(track, 11, null, p.Secondary);
                trackText.TextTrimming = TextTrimming.CharacterEllipsis;
                Ui.Add(row, Ui.At(clock, 0, 0),
                    Ui.At(Ui.V(1, titleRow, trackText), 0, 1));
                if (e.Session.BestLapSeconds is { } best)
                {
                    var stats = Ui.V(1, Ui.Num(Ui.T(VelroTec.Core.Database.Fmt.Lap(best), 12, null, p.Secondary)),
                        Ui.T("melhor volta", 10, null, p.Secondary));
                    stats.HorizontalAlignment = HorizontalAlignment.Right;
                    foreach (var t in stats.Children.OfType<TextBlock>()) t.HorizontalAlignment = HorizontalAlignment.Right;
                    Ui.Add(row, Ui.At(stats, 0, 2));
                }
                // Hides the flyout before calling pick.
                var button = Ui.Wide(Ui.Plain(row, () => { f!.Hide(); pick(e); }));
                button.HorizontalContentAlignment = HorizontalAlignment.Stretch;
                list.Children.Add(button);
            }
        }

        search = new TextBox { PlaceholderText = "Buscar piloto, pista, data…", Width = 340, Margin = new(10) };
        list = new StackPanel { Padding = new(0, 0, 0, 8) };
        search.TextChanged += (_, _) => Fill();
        var scroll = new ScrollViewer { Content = list, MaxHeight = 440, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        var content = new Grid { Width = 360 };
        Ui.Row(content, Ui.Auto, Ui.Auto, Ui.Star(1));
        Ui.Add(content, Ui.At(search, 0), Ui.At(Ui.Line(p), 1), Ui.At(scroll, 2));
        f = new Flyout { Content = content, Placement = placement };
        f.FlyoutPresenterStyle = new Style(typeof(FlyoutPresenter))
        {
            Setters = { new Setter(Control.PaddingProperty, new Thickness(0)), new Setter(FrameworkElement.MaxWidthProperty, 420d) },
        };
        // Clears the previous query and refills, so each opening starts from the full list.
        f.Opening += (_, _) => { search.Text = ""; Fill(); };
        f.Opened += (_, _) => search.Focus(FocusState.Programmatic);
        return f;
    }
}
