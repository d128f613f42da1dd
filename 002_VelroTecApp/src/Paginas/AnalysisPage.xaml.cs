/*
 * Builds the split table for the analysis page and holds the map's zoom, pan and rotation
 * arithmetic. SplitsCard lays out one grid: a header row with clickable sectors, then for each
 * open session its laps, the theoretical best, the rolling best and the deviation rows, and a
 * combined theoretical row when several sessions are open. Every control in the table changes the
 * laps, references, ignored laps or sector focus through calls on M and then calls Redraw, so the
 * whole page rebuilds from that state. The map helpers share _mapZoom, _mapPanX and _mapPanY,
 * which are expressed in the rotated drawing square whose side is the view's diagonal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VelroTec.App.Infra;
using VelroTec.App.Mapa;
using VelroTec.Core.Analise;
using VelroTec.Core.Database;
using VelroTec.Core.Telemetria;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using UI = Microsoft.UI;
namespace VelroTec.App.Paginas;

/// <summary>
/// A analise de uma ou mais sessoes (voltas E qualifica) vista como um
/// so corpo de dados: se os ritmos por volta se repetem, por onde se
/// perde tempo, onde cada volta errou. Os controles mudam as voltas, os
/// setores e o que o grafico observa, e todos os graficos obedecem ao
/// mesmo.
/// </summary>
public sealed partial class AnalysisPage : IPage
{
    /// <summary>
    /// Returns the mode toggle and the table panel separately so the caller can place them apart;
    /// the toggle is returned even when the track has no sectors.
    /// </summary>
    private (FrameworkElement toggle, FrameworkElement splits) SplitsCard()
    {
        var delta = Ajustes.Flag("parciaisDelta", false);
        var toggle = Box(SplitsModeSegment("", false), SplitsModeSegment("", true));
        toggle.Padding = new Thickness(2);

        var panel = new Grid { Padding = new Thickness(12, 0, 12, 12) };
        var names = M.Segments.Select(s => s.Name).ToList();
        // With no sectors there is nothing to tabulate, so only a hint is shown.
        if (names.Count == 0)
        {
            panel.Children.Add(Ui.T("Sem setores para esta pista: escolha no mapa um traçado com setores.",
                12, null, _p.Secondary, true));
            return (toggle, panel);
        }

        var splits = M.Splits;
        // Report over every lap of every session flattened together; it can be null, so every
        // later use of all checks for that first.
        var all = SplitReport.Make(splits.SelectMany(x => x).ToList());

        // Uma tabela só: uma linha por sessão com voltas, um cabeçalho por
        // sessão com várias. Cada linha mostra os parciais e os deltas.
        var grid = new Grid();
        Ui.Col(grid, Ui.Px(140));
        // Column layout: column 0 holds the 140 px lap label, then 64 px columns for the lap time
        // (1), one per sector (2 to names.Count+1) and the delta (names.Count+2).
        for (var i = 0; i < names.Count + 2; i++) Ui.Col(grid, Ui.Px(64));

        // Clicar num setor aponta onde ele está no mapa.
        Button HSector(string name, int i)
        {
            // The focused sector's header turns orange, and clicking it again goes through
            // ToggleFocus, so a second click can clear the focus.
            var button = Ui.Plain(
                SplitCell(Short(name), M.Focus?.Index == i ? Palette.Orange : _p.Secondary),
                () =>
                {
                    M.ToggleFocus(i);
                    Redraw();
                },
                $"{name}: clique para ver no mapa");
            button.HorizontalAlignment = HorizontalAlignment.Stretch;
            button.VerticalAlignment = VerticalAlignment.Stretch;
            return button;
        }

        var row = 0;
        // Places every cell on the current row and then advances it, so each call produces exactly
        // one grid row; the row counter is shared by every row builder below.
        void Header((int col, FrameworkElement e)[] cells)
        {
            foreach (var (col, e) in cells)
            {
                Ui.Add(grid, Ui.At(e, row, col));
            }
            row++;
        }
        // Uma linha de resumo: o título (com a explicação na dica), a soma e os parciais.
        void AddRow(string title, double[] splits, string tip) => Header(new[]
        {
            (0, Tipped(Ui.Pad(Ui.T(title, 12, FontWeights.SemiBold, _p.Secondary), 8, 4, 0, 0), tip)),
            (1, SplitCell(Fmt.Lap(splits.Sum()), best: true)),
        }.Concat(splits.Take(names.Count).Select((x, sc) => (sc + 2, SplitCell(Fmt.Decimal(x, 3))))).ToArray());
        // Header row, built before any lap so that sector buttons sit above their split columns.
        Header(new[]
        {
            (0, (FrameworkElement)Ui.Pad(Ui.T("Volta", 12, FontWeights.SemiBold, _p.Secondary), 8, 4, 0, 0)),
            (1, SplitCell("Tempo", _p.Secondary)),
        }.Concat(names.Select((n, i) => (i + 2, (FrameworkElement)HSector(n, i)))
              .Concat(new[] { (names.Count + 2, (FrameworkElement)SplitCell("Δ", _p.Secondary)) })).ToArray());

        for (var s = 0; s < splits.Count; s++)
        {
            // Session titles are only needed to tell sessions apart, so a single session gets
            // none.
            if (splits.Count > 1)
            {
                Header(new[] { (0, (FrameworkElement)Ui.Pad(
                    Ui.T(M.Title(s), 11, FontWeights.SemiBold, _p.Secondary), 8, 4, 0, 0)) });
            }
            foreach (var lap in splits[s])
            {
                var key = new LapKey(s, lap.Number);
                // Lap numbers repeat across sessions, so the Contains check keeps a lap with the
                // same number in another session from also being marked as the best.
                var best = all is not null && lap.Counts && lap.Number == all.BestLap.Number
                    && splits[s].Contains(all.BestLap);
                // Sem traçado a volta não entra nas contas: o botão não vale.
                var able = lap.Splits is not null;
                var include = Ui.Plain(new Border
                {
                    Width = 26, Height = 22,
                    Child = Ui.I(lap.Counts ? "\uE73A" : "\uE739", 12,
                        lap.Counts ? Palette.Orange : _p.GrayBrush),
                }, () => { M.ToggleIgnored(key); Redraw(); },
                    lap.Splits is null ? "Esta volta não segue o traçado da pista (corte, rodada ou falha do GPS)"
                    : lap.Counts ? "Conta na teórica, na rolling e no desvio padrão" : "Fora das contas");
                // Laps without splits cannot be counted, so their include button is disabled.
                include.IsEnabled = able;
                UI.Xaml.Automation.AutomationProperties.SetName(include, $"Contar a volta {lap.Number}");
                var chosen = M.Selected.Contains(key);
                var label = Ui.H(5, Ui.T($"V{lap.Number}", 12, chosen ? FontWeights.SemiBold : FontWeights.Normal));
                if (chosen)
                {
                    label.Children.Add(new Microsoft.UI.Xaml.Shapes.Ellipse
                    {
                        Width = 6, Height = 6, Fill = Brush(M.ColorHex(key)),
                        VerticalAlignment = VerticalAlignment.Center,
                    });
                }
                var voltaBtn = Ui.Plain(label, () => { M.Toggle(key); Redraw(); },
                    chosen ? "Tirar esta volta dos gráficos" : "Mostrar esta volta nos gráficos");
                voltaBtn.HorizontalContentAlignment = HorizontalAlignment.Left;
                voltaBtn.HorizontalAlignment = HorizontalAlignment.Stretch;
                var tagWrap = new Grid { Padding = new Thickness(4, 0, 0, 0) };
                Ui.Col(tagWrap, Ui.Auto, Ui.Star(1));
                Ui.Add(tagWrap, Ui.At(include, 0, 0), Ui.At(voltaBtn, 0, 1));
                if (best)
                {
                    tagWrap.Children.Add(new Border { Width = 3, Background = Palette.Orange,
                        HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(-4, 0, 0, 0) });
                }
                // The third argument is false when this lap is already the reference.
                tagWrap.ContextFlyout = Ui.Menu(Ui.Item("Usar como referência",
                    () => { M.SetReference(key); Redraw(); }, M.Reference != key));

                var cells = new List<(int, FrameworkElement)> { (0, tagWrap) };
                // The time cell gets the gap to the overall best lap, or 0 when there is no
                // report.
                cells.Add((1, Cell(SplitCell(Fmt.Lap(lap.Time), best: best), all == null ? 0 : lap.Time - all.BestLap.Time, 0.6, best, lap.Counts)));
                for (var sc = 0; sc < names.Count; sc++)
                {
                    // Sectors the lap has no split for get a dash instead of a clickable cell.
                    if (lap.Splits is not null && sc < lap.Splits.Length)
                    {
                        // Tolerance comparison of doubles; the best split is one of the laps' own
                        // values, so an exact match is expected within 1e-9.
                        var bestSplit = lap.Counts && all is not null
                            && Math.Abs(lap.Splits[sc] - all.Best[sc]) < 1e-9;
                        // Copies the loop variable because a C# for loop shares one variable
                        // across iterations; without this, every lambda would see names.Count.
                        var sector = sc;
                        var setor = Ui.Plain(SplitCell(SplitText(lap.Splits[sc], sc), best: bestSplit),
                            () => SelectSector(sector), "Aproximar os gráficos e o mapa neste setor");
                        setor.HorizontalAlignment = HorizontalAlignment.Stretch;
                        setor.VerticalAlignment = VerticalAlignment.Stretch;
                        cells.Add((sc + 2, Cell(setor, all == null ? 0 : lap.Splits[sc] - all.Best[sc], 0.3, bestSplit, lap.Counts)));
                    }
                    else
                    {
                        cells.Add((sc + 2, SplitCell("—", _p.Secondary)));
                    }
                }
                // The delta column stays blank for the best lap, for ignored laps and when no
                // report exists; otherwise it shows "+" and the gap to the best lap, e.g. 62.512 −
                // 61.900 → "+0.612".
                cells.Add((names.Count + 2, SplitCell(best || !lap.Counts || all is null ? "" : "+" + Fmt.Decimal(lap.Time - all.BestLap.Time, 3), _p.Secondary)));
                // Header advances row by one, so startRow to row spans exactly the cells just
                // added, which are the ones dimmed for an ignored lap.
                var startRow = row;
                Header(cells.ToArray());
                if (!lap.Counts)
                {
                    foreach (var child in grid.Children.OfType<FrameworkElement>()
                            .Where(e => e.GetValue(Grid.RowProperty) is int r
                                        && r >= startRow && r < row))
                    {
                        child.Opacity = 0.45;
                    }
                }
            }
            // A per-session report, separate from the combined one, gives each session its own
            // theoretical, rolling and deviation rows.
            var report = SplitReport.Make(splits[s]);
            if (report is not null)
            {
                AddRow("Melhor volta teórica", report.Best,
                    "Soma dos melhores parciais das voltas marcadas");
                var roll = report.RollingLap;
                // Sector 0 means the rolling best is an ordinary lap; otherwise the tip names the
                // starting sector, and ElementAtOrDefault yields null rather than throwing if that
                // index is past the names list.
                AddRow("Melhor rolling", roll.Splits, roll.Sector == 0
                    ? $"A volta {roll.Lap} inteira: nenhuma volta começando em outro setor foi mais rápida"
                    : $"A volta mais rápida de fato andada: do começo de {names.ElementAtOrDefault(roll.Sector)} na volta {roll.Lap} até o mesmo ponto na volta {roll.Lap + 1}");
                var dev = report.Deviation;
                var devCells = new List<(int, FrameworkElement)>
                {
                    (0, Tipped(Ui.Pad(Ui.T("Desvio padrão", 12, FontWeights.SemiBold, _p.Secondary), 8, 4, 0, 0),
                        "Quanto os tempos variam entre as voltas marcadas: baixo = constante")),
                    (1, SplitCell(dev.HasValue ? Fmt.Decimal(dev.Value.Score, 3) : "—", _p.Secondary)),
                };
                for (var sc = 0; sc < names.Count; sc++)
                {
                    // Per-sector deviations may be fewer than the sectors, and the extra columns
                    // get a dash.
                    devCells.Add((sc + 2, SplitCell(dev.HasValue && sc < dev.Value.Inside.Length
                        ? Fmt.Decimal(dev.Value.Inside[sc], 3) : "—", _p.Secondary)));
                }
                Header(devCells.ToArray());
            }
        }
        // The combined theoretical row only adds information when more than one session is open.
        if (splits.Count > 1 && all is not null)
        {
            Header(new[]
            {
                (0, Tipped(Ui.Pad(Ui.T($"Melhor teórica das {splits.Count}", 12, FontWeights.SemiBold,
                    _p.Secondary), 8, 4, 0, 0), "Melhor parcial de cada setor entre todas as sessões abertas")),
                (1, SplitCell(Fmt.Lap(all.Ideal), best: true)),
            }.Concat(Enumerable.Range(0, Math.Min(names.Count, all.Best.Length))
                .Select(sc => (sc + 2, (FrameworkElement)SplitCell(Fmt.Decimal(all.Best[sc], 3)))))
            .ToArray());
        }
        // Scrolls in both directions because the column count grows with the number of sectors.
        panel.Children.Add(new ScrollViewer { Content = grid,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollMode = ScrollMode.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        return (toggle, panel);
    }

    private static FrameworkElement Tipped(FrameworkElement e, string tip)
    {
        Ui.Tip(e, tip);
        return e;
    }

    /// <summary>
    /// Shortens names with the ordinal prefix "Curva " by keeping the text after its six
    /// characters, e.g. "Curva 12" → "C12"; other names pass unchanged.
    /// </summary>
    private static string Short(string name) =>
        name.StartsWith("Curva ", StringComparison.Ordinal) ? "C" + name[6..] : name;

    /// <summary>
    /// Defaults to shown when the setting was never stored.
    /// </summary>
    internal bool NotesShown => Ajustes.Flag(LapNoteShownKey, true);

    private FrameworkElement NotesToggle()
    {
        var on = NotesShown;
        // The click reads NotesShown again instead of using the captured on value, so it always
        // flips the value currently stored.
        var btn = Segment(Ui.I("\uE90A", 12, on ? _p.Text : _p.Secondary), on,
            () => { Ajustes.Set(LapNoteShownKey, !NotesShown); Redraw(); },
            on ? "Ocultar as anotações nos gráficos" : "Exibir as anotações nos gráficos");
        UI.Xaml.Automation.AutomationProperties.SetName(btn, on ? "Ocultar anotações" : "Exibir anotações");
        return Box(btn);
    }

    internal SolidColorBrush Brush(string hex) => new(ColorOf(hex));

    /// <summary>
    /// Any hex string LapColors cannot parse falls back to the palette orange, and alpha is always
    /// forced to opaque.
    /// </summary>
    internal static Windows.UI.Color ColorOf(string hex) =>
        LapColors.Rgb(hex) is { } c ? ColorHelper.FromArgb(255, c.R, c.G, c.B) : Palette.OrangeColor;

    /// <summary>
    /// True whenever the view differs from the state MapFitAll restores.
    /// </summary>
    private bool MapZoomed => _mapZoom != 1 || _mapPanX != 0 || _mapPanY != 0;

    // Giro do mapa guardado para a pista, em graus.
    private double MapAngle => (S.Viewing?.Db ?? S.Database).MapRotation(M.TrackName);

    // O quadrado que gira em torno do centro do desenho para a diagonal do
    // visor ficar inteira.
    private static double Diagonal(double w, double h) => Math.Ceiling(Math.Sqrt(w * w + h * h));

    // Ajuste das coordenadas do GPS da pista para alinhar o traçado ao mapa;
    // sem mapa: o que vem do GPS.
    MapOffset MapShift =>
        MapSetting.Current != default
            ? (S.Viewing?.Db ?? S.Database).MapOffsetFor(M.TrackName)
            : new(0, 0);

    /// <summary>
    /// Fits the trace into a q×q square for a w×h view; pass shift to apply the map offset, or
    /// leave it null.
    /// </summary>
    private MapFit MapFitFor(LapTrace r, double w, double h, double zoom, double panX, double panY, MapOffset? shift = null)
    {
        var q = Diagonal(w, h);
        return MapFit.Rotated(r, q, q, w, h, MapAngle, 22, zoom, panX, panY, shift);
    }

    // Da tela para o espaço do desenho (o quadrado girado). Roda em sentido
    // oposto ao do mapa para a pista ficar reta na tela.
    private (double X, double Y) ToCanvas(double x, double y, double w, double h)
    {
        // Moves the screen point relative to the view centre, rotates it by the negated map angle,
        // then re-centres on the square; at angle 0 this is just x − w/2 + q/2.
        var q = Diagonal(w, h);
        var rad = -MapAngle * Math.PI / 180.0;
        var dx = x - w / 2;
        var dy = y - h / 2;
        return (q / 2 + dx * Math.Cos(rad) - dy * Math.Sin(rad),
                q / 2 + dx * Math.Sin(rad) + dy * Math.Cos(rad));
    }

    // Deslocamento em pixels da tela para o espaço do desenho.
    private (double X, double Y) ToCanvas(double dx, double dy)
    {
        // Same rotation without the centring, because a displacement does not depend on where it
        // starts.
        var rad = -MapAngle * Math.PI / 180.0;
        return (dx * Math.Cos(rad) - dy * Math.Sin(rad),
                dx * Math.Sin(rad) + dy * Math.Cos(rad));
    }

    private void MapFitAll()
    {
        _mapZoom = 1;
        _mapPanX = _mapPanY = 0;
    }

    private void MapZoomAt(double x, double y, double w, double h, double factor)
    {
        // Zoom is clamped to 1–12, and a factor that changes nothing after clamping returns before
        // touching the pan.
        var target = Math.Min(12, Math.Max(1, _mapZoom * factor));
        var f = target / _mapZoom;
        if (f == 1) return;
        var q = Diagonal(w, h);
        var (ax, ay) = ToCanvas(x, y, w, h); // o ponto dentro do quadrado
        var cx = q / 2 + _mapPanX;
        var cy = q / 2 + _mapPanY;
        // Scales the distance between the cursor point and the current centre by f; e.g. q=100,
        // pan 0, cursor at 70, f=2 → nx = 70 − 20·2 = 30, so panX = −20.
        var nx = ax - (ax - cx) * f;
        var ny = ay - (ay - cy) * f;
        _mapZoom = target;
        // Back at zoom 1 the pan is dropped so the whole track returns to its fitted position.
        if (target == 1)
        {
            _mapPanX = _mapPanY = 0;
            return;
        }
        _mapPanX = nx - q / 2;
        _mapPanY = ny - q / 2;
    }

    // Enquadra o setor em foco.
    private void MapShowFocus(double w, double h)
    {
        // Needs a reference trace, a focus that still indexes a segment (segments can change under
        // a stale focus), and a non-empty view.
        if (M.RefTrace is not { } r || M.Focus is not { } focus
            || focus.Index >= M.Segments.Count || w <= 0) return;
        var seg = M.Segments[focus.Index];
        // Collects indices of trace points whose distance falls inside any piece of the focused
        // segment, so a segment made of several pieces is framed as a whole.
        var pts = Enumerable.Range(0, r.X.Length)
            .Where(i => seg.Pieces.Any(p => r.Distance[i] >= p.From && r.Distance[i] <= p.To))
            .ToList();
        if (pts.Count == 0) return;
        var minX = pts.Min(i => r.X[i]);
        var maxX = pts.Max(i => r.X[i]);
        var minY = pts.Min(i => r.Y[i]);
        var maxY = pts.Max(i => r.Y[i]);
        var fit = MapFitFor(r, w, h, 1, 0, 0);
        var pad = Math.Min(w, h) * 0.9;
        // The bounding-box diagonal in pixels at zoom 1, kept at least 1 so a single point cannot
        // cause a division by zero.
        var span = Math.Max(1, Math.Sqrt((maxX - minX) * (maxX - minX)
                                       + (maxY - minY) * (maxY - minY)) * fit.Scale);
        // Aims for the segment to fill 90% of the view's shorter side, e.g. 400×400 with a 60 px
        // span → 360/60 = 6, within the 1–12 clamp.
        _mapZoom = Math.Min(12, Math.Max(1, pad / span));
        var q = Diagonal(w, h);
        // Locates the box centre at the new zoom with no pan, then pans by its distance from the
        // square's middle so the segment ends up centred.
        var (cx, cy) = MapFitFor(r, w, h, _mapZoom, 0, 0, MapShift).Point((minX + maxX) / 2, (minY + maxY) / 2);
        _mapPanX = q / 2 - cx;
        _mapPanY = q / 2 - cy;
    }
}
