using System.IO;
using System.Runtime.InteropServices;
using AnalysisLayout = VelroTec.Core.Analise.AnalysisLayout;
using VelroTec.App.Infra;
using VelroTec.App.Paginas;
using VelroTec.Core.Database;
using VelroTec.Core.Nuvem;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.ApplicationModel.DataTransfer;
using Windows.Graphics;
using Windows.Storage.Pickers;
using Windows.System;
using Windows.UI.Text;
using WinRT.Interop;

namespace VelroTec.App;

/// Casca da aplicação, equivalente à MainView + Sidebar + ResumeBanner do original: rail,
/// HStack com a área de conteúdo do tab ativo, banners empilhados acima. No Loaded o
/// monitoramento do DL/2 é iniciado e a análise salva é restaurada.
public sealed class MainWindow : Window
{
    readonly Store _store;
    public Store Store => _store;
    public XamlRoot? Root => Content?.XamlRoot;
    public nint Hwnd => WindowNative.GetWindowHandle(this);

    [DllImport("user32.dll")]
    static extern uint GetDpiForWindow(nint hwnd);

    [DllImport("dwmapi.dll")]
    static extern int DwmSetWindowAttribute(nint hwnd, int attribute, ref int value, int size);

    readonly Grid _root = new();
    readonly StackPanel _rail = new() { Spacing = 8, Padding = new Thickness(8, 10, 8, 10) };
    readonly Grid _railHost = new();
    readonly Border _railBorder = new();
    readonly Border _syncHost = new() { Padding = new Thickness(0, 0, 0, 12), HorizontalAlignment = HorizontalAlignment.Center };
    readonly Border _sidebarHost = new();
    readonly Border _detailHost = new();
    readonly Grid _detailArea = new();
    readonly StackPanel _notices = new();
    readonly Splitter _splitter = new();
    SyncIndicator? _sync;
    Grid? _sideGrid;
    Palette P = new(true);
    MainTab _tab = MainTabText.Stored();
    readonly Dictionary<MainTab, IPage> _pages = [];
    bool _downloadsStarted, _signedOut, _adminShown;
    /// <summary>
    /// The stored width is clamped to 220–420 so a bad or outdated value can't hide the sidebar or
    /// swallow the content area.
    /// </summary>
    double _sidebarWidth = Math.Clamp(Ajustes.Number("larguraSidebar", 290), 220, 420);
    bool _sidebarVisible = Ajustes.Flag("sidebarVisivel", true);
    string _noticesKey = "";
    WelcomeOverlay? _welcome;

