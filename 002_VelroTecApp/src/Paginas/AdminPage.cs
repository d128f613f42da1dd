/*
 * Builds the owner's admin panel as a sidebar of four sections beside a detail grid, locked behind
 * a TOTP second step: until the cloud profile reports the second factor, the detail shows only
 * code entry and enrollment. Screen changes go through Refresh, which rebuilds the sidebar every
 * time but repaints the detail only when a shape string of the shared fields changes; Redraw
 * forces that repaint. Remote calls are wrapped by Run, which shows a busy line, turns expected
 * failures into a red error and repaints at the end. Account changes are confirmed in a dialog
 * before Load reloads the list, while Audit and Invites fetch their own rows each time they are
 * drawn.
 */
using VelroTec.App.Infra;
using VelroTec.Core.Database;
using VelroTec.Core.Nucleo;
using VelroTec.Core.Nuvem;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;

using Grid = Microsoft.UI.Xaml.Controls.Grid;

namespace VelroTec.App.Paginas;

/// Abas do painel admin.
public enum AdminSection
{
    Users,
    Config,
    Audit,
    Invites
}

/// O painel do dono do app: contas, invites, audit, QR do TOTP, configurações e "Abrir na Análise".
public sealed class AdminPage : IPage
{
    /// <summary>
    /// Host window, used for the store, the dialog root and switching tabs.
    /// </summary>
    private readonly MainWindow _w;
    private readonly Palette _p;
    /// <summary>
    /// Built once from the store's cloud client and used for every account, config, audit and
    /// invite call.
    /// </summary>
    private readonly AdminApi _api;
    /// <summary>
    /// Section shown in the detail; it starts at Users, the enum's default value.
    /// </summary>
    private AdminSection _section;
    /// <summary>
    /// Account whose detail is open. When it is null the Users section shows the table instead.
    /// </summary>
    private AdminUser? _selected;
    /// <summary>
    /// Message shown in red at the top of the body. Run and the sidebar clicks clear it.
    /// </summary>
    private string? _error;
    /// <summary>
    /// Progress text shown with a spinner while Run is working. It is null when nothing is running.
    /// </summary>
    private string? _busy;
    /// <summary>
    /// Pending TOTP enrollment (QR, secret, factor id). It stays set until a code is verified.
    /// </summary>
    private TotpEnrollment? _enroll;
    /// <summary>
    /// Account id the audit is filtered by. Null means all accounts.
    /// </summary>
    private string? _auditAccount;

    /// Ordem do menu.
    private static readonly AdminSection[] All =
        [AdminSection.Users, AdminSection.Config, AdminSection.Audit, AdminSection.Invites];

    /// <summary>
    /// The fallback arm covers Invites.
    /// </summary>
    private static string Title(AdminSection s) => s switch
    {
        AdminSection.Users => "Usuários",
        AdminSection.Config => "Configurações do app",
        AdminSection.Audit => "Auditoria",
        _ => "Convites"
    };

    private static string Glyph(AdminSection s) => s switch
    {
        AdminSection.Users => "\uE716",
        AdminSection.Config => "\uE713",
        AdminSection.Audit => "\uE81C",
        _ => "\uE715"
    };

    /// <summary>
    /// Resolved on every access from the window, so each use reads the window's current store.
    /// </summary>
    private Store S => _w.Store;
    private CloudSync Cloud => S.Cloud;

    public AdminPage(MainWindow w, Palette p)
    {
        _w = w;
        _p = p;
        // The detail grid has three rows: the title, a divider line and the scrolling body. Row 0
        // gets a placeholder Border so that Render can always remove and reinsert index 0.
        _api = new AdminApi(w.Store.Cloud);
        Ui.Row(_detail, Ui.Auto, Ui.Auto, Ui.Star(1));
        Ui.Add(_detail,
            Ui.At(new Border(), col: 0, colSpan: 1),
            Ui.At(Ui.Line(p, vertical: false), row: 1),
            Ui.At(new ScrollViewer { Content = _body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }, row: 2));
        Refresh();
        // Accounts are fetched only once the panel is unlocked; before that, Render shows the
        // second-step card.
        if (Unlocked) Ui.Forget(Load());
    }

