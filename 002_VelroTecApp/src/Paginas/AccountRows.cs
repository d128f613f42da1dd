/*
 * Builds and refreshes the account rows of the settings page for the cloud sync service: usage and
 * plan, display name, password change, sign-out and account deletion. Build yields the rows once
 * per rebuild, and Update, RenderName, RenderPassword and RenderDelete later swap content inside
 * those same hosts as state changes. The controls are fields and are reused on every rebuild, so
 * each render first detaches them from their previous parents. Four flags (_editing,
 * _changingPassword, _busy, _deleting) decide which variant each render shows. The file also holds
 * a row helper that swaps in a detail text and the titles, icons and order of the database lists.
 */
using VelroTec.App.Infra;
using VelroTec.App.Paginas;
using VelroTec.Core.Database;
using VelroTec.Core.Nuvem;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using System;
using System.Collections.Generic;
using System.Linq;

namespace VelroTec.App.Paginas;

/// Linhas da conta do PC, por baixo das «linhas da nuvem».
public sealed class AccountRows
{
    readonly MainWindow _w;
    readonly Palette _p;
    CloudSync Cloud => _w.Store.Cloud;
    readonly StackPanel _pills = new() { Orientation = Orientation.Horizontal, Spacing = 8 };
    readonly TextBlock _usage = new() { FontSize = 12, Opacity = 0.65, TextWrapping = TextWrapping.Wrap };
    readonly TextBlock _name = new() { FontSize = 13, Opacity = 0.65, VerticalAlignment = VerticalAlignment.Center }, _error = new() { FontSize = 12, TextWrapping = TextWrapping.Wrap };
    readonly TextBox _nameBox = new() { PlaceholderText = "Seu nome", Width = 200 };
    readonly PasswordBox _newPassword = new() { PlaceholderText = "Senha nova", MaxWidth = 320 };
    readonly StackPanel _checks = new() { Orientation = Orientation.Horizontal, Spacing = 12 };
    readonly Button _savePassword = new() { Content = "Salvar senha" };
    readonly TextBlock _passwordDetail = new() { FontSize = 12, Opacity = 0.65, TextWrapping = TextWrapping.Wrap };
    readonly ProgressRing _ring = new() { Width = 16, Height = 16 };
    readonly Button _leave = new() { Content = "Sair" };
    readonly Border _usageFill = new() { Height = 6, CornerRadius = new CornerRadius(3), HorizontalAlignment = HorizontalAlignment.Left };
    readonly Grid _usageBar = new() { Width = 140, Height = 6 };
    readonly Border _deleteHost = new();
    readonly TextBox _typedEmail = new() { MaxWidth = 320 };
    readonly Button _deleteNow = new() { Content = "Excluir para sempre" };
    readonly TextBlock _deleteError = new() { FontSize = 12, TextWrapping = TextWrapping.Wrap };
    /// <summary>
    /// Mode flags read by the render methods. _busy also disables the save, leave and delete
    /// buttons while a cloud call is running.
    /// </summary>
    bool _editing, _changingPassword, _busy, _deleting;
    /// <summary>
    /// Set by Build. RenderName does nothing until it exists.
    /// </summary>
    Grid? _nameRow;
    readonly Border _passwordHost = new();

    public AccountRows(MainWindow w, Palette p)
    {
        _w = w; _p = p;
        _error.Foreground = p.Red;
        // Enter in the name box saves, the same as the Save button.
        _nameBox.KeyDown += (_, e) => { if (e.Key == Windows.System.VirtualKey.Enter) Ui.Forget(SaveName()); };
        // Each keystroke refreshes the password rule checks and whether saving is allowed.
        _newPassword.PasswordChanged += (_, _) => { EntryWindow.FillChecks(_checks, _newPassword.Password, _p); UpdatePassword(); };
        _savePassword.Click += (_, _) => Ui.Forget(SavePassword());
        _leave.Click += (_, _) => Ui.Forget(Leave());
        // The bar is two stacked borders: a full-width track in the line colour, with _usageFill
        // drawn over it from the left.
        _usageBar.Children.Add(new Border { Height = 6, CornerRadius = new CornerRadius(3), Background = p.Line });
        _usageBar.Children.Add(_usageFill);
        _deleteError.Foreground = p.Red;
        _deleteNow.Background = p.Red;
        _deleteNow.Foreground = Palette.White;
        _typedEmail.TextChanged += (_, _) => UpdateDelete();
        _deleteNow.Click += (_, _) => Ui.Forget(DeleteAccount());
    }

