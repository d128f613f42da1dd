using VelroTec.App.Infra;
using VelroTec.App.Mapa;
using VelroTec.Core.Analise;
using VelroTec.Core.Database;
using VelroTec.Core.Telemetria;
using FontWeights = Microsoft.UI.Text.FontWeights;
using static VelroTec.App.Infra.Ui;
using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.Geometry;
using Microsoft.Graphics.Canvas.UI.Xaml;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using System.Linq;
using Windows.Foundation;
using Windows.UI;
using static VelroTec.Core.Analise.AnalysisModel;

namespace VelroTec.App.Paginas;

public sealed partial class AnalysisPage : IPage
{
    private readonly MainWindow _w;
    private readonly Palette _p;
    private CanvasControl _map;
    private AnalysisLayout _layout;
    private int _version, _layoutVersion;

    private Board _board = null!;
    private bool _zoomArmed;
    private const string LapNoteShownKey = "analiseAnotacoes";
    private double _mapPanX, _mapPanY;                 // pan da planta
    private (int Session, bool Ref)? _mapFocusShown; // volta cujo lap aberto já foi consumido
    private MapBackdrop? _backdrop;              // chão do mapa (área fora da pista)
    private Point? _mapPress;                              // início do arrasto da planta
    private (double X, double Y)? _mapPanStart;
    private bool _mapPanning;
    private Action? _rebuildMapHeader;
    private bool _spaceHooked;
    private string? _pendingSave;
    private DispatcherTimer? _saveTimer;
    private int? _renamingView;            // índice da view cujo nome está em edição inline
    private const string MutedKey = "onboardSemSom";

    private const double RulerLeft = 74.0, RulerRight = 0.0;   // folga do eixo dentro da área analítica
    private const double LiveWidth = 46;                // largura de cada coluna da régua ao vivo na sidebar

    // Busca no seletor de canais
    private string _pickerSearch = "";
    private GroupedChannels? _groupsUi;
    private bool _sideDirty;

    // O layout parte das views guardadas; sem elas, nasce dos canais guardados (ou dos padrão).
    private void SetUpLayout()
    {
        var saved = Ajustes.Text("analiseViews", "");
        // An empty saved string counts as "no views" and is passed as null, so the layout falls
        // back to the channel list.
        _layout = new AnalysisLayout(saved.Length > 0 ? saved : null,
            Ajustes.Text("analiseCanais", "gpsSpeed,brakeG,invRadius,delta"), SaveSoon);
    }

    // Grava com atraso de 400 ms: uma rajada de mudanças vira uma gravação só.
    private void SaveSoon(string json)
    {
        _pendingSave = json;
        if (_saveTimer == null)
        {
            _saveTimer = new DispatcherTimer { Interval = System.TimeSpan.FromMilliseconds(400) };
            // The handler is attached only when the timer is created; creating it once keeps a
            // second handler, and a second write per tick, from piling up.
            _saveTimer.Tick += (_, _) => FlushSave();
        }
        // Stop then Start restarts the 400 ms wait, so only the last json of a burst is written,
        // once the changes settle.
        _saveTimer.Stop(); _saveTimer.Start();
    }

    private void FlushSave()
    {
        _saveTimer?.Stop();
        // The pending value is cleared before writing, so a later flush with nothing new does not
        // write the same json again.
        if (_pendingSave is { } json) { _pendingSave = null; Ajustes.Set("analiseViews", json); }
    }

    // Forma — abas, cartões: conta a mudança do layout e redesenha.
    private void LayoutChanged()
    {
        // The layout version is counted apart from the data version so a redraw can tell a change
        // of layout from new data.
        _layoutVersion++;
        Redraw();
    }

    // Abre um cartão Onboard com a sessão do último Onboard aberto e a primeira sessão diferente dela.
    private void AddOnboard()
    {
        // Only the last Onboard card matters; its session goes through OnboardSession, so a stale
        // index falls back to the reference.
        var shown = _layout.View.Cards.LastOrDefault(c => c.Kind == CardKind.Video)
                    is { } last ? OnboardSession(last.Session) : null;
        // The first session index that differs from the shown one; with no sessions, or only the
        // shown one, this is null. When nothing is shown, session 0 is picked.
        var other = Enumerable.Range(0, M.Sessions.Count).Cast<int?>().FirstOrDefault(s => s != shown);
        _layout.AddOnboard(shown, other);
        LayoutChanged();
    }

    // Sessão exibida por um OnboardView: a escolhida quando ainda existe, senão a da referência.
    private int? OnboardSession(int? chosen) =>
        chosen is { } s && s < M.Sessions.Count ? s : M.Reference?.S;

