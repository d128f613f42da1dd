using VelroTec.Core.Database;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.Foundation;

namespace VelroTec.App.Infra;

/// <summary>Dá às telas com planilha as colunas que o MyChron tem: cada cabeçalho tem uma alça arrastável na
/// borda direita, as que são do perfil podem ser escondidas pelo menu de colunas, e o que o piloto ajustou
/// fica guardado nos ajustes.
///
/// Uma linha de dado é um <see cref="Grid"/> cuja primeira coluna é a da marcação da linha e cuja última é a
/// que sobra. O cabeçalho é montado na mesma largura, para a alça de um ficar embaixo do divisor do outro.</summary>
internal sealed class ColumnTable
{
    private readonly TableColumn[] _all;
    private readonly string? _widthsKey;
    private readonly string? _hiddenKey;
    private readonly double _leading;
    private readonly Action _rebuild;
    private readonly List<Grid> _grids = [];

    /// <param name="widthsKey">A chave nos ajustes das larguras que o piloto arrastou.</param>
    /// <param name="hiddenKey">A chave das colunas escondidas; <c>null</c> e o menu não oferece esconder colunas.</param>
    /// <param name="leading">A largura da marcação, fora de tudo que a tela reparte.</param>
    /// <param name="rebuild">Redesenha a linha depois que o conjunto de colunas visíveis muda.</param>
    public ColumnTable(TableColumn[] all, string? widthsKey, string? hiddenKey, double leading, Action rebuild)
    {
        _all = all;
        _widthsKey = widthsKey;
        _hiddenKey = hiddenKey;
        _leading = leading;
        _rebuild = rebuild;
        Relayout();
    }

    /// <summary>Esquece as linhas montadas e quem ouvia as mudanças de largura.</summary>
    public void Reset()
    {
        // Rows dropped here are no longer resized by Relayout, and old listeners stop being
        // called.
        _grids.Clear();
        WidthsChanged = null;
    }

    /// <summary>As que a tela inclui e o piloto ainda não escondeu — as que ele escondeu não têm coluna e a soma
    /// da linha as deixa de fora.</summary>
    public List<TableColumn> Visible
    {
        get
        {
            var hidden = Hidden;
            return _all.Where(c => !hidden.Contains(c.Id)).ToList();
        }
    }

    public HashSet<string> Hidden =>
        _hiddenKey is { } key ? HiddenColumns.Decode(Ajustes.Text(key, "")) : [];

    /// <summary>As larguras em mãos durante um arrasto, gravadas só quando o piloto solta.</summary>
    private ColumnWidths? _dragging;

    /// <summary>
    /// While a drag is in progress, this returns the in-memory copy. Relayout then follows the
    /// pointer without writing the settings on every move.
    /// </summary>
    private ColumnWidths Saved => _dragging ?? new ColumnWidths(Ajustes.Text(_widthsKey!, ""));

    /// <summary>A largura que a planilha dá à coluna — a que o piloto arrastou para ela, ou a da recomendação.</summary>
    public double Width(TableColumn c) => _widths.GetValueOrDefault(c.Id, c.Width);

    /// <summary>A largura que a tela dá à linha inteira; a planilha a iguala, para os divisores não pararem
    /// fora do que ela cobre.</summary>
    public double Total => _leading + Visible.Sum(Width);

    /// <summary>O espaço a repartir, que é o da planilha. Ela avisa quando ele muda, e aí as colunas se reajustam
    /// já com essa largura.</summary>
    public double Available
    {
        get => _available;
        set
        {
            // Changes under half a pixel are ignored, so small width jitter from the sheet does
            // not trigger a full relayout.
            if (Math.Abs(value - _available) < 0.5) return;
            _available = value;
            Relayout();
        }
    }

    private double _available; // a planilha um pixel a mais ou a menos não as corta

    /// <summary>Recalcula as larguras e as aplica às colunas de conteúdo de cada linha já montada.</summary>
    private void Relayout()
    {
        // _widths must be recomputed before the loop, because Width reads it.
        _widths = Saved.Layout(Visible, _available, _leading);
        var visible = Visible;
        foreach (var grid in _grids)
        {
            // Grid column 0 is the row marker, so visible[i] lives in column i+1. The bound skips
            // rows built with fewer columns. The trailing star column is never resized.
            for (var i = 0; i < visible.Count && i + 1 < grid.ColumnDefinitions.Count; i++)
                grid.ColumnDefinitions[i + 1].Width = new GridLength(Width(visible[i])); // a marcação não é coluna
        }
        WidthsChanged?.Invoke();
    }

    /// <summary>As larguras calculadas, por coluna.</summary>
    private Dictionary<string, double> _widths = [];

    /// <summary>Disparado ao fim de cada <see cref="Relayout"/> — ou seja, a cada pixel de arrasto de um divisor
    /// e a cada vez que a planilha estreita ou alarga.</summary>
    public event Action? WidthsChanged;