    /// Sai da conta, avisando antes se ainda há mudanças que não subiram.
    async System.Threading.Tasks.Task Leave()
    {
        // _busy shows the ring and disables the button during the sync attempt.
        _busy = true; Update();
        if (Cloud.Pending > 0) await Cloud.SyncNow();
        _busy = false; Update();
        // The count is read again after the sync, so only changes that still failed to upload lead
        // to the question. With no root element the sign-out goes ahead without asking.
        if (Cloud.Pending > 0 && _w.Root is { } root)
        {
            var many = Cloud.Pending;
            var pick = await Ui.Ask(root, many == 1 ? "Há 1 mudança que ainda não subiu. Sair mesmo assim?" : $"Há {many} mudanças que ainda não subiram. Sair mesmo assim?", "Elas continuam guardadas neste computador e sobem quando você entrar de novo.", "Sair mesmo assim", null, "Ficar");
            if (pick != ContentDialogResult.Primary) return;
        }
        await Cloud.SignOut();
    }

    /// <summary>
    /// Returns "off" with no cloud config, "out" when signed out, and "in:" plus the email when
    /// signed in. A caller can compare it to tell whether a rebuild is needed.
    /// </summary>
    public string Mode => Cloud.Config is null ? "off" : (Cloud.SignedIn ? "in:" + Cloud.Email : "out");

    /// <summary>
    /// This is an iterator, so nothing runs until the caller enumerates it. The render calls after
    /// the last yield run only if the caller enumerates it to the end.
    /// </summary>
    public IEnumerable<FrameworkElement> Build()
    {
        // Os mesmos controles são reaproveitados a cada remontagem, então primeiro saem dos pais antigos.
        foreach (FrameworkElement orphan in new FrameworkElement[] { _pills, _usage, _usageBar, _name, _nameBox, _error, _newPassword, _checks, _savePassword, _passwordDetail, _ring, _leave, _passwordHost, _deleteHost, _typedEmail, _deleteNow, _deleteError }) Detach(orphan);
        if (Cloud.Config is null)
        {
            yield return ConfigPage.Row("Nuvem", "Ainda não ligada. Tudo fica neste computador e o app funciona sem internet.", Ui.T("só neste computador", 13, null, _p.Secondary));
            yield break;
        }
        if (!Cloud.SignedIn)
        {
            yield return ConfigPage.Row("Conta", "Sem login. Feche esta janela e entre de novo.");
            yield break;
        }
        // A rebuild always returns every section to its read-only view.
        _editing = _changingPassword = _deleting = false;
        if (Cloud.Profile is null)
            Ui.Forget(Cloud.LoadProfile().ContinueWith(_ => { }));

        yield return ConfigPage.Row(Cloud.Email ?? "Conta", "Conta VelroTec deste computador.", _pills);
        yield return ConfigPage.Row("Uso", "", _usageBar).WithDetail(_usage);
        _nameRow = ConfigPage.Row("Nome", "Aparece para você no Mac, no Windows e no navegador.");
        yield return _nameRow;
        yield return _passwordHost;
        yield return Ui.Pad(_error, 16, 0, 16);
        yield return ConfigPage.Row("Sair da conta", "Os dados continuam neste computador. Ao entrar de novo, a sincronização continua de onde parou.", Ui.H(8, _ring, _leave));
        yield return _deleteHost;
        RenderPassword(); RenderDelete(); Update();
    }

    public void Update()
    {
        // When signed out Build yields none of these controls, so there is nothing to refresh.
        if (!Cloud.SignedIn) return;
        var profile = Cloud.Profile;
        _pills.Children.Clear();
        if (profile?.IsAdmin == true) _pills.Children.Add(Pill("Admin", _p.GrayBrush));
        _pills.Children.Add(Pill(profile?.PlanLabel ?? "…", Palette.Orange));
        // With a positive limit the text shows usage against the plan. With a profile but no limit
        // it shows only totals.
        _usage.Text = profile is { LimitBytes: > 0 and long limit }
            ? $"{profile.Records} registros e {profile.Files} arquivos: {Fmt.CloudSize(profile.Bytes)} de {Fmt.CloudSize(limit)} do plano {profile.PlanLabel}."
            : profile is { } pro ? $"{pro.Records} registros e {pro.Files} arquivos na nuvem ({Fmt.CloudSize(pro.Bytes)})." : "Lendo…";
        if (profile?.UsedFraction is { } used)
        {
            _usageBar.Visibility = Visibility.Visible;
            // The fill never drops below 2% so it stays visible. For example, used 0.5 gives 70 of
            // 140 px and used 0 gives 2.8 px. Values above 1 are capped at the full width.
            _usageFill.Width = 140 * Math.Clamp(used, 0.02, 1);
            // The fill turns red from 90% usage.
            _usageFill.Background = used >= 0.9 ? _p.Red : Palette.Orange;
            // Rounds to a whole percent, so 0.456 shows as 46%.
            ToolTipService.SetToolTip(_usageBar, $"{Math.Round(used * 100)}% do espaço do plano");
        }
        else _usageBar.Visibility = Visibility.Collapsed;
        _ring.IsActive = _busy;
        _ring.Visibility = _busy ? Visibility.Visible : Visibility.Collapsed;
        _leave.IsEnabled = !_busy;
        RenderName();
    }

