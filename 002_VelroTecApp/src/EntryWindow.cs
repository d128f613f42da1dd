/*
 * Builds the WinUI window that takes a user into the cloud account: signing in by password or by
 * e-mailed code, creating an invited account and confirming it, and recovering a password in three
 * steps. A brand panel and one sign-in card fill the window; the card is rebuilt by RenderCard
 * whenever the current Step changes, reusing the same input controls. Buttons, the Enter key and a
 * full code all route to Go, which runs the request for the current step through Run. Run owns the
 * busy flag and the error text, and each success either moves to another step or raises Done.
 * Network changes and theme changes rebuild the whole window.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using VelroTec.App.Infra;
using VelroTec.Core.Nucleo;
using VelroTec.Core.Nuvem;
using Windows.Foundation;
using Windows.System;
using Windows.UI;
using Windows.UI.Text;
using Windows.UI.ViewManagement;
using static VelroTec.App.Infra.Ui;

namespace VelroTec.App;

/// <summary>
/// Entry to VelroTec Nuvem: sign in, create account, or recover the password.
///
/// - Sign in with e-mail + password.
/// - Sign in with e-mail + a code sent by e-mail.
/// - Create account (by invite) + confirm it with a code.
/// - Recovery in three steps: e-mail, code, new password.
/// </summary>
public sealed class EntryWindow : Window
{
    /// <summary>
    /// Every switch on the step (RenderCard, CanGo, ButtonText, Go) sends unlisted values to its
    /// default branch, which here means RecoverPassword; a new value would, for example, call
    /// SetPassword in Go unless each switch gets its own case.
    /// </summary>
    public enum Step
    {
        SignIn,
        CodeEmail,
        CodeDigits,
        Create,
        ConfirmSignUp,
        RecoverEmail,
        RecoverCode,
        RecoverPassword,
    }

    private readonly CloudLogin _login;
    /// <summary>
    /// Shown as a banner only on the SignIn step while no error is shown.
    /// </summary>
    private readonly string? _notice;
    private readonly Grid _root = new();
    private readonly StackPanel _card = new() { Spacing = 16 };

    /// <summary>
    /// Rebuilt in Render from the actual theme; every brush on the card reads from it, so a theme
    /// change needs a full re-render.
    /// </summary>
    private Palette _p = new(true);
    private Step _step;
    /// <summary>
    /// True while a request runs; CanGo returns false meanwhile, which blocks a second submit from
    /// the button, Enter or the code box.
    /// </summary>
    private bool _busy;
    private string? _error;
    private string? _info;
    /// <summary>
    /// Starts at the current time so no countdown shows until a code is sent; CodeSent and
    /// ResendCode push it 60 seconds ahead.
    /// </summary>
    private DateTime _resendAt = DateTime.Now;
    /// <summary>
    /// Ticks once a second only to refresh the resend countdown; stopped when the window closes.
    /// </summary>
    private readonly DispatcherTimer _tick = new() { Interval = TimeSpan.FromSeconds(1) };

    private readonly TextBox _email = new() { PlaceholderText = "voce@exemplo.com" };
    private readonly TextBox _name = new() { PlaceholderText = "Como quer ser chamado" };
    private readonly PasswordBox _password = new() { PasswordRevealMode = PasswordRevealMode.Peek };
    private readonly TextBox _code = new() { MaxLength = 12, FontSize = 22, TextAlignment = TextAlignment.Center, CharacterSpacing = 400, PlaceholderText = "000000" };
    private readonly CheckBox _terms = new();
    private StackPanel? _checks;
    /// <summary>
    /// Replaced by a new button on every RenderCard, so UpdateButton always works on the one
    /// currently in the card.
    /// </summary>
    private Button _main = new();
    /// <summary>
    /// Points at the countdown text of the last code step rendered; UpdateResend does nothing when
    /// it is null.
    /// </summary>
    private TextBlock? _resend = new();

    public event Action? Done;

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern uint GetDpiForWindow(nint hwnd);
    [System.Runtime.InteropServices.DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint hwnd, int attribute, ref int value, int size);

    public EntryWindow(CloudLogin login, string? notice, Step start = Step.SignIn)
    {
        _login = login;
        _notice = notice;
        // The starting step lets a caller open the window directly on, say, a confirmation step
        // instead of SignIn.
        _step = start;

        Title = "VelroTec";
        var icon = System.IO.Path.Combine(AppContext.BaseDirectory, "velrotec.ico");
        if (File.Exists(icon)) AppWindow.SetIcon(icon);
        Content = _root;
        // The theme is requested before the first Render so that ActualTheme, which Render reads,
        // already matches the setting.
        ApplyTheme();
        Ui.Col(_root, Star(0.9), Star(1.1));

        _root.Loaded += (_, _) =>
        {
            // Rendering waits for Loaded so the root is in the tree and its actual theme is known.
            Render();
            _email.Focus(FocusState.Programmatic);
        };
        _root.ActualThemeChanged += (_, _) => Render();

        // Only a change of connectivity redraws, not every keystroke.
        System.Net.NetworkInformation.NetworkChange.NetworkAvailabilityChanged += OnNetwork;

        // All four inputs share one height and the Enter shortcut; Enter only submits when CanGo
        // holds, the same test the button uses.
        foreach (var box in new Control[] { _email, _name, _password, _code })
        {
            box.Height = 44;
            box.FontSize = box == _code ? 22 : 14;
            box.KeyDown += (_, e) => { if (e.Key == VirtualKey.Enter && CanGo) Go(); };
        }
        _code.TextChanged += (_, _) =>
        {
            // Cleaning the text and writing it back fires TextChanged again; the second pass finds
            // the text already clean and stops there. The caret goes to the end so typing
            // continues after the kept characters.
            var clean = CloudLogin.Code(_code.Text);
            if (clean != _code.Text) { _code.Text = clean; _code.SelectionStart = clean.Length; }
            UpdateButton();
            // Six characters submit at once; CanGo also checks _busy, so a code already being
            // confirmed is not sent twice.
            if (clean.Length == 6 && CanGo) Go();
        };
        _email.TextChanged += (_, _) => UpdateButton();
        // The password rules are redrawn only when the card shows them, which RenderCard signals
        // by setting _checks.
        _password.PasswordChanged += (_, _) => { UpdateButton(); if (_checks != null) FillChecks(_checks); };
        _terms.Checked += (_, _) => UpdateButton();
        _terms.Unchecked += (_, _) => UpdateButton();
        _tick.Tick += (_, _) => UpdateResend();
        _tick.Start();
        // The network event is static, so it is unhooked on close; otherwise it would keep calling
        // Render on a closed window.
        Closed += (_, _) => { _tick.Stop(); System.Net.NetworkInformation.NetworkChange.NetworkAvailabilityChanged -= OnNetwork; };

        Size(1200, 760);
    }

    /// <summary>
    /// The network event is raised off the UI thread, so the redraw is queued onto the window's
    /// dispatcher.
    /// </summary>
    private void OnNetwork(object? a, System.Net.NetworkInformation.NetworkAvailabilityEventArgs e) =>
        DispatcherQueue.TryEnqueue(Render);

    /// <summary>
    /// Read fresh at each render and each button update rather than cached, so it always reflects
    /// the current adapter state.
    /// </summary>
    private static bool Online => System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable();

    private nint Hwnd => WinRT.Interop.WindowNative.GetWindowHandle(this);

    private void Size(int w, int h)
    {
        // Sizes are given in 96-dpi units and scaled to the window's DPI; at 144 dpi the scale is
        // 1.5 and 1200x760 becomes 1800x1140. A zero from the call falls back to a scale of 1.
        var scale = GetDpiForWindow(Hwnd) / 96.0;
        if (scale <= 0) scale = 1;
        AppWindow.Resize(new Windows.Graphics.SizeInt32((int)(w * scale), (int)(h * scale)));
    }

    private void ApplyTheme()
    {
        var mode = Ajustes.Text("aparencia", "sistema");
        var frente = new UISettings().GetColorValue(UIColorType.Foreground);
        // A light foreground means the system is in dark mode: the sum of the three channels above
        // 382 is an average above half of 255, so white text (765) picks Dark.
        var letraClara = frente.R + frente.G + frente.B > 382;
        _root.RequestedTheme = mode switch
        {
            "claro" => ElementTheme.Light,
            "escuro" => ElementTheme.Dark,
            _ => letraClara ? ElementTheme.Dark : ElementTheme.Light,
        };
        var escuro = _root.RequestedTheme == ElementTheme.Dark ? 1 : 0;
        // The dark flag is passed to the window frame as a 4-byte int so the title bar matches the
        // chosen theme.
        DwmSetWindowAttribute(Hwnd, 20, ref escuro, 4);
    }

    private void Render()
    {
        _p = new Palette(_root.ActualTheme == ElementTheme.Dark);
        // Everything is cleared and rebuilt, so Render is safe to call repeatedly from Loaded,
        // theme changes and network changes.
        _root.Children.Clear();
        _root.Background = _p.Background;

        // Left, the brand: a circuit and a lap around it. The lap is the product's
        // one motion, slow and the color of the brand. It runs on a timer instead of
        // a storyboard because a looping storyboard pins a frame loop for the whole
        // session, and the timer stops when the brand is not on screen.
        Ui.Add(_root, BrandPanel().At(0, 0, 1));

        // Right, the sign in card, centered.
        Detach(_card);
        // Detaching _card above is required because the previous Border still holds it, and a XAML
        // element can have only one parent.
        var card = new Border
        {
            Width = 360,
            Padding = new Thickness(28),
            CornerRadius = new CornerRadius(14),
            Background = _p.Card,
            BorderBrush = _p.Line,
            BorderThickness = new Thickness(1),
            Child = _card,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 40, 0, 40),
        };
        Ui.Add(_root, new ScrollViewer { Content = card, VerticalAlignment = VerticalAlignment.Center }.At(0, 1, 1));

        RenderCard();
    }

    private static FrameworkElement BrandPanel()
    {
        // The brand side keeps its own fixed dark background whatever the app theme is.
        var panel = new Grid { Background = new SolidColorBrush(Palette.Rgb(0.07, 0.07, 0.07)) };

        var track = new Microsoft.UI.Xaml.Shapes.Path
        {
            Data = TrackGeometry(),
            Stroke = new SolidColorBrush(Palette.Gray(1, 0.08)),
            StrokeThickness = 10,
            StrokeLineJoin = PenLineJoin.Round,
            Stretch = Microsoft.UI.Xaml.Media.Stretch.Uniform,
            Margin = new Thickness(48),
        };
        // Same shape as the track, drawn thin over it; the dash pattern leaves one short dash and
        // a long gap, so only a small lit segment travels around.
        var lap = new Microsoft.UI.Xaml.Shapes.Path
        {
            Data = TrackGeometry(),
            Stroke = Palette.Orange,
            StrokeThickness = 3,
            Stretch = Microsoft.UI.Xaml.Media.Stretch.Uniform,
            Margin = new Thickness(48),
            StrokeDashArray = new DoubleCollection { 18, 400 },
            StrokeDashCap = PenLineCap.Round,
        };
        // About 30 ticks a second, moving the dash offset 0.6 each time; the timer follows the
        // lap's Loaded and Unloaded so it stops when Render clears the panel.
        var t = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(33) };
        t.Tick += (_, _) => lap.StrokeDashOffset -= 0.6;
        lap.Loaded += (_, _) => t.Start();
        lap.Unloaded += (_, _) => t.Stop();

        var white = new SolidColorBrush(Palette.Rgb(242 / 255.0, 240 / 255.0, 234 / 255.0));
        var copy = new StackPanel
        {
            Spacing = 14,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
                Marca(88, white),
                T("VelroTec", 30, FontWeights.SemiBold, white),
                T("Sua telemetria, no Mac e no Windows, com ou sem sinal", 13, default, new SolidColorBrush(Palette.Rgb(0.95, 0.94, 0.92, 0.65)), true),
            },
        };
        // Centers every child, then limits the tagline's width so it wraps into centered lines;
        // the cast assumes the third child is that TextBlock.
        foreach (var c in copy.Children) if (c is FrameworkElement f) f.HorizontalAlignment = HorizontalAlignment.Center;
        ((TextBlock)copy.Children[2]).TextAlignment = TextAlignment.Center;
        ((TextBlock)copy.Children[2]).MaxWidth = 280;

        panel.Children.Add(track);
        panel.Children.Add(lap);
        panel.Children.Add(copy);
        return panel;
    }

    private static Geometry TrackGeometry()
    {
        // Points are given on a 0 to 1 grid and scaled to a 100 by 100 box; the Uniform stretch on
        // the Path then fits that box to the panel.
        Point P(double x, double y) => new(x * 100, y * 100);
        // A closed figure starting at the bottom-left of the outline; each quadratic segment takes
        // a control point and an end point, tracing the loop around.
        var f = new PathFigure { StartPoint = P(0.25, 0.85), IsClosed = true };
        void Q(Point c, Point to) => f.Segments.Add(new QuadraticBezierSegment { Point1 = c, Point2 = to });
        f.Segments.Add(new LineSegment { Point = P(0.75, 0.85) });
        Q(P(0.95, 0.85), P(0.92, 0.65));
        Q(P(0.90, 0.45), P(0.72, 0.45));
        Q(P(0.60, 0.40), P(0.85, 0.20));
        Q(P(0.95, 0.05), P(0.55, 0.10));
        f.Segments.Add(new LineSegment { Point = P(0.25, 0.12) });
        Q(P(0.05, 0.12), P(0.08, 0.35));
        Q(P(0.10, 0.55), P(0.30, 0.55));
        Q(P(0.45, 0.58), P(0.10, 0.72));
        Q(P(0.05, 0.85), P(0.25, 0.85));
        var g = new PathGeometry();
        g.Figures.Add(f);
        return g;
    }

    /// <summary>
    /// The logo, in vector so it stays sharp at any size: three arcs around the
    /// center, the first in the brand orange and the other two in <c>others</c>.
    /// </summary>
    public static FrameworkElement Marca(double size, Brush others)
    {
        var g = new Grid { Width = size, Height = size };
        // Every measure is relative to a 64-unit design: at size 88, k is 1.375, the radius is
        // about 28.9 and the stroke about 9.6.
        var k = size / 64d;
        var r = 21d * k;
        // Angles run clockwise from twelve o'clock: sine gives x and minus cosine gives y, so 0
        // degrees is the top center and 90 the right.
        Point At(double deg) => new(size / 2 + r * Math.Sin(deg * Math.PI / 180.0), size / 2 - r * Math.Cos(deg * Math.PI / 180.0));
        for (var i = 0; i < 3; i++)
        {
            // Each arc covers its 120-degree third minus 6 degrees at each end, so the first runs
            // 6 to 114, the second 126 to 234 and the third 246 to 354, leaving 12-degree gaps.
            var from = i * 120 + 6;
            var to = (i + 1) * 120 - 6;
            var figure = new PathFigure { StartPoint = At(from) };
            figure.Segments.Add(new ArcSegment { Point = At(to), Size = new Size(r, r), SweepDirection = SweepDirection.Clockwise });
            var geometry = new PathGeometry();
            geometry.Figures.Add(figure);
            g.Children.Add(new Microsoft.UI.Xaml.Shapes.Path
            {
                Data = geometry,
                Stroke = i == 0 ? Palette.Orange : others,
                StrokeThickness = 7 * k,
            });
        }
        return g;
    }

    // One card re-renders as the step changes, so drop the previous step's controls
    // from it (and from any slot they sat in) and put them back, instead of creating
    // new ones on every move.
    private void RenderCard()
    {
        // A control still inside the previous step's labeled panel would throw when added to a new
        // one, so each is detached first.
        foreach (var box in new FrameworkElement[] { _email, _name, _password, _code, _terms }) Detach(box);
        _card.Children.Clear();
        // Cleared so the password handler stops refreshing a rule list that is no longer on
        // screen; the Create and RecoverPassword steps set it again.
        _checks = null;

        // With no connection every request would only time out, so say it at once with
        // the reason spelled out and keep the button away rather than letting the user
        // read a different error on every request.
        if (!Online)
            _card.Children.Add(Banner("Sem internet. Para entrar, conecte-se; depois o app funciona offline.", _p.PillOrange));

        // The notice only shows on the sign in step and while there is no error, so it
        // never competes with the card's own message.
        if (_notice is not null && _step == Step.SignIn && _error is null)
            _card.Children.Add(Banner(_notice, _p.GrayBrush));

        var head = V(6);
        if (StepNumber is { } n) head.Children.Add(T($"{n} · 3", 11, FontWeights.SemiBold, Palette.Orange));
        head.Children.Add(T(TitleText, 22, FontWeights.SemiBold));
        head.Children.Add(T(Subtitle, 13, default, _p.Secondary, true));
        _card.Children.Add(head);

        switch (_step)
        {
            case Step.SignIn:
                _card.Children.Add(Labeled("E-mail", _email));
                _card.Children.Add(Labeled("Senha", _password));
                break;

            case Step.CodeEmail:
            case Step.RecoverEmail:
                _card.Children.Add(Labeled("E-mail", _email));
                break;

            case Step.CodeDigits:
            case Step.ConfirmSignUp:
            case Step.RecoverCode:
                _card.Children.Add(Labeled("Código de 6 dígitos", _code));
                // A new countdown text each time, since the old one was dropped with the cleared
                // card; UpdateResend below fills it at once instead of waiting for the next tick.
                _resend = T("", 12, default, _p.Secondary);
                var reenviar = Link("Reenviar código", ResendCode);
                var row = H(12, _resend, reenviar);
                if (_step == Step.ConfirmSignUp)
                    row.Children.Add(Link("Já confirmei pelo link", () => { _step = Step.SignIn; _info = "Entre com seu e-mail e senha."; RenderCard(); }));
                _card.Children.Add(row);
                UpdateResend();
                break;

            case Step.Create:
                _card.Children.Add(Labeled("Nome", _name));
                _card.Children.Add(Labeled("E-mail", _email));
                _card.Children.Add(Labeled("Senha nova", _password));
                // The rule list is stored in _checks so later password changes redraw it in place.
                _card.Children.Add(_checks = H(12));
                FillChecks(_checks);
                var termos = new RichTextBlock { FontSize = 12, VerticalAlignment = VerticalAlignment.Center };
                var texto = new Paragraph();
                texto.Inlines.Add(new Run { Text = "Aceito os " });
                texto.Inlines.Add(Hyper("termos", "https://site.example/termos"));
                texto.Inlines.Add(new Run { Text = " e a " });
                texto.Inlines.Add(Hyper("privacidade", "https://site.example/privacidade"));
                termos.Blocks.Add(texto);
                // The terms text is attached as the check box's content, so clicking a link opens
                // it while clicking the rest toggles the box.
                _terms.Content = termos;
                _card.Children.Add(_terms);
                break;

            case Step.RecoverPassword:
                _card.Children.Add(Labeled("Senha nova", _password));
                _card.Children.Add(_checks = H(12));
                FillChecks(_checks);
                break;
        }

        // Error and info texts come from the last Run or from navigation and show under the
        // fields, above the button.
        if (_error is { } er) _card.Children.Add(T(er, 12, default, _p.Red, true));
        if (_info is { } im) _card.Children.Add(T(im, 12, default, _p.Secondary, true));

        // The button is rebuilt each render with its click routed through CanGo, the same gate as
        // Enter and the code box.
        _main = new Button { Height = 44, HorizontalAlignment = HorizontalAlignment.Stretch, CornerRadius = new CornerRadius(8), Background = Palette.Orange, Foreground = Palette.White, BorderThickness = new Thickness(0) };
        _main.Click += (_, _) => { if (CanGo) Go(); };
        _card.Children.Add(_main);
        UpdateButton();

        var links = V(8);
        switch (_step)
        {
            case Step.SignIn:
                links.Children.Add(Link("Entrar com código por e-mail", () => Move(Step.CodeEmail)));
                links.Children.Add(Link("Esqueci a senha", () => Move(Step.RecoverEmail)));
                links.Children.Add(Link("Recebi um convite: criar conta", () => Move(Step.Create)));
                break;
            case Step.CodeDigits:
                // The code is cleared first so the box is empty when the user comes back to the
                // code step.
                links.Children.Add(Link("Usar outro e-mail", () => { _code.Text = ""; Move(Step.CodeEmail); }));
                links.Children.Add(Link("Voltar para entrar com senha", () => Move(Step.SignIn)));
                break;
            default:
                links.Children.Add(Link("Voltar para entrar com senha", () => Move(Step.SignIn)));
                break;
        }
        _card.Children.Add(links);
    }

    private void Move(Step s)
    {
        // Changing step always clears both messages, so an error from one step never shows on the
        // next.
        _step = s;
        _error = null;
        _info = null;
        RenderCard();
    }

    private static Hyperlink Hyper(string text, string url)
    {
        // The Uri is built here, so a malformed address would throw while the card renders.
        var h = new Hyperlink { NavigateUri = new Uri(url), Foreground = Palette.Orange };
        h.Inlines.Add(new Run { Text = text });
        return h;
    }

    private FrameworkElement Labeled(string label, Control box)
    {
        // Shared styling is applied to the control itself, so it stays in place after the control
        // is detached and reused.
        box.CornerRadius = new CornerRadius(8);
        box.VerticalContentAlignment = VerticalAlignment.Center;
        return V(6, T(label, 12, FontWeights.Medium, _p.Secondary), box);
    }

    /// <summary>
    /// The color must be a SolidColorBrush, since its color is reused at 14 percent alpha for the
    /// background; another brush type fails the cast.
    /// </summary>
    private static Border Banner(string text, Brush color) => new()
    {
        Padding = new Thickness(10),
        CornerRadius = new CornerRadius(8),
        BorderThickness = new Thickness(1),
        BorderBrush = color,
        Background = new SolidColorBrush(Palette.WithAlpha(((SolidColorBrush)color).Color, 0.14)),
        Child = T(text, 12, null, null, true),
    };

    private HyperlinkButton Link(string text, Action a)
    {
        var b = new HyperlinkButton { Content = text, Padding = new Thickness(0), FontSize = 12, Foreground = Palette.Orange };
        b.Click += (_, _) => a();
        return b;
    }

    /// <summary>
    /// Uses the live password and current palette; the static overload can draw the same list for
    /// any password.
    /// </summary>
    private void FillChecks(StackPanel s) => FillChecks(s, _password.Password, _p);

    /// <summary>Lists the password rules, each marked as met or not.</summary>
    public static void FillChecks(StackPanel s, string password, Palette _p)
    {
        // Three checks from the login layer: length, letters and numbers. The list is cleared and
        // rebuilt so repeated calls never stack rows.
        var (len, letter, number) = CloudLogin.PasswordChecks(password);
        s.Children.Clear();
        foreach (var (label, ok) in new[] { ("8 ou mais", len), ("letras", letter), ("números", number) })
            s.Children.Add(H(4, I(ok ? "\uE73E" : "\uEA3A", 11, ok ? _p.Green : _p.Secondary), T(label, 11, null, ok ? _p.Green : _p.Secondary)));
    }

    private void UpdateResend()
    {
        if (_resend is null) return;
        // Rounding up keeps the counter from showing zero early: 59.2 seconds left shows as 60,
        // and it clears only once the time has passed.
        var left = (int)Math.Ceiling((_resendAt - DateTime.Now).TotalSeconds);
        _resend.Text = left > 0 ? $"Reenviar código em {left} s" : "";
        // When the countdown text sits in a row with the resend link as its second child, that
        // link is hidden until the wait is over.
        if (_resend.Parent is StackPanel { Children.Count: > 1 } row) row.Children[1].Visibility = left > 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    private void UpdateButton()
    {
        // While busy the label becomes a spinner, so the button's content is rebuilt on every
        // call.
        _main.Content = !_busy
            ? T(ButtonText, 14, FontWeights.SemiBold, Palette.White)
            : new ProgressRing { IsActive = true, Width = 18, Height = 18, Foreground = Palette.White };
        var go = CanGo && Online;
        _main.IsEnabled = go;
        // A busy button stays fully opaque so the spinner is readable even though it is disabled;
        // otherwise a disabled button is dimmed to 40 percent.
        _main.Opacity = go || _busy ? 1 : 0.4;
    }

    private static void Detach(FrameworkElement e)
    {
        // Only panel and border parents are handled; an element under any other parent is left
        // where it is.
        if (e.Parent is Panel p) p.Children.Remove(e);
        else if (e.Parent is Border b) b.Child = null;
    }

    // --- What this screen is showing --------------------------------------

    private string TitleText => _step switch
    {
        Step.SignIn => "Entrar",
        Step.CodeEmail or Step.CodeDigits => "Entrar com código",
        Step.Create => "Criar conta",
        Step.ConfirmSignUp => "Confirme seu e-mail",
        _ => "Recuperar a senha",
    };

    /// <summary>
    /// Code steps read the e-mail box at render time, so the address shown is whatever was typed
    /// before sending.
    /// </summary>
    private string Subtitle => _step switch
    {
        Step.SignIn => "Use a conta do VelroTec. Depois do primeiro login, o app funciona sem internet.",
        Step.CodeEmail => "Mandamos um código de 6 dígitos para o seu e-mail.",
        Step.CodeDigits or Step.ConfirmSignUp or Step.RecoverCode => "Digite o código de 6 dígitos que chegou em " + _email.Text.Trim() + ".",
        Step.Create => "O cadastro é por convite. Use o e-mail que recebeu o convite.",
        Step.RecoverEmail => "Informe o e-mail da conta para receber um código.",
        _ => "Escolha a senha nova.",
    };

    /// <summary>Only the recovery has numbered steps.</summary>
    private int? StepNumber => _step switch
    {
        Step.RecoverEmail => 1,
        Step.RecoverCode => 2,
        Step.RecoverPassword => 3,
        _ => null,
    };

    private string ButtonText => _step switch
    {
        Step.SignIn => "Entrar",
        Step.CodeEmail or Step.RecoverEmail => "Enviar código",
        Step.CodeDigits or Step.ConfirmSignUp or Step.RecoverCode => "Confirmar",
        Step.Create => "Criar conta",
        _ => "Salvar senha e entrar",
    };

    private bool EmailOk { get { var v = _email.Text.Trim(); return v.Contains('@') && v.Contains('.') && !v.Contains(' '); } }

    private bool PasswordOk { get { var (a, b, c) = CloudLogin.PasswordChecks(_password.Password); return a && b && c; } }

    /// <summary>
    /// The single gate for submitting: false while busy, otherwise each step's own fields must be
    /// valid; the code steps need exactly six characters.
    /// </summary>
    private bool CanGo => !_busy && _step switch
    {
        Step.SignIn => EmailOk && _password.Password.Length > 0,
        Step.CodeEmail or Step.RecoverEmail => EmailOk,
        Step.CodeDigits or Step.ConfirmSignUp or Step.RecoverCode => _code.Text.Length == 6,
        Step.Create => EmailOk && PasswordOk && _terms.IsChecked == true,
        _ => PasswordOk,
    };

    // --- Actions -----------------------------------------------------------

    private void CodeSent(Step next)
    {
        // Clearing the code before the move keeps a stale code from the previous round from
        // auto-submitting.
        _code.Text = "";
        // Starts the 60-second wait before the resend link reappears.
        _resendAt = DateTime.Now.AddSeconds(60);
        Move(next);
        // Focus comes after Move because the code box is only back in the card once RenderCard has
        // placed it.
        _code.Focus(FocusState.Programmatic);
    }

    private void Go()
    {
        // The e-mail and step are captured when the request starts, so the branch taken does not
        // change if the card moves on during the await.
        var email = _email.Text;
        var step = _step;
        Run(async () =>
        {
            switch (step)
            {
                case Step.SignIn:
                    await _login.SignIn(email, _password.Password);
                    Done?.Invoke();
                    break;

                case Step.CodeEmail:
                    await _login.RequestCode(email);
                    CodeSent(Step.CodeDigits);
                    break;

                case Step.CodeDigits:
                    await _login.Confirm(email, _code.Text, CodeKind.SignIn);
                    Done?.Invoke();
                    break;

                case Step.Create:
                    // False means a code went out and the account has to be
                    // confirmed before this e-mail can sign in.
                    if (await _login.CreateAccount(email, _password.Password))
                    {
                        // A failure to save the display name is swallowed so the account, already
                        // created, still proceeds to Done.
                        try { await _login.SaveName(_name.Text); } catch (NucleoException) { }
                        Done?.Invoke();
                    }
                    else CodeSent(Step.ConfirmSignUp);
                    break;

                case Step.ConfirmSignUp:
                    await _login.Confirm(email, _code.Text, CodeKind.SignUp);
                    // The name is saved only after confirmation; as above, a failure there does
                    // not block entry.
                    try { await _login.SaveName(_name.Text); } catch (NucleoException) { }
                    Done?.Invoke();
                    break;

                case Step.RecoverEmail:
                    await _login.RecoverPassword(email);
                    CodeSent(Step.RecoverCode);
                    break;

                case Step.RecoverCode:
                    // The code proves access to the inbox; the new password is
                    // chosen on the next step.
                    await _login.Confirm(email, _code.Text, CodeKind.Recovery);
                    // Cleared so the new-password step starts empty and its rule list begins
                    // unmet.
                    _password.Password = "";
                    Move(Step.RecoverPassword);
                    break;

                default:
                    // Reached from RecoverPassword; an exception in any branch leaves the step as
                    // it was and shows the error through Run.
                    await _login.SetPassword(_password.Password);
                    Done?.Invoke();
                    break;
            }
        });
    }

    private void ResendCode()
    {
        var email = _email.Text;
        var step = _step;
        Run(async () =>
        {
            // Each code step resends in its own way: sign-up calls CreateAccount again with the
            // same e-mail and password, recovery asks for recovery again, and sign-in asks for a
            // new code.
            if (step == Step.ConfirmSignUp) await _login.CreateAccount(email, _password.Password);
            else if (step == Step.RecoverCode) await _login.RecoverPassword(email);
            else await _login.RequestCode(email);
            _resendAt = DateTime.Now.AddSeconds(60);
            _info = "Código reenviado.";
            // A full card render shows the info line and a fresh countdown, which hides the resend
            // link again.
            RenderCard();
        });
    }

    /// <summary>
    /// Fire-and-forget from UI handlers, so every failure is caught here and turned into the card's
    /// error line rather than escaping.
    /// </summary>
    private async void Run(Func<Task> work)
    {
        // Setting busy and redrawing the button before the await shows the spinner at once and
        // closes CanGo for the whole request.
        _busy = true;
        _error = null;
        _info = null;
        UpdateButton();
        // Login errors show their own message; any other exception gets a generic prefix. The
        // finally block always clears busy, even after Done has been raised.
        try { await work(); }
        catch (NucleoException ex) { _error = ex.Message; RenderCard(); }
        catch (Exception ex) { _error = "Não deu certo: " + ex.Message; RenderCard(); }
        finally { _busy = false; UpdateButton(); }
    }
}