    private FrameworkElement BoardView()
    {
        _board = new Board(this);
        return _board.Root;
    }

    // Controles do cartão: minimizar/mostrar e fechar.
    private FrameworkElement CardControls(AnalysisCard card)
    {
        var id = card.Id;
        var minimize = Plain(new Border { Width = 18, Height = 18, Child = I(card.Minimized ? "\uE70D" : "\uE738", 10, _p.Secondary) },
                             () => { _layout.ToggleMinimized(id); LayoutChanged(); },
                             card.Minimized ? "Mostrar o cartão" : "Minimizar (fica só o cabeçalho)");
        var close = Plain(new Border { Width = 18, Height = 18, Child = I("\uE711", 10, _p.Secondary) },
                          () => { _layout.Close(id); LayoutChanged(); }, "Fechar o cartão");
        return H(6, minimize, close);
    }

    // Cabeçalho do cartão: alça à esquerda, título, um miolo opcional alinhado à direita, o trailing
    // opcional e os controles à extrema-direita.
    private Grid CardHeader(AnalysisCard card, FrameworkElement? title, FrameworkElement? middle = null, FrameworkElement? trailing = null)
    {
        var grid = new Grid { Height = AnalysisLayout.HeaderHeight, Padding = new Thickness(10, 0, 10, 0), ColumnSpacing = 8 };
        // Columns: grip, title, a stretching middle, trailing, then the controls, so the controls
        // always sit at the far right.
        Ui.Col(grid, Auto, Auto, Star(1), Auto, Auto);
        Ui.Add(grid, Ui.At(new Grip(this, card) { VerticalAlignment = VerticalAlignment.Center }, 0, 0));
        if (title != null)
        {
            title.VerticalAlignment = VerticalAlignment.Center;
            Ui.Add(grid, Ui.At(title, 0, 1));
        }
        if (middle != null)
        {
            middle.VerticalAlignment = VerticalAlignment.Center;
            middle.HorizontalAlignment = HorizontalAlignment.Right;
            Ui.Add(grid, Ui.At(middle, 0, 2));
        }
        if (trailing != null)
        {
            trailing.VerticalAlignment = VerticalAlignment.Center;
            Ui.Add(grid, Ui.At(trailing, 0, 3));
        }
        var controls = CardControls(card);
        controls.VerticalAlignment = VerticalAlignment.Center;
        Ui.Add(grid, Ui.At(controls, 0, 4));
        return grid;
    }

    // Moldura do cartão: cabeçalho e corpo conforme o tipo, ou só o minimizado.
    private FrameworkElement CardFrame(AnalysisCard card)
    {
        var body = new Border { Background = _p.Card, BorderBrush = _p.Line,
                                BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(4) };
        // A minimized card skips building its body entirely; only the header is made.
        if (card.Minimized) { body.Child = MinimizedCard(card); return body; }

        var grid = new Grid();
        // Row 0 holds the 34 px header, matching CardHeader's height; the body takes the rest.
        Ui.Row(grid, Px(AnalysisLayout.HeaderHeight), Star(1));

        switch (card.Kind)
        {
            case CardKind.Chart:     ChartCard(card, grid, body); break;
            case CardKind.Map:      var (mapMid, recRow) = MapCard(); Ui.Add(grid, Ui.At(CardHeader(card, T("Mapa da pista", 13, FontWeights.SemiBold), trailing: mapMid), 0), Ui.At(recRow, 1)); break;
            case CardKind.Splits:    var (splitsHead, tableRow) = SplitsCard(); Ui.Add(grid, Ui.At(CardHeader(card, T("Parciais", 13, FontWeights.SemiBold), trailing: splitsHead), 0), Ui.At(tableRow, 1)); break;
            default:                 var ob = Onboard(card, body); Ui.Add(grid, Ui.At(CardHeader(card, ob.Title(), trailing: ob.Trailing()), 0), Ui.At(ob.Root, 1)); break;
        }
        body.Child = grid;
        return body;
    }