    /// <summary>Uma linha de planilha, já com as colunas recomendadas — montada a mão, que é o jeito de poder
    /// botar coisa por cima dela depois por coluna, a hora que for.</summary>
    public Grid NewGrid()
    {
        var grid = new Grid();
        // The fixed marker column comes first and the star column comes last. Relayout relies on
        // that layout through its i+1 offset.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(_leading) });
        foreach (var column in Visible)
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(Width(column)) });
        // The star column takes whatever space the content columns leave over.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        _grids.Add(grid);
        return grid;
    }

    /// <summary>A célula do título — montada no cabeçalho de cada tela, na mesma coluna da linha que lhe corresponde.</summary>
    public FrameworkElement HeaderCell(Palette p, TableColumn c)
    {
        var title = Ui.T(c.Title, 12, FontWeights.SemiBold, p.Secondary);
        title.VerticalAlignment = VerticalAlignment.Center;
        title.TextTrimming = TextTrimming.CharacterEllipsis;
        title.Margin = new Thickness(0, 0, 10, 0);

        var grip = new ResizeGrip(p);
        Ui.Tip(grip, "Arraste para ajustar a largura de " + c.Title);
        double? start = null;
        double? startX = null;

        grip.PointerPressed += (_, e) =>
        {
            // Only the left button starts a drag. Any other press leaves start null, so moves are
            // ignored.
            if (!e.GetCurrentPoint(grip).Properties.IsLeftButtonPressed) return;
            start = Width(c);
            startX = e.GetCurrentPoint(null).Position.X;
            // Uma cópia das larguras gravadas, ajustada a cada movimento até a soltura
            _dragging = new ColumnWidths(Ajustes.Text(_widthsKey!, ""));
            grip.CapturePointer(e.Pointer);
            e.Handled = true; // é aqui que se arrasta, não na ordenação do cabeçalho
        };
        grip.PointerMoved += (_, e) =>
        {
            if (start is not { } from || startX is not { } at) return;
            // The new width is the starting width plus the pointer's travel in window coordinates.
            // For example, a column at 120 pressed at x 300 and moved to x 340 asks for 160.
            _dragging?.Resize(c, Width(c), from + e.GetCurrentPoint(null).Position.X - at);
            Relayout();
        };
        void Solta()
        {
            // Solta can run twice, once on release and again on the capture loss that follows. The
            // second run finds _dragging null and writes nothing.
            if (_dragging is { } d) Ajustes.Set(_widthsKey!, d.Raw); // uma gravação de uma vez, não uma por pixel de arrasto
            _dragging = null;
            start = null;
            startX = null;
        }
        grip.PointerReleased += (_, e) =>
        {
            Solta();
            grip.ReleasePointerCapture(e.Pointer);
        };
        grip.PointerCaptureLost += (_, _) => Solta(); // uma captura interrompida pelo Windows não pode deixar a largura por meio caminho

        var cell = new Grid();
        cell.Children.Add(title);
        cell.Children.Add(grip);
        return cell;
    }

    /// <summary>O menu de colunas do cabeçalho.</summary>
    public MenuFlyout Menu()
    {
        var menu = new MenuFlyout();
        menu.Opening += (_, _) =>
        {
            // Items are rebuilt on every opening, so each one reflects the current hidden set and
            // the current saved widths.
            menu.Items.Clear(); // refeito a cada abertura, para refletir o estado de agora
            if (_hiddenKey is { } key)
            {
                var hidden = Hidden;
                menu.Items.Add(new MenuFlyoutItem { Text = "Colunas", IsEnabled = false });
                foreach (var c in _all.Where(c => c.Hideable))
                {
                    var id = c.Id;
                    var item = new ToggleMenuFlyoutItem { Text = c.Title, IsChecked = !hidden.Contains(id) };
                    item.Click += (_, _) =>
                    {
                        // Hidden is read fresh rather than from the snapshot taken when the menu
                        // opened, in case the setting changed since then.
                        var set = Hidden;
                        // This is a toggle: Remove returns false when the id was visible, and then
                        // the id is added.
                        if (!set.Remove(id)) set.Add(id);
                        Ajustes.Set(key, HiddenColumns.Encode(set));
                        // Relayout has to run before _rebuild, so the rebuilt rows get widths for
                        // the new visible set.
                        Relayout();
                        _rebuild();
                    };
                    menu.Items.Add(item);
                }
                menu.Items.Add(new MenuFlyoutSeparator());
                menu.Items.Add(Ui.Item("Mostrar todas as colunas", () =>
                {
                    Ajustes.Set(key, "");
                    Relayout();
                    _rebuild();
                }, hidden.Count > 0));
            }
            // Resetting widths does not change which columns exist, so Relayout alone is enough
            // and no rebuild is needed.
            menu.Items.Add(Ui.Item("Redefinir larguras das colunas", () =>
            {
                Ajustes.Set(_widthsKey!, "");
                Relayout();
            }, Saved.Stored.Count > 0));
        };
        return menu;
    }

    /// <summary>O divisor entre duas células do cabeçalho: uma listra fina numa faixa de 9 px, com o cursor de
    /// duas setas (<see cref="InputSystemCursorShape.SizeWestEast"/>) sobre toda a faixa.</summary>
    private sealed class ResizeGrip : Grid
    {
        public ResizeGrip(Palette p)
        {
            Width = 9;
            HorizontalAlignment = HorizontalAlignment.Right;
            Background = Palette.Clear;
            // The negative right margin pushes the 9 px strip 4 px past the cell edge. It then
            // straddles the divider, with the 1 px line in its centre.
            Margin = new Thickness(0, 0, -4, 0); // 9 px: 4 de cada lado da crista, que é onde começa o arrasto
            Children.Add(new Microsoft.UI.Xaml.Controls.Border
            {
                Width = 1,
                Margin = new Thickness(0, 9, 0, 9),
                Background = new SolidColorBrush(Palette.WithAlpha(p.TextColor, 0.15)),
                HorizontalAlignment = HorizontalAlignment.Center,
            });
            // The cursor is set on the grip itself, so it changes over the whole strip and not
            // only over the thin line.
            ProtectedCursor = InputSystemCursor.Create(InputSystemCursorShape.SizeWestEast);
        }
    }
}