    /// Só abre com a segunda etapa (TOTP) feita: senão pede o código antes de mostrar o painel.
    private bool Unlocked => Cloud.Profile is { SecondFactor: true };

    private readonly StackPanel _side = new() { Spacing = 2, Padding = new(12, 0, 12, 12) };
    private readonly Grid _detail = new() { Padding = new(24, 0, 24, 0) };
    private readonly StackPanel _body = new() { Spacing = 12, Padding = new(0, 16, 0, 24) };

    public FrameworkElement Sidebar => _side;
    public FrameworkElement Detail => _detail;

    /// Quando nada de fora muda, não refaz nada: reconstruir perde o que se está digitando.
    private string _drawn = "";

    /// Os usuários ficam para a busca poder filtrar sem ir à nuvem de novo.
    private List<AdminUser> _users = [];
    /// <summary>
    /// Search text and plan filter ("gratis", "pro" or "" for all). They are kept here so a repaint
    /// restores them in the controls.
    /// </summary>
    private string _search = "", _plan = "";

    /// <summary>
    /// Example shape "Users|True|12|||" changes when a section is picked, a user is opened, an
    /// error appears or busy starts or stops. A load that returns the same count with no other
    /// change leaves the detail untouched.
    /// </summary>
    public void Refresh()
    {
        RenderSidebar();
        // Search, plan and audit filter are not part of the shape, so changes to them call Redraw
        // instead.
        var shape = $"{_section}|{Unlocked}|{_users.Count}|{_selected?.Id}|{_error}|{_busy}|{_enroll?.FactorId}";
        if (shape == _drawn) return;
        _drawn = shape;
        Render();
    }

    /// Mudou por dentro (busca, plano): repinta mesmo com a forma igual.
    private void Redraw()
    {
        // Clearing the last shape makes the next comparison fail, so Render always runs.
        _drawn = "";
        Refresh();
    }

    // ---- Esquerda ----

    private void RenderSidebar()
    {
        // The sidebar is rebuilt from scratch on each Refresh, so the highlight and the count
        // always follow the current fields.
        _side.Children.Clear();
        _side.Children.Add(Ui.Pad(Ui.Heading(_p, "Admin"), 0, 18, 0, 8));
        foreach (var s in All)
        {
            // No item is highlighted while locked, because the detail then shows the second step
            // instead of a section.
            _side.Children.Add(Ui.SidebarItem(_p, Title(s), Glyph(s), s == _section && Unlocked,
                // O número de contas aparece ao lado de Usuários.
                s == AdminSection.Users && _users.Count > 0 ? _users.Count : null, () =>
                {
                    // Switching sections drops the open account and any error, and reloads the
                    // accounts when unlocked.
                    _section = s;
                    _selected = null;
                    _error = null;
                    Redraw();
                    if (Unlocked) Ui.Forget(Load());
                }));
        }
    }

    // ---- Detalhe ----

    private void Render()
    {
        // Replaces the placeholder or the previous title in row 0. The title is the second-step
        // heading when locked, the account's email when one is open, and the section title
        // otherwise.
        _detail.Children.RemoveAt(0);
        _detail.Children.Insert(0, Ui.At(Ui.Pad(Ui.PageTitle(
            !Unlocked ? "Segunda etapa de login" : _selected is { } sel ? sel.Email : Title(_section)),
            0, 20, 0, 16), col: 0));

        // Error and busy lines come first, so they sit above whatever the section draws.
        _body.Children.Clear();
        if (_error is { } e) _body.Children.Add(Ui.T(e, 13, color: _p.Red, wrap: true));
        if (_busy is { } b)
            _body.Children.Add(Ui.H(8,
                new ProgressRing { Width = 16, Height = 16, IsActive = true },
                Ui.T(b, 13, color: _p.Secondary)));

        if (!Unlocked)
        {
            SecondFactor();
            return;
        }

        switch (_section)
        {
            // The guarded case must stay before the plain Users case, or an open account would
            // never show its detail.
            case AdminSection.Users when _selected is { } u: UserDetail(u); break;
            case AdminSection.Users: Users(); break;
            case AdminSection.Config: AppSettings(); break;
            // Audit and Invites are async: they add their controls, then fill the rows after the
            // fetch. A later repaint clears the body and starts a fresh fetch.
            case AdminSection.Audit: Ui.Forget(Audit()); break;
            case var _: Ui.Forget(Invites()); break;
        }
    }