    void RenderName()
    {
        if (_nameRow is null) return;
        // Column 1 of the name row holds the control that the previous render added.
        var existing = _nameRow.Children.OfType<FrameworkElement>().FirstOrDefault(e => Grid.GetColumn(e) == 1);
        if (existing is not null) _nameRow.Children.Remove(existing);
        // Clearing the old panel frees the reused _name or _nameBox, so it can be given a new
        // parent below.
        if (existing is Panel p) p.Children.Clear();
        var control = _editing
            ? Ui.H(8, _nameBox, new Button { Content = "Salvar" }.Clicked(() => Ui.Forget(SaveName())))
            : Ui.H(8, _name, new Button { Content = "Mudar" }.Clicked(() =>
            {
                // Edit mode opens with the current name, or empty when there is no profile.
                _nameBox.Text = Cloud.Profile?.Name ?? "";
                _editing = true; RenderName();
            }));
        _name.Text = Cloud.Profile?.Name is { Length: > 0 } name ? name : "—";
        control.VerticalAlignment = VerticalAlignment.Center;
        Ui.Add(_nameRow, Ui.At(control, 0, 1));
    }

    void RenderPassword()
    {
        // These controls are reused by both variants, so they are detached before being placed
        // again.
        foreach (FrameworkElement orphan in new FrameworkElement[] { _newPassword, _checks, _savePassword, _passwordDetail }) Detach(orphan);
        if (_changingPassword)
        {
            var panel = Ui.V(8, Ui.T("Trocar senha", 14, FontWeights.SemiBold), _newPassword, _checks, Ui.H(8, _savePassword, new Button { Content = "Cancelar" }.Clicked(() =>
            {
                _changingPassword = false; _newPassword.Password = ""; _error.Text = "";
                RenderPassword();
            })));
            panel.Padding = new Thickness(16);
            _passwordHost.Child = panel;
            EntryWindow.FillChecks(_checks, _newPassword.Password, _p);
            UpdatePassword();
            return;
        }
        // A success message from SavePassword is kept until the user opens the form again.
        // Otherwise the default hint is shown.
        if (string.IsNullOrEmpty(_passwordDetail.Text))
            _passwordDetail.Text = "Para entrar no Mac, no Windows e no navegador.";
        _passwordHost.Child = ConfigPage.Row("Senha", "", new Button { Content = "Trocar senha" }.Clicked(() =>
        {
            _changingPassword = true; _error.Text = ""; _passwordDetail.Text = "";
            RenderPassword();
        })).WithDetail(_passwordDetail);
    }

    void UpdatePassword()
    {
        var (length, letter, number) = CloudLogin.PasswordChecks(_newPassword.Password);
        // Saving needs all three rule checks to pass and no call to be running.
        _savePassword.IsEnabled = length && letter && number && !_busy;
    }

    async System.Threading.Tasks.Task SavePassword()
    {
        _busy = true; UpdatePassword();
        try
        {
            await Cloud.SetPassword(_newPassword.Password);
            _newPassword.Password = ""; _changingPassword = false; _error.Text = "";
            _passwordDetail.Text = "Senha trocada. Use a nova da próxima vez que entrar.";
        }
        catch (Exception ex) { _error.Text = ex.Message; }
        _busy = false;
        // Re-rendering also calls UpdatePassword in form mode, which enables the button again now
        // that _busy is false.
        RenderPassword();
    }

