/*
 * Builds the settings screen: a sidebar listing five sections and a detail pane that shows the
 * chosen section's rows inside a card. Refresh redraws the sidebar every time, but redraws the
 * detail only when a key changes. That key is built from the section, the store revision or
 * account mode, and, for About, the updater state. When the key has not changed and the section is
 * Account, the account rows are updated in place instead. Each control writes its choice straight
 * away through MainWindow, Ajustes, the store's downloads or the updater.
 */
using System;
using System.IO;
using VelroTec.App.Infra;
using VelroTec.Core.Database;
using VelroTec.Core.Nuvem;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;

namespace VelroTec.App.Paginas;

// "Configurações", as mesmas cinco: Aparência, Conta, Download, Arquivos, Sobre.
public sealed class ConfigPage : IPage
{
    public FrameworkElement Sidebar => _side;
    public FrameworkElement Detail => _detail;

    private readonly MainWindow _w;
    private readonly Palette _p;
    private readonly StackPanel _side = new() { Spacing = 2, Padding = new Thickness(12, 0, 12, 12) };
    private readonly Grid _detail = new() { Padding = new Thickness(24, 0, 24, 0) };
    private readonly StackPanel _rows = new();

    private ConfigSection _section;
    /// <summary>
    /// The key always contains "|", so it never equals this initial value and the first Refresh
    /// always draws the detail.
    /// </summary>
    private string _drawn = "";
    /// <summary>
    /// Kept so the old card can release _rows before a new card wraps the same panel, since an
    /// element can have only one parent.
    /// </summary>
    private Border _card;
    private readonly AccountRows _account;

    private Store S => _w.Store;
    private CloudSync Cloud => S.Cloud;

    public ConfigPage(MainWindow w, Palette p)
    {
        _w = w; _p = p;
        _account = new AccountRows(w, p);
        // Called here so both panels have content before the page is first shown.
        Refresh();
    }

    public void Refresh()
    {
        // Redrawn every time so the highlighted item follows _section.
        RenderSidebar();
        // A Conta, quando nada mudou no desenho, só se atualiza.
        string key = _section + "|" + (_section == ConfigSection.Account ? _account.Mode : S.Revision.ToString())
            + (_section == ConfigSection.About ? "|" + Atualizador.Resultado + "|" + Atualizador.Estado + "|" + Atualizador.Disponivel?.Versao : "");
        // Example: Download with revision 7 gives "Download|7". A second call with the same
        // revision changes nothing, while a new revision redraws the detail.
        if (key != _drawn) { _drawn = key; RenderDetail(); }
        else if (_section == ConfigSection.Account) _account.Update();
    }

    // O título, cada um com o seu desenho.
    private static string Title(ConfigSection s) => s switch
    {
        ConfigSection.Appearance => "Aparência", ConfigSection.Account => "Conta",
        ConfigSection.Download => "Download", ConfigSection.Files => "Arquivos", _ => "Sobre",
    };

    /// <summary>
    /// Paired with Title by section; the fallback arm covers About in both.
    /// </summary>
    private static string Glyph(ConfigSection s) => s switch
    {
        ConfigSection.Appearance => "\uE790", ConfigSection.Account => "\uE77B",
        ConfigSection.Download => "\uE896", ConfigSection.Files => "\uE8B7", _ => "\uE946",
    };

    /// <summary>
    /// The order of this array is the sidebar order.
    /// </summary>
    private static readonly ConfigSection[] All =
        [ConfigSection.Appearance, ConfigSection.Account, ConfigSection.Download, ConfigSection.Files, ConfigSection.About];

    private void RenderSidebar()
    {
        _side.Children.Clear();
        _side.Children.Add(Ui.Pad(Ui.Heading(_p, "Configuração"), 0, 18, 0, 8));
        foreach (var s in All)
        {
            // Each loop pass has its own s, so each item's click selects its own section.
            _side.Children.Add(Ui.SidebarItem(_p, Title(s), Glyph(s), s == _section, null, () => { _section = s; Refresh(); }));
        }
    }