    // ---- Camadas ----

    /// Roda uma ação mostrando o motivo de quem recusou.
    private async Task Run(string busy, Func<Task> action)
    {
        _busy = busy;
        _error = null;
        Redraw();
        // Only these exception types become the on-screen error. Any other type is not caught here
        // and leaves Run after the finally block.
        try { await action(); }
        catch (Exception ex) when (ex is NucleoException or System.Text.Json.JsonException or IOException or InvalidOperationException) { _error = ex.Message; }
        finally { _busy = null; Redraw(); }
    }

    /// Recarrega as contas e reabre o detalhe da que estava aberta.
    private async Task Load()
    {
        await Run("Carregando as contas…", async () =>
        {
            // Reselects by Id against the new list. If the account is gone, _selected becomes null
            // and the table is shown again.
            _users = await _api.Users();
            if (_selected is { } s) _selected = _users.FirstOrDefault(x => x.Id == s.Id);
        });
    }

    private Border Card(UIElement child)
    {
        var b = Ui.Card(_p, child);
        b.MaxWidth = 900; // lido em monitor, não na largura do app
        b.HorizontalAlignment = HorizontalAlignment.Left;
        return b;
    }

    private static TextBox Field(string placeholder, string text = "", double width = 260) =>
        new() { PlaceholderText = placeholder, Text = text, Width = width };

    private Button Action(string title, Action a, bool main = false) =>
        Ui.HeaderButton(_p, main ? "\uE73E" : "\uE70F", title, a, main);

    // ---- Segunda etapa do login (TOTP) ----

    private void SecondFactor()
    {
        // The code box is created here and its text is read only when Confirm is clicked.
        var code = Field("Código de 6 dígitos", width: 180);
        code.MaxLength = 7;
        var v = Ui.V(12,
            Ui.T("O painel do admin pede o código do app autenticador (Google Authenticator, 1Password, Authy…), além da senha.",
                13, color: _p.Secondary, wrap: true));
        if (_enroll is { } e)
        {
            v.Children.Add(Ui.T("1. Leia o QR com o app autenticador (ou digite o segredo).", 13, FontWeights.SemiBold));
            var qr = new Image { Width = 180, Height = 180, HorizontalAlignment = HorizontalAlignment.Left };
            // An empty QR leaves the image blank, while the secret box below still allows manual
            // entry.
            if (e.QrSvg.Length > 0)
            {
                var svg = new SvgImageSource();
                // The SVG text is turned into UTF-8 bytes and loaded asynchronously. The image
                // fills in once loading ends.
                Ui.Forget(svg.SetSourceAsync(
                    new MemoryStream(System.Text.Encoding.UTF8.GetBytes(e.QrSvg)).AsRandomAccessStream()).AsTask());
                qr.Source = svg;
            }
            v.Children.Add(new Border
            {
                Background = Palette.White, Padding = new(8), HorizontalAlignment = HorizontalAlignment.Left,
                CornerRadius = new(4),
                Child = qr
            });
            v.Children.Add(new TextBox { Text = e.Secret, IsReadOnly = true, FontFamily = Ui.Mono, Width = 320, HorizontalAlignment = HorizontalAlignment.Left });
            v.Children.Add(Ui.T("2. Digite o código que o app mostra.", 13, FontWeights.SemiBold));
        }
        v.Children.Add(Ui.H(8, code, Action("Confirmar", () => Ui.Forget(Confirm(code.Text)), true)));
        if (_enroll is null)
            v.Children.Add(Ui.H(8, Ui.T("Ainda não tem um app autenticador nesta conta?", 12, color: _p.Secondary),
                Action("Cadastrar app autenticador", () => Ui.Forget(Run("Preparando o QR…", async () => _enroll = await Cloud.EnrollTotp("VelroTec"))))));
        _body.Children.Add(Card(v));
    }

