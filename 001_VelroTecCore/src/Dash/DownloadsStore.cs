/*
 * Keeps the state behind a dash-downloads screen: client slots, the device list, the session rows
 * listed from each device, the selection, and flags the screen reads, with Changed raised after
 * changes. Listing, background search ticks, network-change handling, downloads, disconnects and
 * index edits share one gate, taken through TryGate or AcquireGate and given back by ReleaseGate,
 * so one operation at a time talks to the clients and the index. A run refreshes every slot into a
 * plan, then downloads each plan's new rows into folders under Root and marks them in the download
 * index. Remembered devices are loaded from and saved to dispositivos.json.
 */
using VelroTec.Core.Database;
using VelroTec.Core.Formato;
using VelroTec.Core.Telemetria;

namespace VelroTec.Core.Dash;

public sealed class DownloadsStore
{
    /// <summary>
    /// Context captured once, in the constructor. When it is null, Post runs actions inline and
    /// Notify raises Changed synchronously.
    /// </summary>
    readonly SynchronizationContext? _ui;
    /// <summary>
    /// Rediscover replaces this list, keeping an existing slot when its client is the same
    /// reference, so that slot's Info and Expected survive. AddClient extends it. Loops walk a
    /// ToList copy, so a reassignment during an await leaves the pass in progress untouched.
    /// </summary>
    List<ClientSlot> _slots;
    /// <summary>
    /// Remembered devices, filtered by IsRealDevice when loaded. Each holds the device info, the
    /// SSID last matched to it and the operator's alias. SaveKnown rewrites the whole file from
    /// this list.
    /// </summary>
    List<KnownDevice> _known;
    /// <summary>
    /// Counts consecutive silent SearchTick passes per Connected device id. Reaching MissLimit
    /// takes the device offline, and any answer clears its count.
    /// </summary>
    readonly Dictionary<string, int> _misses = new();
    /// <summary>
    /// Cancellation source of the file in flight, keyed by device id. CancelDownload cancels them
    /// all, Disconnect cancels one, and DownloadPlan's finally removes the entry.
    /// </summary>
    readonly Dictionary<string, CancellationTokenSource> _transfers = new();
    /// <summary>
    /// FIFO of callers waiting for the gate. ReleaseGate completes the head waiter without clearing
    /// _gateHeld, so ownership passes straight to it and a TryGate caller cannot slip in between.
    /// </summary>
    readonly Queue<TaskCompletionSource> _gateWaiters = new();
    bool _gateHeld;
    /// <summary>
    /// Non-null while a SearchLoop runs, which keeps StartSearching from starting a second one.
    /// </summary>
    CancellationTokenSource? _search;

    public SessionDatabase Database { get; }
    public string Root => Database.Root;
    /// <summary>
    /// Per-device records of downloaded sessions. Changes made here are persisted through SaveIndex
    /// or Database.SaveIndex.
    /// </summary>
    DownloadIndex Index => Database.Index;

    public bool IsDownloading { get; private set; }
    public DownloadRunSummary? LastSummary { get; private set; }
    public bool IsRefreshing { get; private set; }
    public bool HasSearched { get; private set; }
    public IDownloadNotifier? Notifier { get; set; }
    public bool LocalNetworkDenied { get; private set; }
    public string? ListingError { get; private set; }
    public bool DashNotFound { get; private set; }
    public Func<Task<List<IDashClient>>>? DiscoverClients { get; set; }
    public AutoDownloadCoordinator? AutoDownload { get; set; }
    public event Action? Changed;

    string KnownPath => Path.Combine(Root, "dispositivos.json");

    /// <summary>
    /// Read SynchronizationContext.Current here, on the thread whose context should receive Post
    /// and Notify. Devices starts as every remembered device marked Offline until a listing
    /// answers. A database reload re-checks stored rows through Post, so it runs on the UI context.
    /// </summary>
    public DownloadsStore(SessionDatabase database, IEnumerable<IDashClient>? clients = null)
    {
        Database = database;
        _ui = SynchronizationContext.Current;
        _slots = (clients ?? Array.Empty<IDashClient>()).Select(c => new ClientSlot(c)).ToList();
        _known = KnownDevice.Load(KnownPath).Where(k => IsRealDevice(k.Info)).ToList();
        Devices = _known.Select(k => new DeviceEntry(k.Info, ConnectionStatus.Offline, null)).ToList();
        Database.Reloaded += () => Post(RefreshStoredRows);
    }

    /// <summary>Executa no contexto da interface (na hora, se já estiver nele ou se não houver um).</summary>
    void Post(Action action)
    {
        // The context is compared by reference. A transfer's progress callback from another thread
        // gets posted, while a call made from a UI handler runs at once.
        if (_ui is null || SynchronizationContext.Current == _ui)
        {
            action();
            return;
        }
        _ui.Post(_ => action(), null);
    }

    // --- exclusão entre operações sobre os clientes e o índice ---

    internal bool TryGate()
    {
        // Non-waiting form, used by background passes (SearchTick and NetworkChanged), which give
        // up rather than queue behind a user operation.
        if (_gateHeld) return false;
        _gateHeld = true;
        return true;
    }

    internal Task AcquireGate()
    {
        if (TryGate()) return Task.CompletedTask;
        // Continuations run asynchronously, so a waiter does not resume inside ReleaseGate's
        // SetResult on the releasing caller's stack.
        var waiter = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        _gateWaiters.Enqueue(waiter);
        return waiter.Task;
    }

    internal void ReleaseGate()
    {
        // With nobody waiting the gate becomes free. Otherwise it stays held and passes to the
        // oldest waiter.
        if (_gateWaiters.Count == 0)
        {
            _gateHeld = false;
            return;
        }
        _gateWaiters.Dequeue().SetResult();
    }

    /// <summary>Texto que é só um endereço IP (dígitos, pontos e dois-pontos), nunca o nome de um dash.</summary>
    public static bool IsIpLike(string s) =>
        s.Length > 0 && s.All(c => char.IsDigit(c) || c == '.' || c == ':') && s.Any(c => c == '.' || c == ':');

    /// <summary>Já foi confirmado que é um dash: tem nome próprio do aparelho ou um serial bom.</summary>
    public static bool IsRealDevice(DeviceInfo i) => i.Serial != 0 || (i.Name.Length != 0 && !IsIpLike(i.Name));