    public MainWindow(Store store)
    {
        _store = store;
        Title = "VelroTec";
        // O ícone do app vira o da barra de título — sem isso fica o ícone genérico do WinUI.
        string icon = Path.Combine(AppContext.BaseDirectory, "velrotec.ico");
        if (File.Exists(icon)) AppWindow.SetIcon(icon);
        ApplyTheme();
        // ColorValuesChanged is not raised on the UI thread, so the theme is reapplied through the
        // dispatcher. An explicit light or dark choice ignores system changes.
        uiSettings.ColorValuesChanged += (_, __) => DispatcherQueue.TryEnqueue(() =>
        {
            if (Ajustes.Text("aparencia", "sistema") == "sistema") ApplyTheme();
        });

        Ui.Col(_root, Ui.Px(56), Ui.Auto, Ui.Star(1));
        Ui.Row(_railHost, Ui.Star(1), Ui.Auto);
        Ui.Add(_railHost, Ui.At(_rail, 0, 0), Ui.At(_syncHost, 1, 0));
        _railBorder.Child = _railHost;
        Ui.Row(_detailArea, Ui.Auto, Ui.Star(1));
        Ui.Add(_detailArea, Ui.At(_notices, 0, 0), Ui.At(_detailHost, 1, 0));
        Ui.Add(_root, Ui.At(_railBorder, 0, 0), Ui.At(_sidebarHost, 0, 1), Ui.At(_detailArea, 0, 2));
        Content = _root;
        _splitter.Moved += dx =>
        {
            // Drags accumulate into the same 220–420 range. The width is only persisted when the
            // drag ends, not on every move.
            _sidebarWidth = Math.Clamp(_sidebarWidth + dx, 220, 420);
            _sidebarHost.Width = _sidebarWidth;
        };
        _splitter.Done += () => Ajustes.Set("larguraSidebar", _sidebarWidth);

        // Aceleradores de teclado globais atrelados à raiz, como keyboardShortcut no
        // macOS (^⇧I / ^⇧O / ^⌥S).
        _root.KeyboardAcceleratorPlacementMode = KeyboardAcceleratorPlacementMode.Hidden;
        Shortcut(VirtualKey.I, VirtualKeyModifiers.Control | VirtualKeyModifiers.Shift, () => Ui.Forget(ImportFiles()));
        Shortcut(VirtualKey.O, VirtualKeyModifiers.Control | VirtualKeyModifiers.Shift, _store.OpenFolder);
        Shortcut(VirtualKey.S, VirtualKeyModifiers.Control | VirtualKeyModifiers.Menu, ToggleSidebar);

        // The store is attached to this window's dispatcher before any page is built, so store
        // events reach the UI thread.
        _root.Loaded += (_, _) =>
        {
            _store.Attach(DispatcherQueue);
            Rebuild();
            StartDownloads();
            // Depois de attach/Rebuild, para a restauração já encontrar as páginas montadas.
            _store.RestoreAnalysis();
        };
        Activated += (_, a) =>
        {
            // The analysis is saved whenever the window loses focus. Regaining focus lets the
            // cloud layer react instead.
            if (a.WindowActivationState == WindowActivationState.Deactivated) _store.SaveAnalysis();
            else _store.Cloud.Activated();
        };
        // A theme change needs a new palette. Rebuild also drops the cached pages, which were
        // built with the old colours.
        _root.ActualThemeChanged += (_, _) => Rebuild();
        _store.Changed += () =>
        {
            RenderNotices();
            // Evolução constante sem trocar de aba: a página ativa atualiza a própria
            // sidebar a cada mudança da biblioteca, via Refresh em vez de Rebuild().
            if (_pages.TryGetValue(_tab, out var page)) page.Refresh();
        };
        _store.Downloads.Changed += () =>
        {
            // A aba precisa repassar ao IDownloadView a cada mudança do DL/2 para o
            // toolbar/banner/miniKart/rodapé se atualizarem ao vivo — espelha o
            // @EnvironmentObject do DownloadView no macOS.
            if (_tab == MainTab.Download && _pages.TryGetValue(_tab, out var page)) page.Refresh();
        };

        Size(1200, 760);
        Atualizador.Mudou += AtualizacaoMudou;
        Atualizador.Iniciar(DispatcherQueue);
        Closed += (_, _) =>
        {
            Atualizador.Mudou -= AtualizacaoMudou;
            _sync?.Stop();
            _store.ShutDown();
        };
        _store.Cloud.StateChanged += () => DispatcherQueue.TryEnqueue(() =>
        {
            _welcome?.Update();
            _sync?.Update();
            RenderNotices();
            if (_adminShown != IsAdmin)
            {
                // Show redirects off the Admin tab and rebuilds the rail itself. Otherwise only
                // the rail needs redrawing, to add or remove the Admin button.
                if (!IsAdmin && _tab == MainTab.Admin) Show(MainTab.Download);
                else RenderRail();
            }
            // _signedOut makes SignedOut fire at most once per window, even though StateChanged
            // keeps firing while signed out.
            if (!_store.Cloud.SignedIn && !_signedOut)
            {
                _signedOut = true;
                SignedOut?.Invoke(_store.Cloud.Notice);
            }
        });
    }

    public event Action<string?>? SignedOut;

    bool IsAdmin => _store.Cloud.Profile?.IsAdmin ?? false;

    /// A barra de atualização é montada nos avisos (.kgupdate no topo, igual ao macOS).
    /// Verificar e aplicar vivem na Config.
    void AtualizacaoMudou()
    {
        RenderNotices();
        if (_tab == MainTab.Config && _pages.TryGetValue(_tab, out var p)) p.Refresh();
    }