    /// O segredo segue na tela até o código ser confirmado: o QR é uma chance só.
    private async Task Confirm(string code)
    {
        await Run("Conferindo o código…", async () =>
        {
            // A pending enrollment's factor wins. Otherwise the first verified factor from the
            // cloud is used, and if there is none the exception reaches Run and is shown as the
            // error.
            var factor = _enroll?.FactorId ?? (await Cloud.Factors()).FirstOrDefault(f => f.Verified)?.Id
                ?? throw new InvalidOperationException("Cadastre um app autenticador primeiro.");
            await Cloud.VerifyTotp(factor, code);
            // Reached only when verification did not throw, so a wrong code keeps the enrollment
            // on screen.
            _enroll = null;
        });
        // Checked after Run's repaint. The sidebar is redrawn so the section highlight appears,
        // and then the accounts load for the first time.
        if (Unlocked)
        {
            RenderSidebar();
            await Load();
        }
    }

    // ---- Usuários ----

    private void Users()
    {
        // The stat cards count all loaded accounts, not only the filtered ones.
        var summary = AdminSummary.Of(_users);
        _body.Children.Add(Ui.H(12,
            Stat("Contas", summary.Accounts.ToString()),
            Stat("Pro", summary.Pro.ToString()),
            Stat("Desativadas", summary.Disabled.ToString()),
            Stat("Espaço na nuvem", Size(summary.Bytes))));

        var search = Field("Buscar por e-mail ou nome", _search);
        var plan = new ComboBox
        {
            ItemsSource = new[] { "Todos os planos", "Grátis", "Pro" },
            SelectedIndex = _plan switch { "gratis" => 1, "pro" => 2, _ => 0 }
        };
        // Only this list is rebuilt on typing or plan change. Rebuilding the whole body would
        // replace the search box while the user types in it.
        var list = Ui.V(0);
        search.TextChanged += (_, _) => { _search = search.Text; ShowList(); };
        // Index 1 maps to "gratis", 2 to "pro", anything else to "" (all plans). This mirrors the
        // SelectedIndex mapping above.
        plan.SelectionChanged += (_, _) => { _plan = plan.SelectedIndex switch { 1 => "gratis", 2 => "pro", _ => "" }; ShowList(); };
        ShowList();

        _body.Children.Add(Ui.H(8, search, plan, Ui.HeaderButton(_p, "\uE72C", "Atualizar", () => Ui.Forget(Load()))));
        _body.Children.Add(Table(list));

        void ShowList()
        {
            list.Children.Clear();
            list.Children.Add(Row(true, "Conta", "Plano", "Sessões", "Uso", "Último sync", ""));
            foreach (var u in _users.Where(x => x.Matches(_search, _plan)))
            {
                // Disabled wins over admin in the state column.
                var state = u.Disabled ? "Desativada" : u.IsAdmin ? "Admin" : "";
                var row = Row(false,
                    u.Name is { Length: > 0 } ? $"{u.Email} · {u.Name}" : u.Email,
                    u.PlanLabel, u.Sessions.ToString(), $"{Size(u.Bytes)} de {Size(u.LimitBytes)}", Date(u.LastSync), state);
                // Clicking a row opens that account. Redraw then finds a new selected Id in the
                // shape and shows UserDetail.
                list.Children.Add(Ui.Wide(Ui.Plain(row, () => { _selected = u; Redraw(); })));
            }
        }
    }

    /// Largura mínima fixa: estreita, a tabela rola para o lado.
    private Border Table(StackPanel list)
    {
        list.MinWidth = 640;
        return Card(new ScrollViewer
        {
            Content = list,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollMode = ScrollMode.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollMode = ScrollMode.Disabled
        });
    }

    private Microsoft.UI.Xaml.FrameworkElement Stat(string title, string value)
    {
        var c = Ui.Card(_p, Ui.V(4,
            Ui.T(title, 12, color: _p.Secondary), Ui.Num(Ui.T(value, 22, FontWeights.Bold))), 12);
        c.MinWidth = 150;
        return c;
    }