    /// <summary>Mesmo aparelho? Serial quando ambos têm; do contrário o próprio nome.</summary>
    public static bool Same(DeviceInfo a, DeviceInfo b) =>
        a.Serial != 0 && b.Serial != 0 ? a.Serial == b.Serial
        : a.Name.Length > 0 && string.Equals(a.Name, b.Name, StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Only read in this class, never set. While true, manual runs, Connect's listing,
    /// NetworkChanged and SearchTick do not start.
    /// </summary>
    public bool AutoBusy { get; internal set; }
    /// <summary>
    /// Checked before each plan and before each file. Run resets it at the start and end of manual
    /// runs only, and automatic runs leave it as they find it.
    /// </summary>
    public bool CancelRequested { get; internal set; }
    /// <summary>Interrompe a transferência corrente, a fila e o varrido entre aparelhos.</summary>
    public void CancelDownload()
    {
        // Does nothing when no run is active.
        if (!IsDownloading) return;
        DashLog.Write("download cancelado pelo usuário");
        CancelRequested = true;
        // Cancels the file in flight for every device. Run and DownloadPlan then see
        // CancelRequested and take no further file.
        foreach (var cts in _transfers.Values) cts.Cancel();
    }
    public bool AutoDownloadEnabled { get; private set; }
    /// <summary>
    /// Every assignment raises Changed.
    /// </summary>
    public AutoDownloadActivity AutoActivity { get => _autoActivity; internal set { _autoActivity = value; Notify(); } }
    AutoDownloadActivity _autoActivity;
    /// <summary>Liga/desliga o download automático e, ao ligar, pede as permissões de Localização e de Notificação
    /// que ainda não foram pedidas.</summary>
    public async Task ToggleAutoDownload(bool enabled)
    {
        // Applies the switch before any prompt. Location is requested only while its status is
        // NotDetermined, so an earlier answer is not asked again. The notification request is
        // awaited last, and only when turning on.
        SetAutoDownload(enabled);
        if (enabled && AutoDownload?.Location?.Status == LocationAuthorization.NotDetermined)
            AutoDownload.Location.RequestAuthorization();
        if (enabled && Notifier is not null)
            await Notifier.RequestAuthorizationAsync();
    }
    public void SetAutoDownload(bool enabled)
    {
        DashLog.Write("download automático " + (enabled ? "ligado" : "desligado"));
        AutoDownloadEnabled = enabled;
        if (enabled) AutoDownload?.Start(); else AutoDownload?.Stop();
        // Turning off also drops a pending location-permission activity, so the screen stops
        // asking for it.
        if (!enabled && AutoActivity == AutoDownloadActivity.NeedsLocationPermission)
            AutoActivity = AutoDownloadActivity.Idle;
        Notify();
    }
    /// <summary>Pede a permissão de Localização para o download automático.</summary>
    public void AllowLocation() => AutoDownload?.RequestLocationPermission();
    /// <summary>Mostra só as sessões ainda não baixadas.</summary>
    public bool OnlyNew { get => _onlyNew; set { _onlyNew = value; Notify(); } }
    /// <summary>
    /// Only affects VisibleSessions. Sessions and NewSessionCount still cover every row.
    /// </summary>
    bool _onlyNew;
    /// <summary>Oculta as sessões sem nenhuma volta válida.</summary>
    public bool OnlyValidLaps
    {
        get => _onlyValidLaps;
        set
        {
            _onlyValidLaps = value;
            // ReplaceRows drops sessions that fail Includes instead of hiding them, so changing
            // the filter rebuilds each device's rows from the cached raw listing. The iteration
            // walks a snapshot because ReplaceRows assigns into _rawLists.
            foreach (var (deviceId, list) in _rawLists.ToList()) ReplaceRows(deviceId, list);
            Notify();
        }
    }
    /// <summary>Redes Wi-Fi da última varredura do rádio.</summary>
    public List<WiFiNetwork> NearbyNetworks { get => _nearby; internal set { _nearby = value; Notify(); } }
    /// <summary>
    /// Scan results used by AvailableDashes to add nearby dashes and by Remember to find a device's
    /// SSID.
    /// </summary>
    List<WiFiNetwork> _nearby = new();
    /// <summary>
    /// Set while Connect asks the coordinator to reach another network. State shows Connecting for
    /// a device with this id, or for one whose available entry carries it.
    /// </summary>
    public string? ConnectingDeviceId { get => _connecting; internal set { _connecting = value; Notify(); } }
    string? _connecting;
    /// <summary>
    /// Set for the duration of Disconnect, and cleared there only if it still names the same
    /// device.
    /// </summary>
    public string? DisconnectingDeviceId { get; private set; }
    /// <summary>A rede pede senha e o app não a tem. A tela pergunta, e a resposta volta por <see cref="SubmitPassword"/>.</summary>
    public AvailableDash? PasswordRequest { get => _passwordRequest; internal set { _passwordRequest = value; Notify(); } }
    AvailableDash? _passwordRequest;
    /// <summary>A tentativa anterior foi recusada: a nova tela diz que a senha foi rejeitada.</summary>
    public bool PasswordRejected { get; internal set; }
    /// <summary>O aparelho pede o PIN da tela. A resposta volta por <see cref="SubmitAlfanoPin"/>.</summary>
    public AlfanoPinRequest? AlfanoPinRequest { get; private set; }
    /// <summary>
    /// Completion of the pending PIN prompt. A new request first completes the previous one with
    /// null, so an earlier asker never waits forever.
    /// </summary>
    TaskCompletionSource<string?>? _pinReply;
    /// <summary>
    /// Read after each run. Devices of that run that are still online and have no new row passing
    /// Includes are then disconnected.
    /// </summary>
    public bool DisconnectWhenDone { get; set; }
    /// <summary>
    /// Every change assigns a new list instead of editing this one in place.
    /// </summary>
    public List<DeviceEntry> Devices { get; private set; } = new();
    /// <summary>
    /// Newest first by start date, as ReplaceRows sorts. Row ids begin with the device id and '#',
    /// which GoOffline and DropState rely on to clear selections.
    /// </summary>
    public List<SessionRow> Sessions { get; private set; } = new();
    /// <summary>
    /// Devices whose last run left no new session. State reports them as Done while Connected.
    /// </summary>
    public HashSet<string> DoneDeviceIds { get; } = new();
    /// <summary>
    /// Target row ids of the current run in plan order, empty outside a run. OverallProgress reads
    /// them.
    /// </summary>
    public List<string> RunRowIds { get; private set; } = new();

    public TimeSpan SearchInterval { get; set; } = TimeSpan.FromSeconds(5);
    public TimeSpan ConnectedInterval { get; set; } = TimeSpan.FromSeconds(15);
    public Func<TimeSpan, CancellationToken, Task> Sleep { get; set; } = Task.Delay;
    /// <summary>
    /// With the default 2, a Connected device that misses two search ticks in a row goes offline.
    /// </summary>
    public int MissLimit { get; set; } = 2;
    /// <summary>
    /// Listing and transfer time limits handed to Watchdog.
    /// </summary>
    public DownloadTimeouts Timeouts { get; set; } = new();
    /// <summary>Pausas da despedida (<see cref="Farewell"/>): antes da listagem de despedida e depois dela.</summary>
    public (TimeSpan Antes, TimeSpan Apos) FarewellWaits { get; set; } = (TimeSpan.FromMilliseconds(1500), TimeSpan.FromSeconds(1));
    /// <summary>Aparelhos retirados pelo operador (Desconectar).</summary>
    public HashSet<string> DisconnectedDeviceIds { get; } = new();
    /// <summary>
    /// Starts monitoring once. Each change the monitor reports is posted to the UI context, where
    /// NetworkChanged is started and detached.
    /// </summary>
    public void StartNetworkMonitoring()
    {
        if (_monitoring)
            return;
        _monitoring = true;
        StartNetworkMonitor?.Invoke(() => Post(() => TaskForget.Detach(NetworkChanged())));
    }
    public Action<Action>? StartNetworkMonitor { get; set; }
    /// <summary>
    /// A network change arrived while the gate or a run was busy. NetworkChanged's loop and
    /// ResumePendingNetwork replay it once the gate is free.
    /// </summary>
    bool _networkPending;
    bool _monitoring;

    /// <summary>Houve mudança de rede: redescobre os clientes e lista cada um; se nenhum responde, todos saem do ar.</summary>
    internal async Task NetworkChanged()
    {
        // The change is only recorded when something else holds the gate. That holder or its
        // caller picks it up later: SearchTick and Run call ResumePendingNetwork after releasing.
        if (AutoBusy || IsDownloading || !TryGate()) { _networkPending = true; return; }
        try
        {
            do
            {
                // Cleared at the top of each pass. A change during the awaits below fails TryGate,
                // sets the flag again and makes the loop run once more.
                _networkPending = false;
                if (AutoDownload is { } auto)
                    await auto.NetworkChanged();
                await Rediscover();
                var ok = false;
                foreach (var slot in _slots.ToList())
                    if (await Refresh(slot, quiet: true)) ok = true;
                // When no slot answers, every listed device goes offline at once, with no miss
                // counting.
                if (!ok && Devices.Count > 0) GoOffline();
            } while (_networkPending);
        }
        finally { ReleaseGate(); }
    }
    /// <summary>Mudança de rede que chegou com os clientes ocupados: repete o ciclo agora que estão livres.</summary>
    internal async Task ResumePendingNetwork()
    {
        if (_networkPending) await NetworkChanged();
    }
    public void StartSearching()
    {
        if (_search is not null)
            return;
        _search = new CancellationTokenSource();
        // Detached, so failures never reach the caller. The loop logs tick errors itself.
        TaskForget.Detach(SearchLoop(_search.Token));
    }

    public void StopSearching()
    {
        // Cancels the sleep, which ends the loop, and clears the field so a later StartSearching
        // can begin a new loop.
        _search?.Cancel();
        _search = null;
    }

    async Task SearchLoop(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // With auto download on, the coordinator may run a download when due. Otherwise it
                // only scans. SearchTick then returns at once if that left the gate busy.
                if (AutoDownloadEnabled && AutoDownload is { } auto) await auto.RunIfDue();
                else if (AutoDownload is { } scan) await scan.ScanIfDue();
                await SearchTick();
            }
            catch (Exception e) when (e is not OperationCanceledException) { DashLog.Write("busca: " + e.Message); }
            // With one Connected device the loop waits ConnectedInterval (15 s by default). With
            // none it waits SearchInterval (5 s).
            var interval = Devices.Any(d => d.Status == ConnectionStatus.Connected) ? ConnectedInterval : SearchInterval;
            try { await Sleep(interval, ct); }
            catch (OperationCanceledException) { break; }
        }
    }

    // --- listagem dos dispositivos ---

    public async Task Refresh()
    {
        // Uma operação de cada vez sobre os clientes e o índice.
        await AcquireGate();
        // Unlike SearchTick this waits for the gate, lists loudly (IsRefreshing set, failures
        // shown) and lets Rediscover take vanished clients offline at once.
        try
        {
            await Rediscover();
            foreach (var slot in _slots.ToList()) await Refresh(slot);
            HasSearched = true;
        }
        finally { ReleaseGate(); }
        Notify();
    }

    /// <summary>Uma passada da busca em segundo plano: lista cada cliente em silêncio e tira do ar quem some seguidas vezes.</summary>
    public async Task SearchTick()
    {
        // Skips the whole pass when a run or the gate is busy, instead of queuing.
        if (IsDownloading || AutoBusy || !TryGate())
            return;
        try
        {
            // Vanished clients are not taken offline here. Their devices stop answering and the
            // miss counter below decides.
            await Rediscover(markOffline: false);
            var found = new HashSet<string>();
            foreach (var slot in _slots.ToList())
                if (await Refresh(slot, quiet: true, silentFail: true) && slot.Info is { } info)
                    found.Add(info.Id);
            HasSearched = true;
            // A disconnect mark is kept only while some slot still has that device. Once discovery
            // drops the slot, the mark is cleared and the device goes offline.
            foreach (var id in DisconnectedDeviceIds.ToList())
                if (!_slots.Any(s => s.Info?.Id == id))
                {
                    DisconnectedDeviceIds.Remove(id);
                    GoOffline(id);
                }
            foreach (var id in found) _misses.Remove(id);
            // Example with MissLimit 2: a device silent on one tick gets a count of 1 and stays
            // Connected. It goes offline on the next silent tick, unless it answers in between and
            // the count is cleared.
            foreach (var d in Devices.Where(d => d.Status == ConnectionStatus.Connected && !found.Contains(d.Id)).ToList())
            {
                _misses[d.Id] = _misses.GetValueOrDefault(d.Id) + 1;
                if (_misses[d.Id] >= MissLimit) GoOffline(d.Id);
            }
        }
        finally { ReleaseGate(); }
        Notify();
        // Runs a network change deferred while this tick held the gate.
        await ResumePendingNetwork();
    }

    /// <param name="message">Aviso que o aparelho passa a mostrar, em lugar do "Não detectado.".</param>
    internal void GoOffline(string? id = null, string? message = null)
    {
        // A null id selects every device. Entries are kept but marked Offline with the message,
        // while their rows, selections, done marks, miss counts and cached listings are dropped.
        var gone = Devices.Where(d => id is null || d.Id == id).Select(d => d.Id).ToHashSet();
        foreach (var d in Devices.Where(d => gone.Contains(d.Id)).ToList()) UpsertDevice(d.Info, ConnectionStatus.Offline, message);
        Sessions = Sessions.Where(r => !gone.Contains(r.DeviceId)).ToList();
        // Matching the prefix with '#' keeps device "A1" from clearing selections of "A10".
        SelectedSessionIds.RemoveAll(r => gone.Any(g => r.StartsWith(g + "#", StringComparison.Ordinal)));
        DoneDeviceIds.ExceptWith(gone);
        foreach (var g in gone) { _misses.Remove(g); _rawLists.Remove(g); }
        Notify();
    }

    /// <summary>Associa o dash escolhido entre os disponíveis: na rede atual só lista; em outra rede, conecta pelo download automático.</summary>
    /// <returns>O que falhou (vazio se tudo certo).</returns>
    public async Task<DownloadRunSummary> Connect(string deviceId)
    {
        var summary = new DownloadRunSummary();
        var entry = AvailableDashes.FirstOrDefault(a => a.Id == deviceId);
        // An unknown id returns an empty summary, the same as success.
        if (entry == null) { DashLog.Write($"modoA: conectar {deviceId}: não está na lista de disponíveis"); return summary; }
        // Lifts an earlier operator disconnect, so Refresh and Run will talk to this device again.
        DisconnectedDeviceIds.Remove(deviceId);
        // A null Ssid means the dash is listed from the current network, so it is only refreshed.
        // Otherwise the coordinator connects to that network.
        if (entry.Ssid == null)
        {
            DashLog.Write($"modoA: conectar escolhido {entry.Name} (rede atual): só lista");
            // Returns without waiting when a run is active, so nothing is listed.
            if (AutoBusy || IsDownloading) return summary;
            await AcquireGate();
            try
            {
                foreach (var slot in _slots.Where(s => s.Info?.Id == deviceId).ToList())
                    if (!await Refresh(slot)) summary.Unreachable.Add(deviceId);
            }
            finally { ReleaseGate(); }
        }
        else
        {
            // Lets State show Connecting during the hop. The finally clears it only if no later
            // Connect has replaced it.
            ConnectingDeviceId = deviceId;
            try
            {
                // A null result means the coordinator did not run, for example because it was busy
                // or lacked permission or a password.
                var result = AutoDownload is null ? null : await AutoDownload.Connect(entry.Ssid);
                if (result is null)
                {
                    DashLog.Write($"modoA: conectar {entry.Name} não rodou (ocupado, sem Localização ou sem senha)");
                    return summary;
                }
                summary = result;
            }
            finally { if (ConnectingDeviceId == deviceId) ConnectingDeviceId = null; }
        }
        if (summary.Unreachable.Count > 0) DashLog.Write($"modoA: conectar {entry.Name} falhou");
        Notify();
        return summary;
    }

    /// <summary>Senha digitada pelo operador: guarda na conta da rede e tenta de novo.</summary>
    public Task<DownloadRunSummary> SubmitPassword(string password, AvailableDash dash)
    {
        // The prompt is cleared first. Without an SSID or a coordinator an empty summary is
        // returned and the password is not stored.
        PasswordRequest = null;
        PasswordRejected = false;
        if (dash.Ssid is not { } ssid || AutoDownload is not { } auto) return Task.FromResult(new DownloadRunSummary());
        // Stored under the account derived from the SSID, then Connect retries with it.
        auto.Passwords.Set(password, AimSsid.PasswordAccount(ssid));
        DashLog.Write($"modoA: senha de {ssid} salva; conectando");
        return Connect(dash.Id);
    }

    public void CancelPasswordRequest()
    {
        if (PasswordRequest is null) return;
        PasswordRequest = null;
        PasswordRejected = false;
        // Tells the coordinator, detached, to stop waiting for a password retry.
        if (AutoDownload is { } auto) TaskForget.Detach(auto.CancelPasswordRetry());
    }

    /// <summary>O aparelho pediu o PIN: a tela pergunta, e a tarefa termina com a resposta (ou null, se cancelado ou substituído).</summary>
    public Task<string?> RequestAlfanoPin(string name, bool wrong)
    {
        // May be called off the UI thread, so the state change is posted. Continuations run
        // asynchronously, so the device code awaiting the PIN does not resume inside
        // SubmitAlfanoPin on the UI thread.
        var tcs = new TaskCompletionSource<string?>(TaskCreationOptions.RunContinuationsAsynchronously);
        Post(() => { _pinReply?.TrySetResult(null); _pinReply = tcs; AlfanoPinRequest = new AlfanoPinRequest(name, wrong); Notify(); });
        return tcs.Task;
    }

    public void SubmitAlfanoPin(string pin)
    {
        // Clears the prompt even when no reply is pending.
        AlfanoPinRequest = null;
        _pinReply?.TrySetResult(pin);
        _pinReply = null;
        Notify();
    }

    public void CancelAlfanoPin()
    {
        if (AlfanoPinRequest is null) return;
        AlfanoPinRequest = null;
        _pinReply?.TrySetResult(null);
        _pinReply = null;
        Notify();
    }

    public void Rename(string deviceId, string name)
    {
        // Trimmed. A blank name clears the alias: "  " becomes null.
        var alias = name?.Trim() is { Length: > 0 } t ? t : null;
        // Updates a remembered device. Otherwise its info is taken from the device list or the
        // index to remember it. An id found in none of these changes nothing and saves nothing.
        var index = _known.FindIndex(k => k.Info.Id == deviceId);
        if (index >= 0) _known[index] = _known[index] with { Alias = alias };
        else if ((Devices.FirstOrDefault(d => d.Id == deviceId)?.Info ?? (Index.Devices.TryGetValue(deviceId, out var r) ? r.Info : null)) is { } info)
            _known.Add(new KnownDevice(info, null, alias));
        else return;
        DashLog.Write($"dispositivo {deviceId} renomeado");
        SaveKnown();
        Notify();
    }
    public void Forget(string id)
    {
        var device = Devices.FirstOrDefault(d => d.Id == id);
        // Refused while the device is downloading.
        if (device is null || device.Status == ConnectionStatus.Downloading)
            return;
        Devices = Devices.Where(d => d.Id != id).ToList();
        // Uses Same, so entries matching by serial, or by name without serials, are dropped too.
        _known.RemoveAll(k => Same(k.Info, device.Info));
        DropState(id);
        SaveKnown();
        Notify();
    }

    /// <summary>A entrada dos disponíveis que corresponde a este aparelho, se houver.</summary>
    public AvailableDash? AvailableDashFor(DeviceEntry entry) => AvailableDashes.FirstOrDefault(a => Matches(a, entry.Info));

    /// <summary>Disponíveis que ainda não estão na lista de aparelhos.</summary>
    public List<AvailableDash> UnlistedDashes => AvailableDashes.Where(a => !Devices.Any(d => Matches(a, d.Info))).ToList();

    /// <summary>
    /// When both sides have a nonzero serial, AimSsid.SerialMatches decides. Otherwise the id or a
    /// case-insensitive name must match. A serial of "0" or an unparsable one falls back to the
    /// names.
    /// </summary>
    public static bool Matches(AvailableDash a, DeviceInfo i) =>
        uint.TryParse(a.Serial, out var serial) && serial != 0 && i.Serial != 0
            ? AimSsid.SerialMatches(a.Serial!, i.Serial)
            : a.Id == i.Id || (i.Name.Length > 0 && string.Equals(a.Name, i.Name, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Clears per-device memory (rows, selections, done mark, misses, cached listing) but keeps the
    /// device entry.
    /// </summary>
    void DropState(string id)
    {
        Sessions = Sessions.Where(r => r.DeviceId != id).ToList();
        SelectedSessionIds.RemoveAll(r => r.StartsWith(id + "#", StringComparison.Ordinal));
        DoneDeviceIds.Remove(id);
        _misses.Remove(id);
        _rawLists.Remove(id);
    }

    /// <summary>Guarda o aparelho em dispositivos.json, com o SSID visto por perto (ou o já guardado) e o apelido.</summary>
    void Remember(DeviceInfo info)
    {
        var old = _known.FirstOrDefault(k => Same(k.Info, info));
        // The SSID comes from the first nearby network matching this device, otherwise from what
        // was already remembered.
        string? ssid = NearbyNetworks.FirstOrDefault(n => Matches(AvailableDash.From(n), info))?.Ssid ?? old?.Ssid;
        var next = new KnownDevice(info, ssid, old?.Alias);
        // KnownDevice is compared by value, so an unchanged device skips the file write.
        if (old == next) return;
        _known.RemoveAll(k => Same(k.Info, info));
        _known.Add(next);
        SaveKnown();
    }

    void SaveKnown()
    {
        try
        {
            Directory.CreateDirectory(Root);
            // Writes a temporary file, then replaces the real one, so an interrupted write leaves
            // the previous list in place. IO and permission failures are only logged.
            var tmp = KnownPath + ".tmp";
            File.WriteAllText(tmp, J.Arr(_known.Select(k => k.ToJson())));
            File.Move(tmp, KnownPath, overwrite: true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        { DashLog.Write("dispositivos.json não gravado: " + e.Message); }
    }

    public string? Alias(string deviceId) => _known.FirstOrDefault(k => k.Info.Id == deviceId)?.Alias;
    /// <summary>Nome que aparece: o que o operador deu, ou o do aparelho.</summary>
    public string Title(DeviceEntry entry) => Alias(entry.Id) ?? entry.Info.Title;
    /// <summary>Mesma regra de Title, pelo id: apelido, aparelho da lista, aparelho do índice ou o próprio id.</summary>
    public string Title(string deviceId)
    {
        // Falls back in order: alias, a listed device's title, the index's title, and finally the
        // raw id.
        var name = Alias(deviceId)
            ?? Devices.FirstOrDefault(d => d.Id == deviceId)?.Info.Title
            ?? (Index.Devices.TryGetValue(deviceId, out var r) ? r.Info.Title : null);
        return name ?? deviceId;
    }

    /// <summary>Os apelidos guardados, por id.</summary>
    public Dictionary<string, string> Aliases() => _known.Where(k => k.Alias is not null).GroupBy(k => k.Info.Id).ToDictionary(g => g.Key, g => g.First().Alias!);
    /// <summary>
    /// With the filter off this returns the Sessions list itself, not a copy.
    /// </summary>
    public List<SessionRow> VisibleSessions => OnlyNew ? Sessions.Where(r => r.Status == SessionStatus.New).ToList() : Sessions;

    /// <summary>A sessão entra se o filtro de voltas válidas estiver desligado ou se tiver volta válida.</summary>
    public bool Includes(DashSession s) => !OnlyValidLaps || HasValidLap(s);

    /// <summary>
    /// Null or zero best lap counts as no valid lap.
    /// </summary>
    public static bool HasValidLap(DashSession s) => s.BestLapMs is > 0;

    /// <summary>Aparelhos conectados, baixando ou desconectados pelo operador, mais as redes vistas por perto que não são nenhum deles.</summary>
    public List<AvailableDash> AvailableDashes
    {
        get
        {
            // Invariant culture keeps the serial text parseable by uint.TryParse in Matches and
            // the loop below.
            var list = Devices.Where(d => d.Status is ConnectionStatus.Connected or ConnectionStatus.Downloading
                                          || DisconnectedDeviceIds.Contains(d.Id))
                              .Select(d => new AvailableDash(
                                  d.Id, d.Info.DisplayName,
                                  d.Info.Serial != 0 ? d.Info.Serial.ToString(System.Globalization.CultureInfo.InvariantCulture) : null, null))
                              .ToList();
            foreach (var network in NearbyNetworks)
            {
                var e = AvailableDash.From(network);
                var serial = e.Serial ?? "";
                // A network is added only when nothing already listed matches it, including
                // networks added earlier in this loop. The check uses the serial when both parse
                // nonzero, otherwise the id or the name.
                if (!list.Any(l => uint.TryParse(l.Serial, out var listed) && listed != 0 && uint.TryParse(serial, out var seen) && seen != 0
                        ? AimSsid.SerialMatches(serial, listed)
                        : l.Id == e.Id || string.Equals(l.Name, e.Name, StringComparison.OrdinalIgnoreCase)))
                    list.Add(e);
            }
            return list;
        }
    }

    /// <summary>Fora do ar, mas presente entre os disponíveis.</summary>
    public bool IsAvailable(DeviceEntry e) => e.Status is not (ConnectionStatus.Connected or ConnectionStatus.Downloading) && AvailableDashFor(e) is not null;

    public int NewSessionCount => Sessions.Count(r => r.Status == SessionStatus.New);
    bool IsConnecting(DeviceEntry e)
    {
        // Also matches through the device's available entry, since Connect stores the id of that
        // entry.
        if (ConnectingDeviceId is { } c) return c == e.Id || AvailableDashFor(e)?.Id == c;
        return false;
    }
    public bool ShowsSearching => !Devices.Any(d => d.Status is ConnectionStatus.Connected or ConnectionStatus.Downloading);
    /// <summary>
    /// A Connected device shows Connecting while any loud refresh runs, then Done if it is in
    /// DoneDeviceIds.
    /// </summary>
    public DeviceState State(DeviceEntry e) => e.Status switch
    {
        ConnectionStatus.Downloading => DeviceState.Downloading,
        ConnectionStatus.Connected => IsRefreshing || IsConnecting(e) ? DeviceState.Connecting : DoneDeviceIds.Contains(e.Id) ? DeviceState.Done : DeviceState.Connected,
        _ => IsConnecting(e) ? DeviceState.Connecting : DeviceState.Offline
    };

    public OverallProgress? OverallProgress
    {
        get
        {
            // Null outside a run or when no target row exists yet.
            if (!IsDownloading) return null;
            var rows = RunRowIds.Select(Row).OfType<SessionRow>().ToList();
            if (rows.Count == 0) return null;
            // Weights by size, with empty files weighted 1. Example: sizes 100 and 300, the first
            // downloaded and the second at 0.5 give (100 + 150) / 400 = 0.625, shown as file 2 of
            // 2.
            var weights = rows.Select(r => (double)Math.Max(r.Session.Size, 1L)).ToList();
            double done = rows.Select((r, i) => Fraction(r) * weights[i]).Sum();
            // Rows that are downloaded or carry an error count as complete. When all are complete,
            // FindIndex gives -1, the count is used instead, and Math.Min keeps the position at
            // the total.
            var current = rows.FindIndex(r => Fraction(r) < 1);
            if (current < 0) current = rows.Count(r => Fraction(r) >= 1);
            return new OverallProgress(Math.Min(current + 1, rows.Count), rows.Count, done / weights.Sum());
        }
    }

    public SessionRow? Row(string id) => Sessions.FirstOrDefault(r => r.Id == id);

    public void AddClient(IDashClient client)
    {
        // A client already present by reference is ignored.
        if (!Enumerable.Any(_slots, s => ReferenceEquals(s.Client, client))) _slots.Add(new ClientSlot(client));
    }

    public List<string> SelectedSessionIds { get; } = new();

    public void ToggleSelection(string rowId)
    {
        if (!SelectedSessionIds.Remove(rowId)) SelectedSessionIds.Add(rowId);
        Notify();
    }

    /// <summary>A caixa do cabeçalho: com todas as linhas já marcadas desmarca-as; senão marca as que faltam.</summary>
    public void ToggleSelectAll(List<string> rowIds)
    {
        // Example: with rows a and b both selected, both are unselected. With only a selected, b
        // is added and a is not repeated.
        if (rowIds.All(SelectedSessionIds.Contains)) SelectedSessionIds.RemoveAll(rowIds.Contains);
        else SelectedSessionIds.AddRange(rowIds.Where(r => !SelectedSessionIds.Contains(r)));
        Notify();
    }

    public static List<string> SelectAllTargets(IEnumerable<SessionRow> rows)
    {
        var list = rows.ToList();
        // Prefers rows not yet downloaded. If every row is downloaded, all of them are returned,
        // so select-all can still target a redownload.
        var pending = list.Where(r => r.Status != SessionStatus.Downloaded).Select(r => r.Id).ToList();
        return pending.Count > 0 ? pending : list.Select(r => r.Id).ToList();
    }

    public List<SessionRow> SelectedRows => SelectedSessionIds.Select(Row).OfType<SessionRow>().ToList();

    /// <summary>Baixa de novo as sessões já baixadas, pela mesma fila do download normal.</summary>
    public async Task<DownloadRunSummary> Redownload(IReadOnlySet<string> rowIds)
    {
        // Only rows already downloaded are used. Their records are cleared under the gate, which
        // is released before Download takes it again.
        if (IsDownloading || AutoBusy) return new DownloadRunSummary();
        var rows = Sessions.Where(r => rowIds.Contains(r.Id) && r.Status == SessionStatus.Downloaded).ToList();
        if (rows.Count == 0) return new DownloadRunSummary();
        await ForgetRecords(rows);
        return await Download(rows.Select(r => r.Id).ToHashSet());
    }

    /// <summary>Baixa as sessões selecionadas; as já baixadas são baixadas de novo (mesmo critério de <see cref="Redownload"/>).</summary>
    public async Task<DownloadRunSummary> DownloadSelected()
    {
        var rows = SelectedRows;
        if (rows.Count == 0 || IsDownloading || AutoBusy) return new DownloadRunSummary();
        var done = rows.Where(r => r.Status == SessionStatus.Downloaded).ToList();
        if (done.Count > 0) await ForgetRecords(done);
        var result = await Download(rows.Select(r => r.Id).ToHashSet());
        // After the run, rows now downloaded leave the selection, and failed or cancelled ones
        // stay selected.
        var goneDone = Sessions.Where(r => r.Status == SessionStatus.Downloaded).Select(r => r.Id).ToHashSet();
        SelectedSessionIds.RemoveAll(goneDone.Contains);
        Notify();
        return result;
    }

    /// <summary>
    /// Drops index records and turns the rows back to New, without touching files, then saves the
    /// index and clears the done marks of those devices.
    /// </summary>
    async Task ForgetRecords(List<SessionRow> rows)
    {
        await AcquireGate();
        try
        {
        foreach (var row in rows)
        {
            if (Index.Devices.TryGetValue(row.DeviceId, out var rec)) rec.Sessions.Remove(row.Session.Id);
            UpdateRow(row.Id, x => x with { Status = SessionStatus.New, Error = null });
        }
        SaveIndex();
        DoneDeviceIds.ExceptWith(rows.Select(r => r.DeviceId));
        }
        finally { ReleaseGate(); }
    }

    /// <summary>Esquece tudo o que foi baixado de um aparelho, apagando os arquivos se pedido.</summary>
    public void ForgetDownloads(string deviceId, bool deleteFiles)
    {
        // Does nothing during a run or for a device with no index record. Row ids are rebuilt as
        // device id, '#' and session key.
        if (IsDownloading || !Index.Devices.TryGetValue(deviceId, out var rec)) return;
        var rowIds = rec.Sessions.Keys.Select(k => deviceId + "#" + k).ToList();
        Library.Remove(Database, rowIds, deleteFiles);
        foreach (var rowId in rowIds) UpdateRow(rowId, x => x with { Status = SessionStatus.New, Error = null });
        DoneDeviceIds.Remove(deviceId);
        DashLog.Write($"{rowIds.Count} sessão(ões) esquecida(s){(deleteFiles ? " (arquivos para a Lixeira)" : "")}");
        Notify();
    }

    public Task<DownloadRunSummary> DownloadNew() => Run(null, null);
    public Task<DownloadRunSummary> Download(IReadOnlySet<string> rowIds) => Run(null, rowIds);

    /// <summary>Download do <see cref="AutoDownload"/>: chamado com a exclusão já tomada pela operação em curso.</summary>
    internal async Task<DownloadRunSummary> DownloadNewAutomatic()
    {
        await Rediscover();
        // Rediscovers first, then runs over every slot. The gate is not taken here.
        return await Run(_slots.ToList(), null, automatic: true);
    }

    internal async Task<DownloadRunSummary> ListLocked(IDashClient client, (string Name, string? Serial)? expected)
    {
        AddClient(client);
        var summary = new DownloadRunSummary();
        // AddClient just ensured the slot, so this lookup finds the slot by client reference.
        if (_slots.FirstOrDefault(s => ReferenceEquals(s.Client, client)) is not { } slot) return summary;
        // Refresh uses the announced name and serial to fill a device that reports neither, and
        // refuses a mismatched serial.
        slot.Expected = expected;
        if (!await Refresh(slot)) summary.Unreachable.Add(slot.Info?.Id ?? "?");
        return summary;
    }

    internal async Task<DownloadRunSummary> SyncLocked(IDashClient client, (string Name, string? Serial)? expected)
    {
        AddClient(client);
        if (_slots.FirstOrDefault(s => ReferenceEquals(s.Client, client)) is not { } slot) return new DownloadRunSummary();
        slot.Expected = expected;
        // Automatic run over this single slot. Run takes no gate in this mode.
        return await Run([slot], null, automatic: true);
    }

    /// <summary>Despedida antes de soltar o aparelho: fecha o cliente que sabe se fechar; nos outros, lista mais uma vez entre duas pausas.</summary>
    async Task Farewell(string deviceId)
    {
        var client = _slots.FirstOrDefault(s => s.Info?.Id == deviceId)?.Client;
        if (client is null) return;
        // A closable client is simply closed, with no pauses.
        if (client is IClosableClient closable) { closable.Close(); return; }
        DashLog.Write($"desconectar {deviceId}: despedida com HELLO+LIST");
        await Sleep(FarewellWaits.Antes, CancellationToken.None);
        try
        {
            // One extra listing capped at 8 seconds between two pauses. No cancellation is passed,
            // and a failure is only logged.
            await Watchdog.Listing(Min(Timeouts.Listing, TimeSpan.FromSeconds(8)),
                                       ct => client.ListSessionsAsync(ct), CancellationToken.None);
        }
        catch (Exception e) { DashLog.Write($"desconectar {deviceId}: despedida falhou {e.Message}"); }
        await Sleep(FarewellWaits.Apos, CancellationToken.None);
    }

    static TimeSpan Min(TimeSpan a, TimeSpan b) => a < b ? a : b;

    /// <param name="abortVisit">False for the run's own scheduled disconnect, which must not stop
    /// the access-point hop that is visiting the dash.</param>
    public async Task Disconnect(string id, bool abortVisit = true)
    {
        // The id may be an available entry's id. It is mapped to the matching device's id, or used
        // as given.
        var deviceId = Devices.FirstOrDefault(d => d.Id == id || AvailableDashFor(d)?.Id == id)?.Id ?? id;
        DashLog.Write($"desconectar {deviceId}");
        DisconnectingDeviceId = deviceId;
        Notify();
        try
        {
            // The mark is set before waiting for the gate, so a running DownloadPlan stops between
            // files. Cancelling the live transfer lets that run release the gate sooner.
            DisconnectedDeviceIds.Add(deviceId);
            if (_transfers.TryGetValue(deviceId, out var cts)) cts.Cancel();
            if (abortVisit) AutoDownload?.AbortVisit(deviceId);
            await AcquireGate();
            bool left;
            DeviceEntry? d;
            try
            {
                await Farewell(deviceId);
                // Without a coordinator nothing is left, and the slot stays.
                left = AutoDownload is not null && await AutoDownload.Leave(deviceId);
            }
            finally { ReleaseGate(); }
            if (left)
                _slots.RemoveAll(s => s.Info?.Id == deviceId);
            foreach (var row in Sessions.Where(r => r.DeviceId == deviceId).ToList())
                UpdateRow(row.Id, x => x with { Progress = null, Error = null });
            d = Devices.FirstOrDefault(x => x.Id == deviceId);
            // An id with no device entry just drops the mark.
            if (d is null) { DisconnectedDeviceIds.Remove(deviceId); return; }
            // The mark stays only while a slot for the device remains and it was not left, so
            // Refresh and Run keep skipping it.
            if (left || !_slots.Any(s => s.Info?.Id == deviceId)) DisconnectedDeviceIds.Remove(deviceId);
            UpsertDevice(d.Info, ConnectionStatus.Offline, null);
            DropState(deviceId);
            // The device stays listed offline when it is still among the available dashes.
            // Otherwise GoOffline repeats the per-device cleanup.
            if (!IsAvailable(Devices.FirstOrDefault(z => z.Id == deviceId) ?? d)) GoOffline(deviceId);
        }
        finally { if (DisconnectingDeviceId == deviceId) DisconnectingDeviceId = null; Notify(); }
    }

    async Task<DownloadRunSummary> Run(List<ClientSlot>? given, IReadOnlySet<string>? only,
        bool automatic = false)
    {
        // One run at a time. A second call gets an empty summary.
        if (IsDownloading) return new DownloadRunSummary();
        if (!automatic && AutoBusy)
        {
            // The user's chosen rows show why nothing happened.
            Block(null, only, "O download automático está em andamento. Aguarde e tente de novo.");
            return new DownloadRunSummary();
        }
        // Automatic runs take no gate here.
        if (!automatic) await AcquireGate();
        var queue = given ?? _slots.ToList();
        if (!automatic) CancelRequested = false;
        IsDownloading = true;
        RunRowIds = new List<string>();
        Notify();
        var summary = new DownloadRunSummary();
        var plans = new List<Plan>();
        try
        {
            foreach (var group in queue)
                if (!CancelRequested && !DisconnectedDeviceIds.Contains(group.Info?.Id ?? "") && await Prepare(group, only, summary) is { } plan)
                    plans.Add(plan);
            // Filled only after planning, so OverallProgress sees every target from the first
            // file.
            RunRowIds = plans.SelectMany(p => p.Targets).Select(t => t.Id).ToList();
            foreach (var plan in plans) if (!CancelRequested) await DownloadPlan(plan, summary);
        }
        finally
        {
            IsDownloading = false;
            // The gate is released and the cancel flag reset only for manual runs, matching how
            // they were taken.
            if (!automatic) { CancelRequested = false; ReleaseGate(); }
            RunRowIds = new List<string>();
            LastSummary = summary;
            Notify();
        }
        await ResumePendingNetwork();
        // Desconexão programada: desconecta os aparelhos ainda no ar que não têm mais sessão nova a baixar.
        if (DisconnectWhenDone)
        {
            // Only devices planned in this run are considered: still not Offline and with no new
            // row passing Includes.
            var done = plans.Select(p => p.Info.Id).Where(id =>
                   Devices.Any(d => d.Id == id && d.Status != ConnectionStatus.Offline)
                && !Sessions.Any(r => r.DeviceId == id && r.Status == SessionStatus.New && Includes(r.Session))).ToList();
            foreach (var id in done)
            {
                DashLog.Write($"{id}: tudo baixado, desconectando");
                // Detached in automatic runs, since Disconnect waits for the gate that the
                // automatic caller still holds, and awaiting it here would not finish. abortVisit
                // is false so the ongoing visit is not aborted.
                if (automatic) TaskForget.Detach(Disconnect(id, abortVisit: false));
                else await Disconnect(id);
            }
        }
        return summary;
    }

    void Block(string? deviceId, IReadOnlySet<string>? only, string reason)
    {
        // Only explicit row sets get marked. A download of everything new marks nothing.
        if (only is null) return;
        foreach (var r in Sessions.Where(r => (deviceId is null || r.DeviceId == deviceId) && r.Status == SessionStatus.New && only.Contains(r.Id)).ToList())
            UpdateRow(r.Id, x => x with { Error = reason });
    }

    // --- refresh e preparo ---

    async Task<bool> Refresh(ClientSlot slot, bool quiet = false, bool silentFail = false)
    {
        // Operator-disconnected devices are not contacted.
        if (slot.Info?.Id is { } sid && DisconnectedDeviceIds.Contains(sid)) return false;
        // Quiet passes leave IsRefreshing alone, so the UI does not flash Connecting on every
        // background tick.
        if (!quiet) { IsRefreshing = true; Notify(); }
        try
        {
            var client = slot.Client;
            var info = await Watchdog.Listing(Timeouts.Listing, ct => client.DeviceInfoAsync(ct), CancellationToken.None);
            // Sem nome próprio nem serial bom, vale o que a rede anunciou.
            if (slot.Expected is { } announced && !IsRealDevice(info))
            {
                if (announced.Name is not null) info = info with { Name = announced.Name };
                if (announced.Serial is not null && uint.TryParse(announced.Serial, out var s)) info = info with { Serial = s };
            }
            // A device still lacking a real name or serial is treated as not found, without an
            // error.
            if (!IsRealDevice(info)) return false;
            var expected = slot.Expected?.Serial;
            // Example: if the SSID announced serial 1234 and the device reports 5678, the listing
            // is refused and nothing is downloaded.
            if (expected is not null && info.Serial != 0 && !AimSsid.SerialMatches(expected, info.Serial))
            {
                DashLog.Write($"modoA: serial {info.Serial} diferente do SSID ({expected}): não baixa");
                ListingError = "O serial do dash não confere com o da rede."; return false;
            }
            // A device reporting serial 0 takes the serial of a listed device that matches it by
            // name.
            if (info.Serial == 0)
            {
                if (Devices.FirstOrDefault(d => Same(d.Info, info)) is { } device)
                    info = info with { Serial = device.Info.Serial };
            }
            slot.Info = info;
            var list = await Watchdog.Listing(Timeouts.Listing, ct => client.ListSessionsAsync(ct), CancellationToken.None);
            ListingError = null;
            DashNotFound = false;
            LocalNetworkDenied = false;
            // Records that the device was seen now and saves the index before the rows are
            // rebuilt.
            Index.Touch(info, DateTime.UtcNow);
            SaveIndex();
            UpsertDevice(info, ConnectionStatus.Connected, null);
            ReplaceRows(info.Id, list);
            // New sessions take the device out of the done set.
            if (Sessions.Any(r => r.DeviceId == info.Id && r.Status == SessionStatus.New)) DoneDeviceIds.Remove(info.Id);
            return true;
        }
        catch (OperationCanceledException) { return false; }
        catch (Exception e)
        {
            DashLog.Write($"listagem falhou: {e.Message}");
            if (DashException.Is(e, DashErrorKind.LocalNetworkDenied)) LocalNetworkDenied = true;
            // Background passes stop here, leaving the error text, the not-found flag and the
            // device state unchanged.
            if (silentFail) return false;
            DashNotFound = DashException.Is(e, DashErrorKind.NotFound);
            ListingError = DashNotFound ? null : e.Message;
            // Not found takes every device offline. Any other error takes this device offline with
            // the error text as its message.
            if (DashNotFound) GoOffline();
            if (slot.Info is { } info) GoOffline(info.Id, message: e.Message);
            return false;
        }
        finally { if (!quiet) { IsRefreshing = false; HasSearched = true; } Notify(); }
    }

    sealed record Plan(ClientSlot Slot, DeviceInfo Info, List<SessionRow> Targets);

    async Task<Plan?> Prepare(ClientSlot slot, IReadOnlySet<string>? only, DownloadRunSummary summary)
    {
        // An unreachable slot is recorded and the chosen rows are marked with the listing error,
        // or with the not-found text.
        if (!await Refresh(slot) || slot.Info is not { } info) { summary.Unreachable.Add(slot.Info?.Id ?? "?"); Block(slot.Info?.Id, only, ListingError ?? DashException.Text(DashErrorKind.NotFound, "", 0)); return null; }
        bool recording;
        // A failing recording check counts as recording, so nothing is downloaded from that
        // device.
        try { recording = await slot.Client.IsRecordingAsync(default); } catch (Exception) { recording = true; }
        // Checked again after the awaits, since Disconnect may have marked the device meanwhile.
        if (DisconnectedDeviceIds.Contains(info.Id)) return null;
        // A recording device stays Connected with that text as its message, and no plan is made.
        if (recording) { var text = DashException.Text(DashErrorKind.Recording, "", 0); summary.SkippedRecording.Add(info.Id); UpsertDevice(info, ConnectionStatus.Connected, text); Block(info.Id, only, text); return null; }
        // New rows of this device, limited to the chosen ids when a set was given. An empty result
        // means no plan.
        var targets = Sessions.Where(r => r.DeviceId == info.Id && r.Status == SessionStatus.New && (only?.Contains(r.Id) ?? true)).ToList();
        return targets.Count == 0 ? null : new Plan(slot, info, targets);
    }

    async Task DownloadPlan(Plan plan, DownloadRunSummary summary)
    {
        DoneDeviceIds.Remove(plan.Info.Id);
        UpsertDevice(plan.Info, ConnectionStatus.Downloading, null);
        var gone = false;
        foreach (var row in plan.Targets)
        {
            if (CancelRequested || DisconnectedDeviceIds.Contains(plan.Info.Id)) break;
            // Rows the valid-lap filter now excludes are skipped but stay in RunRowIds.
            if (!Includes(row.Session)) continue;
            var rowId = row.Id;
            UpdateRow(rowId, x => x with { Progress = 0, Error = null });
            var client = plan.Slot.Client;
            var session = row.Session;
            var activity = new TransferActivity();
            DashLog.Write($"baixando {session.FileName} ({session.Size} B)");
            // Orçamento do arquivo inteiro, alongado pelo tempo que um cliente lento leva para enviá-lo.
            var total = Timeouts.Total(session.Size);
            // Example: a 6,000,000 B file at 20,000 B/s with 30 s of slack gets at least 330 s, or
            // more if Total already allows it.
            if (client is ISlowTransfer slow) total = TimeSpan.FromSeconds(Math.Max(total.TotalSeconds, session.Size / slow.BytesPerSecond + Timeouts.TotalSlack.TotalSeconds));
            using var cts = new CancellationTokenSource();
            _transfers[plan.Info.Id] = cts;
            // Keeps the earlier record so Undo can restore it if storing fails after marking.
            var previous = Index.Record(session, plan.Info.Id);
            var marked = false;
            try
            {
                var temp = await Watchdog.Download(Timeouts.Inactivity, total, activity,
                    ct => client.DownloadAsync(session, (received, size) =>
                    {
                        activity.Touch();
                        // A reported size of 0 gives 0. The update is posted so rows change on the
                        // UI context.
                        var fraction = size > 0 ? (double)received / size : 0;
                        Post(() => SetProgress(rowId, fraction));
                    }, ct), cts.Token);
                // A disconnect during the transfer discards the file and ends this device's queue
                // like a cancellation.
                if (DisconnectedDeviceIds.Contains(plan.Info.Id)) { TryDelete(temp); throw new OperationCanceledException(); }
                var folder = ChooseFolder(plan.Info);
                // True when a folder other than the plain device-name folder was chosen.
                var outOfTheWay = folder != DeviceFolderName(plan.Info);
                var (stored, xrk) = StoreFile(temp, plan.Info, session, folder);
                var lapMs = (client as ILapTimeSource)?.LapTimesMs(session, xrk ?? stored);
                Index.MarkDownloaded(session, plan.Info, stored, xrk, lapMs, DateTime.UtcNow, outOfTheWay, folder);
                marked = true;
                // Saved directly rather than through SaveIndex, so a failure throws into the catch
                // and Undo reverts the mark.
                Database.SaveIndex();
                UpdateRow(rowId, x => x with { Status = SessionStatus.Downloaded, Progress = null });
                summary.Downloaded.Add(session.FileName);
                if (!summary.DeviceNames.Contains(plan.Info.DisplayName)) summary.DeviceNames.Add(plan.Info.DisplayName);
            }
            catch (Exception e)
            {
                // A sessão não gravada volta a ser nova.
                if (marked) Undo(session, plan.Info.Id, previous);
                // Cancellation or disconnect ends the queue. The row goes back to plain New with
                // no error.
                if (CancelRequested || DisconnectedDeviceIds.Contains(plan.Info.Id) || e is OperationCanceledException)
                {
                    UpdateRow(rowId, x => x with { Progress = null, Error = null });
                    break;
                }
                // Aparelho saiu do ar no meio do arquivo: não é falha da sessão; a fila para e ele sai da lista.
                if (e is IDeviceGoneError { DeviceIsGone: true })
                {
                    DashLog.Write($"{plan.Info.DisplayName} saiu do ar durante {session.FileName}: fila interrompida");
                    UpdateRow(rowId, x => x with { Progress = null, Error = null });
                    gone = true;
                    break;
                }
                // Any other failure marks only this row and the queue moves on to the next file.
                DashLog.Write($"{session.FileName} falhou: {e.Message}");
                if (DashException.Is(e, DashErrorKind.LocalNetworkDenied)) LocalNetworkDenied = true;
                UpdateRow(rowId, x => x with { Progress = null, Error = e.Message });
                summary.Failed[session.FileName] = e.Message;
            }
            finally { _transfers.Remove(plan.Info.Id); }
        }
        // A disconnected device is left to Disconnect to update.
        if (DisconnectedDeviceIds.Contains(plan.Info.Id)) return;
        if (gone) { GoOffline(plan.Info.Id); return; }
        // Done only when no new row remains. Rows that failed stay New.
        if (!Sessions.Any(r => r.DeviceId == plan.Info.Id && r.Status == SessionStatus.New)) DoneDeviceIds.Add(plan.Info.Id);
        UpsertDevice(plan.Info, ConnectionStatus.Connected, null);
    }

    void Undo(DashSession session, string deviceId, DownloadRecord? previous)
    {
        if (!Index.Devices.TryGetValue(deviceId, out var rec)) return;
        // Removes the record if there was none before, otherwise restores the earlier one.
        if (previous is null) rec.Sessions.Remove(session.Id);
        else rec.Sessions[session.Id] = previous;
    }

    static void TryDelete(string path) { try { File.Delete(path); } catch (IOException) { } catch (UnauthorizedAccessException) { } }

    /// <summary>Pasta local do aparelho: a escolhida, ou o nome dele (com o serial, se pedido), sem caracteres inválidos.</summary>
    public static string DeviceFolderName(DeviceInfo info, bool serialFolder = false, string? folder = null) =>
        Library.Sanitize(folder ?? (serialFolder ? $"{info.FolderName} - {info.Serial}" : info.FolderName));

    /// <summary>Pasta das sessões do aparelho: a já usada por ele, ou a do nome simples; se outro aparelho já a ocupa,
    /// a com o serial (e um número a mais, se preciso).</summary>
    string ChooseFolder(DeviceInfo info)
    {
        var simple = DeviceFolderName(info);
        // A device keeps its recorded folder, its recorded serial choice, or the plain name once
        // it has sessions, so later files land beside earlier ones.
        if (Index.Devices.TryGetValue(info.Id, out var known))
        {
            if (known.Folder is { } chosen) return chosen;
            if (known.SerialFolder is { } serial) return serial ? DeviceFolderName(info, serialFolder: true) : simple;
            if (known.Sessions.Count > 0) return simple;
        }
        // Without a serial, the plain name is used even if another device holds it.
        if (info.Serial == 0) return simple;
        // Folders of other devices with sessions, compared case-insensitively.
        var taken = Index.Devices.Values.Where(d => d.Info.Id != info.Id && d.Sessions.Count > 0)
                         .Select(d => (d.Folder ?? DeviceFolderName(d.Info, d.SerialFolder ?? false)).ToLowerInvariant())
                         .ToHashSet();
        var candidate = simple;
        // Example: if "Kart" is taken, the next try is "Kart - 123". If that is taken too, "Kart -
        // 123-2" follows, then "-3", and so on.
        for (var attempt = 2; taken.Contains(candidate.ToLowerInvariant()); attempt++)
            candidate = attempt == 2 ? DeviceFolderName(info, true) : Library.Sanitize($"{DeviceFolderName(info, true)}-{attempt - 1}");
        return candidate;
    }

    /// <summary>Guarda a sessão como veio do dash, em Pasta/Dia/Arquivo, e, fora os <c>.alf</c>, tenta gravar ao lado
    /// o <c>.xrk</c> descompactado (<see cref="Zlib.Inflate"/>); se não der, fica só o arquivo do dash.</summary>
    (string Path, string? Xrk) StoreFile(string temp, DeviceInfo info, DashSession session, string folder)
    {
        var dayFolder = Path.Combine(Root, folder, session.DayFolder);
        var path = Path.Combine(dayFolder, session.FileName);
        // A session whose day folder or file name would leave Root or its day folder is rejected
        // and the temporary file deleted.
        if (!IsUnder(Root, path) || !IsUnder(dayFolder, path))
        {
            TryDelete(temp);
            throw new IOException($"Caminho da sessão fora da biblioteca: {session.DayFolder}/{session.FileName}");
        }
        Directory.CreateDirectory(dayFolder);
        var part = path + ".part";
        // The file goes through a ".part" name before replacing any existing file.
        TryDelete(part);
        File.Move(temp, part);
        File.Move(part, path, overwrite: true);
        // .alf files are stored as received, with no .xrk.
        if (Path.GetExtension(path).Equals(".alf", StringComparison.OrdinalIgnoreCase)) return (path, null);
        var xrk = Path.ChangeExtension(path, ".xrk");
        try
        {
            // Inflated into a temporary file, then moved. An IO, data or XRK error deletes the
            // temporary file and keeps only the dash file.
            File.WriteAllBytes(xrk + ".tmp", Telemetria.Zlib.Inflate(File.ReadAllBytes(path)));
            File.Move(xrk + ".tmp", xrk, overwrite: true);
            return (path, xrk);
        }
        catch (Exception e) when (e is IOException or InvalidDataException or XrkException)
        { TryDelete(xrk + ".tmp"); return (path, null); }
    }

    /// <summary>O caminho fica dentro da pasta base (vazia ou relativa vale a partir da pasta corrente).</summary>
    static bool IsUnder(string baseDir, string path)
    {
        // Example: base "lib" and path "lib/a.xrz" give "a.xrz", accepted. "lib/../x" gives "..\x"
        // and "lib" itself gives ".", both rejected.
        var rel = Path.GetRelativePath(Path.GetFullPath(baseDir.Length == 0 ? "." : baseDir), Path.GetFullPath(path));
        return rel != "." && rel != ".." && !Path.IsPathRooted(rel)
            && !rel.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal)
            && !rel.StartsWith(".." + Path.AltDirectorySeparatorChar, StringComparison.Ordinal);
    }

    bool IsStored(DashSession s, string deviceId)
    {
        // Counts as stored only if the index has a record and its file still exists, so files
        // deleted outside the app show as New again.
        var r = Index.Record(s, deviceId);
        return r is not null && File.Exists(r.XrzPath);
    }

    void RefreshStoredRows()
    {
        var changed = false;
        Sessions = Sessions.Select(r =>
        {
            var status = IsStored(r.Session, r.DeviceId) ? SessionStatus.Downloaded : SessionStatus.New;
            // Rows in transfer keep their state.
            if (status == r.Status || r.Progress is not null) return r;
            changed = true;
            return r with { Status = status };
        }).ToList();
        if (changed) Notify();
    }

    async Task Rediscover(bool markOffline = true)
    {
        // Without a discovery hook, the slots stay as they are.
        if (DiscoverClients is null) return;
        var found = await DiscoverClients();
        var old = _slots;
        _slots = found.Select(c => old.FirstOrDefault(s => ReferenceEquals(s.Client, c)) ?? new ClientSlot(c)).ToList();
        if (!markOffline) return;
        // Devices of clients no longer discovered go offline, unless markOffline is false.
        foreach (var gone in old.Where(o => !_slots.Any(s => ReferenceEquals(s.Client, o.Client))).ToList())
            if (gone.Info is { } info) GoOffline(info.Id);
    }

    // --- lista em memória ---

    void SetProgress(string rowId, double fraction)
    {
        var row = Row(rowId);
        // Ignores late callbacks once a row is finished or is no longer transferring (Progress
        // null).
        if (row is null || row.Status != SessionStatus.New || row.Progress is null) return;
        UpdateRow(rowId, x => x with { Progress = fraction });
    }

    void UpdateRow(string id, Func<SessionRow, SessionRow> change)
    {
        var index = Sessions.FindIndex(r => r.Id == id);
        // Unknown ids are ignored. A new list is built, so readers holding the old one are not
        // affected.
        if (index < 0) return;
        var list = Sessions.ToList();
        list[index] = change(list[index]);
        Sessions = list;
        Notify();
    }

    internal void UpsertDevice(DeviceInfo info, ConnectionStatus status, string? message)
    {
        // Entries without a real name or serial are never listed.
        if (!IsRealDevice(info)) return;
        var entry = new DeviceEntry(info, status, message);
        var list = Devices.ToList();
        // Matches by Same or by id, so a device that changed id replaces its old entry.
        var index = list.FindIndex(d => Same(d.Info, info) || d.Id == info.Id);
        if (index >= 0)
        {
            var oldId = list[index].Id;
            list[index] = entry;
            Devices = list;
            if (oldId != info.Id) DropState(oldId); // o mesmo dash com outro id: descarta o estado do id antigo
        }
        else { list.Add(entry); Devices = list; }
        // Every update also refreshes the remembered device and its SSID.
        Remember(info);
        Notify();
    }

    /// <summary>
    /// Last raw listing per device, before the valid-lap filter, so OnlyValidLaps can rebuild rows
    /// without contacting the dash.
    /// </summary>
    readonly Dictionary<string, List<DashSession>> _rawLists = new();
    bool _onlyValidLaps;

    void ReplaceRows(string deviceId, List<DashSession> list)
    {
        _rawLists[deviceId] = list;
        var existing = Sessions.GroupBy(r => r.Id).ToDictionary(g => g.Key, g => g.First());
        var rows = Sessions.Where(r => r.DeviceId != deviceId).ToList();
        foreach (var session in list.Where(Includes))
        {
            var fresh = new SessionRow(deviceId, session, IsStored(session, deviceId) ? SessionStatus.Downloaded : SessionStatus.New);
            // A row still New keeps its progress and error across relistings. Downloaded rows
            // start clean.
            if (existing.TryGetValue(fresh.Id, out var old) && fresh.Status == SessionStatus.New)
                fresh = fresh with { Progress = old.Progress, Error = old.Error };
            rows.Add(fresh);
        }
        // Rows without a start date sort last.
        Sessions = rows.OrderByDescending(r => r.Session.StartDate ?? DateTime.MinValue).ToList();
        Notify();
    }

    // --- notificação e estado ---

    // Postagens agrupadas: um tratador só por vez, mesmo se muitos fios chamarem Notify nesse meio tempo.
    bool _notifyPending;

    void Notify()
    {
        // Sem contexto de interface: avisa na hora.
        if (_ui is null)
        {
            Changed?.Invoke();
            return;
        }
        // Later calls before the posted handler runs are absorbed, so one Changed covers them all.
        if (_notifyPending) return;
        _notifyPending = true;
        _ui.Post(_ => { _notifyPending = false; Changed?.Invoke(); }, null);
    }

    /// <summary>
    /// True after a failed index save, until a later SaveIndex succeeds. This class never retries
    /// on its own.
    /// </summary>
    bool _indexDirty;
    public bool IndexDirty => _indexDirty;

    void SaveIndex()
    {
        try
        {
            Database.SaveIndex();
            _indexDirty = false;
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception e)
        {
            DashLog.Write("índice não gravado: " + e.Message);
            _indexDirty = true; // fica marcado para gravar depois
        }
    }

    /// <summary>
    /// Finished or failed rows count as 1, and others count as their progress, 0 when it is null.
    /// </summary>
    internal static double Fraction(SessionRow r) => r.Status == SessionStatus.Downloaded || r.Error is not null
        ? 1
        : r.Progress ?? 0;

    /// <summary>
    /// Pairs a discovered client with what this store learned about it. Slots are matched to
    /// clients by reference.
    /// </summary>
    internal sealed class ClientSlot
    {
        public ClientSlot(IDashClient client) => Client = client;
        public IDashClient Client { get; }
        /// <summary>
        /// Set by Refresh once a listing identifies the device. It stays null while the client has
        /// never answered.
        /// </summary>
        public DeviceInfo? Info { get; set; }
        /// <summary>
        /// Name and serial the network announced. Refresh uses them to fill in or check the
        /// device's own info.
        /// </summary>
        public (string Name, string? Serial)? Expected { get; set; }
    }
}
