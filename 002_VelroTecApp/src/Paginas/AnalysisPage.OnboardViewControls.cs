/*
 * Builds and refreshes the parts of an onboard video card below and around the picture: the
 * empty-state message, the lap-sync panel, the playback controls and the gauge menu. Update is the
 * central refresh; it picks an empty message from Video and _player.Status, swaps the panel under
 * the picture by comparing its Tag, and then refreshes play state, clocks and picture size.
 * Syncing stores a per-session offset equal to the lap start minus the current video time, so
 * session time is always video time plus offset. ShowClocks, Nudge and TogglePlay all rely on that
 * relation, and playing a synced lap drives the shared cursor M.Cursor on each tick.
 */
using System.IO;
using VelroTec.App.Infra;
using VelroTec.Core.Analise;
using VelroTec.Core.Database;
using VelroTec.Core.Telemetria;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using Windows.Foundation;
using Windows.Storage;
using Windows.UI;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace VelroTec.App.Paginas;

public sealed partial class AnalysisPage : IPage
{
    /// <summary>O vídeo do onboard, embutido: a imagem da câmera com o kart por cima, numa linha do tempo por quadro.</summary>
    internal sealed partial class OnboardView : IDisposable
    {
        /// <summary>
        /// Gives one checkbox per stat in OnboardStats.All, checked when the stat is in Shown; each
        /// click saves the new list to the page layout and the card, then repaints the overlay.
        /// </summary>
        private Flyout StatsFlyout()
        {
            StackPanel Body = Ui.V(6, Ui.T("Medidores", 13, FontWeights.SemiBold));
            // True only when a lap is set and its session has no RPM channel; with no lap the RPM
            // box stays enabled.
            bool NoRpm = Lap is { } Key && M.RpmChannel(Key.S) is null;
            foreach (OnboardStat Stat in OnboardStats.All)
            {
                CheckBox Box = new()
                {
                    Content = OnboardStats.Title(Stat),
                    IsChecked = Shown.Contains(Stat),
                    MinWidth = 0,
                    FontSize = 12,
                };
                if (Stat == OnboardStat.Rpm && NoRpm)
                {
                    Box.IsEnabled = false;
                    Ui.Tip(Box, "Esta sessão não tem RPM");
                }
                Box.Click += (_, _) =>
                {
                    // The new list comes from _card.Stats, is stored in the layout first, and is
                    // then copied onto the card so both hold the same list before the overlay
                    // repaints.
                    List<string> Stats = OnboardStats.Toggled(_card.Stats, Stat, Box.IsChecked == true);
                    _page._layout.SetStats(_id, Stats);
                    _card.Stats = Stats;
                    _overlay.Invalidate();
                };
                Body.Children.Add(Box);
            }
            Body.Padding = new Thickness(4);
            return new Flyout { Content = Body, Placement = FlyoutPlacementMode.Bottom };
        }

        /// <summary>O que está na tela depende de se há vídeo, se o arquivo pode ser tocado e se o vídeo já está preso a uma
        /// volta ou ainda livre.</summary>
        private void Update()
        {
            SessionVideo? V = Video;
            _spinner.IsActive = _player.Status == OnboardPlayer.State.Loading;
            // With no video, an error left by a failed Add replaces the drag-and-drop hint.
            if (V is null) { ShowEmpty("\uE714", _error ?? "Arraste o vídeo do onboard para cá.", "Adicionar vídeo…"); return; }
            switch (_player.Status)
            {
                case OnboardPlayer.State.Missing: ShowEmpty("\uE9CE", "O vídeo não está mais em:\n" + V.Path, "Localizar…"); return;
                case OnboardPlayer.State.Unplayable: ShowEmpty("\uE7BA", "O Windows não conseguiu abrir este vídeo.", "Escolher outro…"); return;
            }
            _emptyHost.Content = null;
            _stack.Visibility = Visibility.Visible;
            bool Free = this.Free;
            // The panel is rebuilt only when its Tag differs from the expected one, so a matching
            // panel and its combo selection survive a refresh. With no sync lap and no offset, the
            // free tag is just "sync".
            if (_below.Content is not FrameworkElement Current || Current.Tag as string != (Free ? "sync" + _syncLap + Video?.Offset : "controls"))
            {
                _below.Content = Free ? SyncPanel() : Controls();
            }
            UpdatePlayState();
            ShowOutside();
            ShowClocks();
            // Runs after the panel below is chosen, because Fit measures that panel.
            Fit();
            _overlay.Invalidate();
        }