    /// <summary>
    /// Six columns: a wide first column and five fixed widths. Callers with fewer values pass "" to
    /// keep the columns aligned.
    /// </summary>
    private Grid Row(bool header, params string[] cells)
    {
        var g = new Grid { Padding = new(4, 6, 4, 6), ColumnSpacing = 12 };
        Ui.Col(g, Ui.Star(3), Ui.Px(60), Ui.Px(60), Ui.Px(150), Ui.Px(110), Ui.Px(90));
        // Headers and every column after the first use the secondary color. The first data column
        // keeps the default text color.
        for (var i = 0; i < cells.Length; i++)
            Ui.Add(g, Ui.At(Ui.T(cells[i], header ? 11 : 13,
                weight: header ? FontWeights.SemiBold : FontWeights.Normal,
                color: header || i > 0 ? _p.Secondary : null), col: i));
        return g;
    }

    private static string Size(long bytes) => Fmt.CloudSize(bytes);

    /// <summary>
    /// Null or unparseable input falls to "—". Parsed values are shown in local time as
    /// day/month/year hour:minute.
    /// </summary>
    private static string Date(string? iso) =>
        DateTimeOffset.TryParse(iso, out var d) ? d.LocalDateTime.ToString("dd/MM/yyyy HH:mm") : "—";

    /// O detalhe da conta e as ações de suporte.
    private void UserDetail(AdminUser u)
    {
        // The back button only clears the selection, so the table reappears without a reload.
        _body.Children.Add(Ui.HeaderButton(_p, "\uE72B", "Usuários", () => { _selected = null; Redraw(); }));

        var facts = Ui.V(6);
        void Fact(string k, string v) => facts.Children.Add(Ui.H(8,
            new TextBlock { Text = k, Width = 160, Foreground = _p.Secondary }, Ui.T(v, 13)));
        Fact("Nome", u.Name ?? "—");
        Fact("Plano", u.PlanLabel + (u.PlanUntil is { } pu ? $" até {Date(pu)}" : ""));
        Fact("Papel", u.IsAdmin ? "Admin" : "Usuário");
        Fact("Situação", u.Disabled ? "Desativada (não entra)" : "Ativa");
        Fact("Segunda etapa", u.SecondFactor ? "Sim" : "Não");
        Fact("Sessões na nuvem", u.Sessions.ToString());
        Fact("Arquivos", $"{u.Files} ({Size(u.Bytes)} de {Size(u.LimitBytes)})");
        Fact("Criada em", Date(u.Created));
        Fact("Último login", Date(u.LastLogin));
        Fact("Último sync", Date(u.LastSync));
        _body.Children.Add(Card(facts));

        // The own account is recognised by comparing emails with the signed-in profile.
        var me = Cloud.Profile?.Email;
        // Each action toggles from the state shown on screen: pro goes to "gratis" and anything
        // else to "pro", admin to "usuario" and anything else to "admin".
        var actions = Ui.H(8, Action(u.Plan == "pro" ? "Voltar para Grátis" : "Tornar Pro", () => Ui.Forget(Ask(
            $"Mudar o plano de {u.Email}?", u.Plan == "pro"
                ? "A conta volta para o plano Grátis."
                : "A conta passa para o plano Pro.", () => _api.SetPlan(u.Id, u.Plan == "pro" ? "gratis" : "pro")))),
            Action(u.IsAdmin ? "Tirar admin" : "Tornar admin", () => Ui.Forget(Ask(
                u.IsAdmin ? $"Tirar o papel de admin de {u.Email}?" : $"Tornar {u.Email} admin?",
                "Admin vê todas as contas e muda planos, papéis e a configuração do app. " +
                "O banco não deixa tirar o último admin.",
                () => _api.SetRole(u.Id, u.IsAdmin ? "usuario" : "admin")))));
        // A própria conta não se desativa.
        if (u.Email != me)
            actions.Children.Add(Action(u.Disabled ? "Reativar" : "Desativar", () => Ui.Forget(Ask(
                u.Disabled ? $"Reativar {u.Email}?" : $"Desativar {u.Email}?",
                u.Disabled
                    ? "A conta volta a entrar e sincronizar."
                    : "A conta não consegue mais entrar. Os dados dela continuam na nuvem.",
                () => _api.SetDisabled(u.Id, !u.Disabled)))));
        // Suporte: o acervo da conta, baixado ao lado, para o admin ver o que o usuário vê.
        actions.Children.Add(Ui.HeaderButton(_p, "\uE9D2", "Abrir na Análise",
            () => Ui.Forget(OpenInAnalysis(u)),
            main: true, tip: "Baixa uma cópia, só para ler, das sessões desta conta. Nada vai para o seu banco."));
        _body.Children.Add(actions);
    }