    // Minimizado: só o cabeçalho; numa área estreita, uma coluna com a alça, o botão de mostrar e o
    // título em vertical.
    private FrameworkElement MinimizedCard(AnalysisCard card)
    {
        var grid = new Grid();
        var wide = CardHeader(card, T(card.Title, 13, FontWeights.SemiBold));
        var tallBtn = Plain(new Border { Width = 18, Height = 18, Child = I("\uE70D", 10, _p.Secondary) },
                            () => { _layout.ToggleMinimized(card.Id); LayoutChanged(); }, "Mostrar o cartão");
        var rotated = T(card.Title, 12, FontWeights.SemiBold);
        rotated.RenderTransform = new RotateTransform { Angle = 90 };
        var tall = V(10, new Grip(this, card), tallBtn,
                     new Canvas { Width = 18, Height = 110, Children = { rotated } });
        tall.HorizontalAlignment = HorizontalAlignment.Center; tall.Padding = new Thickness(0, 8, 0, 0);
        // Offset into the 18 px canvas because the 90° turn pivots on the text's top-left corner
        // and would push it out to the left.
        Canvas.SetLeft(rotated, 14);

        grid.Children.Add(wide);
        grid.Children.Add(tall);
        grid.SizeChanged += (_, e) => {
            // Below 60 px wide only the vertical column is shown; at 60 or more, the normal
            // header.
            var narrow = e.NewSize.Width < 60;
            wide.Visibility = narrow ? Visibility.Collapsed : Visibility.Visible;
            tall.Visibility = narrow ? Visibility.Visible : Visibility.Collapsed;
        };
        // Starts collapsed so both layouts are not drawn before the first SizeChanged decides.
        tall.Visibility = Visibility.Collapsed;
        return grid;
    }

    private GroupedChannels GroupsUi => _groupsUi ??= new(_p);

    // Troca um canal por outro no gráfico.
    internal void ReplaceChannel(string old, string @new) { _layout.ReplaceChannel(old, @new); LayoutChanged(); }

    // A régua ao vivo cabe quando, depois das colunas das voltas, ainda sobram 90 px para os nomes.
    private static bool LiveFits(int laps, double sidebar) =>
        laps > 0 && sidebar - 76 - laps * LiveWidth >= 90;

    private FrameworkElement ChannelList()
    {
        // The live readouts are rebuilt with the rows below, so entries for rows from the previous
        // list are dropped first.
        _live.Clear();
        var chosen = _layout.ChartForSidebar?.Channels ?? new List<string>();
        var panel = V(2);
        if (_layout.ChartForSidebar == null)
            panel.Children.Add(Ui.Pad(T("Adicione um cartão Gráfico para ver os canais.", 12, null, _p.Secondary, true), 0, 0, 0, 6));
        var changed = Ajustes.Text("analiseCanaisMudados", "");

        // Na lista: os canais ligados e os que o gráfico já mostra.
        var shown = M.Channels.Where(c => ShownChannels.IsOn(c, changed)
                                          || chosen.Contains(c.Id))
                                          .Select(c => c.Id).ToHashSet();
        var laps = M.ShownLaps;
        bool live = LiveFits(laps.Count, SidebarWidth);
        if (live) panel.Children.Add(LapTitles(laps));
        GroupsUi.Build(panel, M.EveryChannel, shown, false, false,
            c => SideRow(c, chosen.Contains(c.Id), live, laps), Redraw);
        // Filled after the rows exist, so the new live cells get their values right away.
        UpdateLive();
        return panel;
    }

    // Cabeçalhos das colunas da régua ao vivo: o tempo de cada volta, na cor dela.
    private FrameworkElement LapTitles(List<(LapKey Key, LapTrace Lap)> laps)
    {
        var row = new Grid();
        Ui.Col(row, Star(1));
        // One fixed column per lap after the star column; lap i lands in column i + 1, matching
        // the rows built by SideRow.
        foreach (var _ in laps) Ui.Col(row, Px(LiveWidth));
        for (int i = 0; i < laps.Count; i++)
        {
            // A lap with no samples shows a time of 0 instead of throwing on the empty array;
            // otherwise the last sample is the lap time.
            double time = laps[i].Lap.Time.Length == 0 ? 0 : laps[i].Lap.Time[^1];
            var num = Ui.Num(T(Fmt.Lap(time), 11, FontWeights.SemiBold, Brush(M.ColorHex(laps[i].Key))));
            num.TextAlignment = TextAlignment.Right;
            // DownOnly shrinks long times to fit the 42 px cell but never enlarges short ones.
            Ui.Add(row, Ui.At(new Viewbox { Child = num,
                        MaxWidth = 42, StretchDirection = StretchDirection.DownOnly, HorizontalAlignment = HorizontalAlignment.Right }, 0, i + 1));
        }
        return row;
    }

    /// <summary>
    /// Sidebar width comes from settings and is held between 220 and 420 px, so a stored value out
    /// of that range cannot break the live-column math.
    /// </summary>
    private static double SidebarWidth => Math.Clamp(Ajustes.Number("larguraSidebar", 290.0), 220, 420);
}
