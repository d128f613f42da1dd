using Microsoft.UI.Dispatching;
using VelroTec.Core;
using Windows.Media.Core;
using Windows.Media.Playback;
using Windows.Storage;
using Windows.Storage.FileProperties;

namespace VelroTec.App.Infra;

/// <summary>Frame-stepping on-board preview.
/// One MediaPlayer opens the video paused. Frame steps and seeks then
/// follow a single-latest ("latest wins") rule: at most one seek is in
/// flight, and only the newest requested position is kept.</summary>
internal sealed class OnboardPlayer : IDisposable
{
    public enum State { Empty, Loading, Ready, Missing, Unplayable }

    public MediaPlayer Player { get; } = new()
    {
        AutoPlay = false,
        IsLoopingEnabled = false,
        AudioCategory = MediaPlayerAudioCategory.Media
    };

    public State Status { get; private set; }

    public double Duration { get; private set; }
    public double Current { get; private set; }
    public bool IsPlaying { get; private set; }

    /// <summary>Estimated video frames per second.</summary>
    public double Fps { get; private set; } = 30;

    /// <summary>Always display aspect (rotation applied), 16:9 default.</summary>
    public double Aspect { get; private set; } = 16.0 / 9.0;

    public event Action? Changed;
    public Action<double>? OnTick;

    private readonly DispatcherQueue _q = DispatcherQueue.GetForCurrentThread();
    private readonly DispatcherQueueTimer _timer;
    private readonly DispatcherQueueTimer _seekGuard;
    private double? _wanted;
    private double? _inFlight;
    private bool _seeking;
    private int _loadId;

    public OnboardPlayer()
    {
        // No system media-transport UI in a desktop app.
        Player.CommandManager.IsEnabled = false;
        _timer = _q.CreateTimer();
        _timer.Interval = TimeSpan.FromMilliseconds(33);
        _timer.Tick += (_, _) => Tick();
        _seekGuard = _q.CreateTimer();
        _seekGuard.Interval = TimeSpan.FromMilliseconds(400);
        _seekGuard.IsRepeating = false;
        // A frame decode that never delivers SeekCompleted would otherwise
        // strand _seeking true and freeze the live position updates; treat
        // the guard expiring as a completed seek (the frame lands anyway).
        _seekGuard.Tick += (_, _) => SeekDone(_loadId);
        Player.PlaybackSession.SeekCompleted += (_, _) =>
        {
            // The load id is captured on the player's thread before marshalling, so a completion
            // from a closed clip is ignored in SeekDone.
            var id = _loadId;
            _q.TryEnqueue(() => SeekDone(id));
        };
        Player.MediaEnded += (_, _) => _q.TryEnqueue(() =>
        {
            // Ignores the end event when already paused, so a late MediaEnded cannot move the
            // marker after a user seek.
            if (!IsPlaying) return;
            IsPlaying = false;
            _timer.Stop();
            Current = Duration;
            Changed?.Invoke();
        });
        Player.MediaFailed += (_, _) =>
        {
            var id = _loadId;
            _q.TryEnqueue(() =>
            {
                if (id != _loadId) return;
                Status = State.Unplayable;
                IsPlaying = false;
                Changed?.Invoke();
            });
        };
    }

    public async Task Load(string? path)
    {
        // Close bumps _loadId first, so callbacks and awaits from the previous clip see a stale id
        // and drop out.
        Close();
        if (path == null) { Changed?.Invoke(); return; }
        if (!File.Exists(path))
        {
            Status = State.Missing;
            Changed?.Invoke();
            return;
        }
        Status = State.Loading;
        Changed?.Invoke();
        var id = _loadId;
        var info = await Info(path);
        // Load is async, so another Load or Close can bump _loadId while a probe is awaited; a
        // changed id means this call is stale and must not touch state.
        if (id != _loadId) return;
        if (info is not var (dur, fps, aspect))
        {
            Status = State.Unplayable;
            Changed?.Invoke();
            return;
        }
        Duration = dur;
        Fps = fps;
        Aspect = aspect;
        try
        {
            var opened = new TaskCompletionSource<bool>(
                TaskCreationOptions.RunContinuationsAsynchronously);
            var file = await StorageFile.GetFileFromPathAsync(path);
            if (id != _loadId) return;
            void onOpen(MediaPlayer _, object __) => opened.TrySetResult(true);
            void onFail(MediaPlayer _, MediaPlayerFailedEventArgs __) =>
                opened.TrySetResult(false);
            Player.MediaOpened += onOpen;
            Player.MediaFailed += onFail;
            Player.Source = MediaSource.CreateFromStorageFile(file);
            // Waits at most 15 seconds for MediaOpened or MediaFailed; a timeout counts as a
            // refusal, like a MediaFailed result of false.
            var done = await Task.WhenAny(opened.Task, Task.Delay(15000));
            // Both handlers are removed on every path after the wait, so later clips never
            // complete this TaskCompletionSource.
            Player.MediaOpened -= onOpen;
            Player.MediaFailed -= onFail;
            if (id != _loadId) return;
            if (!(done == opened.Task && opened.Task.Result))
            {
                // A decode refusal or a decoder that never reports open
                // soft-hides the preview.
                Status = State.Unplayable;
                Changed?.Invoke();
                return;
            }
            var nd = Player.PlaybackSession.NaturalDuration.TotalSeconds;
            // The opened session's duration replaces the probed one only when it is positive; zero
            // keeps the probe value.
            if (nd > 0) Duration = nd;
        }
        catch
        {
            if (id == _loadId)
            {
                Status = State.Unplayable;
                Changed?.Invoke();
            }
            return;
        }
        Status = State.Ready;
        Changed?.Invoke();
        // A seek requested while loading is kept in _wanted and issued now; otherwise the player
        // settles on frame 0 so a paused frame shows.
        if (_wanted is not null) Pump(); else Seek(0);
    }