    void RenderDelete()
    {
        foreach (FrameworkElement orphan in new FrameworkElement[] { _typedEmail, _deleteNow, _deleteError }) Detach(orphan);
        if (_deleting)
        {
            var detail = Ui.T("Apaga para sempre, na nuvem, as sessões, os arquivos e o login desta conta. Os dados que estão neste computador continuam aqui. Para confirmar, digite o e-mail da conta.", 12, null, null, true);
            detail.Opacity = 0.65;
            _typedEmail.PlaceholderText = Cloud.Email ?? "e-mail";
            var panel = Ui.V(8, Ui.T("Excluir conta", 14, FontWeights.SemiBold, _p.Red), detail, _typedEmail, Ui.H(8, _deleteNow, new Button { Content = "Cancelar" }.Clicked(() =>
            {
                _deleting = false; _typedEmail.Text = ""; _deleteError.Text = ""; RenderDelete();
            })), _deleteError);
            panel.Padding = new Thickness(16);
            _deleteHost.Child = panel;
            UpdateDelete();
            return;
        }
        Button confirm = new() { Content = "Excluir conta…" };
        confirm.Foreground = _p.Red;
        _deleteHost.Child = ConfigPage.Row("Excluir conta", "Apaga a conta e tudo dela na nuvem. Não dá para desfazer.", confirm.Clicked(() =>
        {
            _deleting = true; _typedEmail.Text = ""; _deleteError.Text = "";
            RenderDelete();
        }));
    }

    void UpdateDelete()
    {
        var typed = _typedEmail.Text.Trim().ToLowerInvariant();
        _deleteNow.IsEnabled = !_busy && typed.Length > 0 && typed == (Cloud.Email ?? "").ToLowerInvariant();
    }

    async System.Threading.Tasks.Task DeleteAccount()
    {
        _busy = true; UpdateDelete(); Update();
        // The raw, untrimmed text is sent. On failure the message appears under the delete form,
        // which stays open.
        try { await Cloud.DeleteAccount(_typedEmail.Text); _deleteError.Text = ""; }
        catch (Exception ex) { _deleteError.Text = ex.Message; }
        _busy = false; UpdateDelete(); Update();
    }

    async System.Threading.Tasks.Task SaveName()
    {
        // On success the row goes back to read mode. On failure edit mode stays on and the error
        // shows under the rows. Either way Update re-renders the name.
        try { await Cloud.SaveName(_nameBox.Text); _editing = false; _error.Text = ""; }
        catch (Exception ex) { _error.Text = ex.Message; }
        Update();
    }

    /// <summary>
    /// A small rounded label whose text and border share one colour, used for the plan and the
    /// admin badge.
    /// </summary>
    Border Pill(string text, Brush color) => new()
    {
        Child = Ui.T(text, 11, FontWeights.SemiBold, color),
        Padding = new Thickness(8, 3, 8, 3),
        CornerRadius = new CornerRadius(10),
        BorderBrush = color,
        BorderThickness = new Thickness(1),
    };

    /// Tira a linha de onde ela estiver, do empilhador ou do Border que emoldura o campo.
    static void Detach(FrameworkElement e)
    {
        // Only Panel and Border parents are handled. An element under any other kind of parent is
        // left where it is.
        if (e.Parent is Panel panel) panel.Children.Remove(e);
        else if (e.Parent is Border border) border.Child = null;
    }
}

/// <summary>
/// Finds the first StackPanel in the row. If it has at least two children, the second one is
/// replaced by the detail text, which is first detached from any old Panel parent. Otherwise the
/// row is returned unchanged.
/// </summary>
static class RowExt { public static Grid WithDetail(this Grid row, TextBlock detail) {
           if (row.Children.OfType<StackPanel>().FirstOrDefault() is { Children.Count: > 1 } column)
           {
               column.Children.RemoveAt(1); if (detail.Parent is Panel old) old.Children.Remove(detail); column.Children.Add(detail);
           }

           return row;
       } }

/// As listas do banco, com título e ícone de cada uma.
public static class DbSectionText
{
    /// <summary>
    /// Any value not listed, including Math, gets the last title.
    /// </summary>
    public static string Title(this DbSection s) => s switch
    {
        DbSection.Sessions => "Sessões",
        DbSection.Drivers => "Pilotos",
        DbSection.Tracks => "Pistas",
        DbSection.Championships => "Campeonatos",
        _ => "Canais Matemáticos",
    };
    /// Os ícones de cada lista.
    public static string Glyph(this DbSection s) => s switch
    {
        DbSection.Sessions => "\uE8FD",
        DbSection.Drivers => "\uE716",
        DbSection.Tracks => "\uE7C1",
        DbSection.Championships => "\uE734",
        _ => "\uE8EF",
    };

    /// <summary>
    /// The five lists in the order they are shown.
    /// </summary>
    public static readonly DbSection[] All = { DbSection.Sessions, DbSection.Drivers, DbSection.Tracks, DbSection.Championships, DbSection.Math };
}