        private void ShowEmpty(string glyph, string text, string button)
        {
            _stack.Visibility = Visibility.Collapsed;
            TextBlock Message = Ui.T(text, 12, null, P.Secondary, true);
            Message.TextAlignment = TextAlignment.Center;
            Message.HorizontalAlignment = HorizontalAlignment.Center;
            Button Go = new() { Content = button, HorizontalAlignment = HorizontalAlignment.Center };
            Go.Click += (_, _) => Ui.Forget(PickVideo());
            FontIcon Icon = Ui.I(glyph, 30, P.GrayBrush);
            Icon.HorizontalAlignment = HorizontalAlignment.Center;
            StackPanel Panel = Ui.V(10, Icon, Message, Go);
            Panel.HorizontalAlignment = HorizontalAlignment.Center;
            Panel.VerticalAlignment = VerticalAlignment.Center;
            Panel.Padding = new Thickness(12);
            _emptyHost.Content = Panel;
        }

        /// <summary>O vídeo ocupa a largura do cartão e, se a altura não couber acima dos comandos, encolhe mantendo a
        /// proporção.</summary>
        /// <remarks>O cartão tem margem de 8 de cada lado: sem subtrair, o quadro nasce largo demais e a borda direita some.</remarks>
        private void Fit()
        {
            // Example: a 416×300 root with a 60-high panel below gives W=400 and MaxH=226; at 16:9
            // the height is 225, so the picture is 400×225. With a 250-high root, MaxH=176, so the
            // picture becomes 176 high and floor(312.9)=312 wide.
            double W = _root.ActualWidth - 16, H = _root.ActualHeight - 8;
            if (W <= 0 || H <= 0) return;
            // Measuring with unbounded height yields the panel's natural height at this width.
            _below.Measure(new Size(W, double.PositiveInfinity));
            // MaxH never drops below 40, and Aspect is at least 0.2, so a zero aspect cannot
            // divide by zero.
            double MaxH = Math.Max(40, H - _below.DesiredSize.Height - 6), Aspect = Math.Max(0.2, _player.Aspect);
            double Width = W, Height = W / Aspect;
            if (Height > MaxH) { Height = MaxH; Width = MaxH * Aspect; }
            _picture.Width = Math.Floor(Width);
            _picture.Height = Math.Floor(Height);
        }

        private void ShowOutside() => _outsideNote.Visibility = Outside ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>O ícone e a dica do botão de tocar, e qual cartão está tocando.</summary>
        private void UpdatePlayState()
        {
            // One glyph while playing and another while paused; both the controls and the sync
            // panel show it.
            string Glyph = _player.IsPlaying ? "\uE769" : "\uE768";
            _playIcon.Glyph = Glyph;
            _syncPlayIcon.Glyph = Glyph;
            // _playButton exists only after Controls has built it.
            if (_playButton is not null)
            {
                _playButton.IsEnabled = !Outside;
                Ui.Tip(_playButton, _player.IsPlaying ? "Pausar (o cursor volta a seguir o mouse)"
                    : "Tocar a volta: o cursor anda nos gráficos e no mapa");
            }
            // A synced card that is playing claims M.PlayingCard. Otherwise it clears the claim
            // only if it holds it, so another card's claim is left alone.
            if (_player.IsPlaying && !Free) { M.PlayingCard = _id; _page.OnboardStarted(_id); }
            else if (M.PlayingCard == _id) M.PlayingCard = null;
        }