    /// Espelho do Group { generalNotice ; readOnly } do MainView: recompõe os banners
    /// empilhados (nil quando nada valeria exibir, então nenhum gap sobra).
    void RenderNotices()
    {
        var cloud = _store.Cloud;
        var viewing = _store.Viewing;
        var update = Atualizador.Disponivel;
        // Fingerprint of everything the banners depend on: notice, forced update, viewed account,
        // tab, theme, update version and installer state. An unchanged key skips the rebuild, so
        // frequent Changed events don't recreate the banners.
        var key = cloud.GeneralNotice + "|" + cloud.UpdateRequired + "|" + viewing?.Account
            + "|" + _tab + "|" + P.Dark + "|" + update?.Versao + "|" + Atualizador.Estado;
        if (key == _noticesKey) return;
        _noticesKey = key;
        _notices.Children.Clear();
        if (cloud.GeneralNotice is var (text, tone))
        {
            var bg = tone == "vermelho" ? P.Red : tone == "cinza" ? P.GrayBrush : Palette.Orange;
            _notices.Children.Add(Banner(bg, "\uE946", text, null));
        }
        // The "Atualizar" button is only offered when there is an update to install. A
        // forced-update banner with no available update shows text only.
        var updateAction = update != null ? ("Atualizar", (Action)(() => Ui.Forget(Atualizador.Instalar()))) : (((string, Action)?)null);
        // A required update takes precedence, so at most one update banner is shown.
        if (cloud.UpdateRequired)
            _notices.Children.Add(Banner(P.Red, "\uE7BA", Atualizador.Estado ?? "Atualize o VelroTec para continuar sincronizando.", updateAction));
        else if (update != null)
            _notices.Children.Add(Banner(P.GrayBrush, "\uE946", Atualizador.Estado ?? "VelroTec " + update.Versao + " disponível.", updateAction));
        // The read-only banner belongs to the analysis tab only. Other tabs show nothing even
        // while another account is being viewed.
        if (viewing != null && _tab == MainTab.Analise)
            _notices.Children.Add(Banner(Palette.Orange, "\uE7B3", "Vendo dados de " + viewing.Email + " · somente leitura", ("Sair", () => _store.StopViewing(true))));
    }

    /// Faixa fina no topo com cor cheia, ícone e texto em branco e, opcionalmente, um botão
    /// translúcido à direita (StatusBanner + MainView.readOnlyBanner).
    Border Banner(Brush color, string glyph, string text, (string, Action)? action)
    {
        var g = new Grid
        {
            Padding = new Thickness(16, 8, 12, 8),
            ColumnSpacing = 10,
        };
        Ui.Col(g, Ui.Auto, Ui.Star(1), Ui.Auto);
        var icon = Ui.I(glyph, 14, Palette.White);
        icon.VerticalAlignment = VerticalAlignment.Center;
        var label = Ui.T(text, 13, FontWeights.SemiBold, Palette.White, wrap: true);
        label.VerticalAlignment = VerticalAlignment.Center;
        Ui.Add(g, Ui.At(icon, 0, 0), Ui.At(label, 0, 1));
        if (action is var (title, onTap))
        {
            var btn = new Button
            {
                Content = Ui.T(title, 13, FontWeights.SemiBold, Palette.White),
                Background = Palette.Clear,
                BorderBrush = Palette.White,
                BorderThickness = new Thickness(1),
                Padding = new Thickness(12, 3, 12, 3),
            };
            btn.Click += (_, _) => onTap();
            Ui.Add(g, Ui.At(btn, 0, 2));
        }
        return new Border { Background = color, Child = g };
    }

    /// Sessão válida ao entrar: tela de "Bem-vindo!" sobre toda a janela, removida ao fechar.
    public void ShowWelcome()
    {
        // The close callback removes the overlay from the root and clears the reference, so a
        // later Update call has nothing to touch.
        _welcome = new WelcomeOverlay(_store.Cloud, P, () =>
        {
            if (_welcome != null) _root.Children.Remove(_welcome);
            _welcome = null;
        });
        // The overlay spans all three root columns so it covers rail, sidebar and content alike.
        Grid.SetColumnSpan(_welcome, 3);
        _root.Children.Add(_welcome);
    }