    /// Confirma a mudança (deixa o erro na tela), e só então recarrega.
    private async Task Ask(string title, string text, Func<Task> action)
    {
        // Nothing runs when there is no root to host the dialog or the user does not pick Confirm.
        if (_w.Root is not { } root || await Ui.Ask(root, title, text, "Confirmar", null, "Cancelar") != ContentDialogResult.Primary) return;
        await Run("Salvando…", action);
        // The list is reloaded even when the action failed.
        await Load();
    }

    /// Baixa uma cópia, só para ler, do que a conta guarda na nuvem e abre a Análise nela.
    private async Task OpenInAnalysis(AdminUser u)
    {
        string? root = null;
        // Progress messages replace the busy text. Each report repaints, because _busy is part of
        // the shape.
        var progress = new Progress<string>(m => { _busy = m; Redraw(); });
        await Run("Baixando a cópia…", async () => root = await AdminMirror.Open(_api, Store.AdminCache, u.Id, progress));
        // root stays null when Run caught a failure, so the Analysis tab is opened only after a
        // finished download.
        if (root is null) return;
        // The store is switched to view the downloaded copy under that account's id and email
        // before the tab changes.
        S.StartViewing(u.Id, u.Email, root);
        _w.Show(MainTab.Analise);
    }

    // ---- Configurações do app ----

    private void AppSettings()
    {
        // With no profile or config, every field starts from its empty or default value.
        var cfg = Cloud.Profile?.Config ?? new Dictionary<string, string>();
        var v = Ui.V(14);

        // Um bloco por config, cada um com o aviso do que ela faz.
        void Row(string key, string title, string hint, FrameworkElement input, Func<string> value)
        {
            // value() is read at click time, so each Save sends what the control holds then, one
            // key at a time.
            var save = Action("Salvar", () => Ui.Forget(Run("Salvando…", async () => await _api.SaveConfig(key, value()))));
            v.Children.Add(Ui.V(4,
                Ui.T(title, 13, FontWeights.SemiBold),
                Ui.T(hint, 12, color: _p.Secondary, wrap: true),
                Ui.H(8, input, save)));
        }

        var aviso = Field("Sem aviso", cfg.GetValueOrDefault("aviso_texto", ""), 320);
        Row("aviso_texto", "Aviso geral", "Aparece no topo dos apps Mac e Windows em até 1 minuto. Vazio = sem aviso.",
            aviso, () => aviso.Text);

        var cores = new[] { "laranja", "vermelho", "cinza" };
        var cor = new ComboBox { ItemsSource = new[] { "Laranja", "Vermelho", "Cinza" },
            SelectedIndex = Math.Max(0, Array.IndexOf(cores, cfg.GetValueOrDefault("aviso_cor", "laranja"))) };
        Row("aviso_cor", "Cor do aviso", "", cor, () => cores[Math.Max(0, cor.SelectedIndex)]);

        var versao = Field("Qualquer versão", cfg.GetValueOrDefault("versao_minima", ""), 160);
        Row("versao_minima", "Versão mínima", "Apps mais velhos param de sincronizar e pedem para atualizar. Ex.: 1.2.0. Vazio = qualquer versão.",
            versao, () => versao.Text);

        var modos = new[] { "convite", "aberto" };
        var cadastro = new ComboBox { ItemsSource = new[] { "Só por convite", "Aberto" },
            SelectedIndex = cfg.GetValueOrDefault("cadastro") == "aberto" ? 1 : 0 };
        Row("cadastro", "Cadastro", "Só por convite: só cria conta quem está em Convites.",
            cadastro, () => modos[Math.Max(0, cadastro.SelectedIndex)]);

        var gratis = Field("1024", cfg.GetValueOrDefault("limite_gratis_mb", ""), 120);
        Row("limite_gratis_mb", "Espaço do plano Grátis (MB)", "Por enquanto só aparece na Conta; não bloqueia o envio.",
            gratis, () => gratis.Text);

        var pro = Field("20480", cfg.GetValueOrDefault("limite_pro_mb", ""), 120);
        Row("limite_pro_mb", "Espaço do plano Pro (MB)", "", pro, () => pro.Text);

        _body.Children.Add(Card(v));
    }