    private void RenderDetail()
    {
        _detail.Children.Clear();
        _detail.RowDefinitions.Clear();
        // Three rows: the title and the divider size to content, and the scroll area takes the
        // rest.
        Ui.Row(_detail, Ui.Auto, Ui.Auto, Ui.Star(1));

        _rows.Children.Clear();
        // Detaches _rows from the previous card before the new card takes it as its child.
        if (_card is not null) _card.Child = null;
        var card = _card = Ui.Card(_p, _rows, padding: 0);
        card.MaxWidth = 680;
        card.HorizontalAlignment = HorizontalAlignment.Left;
        card.Margin = new Thickness(0, 20, 0, 24);
        Ui.Add(_detail, Ui.At(Ui.Pad(Ui.PageTitle(Title(_section)), 0, 20, 0, 16), 0, 0, 1),
            Ui.At(Ui.Line(_p), 1, 0, 1),
            Ui.At(new ScrollViewer { Content = card, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }, 2, 0, 1));

        switch (_section)
        {
            case ConfigSection.Appearance:
            {
                // Falls back to "sistema" when nothing is saved. A saved value other than the
                // three below highlights no choice.
                var raw = Ajustes.Text("aparencia", "sistema");
                Add(Row("Tema", "Sistema acompanha o tema do Windows.", Segmented(
                    Choice("Sistema", raw == "sistema", () => _w.SetTheme("sistema")),
                    Choice("Claro", raw == "claro", () => _w.SetTheme("claro")),
                    Choice("Escuro", raw == "escuro", () => _w.SetTheme("escuro")))));
                break;
            }
            case ConfigSection.Account:
                foreach (var e in _account.Build()) Add(e);
                break;
            case ConfigSection.Download:
            {
                var d = S.Downloads;
                var auto = Switch(d.AutoDownloadEnabled, on =>
                {
                    // Ignores a toggle that matches the current state, so nothing is saved or
                    // toggled twice.
                    if (on == d.AutoDownloadEnabled) return;
                    Ajustes.Set("downloadAutomatico", on);
                    // The task from ToggleAutoDownload is passed to Ui.Forget instead of being
                    // awaited.
                    Ui.Forget(d.ToggleAutoDownload(on));
                });
                Add(Row("Download automático", "Baixa sozinho as sessões novas quando o dispositivo aparece.", auto));
                // Updates the in-memory filter and saves it under its own key.
                var valid = Switch(d.OnlyValidLaps, on => { d.OnlyValidLaps = on; Ajustes.Set("somenteVoltasValidas", on); });
                // The switch has empty On and Off labels, so it is given a spoken name here.
                AutomationProperties.SetName(valid, "Somente voltas válidas");
                Add(Row("Somente voltas válidas", "Na página Download, esconde as sessões sem nenhuma volta válida.", valid));
                break;
            }
            case ConfigSection.Files:
                Add(Row("Pasta das sessões", S.Root, new Button { Content = "Abrir no Explorador" }.Clicked(S.OpenFolder)));
                // Recomputed from the store's entries each time the detail is drawn.
                var st = new DatabaseStats(S.Entries);
                Add(Row("Sessões na Database", "Arquivos guardados neste computador.", Ui.Num(Ui.T($"{st.Sessions} · {Fmt.Bytes(st.Bytes)}", 13, color: _p.Secondary))));
                break;
            default:
                Add(Row("VelroTec", "Baixa e analisa sessões do MyChron e do Alfano.", Ui.Num(Ui.T(Version, 13, color: _p.Secondary))));
                // Bloco das versões: só aparece com o atualizador ativo.
                if (Atualizador.Ativo)
                {
                    // Priority order: the current Estado, then the available version, then the
                    // last Resultado, then a default line.
                    var estado = Atualizador.Estado
                        ?? (Atualizador.Disponivel is { } novidade ? "Versão " + novidade.Versao + " disponível." : Atualizador.Resultado ?? "O VelroTec procura versões novas sozinho.");
                    // Offers "Atualizar" once a version is available; otherwise it offers a manual
                    // check.
                    FrameworkElement direita = Atualizador.Disponivel is null
                        ? new Button { Content = "Procurar agora" }.Clicked(() => Ui.Forget(Atualizador.ProcurarAgora()))
                        : new Button { Content = "Atualizar" }.Clicked(() => Ui.Forget(Atualizador.Instalar()));
                    Add(Row("Atualizações", estado, direita));
                }
                break;
        }
    }

