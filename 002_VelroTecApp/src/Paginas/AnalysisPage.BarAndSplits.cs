using VelroTec.App.Infra;
using VelroTec.Core.Analise;
using VelroTec.Core.Database;
using VelroTec.Core.Telemetria;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace VelroTec.App.Paginas;

public sealed partial class AnalysisPage
{
    // --- a barra acima dos cartões: views, cartões novos, eixo, zoom e anotações ---------------
    private void RenderBar()
    {
        _bar.Children.Clear();
        _bar.ColumnDefinitions.Clear();
        _bar.Padding = new Thickness(12, 8, 12, 8);
        Ui.Col(_bar, Ui.Star(), Ui.Auto);

        var views = Ui.H(4);
        for (var i = 0; i < _layout.Views.Count; i++) views.Children.Add(ViewTab(i));
        views.Children.Add(Ui.Plain(new Border { Width = 24, Height = 24, Child = Ui.I(Icon.Add, 12, Palette.Orange) }, AddView, "Nova view"));

        var add = new DropDownButton { Content = Ui.H(6, Ui.I(Icon.Add, 12, Palette.Orange), Ui.T("Cartão", 12)), Height = 30 };
        add.Flyout = Ui.Menu(
            Ui.Item("Gráfico", AddChartCard),
            Ui.Item("Mapa da pista", () => { _layout.AddCard(CardKind.Map); LayoutChanged(); }),
            Ui.Item("Parciais", () => { _layout.AddCard(CardKind.Splits); LayoutChanged(); }),
            Ui.Item("Onboard", AddOnboard, M.Sessions.Count > 0));

        var tools = Ui.H(8, add,
            Box(AxisSegment("Distância", "distancia"), AxisSegment("Tempo", "tempo")),
            Box(Segment(Ui.I(Icon.Zoom, 12, _zoomArmed ? Palette.White : _p.Text), _zoomArmed, ToggleZoom,
                _zoomArmed ? "Sair do zoom" : "Arraste no gráfico para aproximar", orange: true)));
        // Voltar à volta inteira só aparece com a janela aproximada.
        if (M.Range != null) tools.Children.Add(Box(Segment(Ui.I(Icon.Reset, 12, _p.Text), false, ResetZoom, "Mostrar a volta inteira")));
        tools.Children.Add(NotesToggle());
        Ui.Add(_bar, Ui.At(views, 0, 0), Ui.At(tools, 0, 1));
    }

    // Uma aba de view: clique escolhe; o menu renomeia (no próprio lugar) ou apaga, menos a última.
    private FrameworkElement ViewTab(int i)
    {
        var name = _layout.Views[i].Name;
        if (_renamingView == i)
        {
            var box = new TextBox { Text = name, Width = 160, FontSize = 12 };
            var done = false;
            void End(bool save)
            {
                // Enter e depois a perda de foco chamam os dois; só o primeiro vale.
                if (done) return;
                done = true;
                _renamingView = null;
                if (save) _layout.Rename(i, box.Text);
                LayoutChanged();
            }
            box.Loaded += (_, _) => { box.Focus(FocusState.Programmatic); box.SelectAll(); };
            box.KeyDown += (_, e) =>
            {
                if (e.Key == Windows.System.VirtualKey.Enter) { e.Handled = true; End(true); }
                else if (e.Key == Windows.System.VirtualKey.Escape) { e.Handled = true; End(false); }
            };
            box.LostFocus += (_, _) => End(true);
            return box;
        }
        var tab = Segment(Ui.T(name, 12, FontWeights.Medium), i == _layout.Current,
            () => { if (i != _layout.Current) { _layout.Select(i); LayoutChanged(); } }, "Duplo clique para renomear");
        tab.DoubleTapped += (_, _) => { _renamingView = i; Redraw(); };
        tab.ContextFlyout = Ui.Menu(
            Ui.Item("Renomear…", () => { _renamingView = i; Redraw(); }),
            Ui.Item("Apagar a view", () => { _layout.RemoveView(i); LayoutChanged(); }, _layout.Views.Count > 1));
        return tab;
    }

    // --- a régua dos setores ----------------------------------------------------------------
    /// <summary>
    /// A janela visível dos gráficos na unidade dos setores (metros da volta de referência): no
    /// eixo do tempo cada ponta vira a distância em que a referência passa por aquele instante.
    /// </summary>
    private (double start, double end) MapRange()
    {
        var (from, to) = M.Visible(ByTime);
        if (!ByTime || M.RefTrace is not { } r || r.Time.Length == 0) return (from, to);
        return (r.Distance[r.IndexAtTime(from)], r.Distance[r.IndexAtTime(to)]);
    }

    // --- a tabela de parciais ---------------------------------------------------------------
    // Um lado do seletor do cartão de parciais: on = a diferença para o melhor de cada setor, senão
    // os tempos. Sem texto, o rótulo do próprio lado.
    private Button SplitsModeSegment(string text, bool on) => Segment(
        Ui.T(text.Length > 0 ? text : on ? "Δ" : "Tempos", 12, FontWeights.Medium),
        Ajustes.Flag("parciaisDelta", false) == on,
        () => { Ajustes.Set("parciaisDelta", on); Redraw(); },
        on ? "Cada parcial como a diferença para o melhor do setor" : "Os tempos de cada parcial");

    // Texto de uma célula, centrado; best destaca o melhor (em laranja e negrito).
    private FrameworkElement SplitCell(string text, Brush? color = null, bool best = false)
    {
        var t = Cell(text, best ? Palette.Orange : color, best);
        t.Margin = new Thickness(4, 3, 4, 3);
        return t;
    }

    // O parcial de um setor como aparece: o tempo, ou com "parciaisDelta" a diferença para o
    // melhor do setor entre todas as voltas abertas.
    private string SplitText(double split, int sector)
    {
        if (!Ajustes.Flag("parciaisDelta", false)) return Fmt.Decimal(split, 3);
        var best = SplitReport.Make(M.Splits.SelectMany(x => x).ToList())?.Best;
        return best is null || sector >= best.Length ? Fmt.Decimal(split, 3) : Fmt.Delta(split - best[sector]);
    }

    // Aproxima os gráficos e o mapa no setor, sobre a volta de referência (a dos setores).
    private void SelectSector(int sector)
    {
        if (M.Reference is { } k) M.ZoomSector(sector, k, ByTime);
    }

    // A célula de um tempo, tingida pelo que perde para o melhor: nada no melhor, vermelho cheio a
    // partir de scale segundos; o melhor em laranja; a volta fora das contas sem cor.
    private FrameworkElement Cell(FrameworkElement content, double delta, double scale, bool best, bool counts) => new Border
    {
        Child = content, Margin = new Thickness(1), CornerRadius = new CornerRadius(3),
        Background = !counts ? Palette.Clear : best ? _p.OrangeSoft
            : new SolidColorBrush(Palette.WithAlpha(_p.RedColor, 0.3 * Math.Clamp(delta / scale, 0, 1))),
    };
}