    /// Ao sair e entrar em outro login, MainWindow é reconstruída e o monitoramento de rede
    /// do DL/2 ficava parado — o indicador não ativava e a descoberta de carro/serial nunca
    /// rodava até o usuário apertar "Buscar carros/canais" manualmente.
    void StartDownloads()
    {
        // Loaded can fire again, for example when the content is re-attached. The flag keeps
        // network monitoring and searching from starting twice.
        if (_downloadsStarted) return;
        _downloadsStarted = true;
        _store.Downloads.StartNetworkMonitoring();
        _store.Downloads.StartSearching();
        if (Ajustes.Flag("downloadAutomatico", false)) _store.Downloads.SetAutoDownload(true);
    }

    /// 1200×760 vem em dp; o Resize é em pixels físicos, então multiplica pelo escalonamento
    /// (em telas de alta densidade costuma ser 1.25 ou 1.5).
    void Size(int w, int h)
    {
        // GetDpiForWindow returns 96 at 100% scaling. For example, 144 DPI gives 1.5, so 1200×760
        // becomes 1800×1140 physical pixels.
        double s = GetDpiForWindow(Hwnd) / 96.0;
        // A zero DPI would make the window zero-sized, so it falls back to no scaling.
        if (s <= 0) s = 1;
        AppWindow.Resize(new SizeInt32((int)(w * s), (int)(h * s)));
    }

    void Shortcut(VirtualKey key, VirtualKeyModifiers mods, Action a)
    {
        var acc = new KeyboardAccelerator { Key = key, Modifiers = mods };
        // Marking the accelerator handled keeps the key combination from also reaching the focused
        // control.
        acc.Invoked += (_, e) => { e.Handled = true; a(); };
        _root.KeyboardAccelerators.Add(acc);
    }

    void Rebuild()
    {
        P = new Palette(_root.ActualTheme == ElementTheme.Dark);
        // Pages capture the palette when created. Clearing the cache forces Show to recreate the
        // active page with the current colours.
        _pages.Clear();
        _root.Background = P.Background;
        Show(_tab);
    }

    public void Show(MainTab tab)
    {
        _tab = tab;
        RenderNotices();
        // MainView.onChange(mainTab): persiste a aba escolhida para a próxima sessão
        // (comportamento de tabSelection no macOS).
        Ajustes.Set("abaSelecionada", MainTabText.Raw(tab));
        RenderRail();
        // The first visit to a tab builds its page. Later visits reuse it and only Refresh,
        // keeping its state.
        if (!_pages.TryGetValue(tab, out var page)) _pages[tab] = page = Make(tab);
        else page.Refresh();
        var side = new Grid { Background = P.Sidebar };
        Ui.Col(side, Ui.Star(1), Ui.Px(9));
        // The splitter is shared across tabs and an element can have only one parent. The old
        // sidebar grid is emptied before the splitter is added to the new one.
        _sideGrid?.Children.Clear();
        _sideGrid = side;
        Ui.Add(side, Ui.At(page.Sidebar, 0, 0), Ui.At(_splitter, 0, 1));
        _splitter.Line.Background = P.Line;
        _sidebarHost.Child = side;
        _sidebarHost.Width = _sidebarWidth;
        _sidebarHost.Visibility = _sidebarVisible ? Visibility.Visible : Visibility.Collapsed;
        _detailHost.Child = page.Detail;
    }

    IPage Make(MainTab tab) => tab switch
    {
        MainTab.Download => new DownloadPage(this, P),
        MainTab.Database => new DatabasePages(this, P),
        MainTab.Analise => new AnalysisPage(this, P),
        MainTab.Admin => new AdminPage(this, P),
        _ => new ConfigPage(this, P),
    };

    /// Atalho "Ir para pistas" do empty state da Análise: Banco de pistas, seção embutida.
    /// DatabasePages re-aplica SelectedIndex no Refresh, então chamar depois do Show vale
    /// mesmo quando a página já estava montada.
    public void OpenTrackMaps()
    {
        Show(MainTab.Database);
        if (_pages.TryGetValue(MainTab.Database, out var page)
            && page is DatabasePages db) db.ShowSection(DbSection.Tracks);
    }