    // ---- Auditoria ----

    private async Task Audit()
    {
        var accounts = new ComboBox
        {
            ItemsSource = new[] { "Todas as contas" }.Concat(_users.Select(u => u.Email)).ToList(),
            // Quem não está em lista nenhuma (conta apagada) não abre: fica em "Todas as contas".
            SelectedIndex = _auditAccount is { } id ? Math.Max(0, _users.FindIndex(u => u.Id == id) + 1) : 0
        };
        accounts.SelectionChanged += (_, _) =>
        {
            // Indexes shift back by one because of the leading "all accounts" entry.
            _auditAccount = accounts.SelectedIndex > 0 ? _users[accounts.SelectedIndex - 1].Id : null;
            Redraw();
        };
        var list = Ui.V(0);
        _body.Children.Add(accounts);
        _body.Children.Add(Table(list));

        try
        {
            // Fetches at most 200 entries, filtered by the selected account or unfiltered.
            var entries = await _api.Audit(_auditAccount, 200);
            // The two empty columns keep the audit rows on the same six-column layout as the users
            // table.
            list.Children.Add(Row(true, "Ação", "", "", "Conta", "Quando", "Admin"));
            foreach (var e in entries)
                list.Children.Add(Row(false,
                    e.Label, "", "", e.AccountEmail ?? "—", Date(e.When), e.AdminEmail ?? "—"));
            if (entries.Count == 0)
                list.Children.Add(Ui.T("Nada na auditoria ainda.", 13, color: _p.Secondary));
        }
        catch (NucleoException ex) { list.Children.Add(Ui.T(ex.Message, 13, color: _p.Red, wrap: true)); }
    }

    // ---- Convites ----

    private async Task Invites()
    {
        var email = Field("email@exemplo.com", width: 320);
        _body.Children.Add(Ui.V(6,
            Ui.T("Com o cadastro só por convite, só cria conta quem está nesta lista.", 13, color: _p.Secondary, wrap: true),
            Ui.H(8, email, Action("Convidar", () => Ui.Forget(Run("Convidando…", () => _api.Invite(email.Text))), true))));

        var list = Ui.V(0);
        _body.Children.Add(Card(list));
        try
        {
            var rows = await _api.Invites();
            foreach (var r in rows)
            {
                // Copied into a per-iteration local so each Cancel button cancels its own invite's
                // email.
                var e = r.Email;
                var cell = new Grid { Padding = new(4, 6, 4, 6), ColumnSpacing = 12 };
                Ui.Col(cell, Ui.Star(1), Ui.Px(170), Ui.Auto);
                Ui.Add(cell, Ui.At(Ui.T(r.Email, 13), col: 0),
                    Ui.At(Ui.T(r.Used is { } used ? $"usado em {Date(used)}" : $"desde {Date(r.Created)}",
                        12, color: _p.Secondary), col: 1));
                // Only unused invites get a Cancel button. Used ones show their use date instead
                // of the creation date.
                if (r.Used is null)
                    Ui.Add(cell, Ui.At(Ui.HeaderButton(_p, "\uE711", "Cancelar", () => Ui.Forget(Run("Cancelando…", () => _api.CancelInvite(e)))), col: 2));
                list.Children.Add(cell);
            }
            if (rows.Count == 0) list.Children.Add(Ui.T("Nenhum convite.", 13, color: _p.Secondary));
        }
        catch (NucleoException ex) { list.Children.Add(Ui.T(ex.Message, 13, color: _p.Red, wrap: true)); }
    }
}