    /// <summary>As extensões dos vídeos que o leitor abre (as do Media Foundation do Windows).</summary>
    public static readonly string[] VideoTypes = [".mp4", ".mov", ".m4v", ".avi", ".wmv", ".mkv"];
    public static bool IsVideo(string path) => VideoTypes.Contains(System.IO.Path.GetExtension(path).ToLowerInvariant());

    /// <summary>(duration seconds, estimated fps, display aspect) when the
    /// file opens and probes like a playable video, else null. The frame
    /// rate comes from the container property System.Video.FrameRate
    /// (1/1000 ths) and falls back to 30 when it is missing or implausibly
    /// low; rotated media swaps the encoded dimensions so the on-board
    /// panel renders upright.</summary>
    public static async Task<(double Duration, double Fps, double Aspect)?> Info(string path)
    {
        try
        {
            var file = await StorageFile.GetFileFromPathAsync(path);
            var video = await file.Properties.GetVideoPropertiesAsync();
            // Also rejects a NaN duration, since the negated comparison is true for NaN.
            if (!(video.Duration.TotalSeconds > 0) ||
                video.Width == 0 || video.Height == 0) return null;
            using var source = MediaSource.CreateFromStorageFile(file);
            await source.OpenAsync();
            if (!source.IsOpen) return null;
            double fps = 0;
            var props = await file.Properties.RetrievePropertiesAsync(
                ["System.Video.FrameRate"]);
            // The property is in thousandths of a frame per second; values of 1000 or less (1 fps
            // or lower) are treated as missing.
            if (props.TryGetValue("System.Video.FrameRate", out var v) &&
                v is uint i && i > 1000)
                fps = i / 1000.0;
            if (fps <= 0) fps = 30;
            var ori = video.Orientation;
            // For 90 or 270 degree rotation the displayed width is the encoded height, e.g.
            // 1920x1080 rotated gives 0.5625.
            double aspect = ori is VideoOrientation.Rotate90 or VideoOrientation.Rotate270
                ? (double)video.Height / video.Width
                : (double)video.Width / video.Height;
            return (video.Duration.TotalSeconds, fps, aspect);
        }
        catch
        {
            return null;
        }
    }

    public void Close()
    {
        _loadId++;
        Pause();
        _wanted = null;
        _seeking = false;
        _seekGuard.Stop();
        Player.Source = null;
        Status = State.Empty;
        Duration = 0;
        Current = 0;
    }

    public void Seek(double t)
    {
        // The last seekable point sits half a frame before the end, e.g. 60 s at 30 fps gives
        // 59.9833 s; with no duration yet the request is not capped.
        var max = Duration > 0 ? Math.Max(0, Duration - 0.5 / Fps) : t;
        t = Math.Min(Math.Max(0, t), max);
        _wanted = t;
        Current = t; // marker follows immediately while frames catch up
        if (Status == State.Ready) Pump();
    }

    public void Step(int frames)
    {
        Pause();
        // Moves by whole frames from the shown position, e.g. Step(-1) at 30 fps goes back 0.0333
        // s, clamped by Seek.
        Seek(Current + frames / Fps);
    }

    /// <summary>Issue the latest wanted seek unless one is already in
    /// flight; a completion that lands while another wish is queued chains
    /// straight into it (exact latest-wins, never two pending at once).</summary>
    private void Pump()
    {
        // At most one seek is in flight; a newer request only overwrites _wanted and is issued
        // when the current one completes.
        if (_seeking || _wanted is not double w) return;
        _seeking = true;
        _inFlight = w;
        _seekGuard.Start();
        Player.PlaybackSession.Position = TimeSpan.FromSeconds(w);
    }

    private void SeekDone(int id)
    {
        // Ignores completions from an earlier clip and duplicate completions, such as the guard
        // firing after SeekCompleted already ran.
        if (id != _loadId || !_seeking) return;
        _seekGuard.Stop();
        _seeking = false;
        // If no newer position arrived during the seek the wish is cleared; otherwise the newest
        // one is issued next.
        if (_wanted == _inFlight) { _wanted = null; return; }
        Pump();
    }

    public void Play()
    {
        if (Status != State.Ready || IsPlaying) return;
        IsPlaying = true;
        Player.Play();
        _timer.Start();
        Changed?.Invoke();
    }

    public void Pause()
    {
        if (!IsPlaying) return;
        Player.Pause();
        IsPlaying = false;
        _timer.Stop();
        // Settle on exactly the frame the head last showed.
        if (!_seeking) Current = Player.PlaybackSession.Position.TotalSeconds;
        Changed?.Invoke();
    }

    private void Tick()
    {
        // Skips updates during a seek so the marker does not jump back to the old head position.
        if (!IsPlaying || _seeking) return;
        var t = Player.PlaybackSession.Position.TotalSeconds;
        // Drops a non-finite position read from the session.
        if (!double.IsFinite(t)) return;
        Current = t;
        OnTick?.Invoke(t);
    }

    public void Dispose()
    {
        Close();
        _timer.Stop();
        Player.Dispose();
    }
}