        private void ShowClocks()
        {
            // The flag is raised only while this code moves the slider, so code that checks it can
            // tell these updates from the user's.
            _settingSlider = true;
            // A zero duration still gives a range of 1, and Value is clamped so it never exceeds
            // Maximum.
            _slider.Maximum = Math.Max(1, _player.Duration);
            _slider.Value = Math.Min(_slider.Maximum, _player.Current);
            _settingSlider = false;
            _clock.Text = OnboardStats.Clock(_player.Current);
            if (Lap is { } Key && M.LapSpan(Key) is var (Start, End) && Video?.Offset is { } Offset)
            {
                // While playing the video time is used, otherwise Target or 0. Example: lap
                // 100–160, offset 87.5, T=20 gives 107.5−100 = 7.5 s. T=80 gives 67.5, which is
                // clamped to the lap's 60 s.
                double T = _player.IsPlaying ? _player.Current : Target ?? 0;
                _lapClock.Text = Fmt.Lap(Math.Min(Math.Max(0, T + Offset - Start), End - Start));
            }
            else
            {
                _lapClock.Text = "";
            }
            if (_playButton is not null)
            {
                _playButton.IsEnabled = !Outside;
            }
        }

        /// <summary>Um ícone de 12 num botão sem moldura; com repetição, segurar o botão repete o comando.</summary>
        private ButtonBase Icon12(FontIcon Icon, System.Action Click, string Tip, bool Repeat = false)
        {
            // The icon may already sit in an old button, and a XAML element can have only one
            // parent. The background lets the whole 22×22 square take clicks, not just the glyph.
            Border Content = new() { Width = 22, Height = 22, Child = Detach(Icon), Background = Palette.Clear };
            ButtonBase Host;
            // Held down, the repeat button fires after 350 ms and then every 70 ms.
            if (Repeat) Host = new RepeatButton { Content = Content, Delay = 350, Interval = 70, Padding = new Thickness(0), Background = Palette.Clear, BorderThickness = new Thickness(0) };
            else Host = new Button { Content = Content, Padding = new Thickness(0), Background = Palette.Clear, BorderThickness = new Thickness(0) };
            Host.Click += (_, _) => Click();
            Ui.Tip(Host, Tip);
            return Host;
        }

