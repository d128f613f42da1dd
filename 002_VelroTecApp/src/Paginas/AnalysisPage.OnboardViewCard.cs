/*
 * Shows an onboard video inside an analysis card and keeps it aligned with the chart cursor, next
 * to the chart's context menu for adding or deleting notes. Each view owns its own player and
 * visual tree, while the bound card chooses which session is shown. Refresh tracks the shown lap,
 * the time mode, the scale and the video path, pausing on changes and loading a new file without
 * waiting for it. When the video has an offset and no sync is running, the cursor's session time
 * minus that offset gives the video position, and CursorMoved seeks there while paused. The title,
 * trailing buttons and menu are rebuilt from the current lap and video each time they are
 * requested.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using VelroTec.Core.Analise;
using Windows.UI;
using VelroTec.Core.Database;
using VelroTec.App.Infra;
using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.Geometry;
using Microsoft.Graphics.Canvas.Text;
using Microsoft.Graphics.Canvas.UI.Xaml;
using System.Numerics;
using Windows.Foundation;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;

namespace VelroTec.App.Paginas; 

public sealed partial class AnalysisPage : IPage {
    /// <summary>Gráfico com uma curva por volta.</summary>
    private sealed partial class ChartView {
        /// <summary>
        /// The menu is rebuilt on every opening, so its items match what lies under the pointer at
        /// that moment; a hit on a pin offers only deletion and returns early.
        /// </summary>
        private void ContextOpening(object sender, object e) {
            var menu = (MenuFlyout)sender;
            menu.Items.Clear();
            if (PinAt(_pointer) is { } hit) {
                menu.Items.Add(Ui.Item("Excluir anotação", () => M.DeleteNote(hit.Item1, hit.Item2), true));
                return;
            }
            // Adding a note is enabled only when at least one curve has a session id.
            menu.Items.Add(Ui.Item("Adicionar anotação", Annotate,
                Curves().Any(c => M.SessionId(c.Item1) is not null)));
        }
    }

    /// <summary>
    /// Onboarding dentro de um cartão. Player próprio.
    /// O <see cref="AnalysisCard"/> guarda a sessão e o que aparece por cima.
    /// </summary>
    internal sealed partial class OnboardView : IDisposable {
        private readonly AnalysisPage _page;
        private readonly Guid _id;
        private readonly OnboardPlayer _player = new();
        /// <summary>
        /// Starts as a blank card until Bind replaces it, so Lap and Shown can be read before
        /// binding.
        /// </summary>
        private AnalysisCard _card = new();
        private AnalysisModel M => _page.M;
        private Palette P => _page._p;

        private readonly Grid _root = new() { Padding = new(8, 0, 8, 8) };
        private readonly Grid _picture = new() {
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Top,
            Background = new SolidColorBrush(Microsoft.UI.Colors.Black), CornerRadius = new(4)
        };
        private readonly MediaPlayerElement _surface = new() {
            AreTransportControlsEnabled = false, Stretch = Stretch.Uniform, IsHitTestVisible = false
        };
        private readonly CanvasControl _overlay = new() { IsHitTestVisible = false, ClearColor = Microsoft.UI.Colors.Transparent };
        private readonly ProgressRing _spinner = new() {
            Width = 18, Height = 18, IsActive = false,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
        };
        private readonly Border _outsideNote;
        private readonly ContentControl _below = new() {
            HorizontalContentAlignment = HorizontalAlignment.Stretch, Margin = new(0, 6, 0, 0)
        };
        private readonly ContentControl _emptyHost = new() {
            HorizontalContentAlignment = HorizontalAlignment.Stretch, VerticalContentAlignment = VerticalAlignment.Stretch
        };
        private readonly StackPanel _stack = new();
        private readonly Slider _slider = new() {
            Minimum = 0, Maximum = 1, StepFrequency = 0.001, IsThumbToolTipEnabled = false
        };
        private readonly TextBlock _clock = Ui.T("00:00,00", 12, default, null);
        private readonly TextBlock _lapClock = Ui.T("", 12, default, null);
        private readonly FontIcon _syncPlayIcon = Ui.I("\uE768", 12, null);
        private readonly FontIcon _playIcon = Ui.I("\uE768", 12, null);
        private Button? _playButton;
        private Border? _frame;
        /// <summary>
        /// While true, Free holds and Target is null, so the video stops following the chart
        /// cursor.
        /// </summary>
        private bool _syncing;
        private LapKey? _syncLap;
        private string? _error;
        /// <summary>
        /// Path of the last requested load; Refresh starts a load only when this changes, and
        /// LoadAndSeek uses it to skip the seek of a superseded load.
        /// </summary>
        private string? _loaded;
        /// <summary>
        /// Last lap and time mode seen by Refresh, kept so that a change of either pauses the
        /// player.
        /// </summary>
        private LapKey? _lastLap;
        private bool? _lastByTime;
        /// <summary>
        /// Key of the session whose scale is cached in _scale.
        /// </summary>
        private string? _scaleFor;
        private OnboardScale _scale = new();
        /// <summary>
        /// When true, the slider's ValueChanged handler ignores the change, so a value set from
        /// code is not taken as a user seek.
        /// </summary>
        private bool _settingSlider;

        public OnboardView(AnalysisPage page, Guid id) {
            _page = page;
            _id = id;
            _surface.SetMediaPlayer(_player.Player);
            // Mute state comes from settings and defaults to off.
            _player.Player.IsMuted = Ajustes.Flag(MutedKey, false);
            var outside = Ui.T("Este trecho não está no vídeo", 12, FontWeights.Medium, Palette.White);
            _outsideNote = new() {
                Child = outside, Padding = new(10, 6, 10, 6), CornerRadius = new(14),
                Background = new SolidColorBrush(Color.FromArgb(0xB2, 0, 0, 0)),
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                Visibility = Visibility.Collapsed, IsHitTestVisible = false
            };
            // Child order sets drawing order: video first, then overlay, spinner and the outside
            // note on top.
            _picture.Children.Add(_surface);
            _picture.Children.Add(_overlay);
            _picture.Children.Add(_spinner);
            _picture.Children.Add(_outsideNote);
            _overlay.Draw += (_, a) => DrawOverlay(a.DrawingSession);
            _stack.Children.Add(_picture);
            _stack.Children.Add(_below);
            _root.Children.Add(_stack);
            // The empty host shares the root cell with the stack and is laid over it.
            _root.Children.Add(_emptyHost);

            // Toda vez que o tamanho mudar, cabe de novo.
            _root.SizeChanged += (_, _) => Fit();
            _below.SizeChanged += (_, _) => Fit();
            _player.Changed += () => Update();
            // A user slider move pauses playback, seeks to the new value and refreshes the clocks.
            _slider.ValueChanged += (_, e) => {
                if (_settingSlider) return;
                _player.Pause();
                _player.Seek(e.NewValue);
                ShowClocks();
            };
            _root.AllowDrop = true;
            _root.Background = Palette.Clear;
            _root.DragOver += (_, e) => {
                // Only drags that carry storage items are accepted, as a link.
                if (!e.DataView.Contains(StandardDataFormats.StorageItems)) return;
                e.AcceptedOperation = DataPackageOperation.Link;
                e.DragUIOverride.Caption = "Usar este vídeo";
                // The frame turns orange during a drag; DragLeave and Drop restore the line color.
                if (_frame is not null) _frame.BorderBrush = Palette.Orange;
            };
            _root.DragLeave += (_, _) => { if (_frame is not null) _frame.BorderBrush = P.Line; };
            _root.Drop += async (_, e) => {
                if (_frame is not null) _frame.BorderBrush = P.Line;
                var items = await e.DataView.GetStorageItemsAsync();
                // Only the first file is used, and only when a lap is shown and the path passes
                // IsVideo; folders and other items are ignored.
                if (items.OfType<global::Windows.Storage.StorageFile>().FirstOrDefault()?.Path is { } path
                    && Lap is { } lap && OnboardPlayer.IsVideo(path))
                    await Add(path);
            };
            // Hovering marks this card as the model's SpaceCard.
            _root.PointerEntered += (_, _) => M.SpaceCard = _id;
        }

        public FrameworkElement Root => _root;
        public bool HasVideo => Video is not null;

        /// <summary>
        /// A volta que manda: a da sessão escolhida no cartão, se ainda existir, ou a
        /// que o modelo indicar sem sessão.
        /// </summary>
        private LapKey? Lap => M.OnboardLap(_card.Session < M.Sessions.Count ? _card.Session : null);
        private SessionVideo? Video => Lap?.S is { } s ? M.Video(s) : null;

        /// <summary>Vídeo solto do gráfico: sincronizando ou sem deslocamento definido.</summary>
        private bool Free => _syncing || Video?.Offset is null;

        private HashSet<OnboardStat> Shown => OnboardStats.Shown(_card.Stats);
        /// <summary>
        /// Null when Free, with no lap, no offset or no lap span. Example: lap starting at 120 s
        /// with offset 30 s and no cursor gives 90 s; a cursor at session time 125 s gives 95 s.
        /// </summary>
        private double? Target => Free || Lap is not { } k || Video?.Offset is not { } d || M.LapSpan(k) is not (var start, _) ? null
            : ((M.Cursor is { } cursor ? M.SessionTime(k, cursor, _page.ByTime) : null) ?? start) - d;

        /// <summary>O cursor do gráfico está fora do vídeo.</summary>
        private bool Outside => _player.Duration > 0 && Target is { } time && (time < -0.05 || time > _player.Duration + 0.05);

        /// <summary>Liga o cartão e a moldura e atualiza.</summary>
        public void Bind(AnalysisCard card, Border frame) {
            _card = card;
            _frame = frame;
            // Takes the SpaceCard role only if no card holds it yet.
            M.SpaceCard ??= _id;
            // A XAML element can have only one parent, so the root leaves its previous host before
            // it can be placed again.
            Detach();
            Refresh();
        }

        /// <summary>Tira o vídeo do pai atual.</summary>
        private void Detach() {
            // Only these three parent kinds are handled; any other parent keeps the root.
            switch (_root.Parent as DependencyObject) {
                case Panel p: p.Children.Remove(_root); break;
                case Border b: b.Child = null; break;
                case ContentControl c: c.Content = null; break;
            }
        }

        public void Refresh() {
            // The pattern always matches; it captures Lap once for the whole method, and a new lap
            // pauses and clears the sync lap.
            if (Lap is var lap && lap != _lastLap) {
                _player.Pause();
                _syncLap = null;
                _lastLap = lap;
            }
            // Skipped on the first call, because _lastByTime starts null.
            if (_lastByTime is { } was && was != _page.ByTime) _player.Pause();
            _lastByTime = _page.ByTime;
            // Falls back to "#" plus the session index, such as "#2", when the session has no id;
            // with no lap the key is null and the old scale is kept.
            var scaleKey = lap is { } key ? M.SessionId(key) ?? $"#{key.S}" : null;
            if (scaleKey != _scaleFor) {
                _scaleFor = scaleKey;
                if (lap is { } shownLap) _scale = M.OnboardScaleOf(shownLap.S);
            }
            if (Video?.Path is var path && path != _loaded) {
                _loaded = path;
                // The load is not awaited; LoadAndSeek finishes the work when it completes.
                _ = LoadAndSeek(path);
            }
            Update();
        }

        private async Task LoadAndSeek(string? path) {
            await _player.Load(path);
            // If another path was requested in the meantime, this seek is skipped.
            if (path == _loaded && Target is { } time) _player.Seek(time);
            Update();
        }

        /// <summary>O cursor do gráfico andou. Reposiciona o vídeo.</summary>
        public void CursorMoved() {
            // Seeks only while paused and only to a time inside the video, so playback is not
            // interrupted and out-of-range times are never sent.
            if (!_player.IsPlaying && Target is { } time && !Outside) _player.Seek(time);
            ShowOutside();
            ShowClocks();
            _overlay.Invalidate();
        }

        public void PauseIfPlaying() { if (_player.IsPlaying) _player.Pause(); }

        // Topo do cartão

        public FrameworkElement Title() {
            var row = Ui.H(8, Ui.T("Onboard", 13, FontWeights.SemiBold, null));
            // The lap label appears only when there is a video or more than one session.
            if (Lap is { } key && (Video is not null || M.Sessions.Count > 1)) {
                var label = Ui.T(M.Label(key), 11, default, _page.Brush(M.ColorHex(key)));
                label.VerticalAlignment = VerticalAlignment.Center;
                row.Children.Add(label);
            }
            return row;
        }

        public FrameworkElement Trailing() {
            var row = Ui.H(2);
            if (Video is not null) {
                // The click does nothing; the button only opens its flyout.
                var stats = Small(Ui.I("\uEC4A", 13, P.Text), () => { }, "Escolher os medidores por cima do vídeo");
                stats.Flyout = StatsFlyout();
                row.Children.Add(stats);
                var muted = _player.Player.IsMuted;
                row.Children.Add(Small(Ui.I(muted ? "\uE74F" : "\uE767", 12, P.Text),
                    () => {
                        // The new mute state is saved and applied to every onboard view on the
                        // page, then the page is redrawn.
                        var m = !_player.Player.IsMuted;
                        _player.Player.IsMuted = m;
                        Ajustes.Set(MutedKey, m);
                        foreach (var o in _page._onboards.Values) o._player.Player.IsMuted = m;
                        _page.Redraw();
                    }, muted ? "Ligar o som" : "Desligar o som"));
            }
            var more = Small(Ui.I("\uE712", 13, P.Text), () => { }, "Vídeo");
            more.Flyout = Menu();
            row.Children.Add(more);
            return row;
        }

        /// <summary>
        /// Wraps the icon in a 24 by 24 box so every small button has the same size.
        /// </summary>
        private Button Small(UIElement icon, System.Action click, string tip) => Ui.Plain(
            new Border { Width = 24, Height = 24, Child = icon }, click, tip);

        /// <summary>Menu de um cartão do onboarding. Radio de sessão no topo, para dar pra
        /// escolher o que aparece neste cartão.</summary>
        private MenuFlyout Menu() {
            var menu = new MenuFlyout();
            if (M.Sessions.Count > 1) {
                // With no lap, the first session is checked.
                var current = Lap?.S ?? 0;
                for (var i = 0; i < M.Sessions.Count; i++) {
                    var session = i;
                    // The group name includes the card id, so radio groups of different cards stay
                    // independent.
                    var item = new RadioMenuFlyoutItem { Text = M.Title(i), GroupName = "sessaoOnboard" + _id,
                        IsChecked = i == current };
                    // The chosen session is stored in the layout for this card, and any sync in
                    // progress ends.
                    item.Click += (_, _) => { _page._layout.SetSession(_id, session); _syncing = false; _page.LayoutChanged(); };
                    menu.Items.Add(item);
                }
                menu.Items.Add(new MenuFlyoutSeparator());
            }
            // Without a video, the menu offers only adding one.
            if (Video is not { } playing) {
                menu.Items.Add(Ui.Item("Adicionar vídeo…", () => Ui.Forget(PickVideo())));
                return menu;
            }
            menu.Items.Add(Ui.Item("Sincronizar…", () => {
                _player.Pause();
                // Enters sync mode: Free becomes true, so the video plays loose from the chart.
                _syncing = true;
                Update();
            }));
            menu.Items.Add(Ui.Item("Mostrar no Explorador de Arquivos", () => ShowInExplorer(playing.Path)));
            menu.Items.Add(Ui.Item("Trocar vídeo…", () => Ui.Forget(PickVideo())));
            menu.Items.Add(Ui.Item("Tirar o vídeo desta sessão", () => {
                if (Lap is not { } k) return;
                // Clears the video of the shown lap's session.
                M.SetVideo(k.S, null);
                _syncing = false;
                _page.Redraw();
            }));
            return menu;
        }

        private static void ShowInExplorer(string path) {
            try {
                // The /select argument opens Explorer with the file highlighted; the quotes keep
                // paths with spaces whole, and a failure to start is ignored.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", $"/select,\"{path}\"")
                    { UseShellExecute = true });
            } catch { }
        }
    }
}