    /// Troca o canal de todos os painéis de qualquer layout. Se a Análise está viva em
    /// memória usa o próprio dono (o _lastJson dele precisa acompanhar a mutação para o
    /// save/autosave seguinte não reinserir o layout antigo); se não está (troca na tela de
    /// edição de configuração), faz o round-trip no JSON persistido.
    public void ReplaceChannel(string old, string @new)
    {
        // When the analysis page is alive it must do the replacement itself. Otherwise its
        // in-memory layout would overwrite the change on its next save.
        if (_pages.TryGetValue(MainTab.Analise, out var page) && page is AnalysisPage analysis)
        {
            analysis.ReplaceChannel(old, @new);
            return;
        }
        var json = Ajustes.Text("analiseViews", "");
        // With no saved layout there is nothing to rewrite.
        if (json.Length == 0) return;
        var layout = new AnalysisLayout(json, "", null);
        layout.ReplaceChannel(old, @new);
        Ajustes.Set("analiseViews", layout.Json());
    }

    /// Atalho de teclado + preferência global da barra lateral.
    public void ToggleSidebar()
    {
        // The visibility is persisted immediately, so the next session opens with the same sidebar
        // state.
        _sidebarVisible = !_sidebarVisible;
        Ajustes.Set("sidebarVisivel", _sidebarVisible);
        _sidebarHost.Visibility = _sidebarVisible ? Visibility.Visible : Visibility.Collapsed;
    }

    public void SetTheme(string raw)
    {
        Ajustes.Set("aparencia", raw);
        ApplyTheme();
        Rebuild();
    }

    readonly Windows.UI.ViewManagement.UISettings uiSettings = new();

    void ApplyTheme()
    {
        string raw = Ajustes.Text("aparencia", "sistema");
        bool dark;
        if (raw == "claro") dark = false;
        else if (raw == "escuro") dark = true;
        else
        {
            // Segue o tema do sistema: texto claro em primeiro plano indica tema escuro.
            var fg = uiSettings.GetColorValue(Windows.UI.ViewManagement.UIColorType.Foreground);
            // Sums the system foreground colour's channels, which run from 0 to 765. Light text
            // means a dark theme: white gives 765 > 382, so dark. Black gives 0, so light.
            dark = fg.R + fg.G + fg.B > 382;
        }
        _root.RequestedTheme = dark ? ElementTheme.Dark : ElementTheme.Light;
        // A barra de título acompanha o tema via DWM.
        // 20 = DWMWA_USE_IMMERSIVE_DARK_MODE (1809+); o valor é int32 por convenção do DWM.
        const int DwmUseImmersiveDarkMode = 20;
        // DWM reads this attribute as a 4-byte boolean, hence an int passed with sizeof(int).
        int use = dark ? 1 : 0;
        DwmSetWindowAttribute(Hwnd, DwmUseImmersiveDarkMode, ref use, sizeof(int));
    }

    /// O rail com botões carrega o nome das seções no tooltip e em AutomationProperties: sem
    /// rótulo visível, é a única forma de o leitor de tela anunciar "Download / Análise / Admin".
    void RenderRail()
    {
        _rail.Children.Clear();
        var s = _railBorder;
        // O botão de Admin aparece/desaparece conforme o login, então o rail é montado do
        // zero a cada mudança — senão ficaria um botão (ou um espaço) sobrando depois.
        _sync?.Stop();
        _sync = new SyncIndicator(_store.Cloud, P, DispatcherQueue);
        _syncHost.Child = _sync;
        s.Background = P.Sidebar;
        s.BorderBrush = P.Line;
        s.BorderThickness = new Thickness(0, 0, 1, 0);
        _rail.Children.Add(RailButton("\uE700", false, "Mostrar ou recolher a barra lateral (Ctrl+Alt+S)", ToggleSidebar));
        _rail.Children.Add(new Border
        {
            Height = 1,
            Background = P.Line,
            Margin = new Thickness(4, 2, 4, 2),
        });
        // Remembers which rail was drawn. StateChanged compares against it to detect when admin
        // rights appear or disappear.
        _adminShown = IsAdmin;
        foreach (var tab in IsAdmin ? MainTabText.Visible.Append(MainTab.Admin) : MainTabText.Visible)
            _rail.Children.Add(RailButton(MainTabText.Glyph(tab), tab == _tab, MainTabText.Title(tab), () => Show(tab)));
    }