    private static ToggleSwitch Switch(bool on, System.Action<bool> changed)
    {
        // Empty labels and no minimum width keep the switch compact in the row's right column.
        var t = new ToggleSwitch { IsOn = on, OnContent = "", OffContent = "", MinWidth = 0 };
        // Reads IsOn inside the handler, after the switch has already changed.
        t.Toggled += (_, _) => changed(t.IsOn);
        return t;
    }

    private void Add(FrameworkElement e)
    {
        // A divider goes before every row except the first, so three rows get two dividers.
        if (_rows.Children.Count > 0) _rows.Children.Add(Ui.Line(_p));
        _rows.Children.Add(e);
    }

    private static string Version
    {
        get
        {
            var v = typeof(ConfigPage).Assembly.GetName().Version;
            var text = $"Versão {v?.Major ?? 1}.{v?.Minor ?? 0}.{v?.Build ?? 0}";
            var exe = Environment.ProcessPath;
            return exe is not null && File.Exists(exe) ? text + " · " + File.GetLastWriteTime(exe).ToString("dd/MM/yyyy HH:mm") : text;
        }
    }

    // Título à esquerda, descrição embaixo, o controle à direita.
    internal static Grid Row(string title, string detail, FrameworkElement control = null, Brush secondary = null)
    {
        // Two columns: the text stretches and the control takes only its own width.
        var grid = new Grid { Padding = new Thickness(16), ColumnSpacing = 16 };
        Ui.Col(grid, Ui.Star(1), Ui.Auto);
        var texts = Ui.V(3, Ui.T(title, 14, FontWeights.SemiBold), Ui.T(detail, 12, color: secondary, wrap: true));
        ((TextBlock)texts.Children[1]).Opacity = 0.65;
        ((TextBlock)texts.Children[1]).MaxLines = 3;
        Ui.Add(grid, Ui.At(texts, 0, 0, 1));
        if (control is not null)
        {
            // Centered so a single-line control lines up with a two-line title and description.
            control.VerticalAlignment = VerticalAlignment.Center;
            Ui.Add(grid, Ui.At(control, 0, 1, 1));
        }
        return grid;
    }

    /// <summary>
    /// Lays the choices side by side inside one framed border, in the style of a segmented button.
    /// </summary>
    private Border Segmented(params UIElement[] items) => new()
    {
        Child = Ui.H(2, items), Padding = new Thickness(3), CornerRadius = new CornerRadius(4),
        Background = _p.Background, BorderBrush = _p.Line, BorderThickness = new Thickness(1),
    };

    /// <summary>
    /// The selected choice gets an orange background and white text; the others are clear and use
    /// the default text color.
    /// </summary>
    private Button Choice(string title, bool on, System.Action click) => Ui.Plain(new Border
    {
        Child = Ui.T(title, 12, FontWeights.Medium, on ? Palette.White : null),
        Height = 24, Padding = new Thickness(14, 3, 14, 0), CornerRadius = new CornerRadius(3),
        Background = on ? Palette.Orange : Palette.Clear,
    }, click);
}

internal static class ButtonExt
{
    /// <summary>
    /// Returns the same button, so a handler can be attached inside an expression.
    /// </summary>
    public static Button Clicked(this Button b, System.Action a)
    { b.Click += (_, _) => a(); return b; }
}