        /// <summary>O painel de sincronia: o vídeo livre, os comandos quadro a quadro e a volta que começa no quadro atual.</summary>
        private FrameworkElement SyncPanel()
        {
            Panel Panel = Ui.V(8);
            // Must match the tag Update expects for a free video, or every refresh rebuilds the
            // panel.
            Panel.Tag = "sync" + _syncLap + Video?.Offset;
            // The slider and clock are single shared instances, moved between panels on each
            // rebuild.
            Panel.Children.Add(Detach(_slider));
            Grid Row = new();
            Ui.Col(Row, Ui.Auto, Ui.Auto, Ui.Star(1), Ui.Auto, Ui.Auto);
            Ui.Add(Row, Ui.At(Icon12(_syncPlayIcon, TogglePlay, "Tocar / pausar"), 0, 0));
            _clock.VerticalAlignment = VerticalAlignment.Center;
            _clock.Margin = new Thickness(4, 0, 0, 0);
            Detach(_clock);
            Ui.Add(Row, Ui.At(_clock, 0, 1));
            Ui.Add(Row, Ui.At(Icon12(Ui.I("\uE892", 12, P.Text), () => { _player.Step(-1); ShowClocks(); }, "Quadro anterior (segure para continuar)", true), 0, 3));
            Ui.Add(Row, Ui.At(Icon12(Ui.I("\uE893", 12, P.Text), () => { _player.Step(1); ShowClocks(); }, "Próximo quadro (segure para continuar)", true), 0, 4));
            Panel.Children.Add(Row);
            Panel.Children.Add(Ui.T("Pare no quadro em que o kart cruza a linha de chegada e escolha a volta que começa ali.", 11, null, P.Secondary, true));
            // Uses the lap being synced, or the current lap if there is none. The whole chooser is
            // skipped when the session index is out of range.
            if ((_syncLap ?? Lap) is { } K && K.S < M.Sessions.Count)
            {
                List<XrkLap> Laps = M.Sessions[K.S].Data.Laps.ToList();
                ComboBox Combo = new() { MinWidth = 160, FontSize = 12 };
                foreach (XrkLap L in Laps) Combo.Items.Add($"Volta {L.Number} · {Fmt.Lap(L.Duration)}");
                // A lap number that is not found gives −1, so the first lap is preselected.
                Combo.SelectedIndex = Math.Max(0, Laps.FindIndex(L => L.Number == K.N));
                Combo.SelectionChanged += (_, _) =>
                {
                    // Choosing a lap only records it; nothing is synced until the button is
                    // clicked.
                    if (Combo.SelectedIndex >= 0 && Combo.SelectedIndex < Laps.Count)
                        _syncLap = new LapKey(K.S, Laps[Combo.SelectedIndex].Number);
                };
                Button SyncButton = new() { Content = "Começa aqui", Style = (Style)Application.Current.Resources["AccentButtonStyle"], FontSize = 12 };
                // If the selection was never changed, the preselected lap K is synced.
                SyncButton.Click += (_, _) => Sync(_syncLap ?? K);
                StackPanel Controls = Ui.H(8, Combo, SyncButton);
                // Cancel appears only when an offset already exists. Clearing _syncing returns to
                // the controls view, assuming Free then reports false.
                if (Video?.Offset is not null)
                {
                    Button CancelButton = new() { Content = "Cancelar", FontSize = 12 };
                    CancelButton.Click += (_, _) => { _syncing = false; Update(); };
                    Controls.Children.Add(CancelButton);
                }
                Panel.Children.Add(Controls);
            }
            return Panel;
        }

        /// <summary>
        /// Removes the element from a Panel or Border parent. Any other parent is left in place.
        /// </summary>
        private static T Detach<T>(T E) where T : FrameworkElement
        {
            if (E.Parent is Panel Panel) Panel.Children.Remove(E);
            else if (E.Parent is Border Border) Border.Child = null;
            return E;
        }

        /// <summary>A volta escolhida passa a começar no quadro atual do vídeo.</summary>
        private void Sync(LapKey Lap)
        {
            SessionVideo? V = Video;
            // Example: a lap starting at session time 100 with the video at 12.5 s stores offset
            // 87.5, so video 12.5 + 87.5 = 100.
            if (V is null || M.LapSpan(Lap) is not var (Start, _)) return;
            // Pausing first stops Current from moving between the read and the store.
            _player.Pause();
            M.SetVideo(Lap.S, V with { Offset = Start - _player.Current });
            _syncing = false;
            _page.Redraw();
        }

        /// <summary>Os comandos com o vídeo sincronizado: tocar a volta e ajustar a sincronia quadro a quadro.</summary>
        private FrameworkElement Controls()
        {
            Grid Grid = new() { Tag = "controls" };
            Ui.Col(Grid, Ui.Auto, Ui.Auto, Ui.Star(1), Ui.Auto, Ui.Auto, Ui.Auto);
            // The cast holds because Icon12 without repeat always creates a Button.
            _playButton = (Button)Icon12(_playIcon, TogglePlay, "Tocar a volta: o cursor anda nos gráficos e no mapa");
            Ui.Add(Grid, Ui.At(_playButton, 0, 0));
            _lapClock.VerticalAlignment = VerticalAlignment.Center;
            _lapClock.Margin = new Thickness(4, 0, 0, 0);
            Detach(_lapClock);
            Ui.Add(Grid, Ui.At(_lapClock, 0, 1));
            TextBlock SyncLabel = Ui.T("Ajuste", 11, null, P.Secondary);
            SyncLabel.VerticalAlignment = VerticalAlignment.Center;
            SyncLabel.Margin = new Thickness(0, 0, 4, 0);
            Ui.Add(Grid, Ui.At(SyncLabel, 0, 3));
            // A nudge is one frame long, for example 1/30 s at 30 fps.
            Ui.Add(Grid, Ui.At(Icon12(Ui.I("\uE892", 12, P.Text), () => Nudge(-1.0 / _player.Fps), "Mostrar o quadro anterior neste ponto (segure para continuar)", true), 0, 4));
            Ui.Add(Grid, Ui.At(Icon12(Ui.I("\uE893", 12, P.Text), () => Nudge(1.0 / _player.Fps), "Mostrar o próximo quadro neste ponto (segure para continuar)", true), 0, 5));
            return Grid;
        }