    Button RailButton(string glyph, bool on, string tip, Action onClick)
    {
        var b = Ui.Plain(new Border
        {
            Width = 40,
            Height = 40,
            CornerRadius = new CornerRadius(4),
            Background = on ? P.OrangeSoft : Palette.Clear,
            Child = Ui.I(glyph, 18, on ? Palette.Orange : P.Secondary),
        }, onClick, tip);
        SetAutomationName(b, tip);
        return b;
    }

    static void SetAutomationName(UIElement e, string name) => Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(e, name);

    /// NSOpenPanel xrk/xrz multipla.
    public async Task ImportFiles()
    {
        var picker = new FileOpenPicker();
        InitializeWithWindow.Initialize(picker, Hwnd);
        picker.FileTypeFilter.Add(".xrk");
        picker.FileTypeFilter.Add(".xrz");
        var files = await picker.PickMultipleFilesAsync();
        // A cancelled picker yields no files, so nothing is imported and no dialog is shown.
        if (files == null || files.Count == 0) return;
        await ImportPaths(files.Select(f => f.Path).ToList());
    }

    /// Importa em segundo plano e mostra o resumo numa caixa; os arquivos que falharam
    /// (até 5) aparecem listados com o motivo, em vez de sumirem sem aviso.
    public async Task ImportPaths(IReadOnlyList<string> paths)
    {
        // Importing runs on the thread pool so parsing logger files doesn't freeze the window. The
        // summary is shown back on the UI thread.
        var summary = await Task.Run(() => _store.Import(paths));
        string text = summary.Text;
        if (summary.Imported.Count > 0) text += "\n\nDefina piloto, campeonato, pista e categoria no painel de etiquetas.";
        // Only the first five failures are listed, keeping the dialog readable when many files
        // fail.
        if (summary.Failed.Count > 0) text += "\n\n" + string.Join("\n",
            summary.Failed.Take(5).Select(f => $"{f.Key}: {f.Value}"));
        // Without a XamlRoot there is nothing to host a dialog, so the summary is silently
        // dropped.
        if (Root is { } xr) await Ui.Tell(xr, summary.Imported.Count == 0 ? "Nada importado" : "Importação concluída", text);
    }

    /// Arquivos soltos sobre a área são importados.
    public void AcceptDrops(FrameworkElement area, Border overlay)
    {
        area.AllowDrop = true;
        area.DragOver += (_, e) =>
        {
            // Only drags carrying files are accepted. Anything else leaves the overlay hidden and
            // the drop refused.
            if (!e.DataView.Contains(StandardDataFormats.StorageItems)) return;
            e.AcceptedOperation = DataPackageOperation.Copy;
            e.DragUIOverride.Caption = "Importar";
            overlay.Visibility = Visibility.Visible;
        };
        area.DragLeave += (_, _) => overlay.Visibility = Visibility.Collapsed;
        area.Drop += async (_, e) =>
        {
            overlay.Visibility = Visibility.Collapsed;
            if (!e.DataView.Contains(StandardDataFormats.StorageItems)) return;
            // Dropped items without a file-system path are skipped. Import works on paths only.
            var paths = (await e.DataView.GetStorageItemsAsync())
                .Select(i => i.Path).Where(p => !string.IsNullOrEmpty(p)).ToList();
            if (paths.Count > 0) await ImportPaths(paths);
        };
    }

    public Border DropOverlay() => new()
    {
        Visibility = Visibility.Collapsed,
        Margin = new Thickness(8),
        CornerRadius = new CornerRadius(4),
        IsHitTestVisible = false,
        BorderBrush = Palette.Orange,
        BorderThickness = new Thickness(2),
        Background = new SolidColorBrush(Palette.WithAlpha(Palette.OrangeColor, 0.06)),
        Child = new TextBlock
        {
            Text = "Solte para importar .xrk / .xrz",
            FontSize = 16,
            FontWeight = FontWeights.SemiBold,
            Foreground = Palette.Orange,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        },
    };
}