        /// <summary>Um quadro desloca o onboard sobre o gráfico, e o cursor precisa ir junto.</summary>
        private void Nudge(double Dt)
        {
            if (Lap is not { } Key) return;
            SessionVideo? V = Video;
            if (V?.Offset is not { } Offset) return;
            // A smaller offset maps each session moment to a later video time. With offset 87.5
            // and Dt=1/30, session 100 now shows video 12.533, one frame later. CursorMoved then
            // re-places the picture.
            M.SetVideo(Key.S, V with { Offset = Offset - Dt });
            CursorMoved();
        }

        public void TogglePlay()
        {
            // Any playing card pauses here, whether free or synced.
            if (_player.IsPlaying) { _player.Pause(); return; }
            if (Free)
            {
                // Free playback only runs the file and refreshes the clocks; the cursor is not
                // moved.
                _player.OnTick = _ => ShowClocks();
                _player.Play();
                return;
            }
            // Lap playback needs a lap, a synced offset and a cursor inside the video.
            if (Outside || Lap is not { } Key || Video?.Offset is not { } Offset) return;
            if (M.LapSpan(Key) is not var (Start, End)) return;
            // Playback starts at Target, or at the lap start in video time. Example: Start 100 and
            // offset 87.5 give 12.5. A start within 0.1 s of the lap end restarts the lap instead.
            double To = Target ?? Start - Offset;
            // Read once here; every tick of this run uses the same value.
            bool time = _page.ByTime;
            _player.Seek(To + Offset >= End - 0.1 ? Start - Offset : To);
            _player.OnTick = Now =>
            {
                double T = Now + Offset;
                // The cursor is clamped to the lap end, and playback pauses once session time
                // reaches it.
                M.Cursor = M.CursorAt(Key, Math.Min(T, End), time);
                _page.CursorMoved();
                if (T >= End) _player.Pause();
            };
            _player.Play();
        }

        private async Task Add(string Path)
        {
            // A video belongs to the session of the current lap, so nothing happens without a lap.
            if (Lap is not { S: var S }) return;
            if (await OnboardPlayer.Info(Path) is null)
            {
                // Update shows this message because the card still has no video.
                _error = "O Windows não conseguiu abrir " + System.IO.Path.GetFileName(Path) + " como vídeo.";
                Update();
                return;
            }
            _error = null;
            SessionVideo? Old = M.Video(S);
            // The offset is kept when the file name matches, ignoring case, even from another
            // folder. A file moved elsewhere keeps its sync, while a different file starts
            // unsynced.
            bool Keep = Old is not null
                && string.Equals(System.IO.Path.GetFileName(Old.Path), System.IO.Path.GetFileName(Path), StringComparison.OrdinalIgnoreCase);
            M.SetVideo(S, new SessionVideo(Path, Keep ? Old!.Offset : null));
            _syncing = false;
            _page.Redraw();
        }

        public void Dispose()
        {
            // The tick handler is cleared before the player is disposed, so no late tick reaches
            // this card. The surface and overlay are then released.
            _player.OnTick = null;
            _player.Dispose();
            _surface.SetMediaPlayer(null);
            _overlay.RemoveFromVisualTree();
            Detach();
        }
    }
}
