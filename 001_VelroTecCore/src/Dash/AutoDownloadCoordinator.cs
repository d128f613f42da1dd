using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using VelroTec.Core.Nuvem;

namespace VelroTec.Core.Dash
{
    /// <summary>
    /// Runs download cycles against the current network and, in access-point hopping mode, against
    /// nearby dashboard networks. It keeps the single-cycle rule through the store's AutoBusy flag
    /// and gate, and the rule that a pending return to the original network is kept until it
    /// succeeds.
    /// </summary>
    public sealed class AutoDownloadCoordinator
    {
        private readonly DownloadsStore _store;
        private readonly IWiFiScanner? _scanner;
        private readonly Func<WiFiNetwork, IDashClient>? _makeClient;
        private readonly Dictionary<string, IDashClient> _clientsBySsid = new();
        private bool _inFlight;
        private DateTime? _lastScan;
        /// <summary>
        /// Bumped by every cycle that gets the gate. Release only acts for the cycle that still
        /// owns this token, so a cycle that was overtaken cannot clear another cycle's busy state.
        /// </summary>
        private int _cycleToken;
        /// <summary>
        /// Stop increments this. A cycle that was waiting on the gate and sees a different epoch
        /// afterward gives up, so Stop wins even against a cycle that was queued before it.
        /// </summary>
        private int _stopEpoch;
        /// <summary>
        /// Set by Visit when a saved password may have been refused. Connect and Hop compare it to
        /// the SSID to decide whether to ask for a new password, and Connect clears it before and
        /// after.
        /// </summary>
        private string? _rejected;
        /// Rede de origem para onde voltar depois do ciclo: <c>null</c> = nada
        /// pendente; vazia = nenhuma rede (o retorno só desconecta).
        internal string? PendingRestore { get; private set; }
        /// <summary>Rede em que o app está conectado voluntariamente (Conectar), até o usuário desconectar.</summary>
        internal WiFiNetwork? Attached { get; private set; }
        /// <summary>Rede do Conectar cuja senha foi recusada; aguarda outra senha.</summary>
        internal WiFiNetwork? AwaitingPassword { get; private set; }
        /// <summary>
        /// Set only while Visit runs. It lets AbortVisit tell whether a disconnect request targets
        /// the dashboard being visited now.
        /// </summary>
        private WiFiNetwork? _visiting;
        /// <summary>
        /// Read by Cancelled so a user disconnect stops the hop loop. Hop resets it in finally so
        /// the next cycle never inherits an abort.
        /// </summary>
        private bool _abortHop;
        public AutoDownloadMode Mode { get; }
        public TimeSpan Interval { get; set; }
        public HopTiming Timing { get; set; }
        public bool IsRunning { get; private set; }
        public DateTime? LastRun { get; private set; }

        public Func<DateTime> Now { get; set; } = () => DateTime.UtcNow;

        /// Localização: sem ela, o scan retorna vazio e os SSIDs vêm em branco;
        /// pedida antes do scan da Escada de APs.
        public ILocationAuthorizing? Location { get; }

        /// Senhas das redes dos painéis, aprendidas pelo Conectar.
        public VelroTec.Core.Nuvem.ISecretStore Passwords { get; }

        public AutoDownloadCoordinator(DownloadsStore store, AutoDownloadMode mode,
            TimeSpan? interval = null, IWiFiScanner? scanner = null,
            ILocationAuthorizing? location = null, HopTiming? timing = null,
            VelroTec.Core.Nuvem.ISecretStore? passwords = null,
            Func<WiFiNetwork, IDashClient>? makeClient = null)
        {
            _store = store;
            Mode = mode;
            Interval = interval ?? TimeSpan.FromSeconds(60);
            _scanner = scanner;
            Location = location;
            Timing = timing ?? new HopTiming();
            Passwords = passwords ?? new VelroTec.Core.Nuvem.MemorySecretStore();
            _makeClient = makeClient;
            if (location != null)
            {
                // This replaces any handler already on the location object. Once authorization is
                // granted while monitoring, a cycle runs right away instead of waiting for the
                // interval.
                location.OnChange = () =>
                {
                    DashLog.Write($"modoA: Localização mudou para {location.Status}");
                    if (IsRunning && location.Status == LocationAuthorization.Authorized)
                        TaskForget.Detach(RunOnce());
                };
            }
        }

        /// Sem Localização autorizada o scan não vê as redes dos painéis.
        private bool LocationOk => Location == null || Location.Status == LocationAuthorization.Authorized;

        /// "Ativar Localização": aviso aberto → pede na hora; já negada → abre o sistema.
        public void RequestLocationPermission()
        {
            if (Location == null) return;
            if (Location.Status == LocationAuthorization.Denied)
                Location.OpenSystemSettings();
            else
                Location.RequestAuthorization();
        }

        /// Mantém as redes AiM por perto descobertas enquanto não há download,
        /// no máximo uma vez a cada <c>Timing.ScanInterval</c>.
        public async Task ScanIfDue()
        {
            // Scans only when idle in hopping mode with location allowed. Scanning during a
            // download would disturb the Wi-Fi join in progress.
            if (Mode != AutoDownloadMode.AccessPointHopping || _scanner == null || _store.AutoBusy || _store.IsDownloading || !LocationOk) return;
            if (_lastScan.HasValue && Now() - _lastScan < Timing.ScanInterval) return;
            await ScanDashes(_scanner);
        }

        /// Varredura periódica: preenche as redes AiM perto, exceto a rede em que
        /// a máquina já está (a lista de baixo é das outras).
        private async Task<List<WiFiNetwork>> ScanDashes(IWiFiScanner scanner)
        {
            // The timestamp is set before the scan, so a failing scan still counts toward
            // ScanInterval and is not retried in a tight loop.
            _lastScan = Now();
            DashLog.Write("modoA: início do scan");
            var networks = new List<WiFiNetwork>();
            try
            {
                // A scan failure is only logged. The empty list then becomes NearbyNetworks, so
                // stale entries get cleared.
                networks = await scanner.ScanAsync();
            }
            catch (Exception ex)
            {
                DashLog.Write($"modoA: scan erro {ex.Message}");
            }
            DashLog.Write($"modoA: SSIDs vistos [{string.Join(", ", networks.Select(n => n.Ssid))}]");
            var current = await scanner.CurrentSsidAsync();
            var visible = AimSsid.DashNetworks(networks).Where(n => n.Ssid != current).ToList();
            DashLog.Write($"modoA: redes AiM [{string.Join(", ", visible.Select(d => d.Ssid + " " + Lock(d)))}]");
            _store.NearbyNetworks = visible;
            return visible;
        }

        /// Senha guardada no cofre para a rede.
        /// <c>null</c> = rede aberta ou nenhuma senha salva.
        private string? Password(WiFiNetwork n) =>
            n.Secured == false ? null : Passwords.Get(AimSsid.PasswordAccount(n.Ssid));

        /// Conexão voluntária a partir de uma rede AiM vista pelo scan.
        /// Após a conexão, lista o conteúdo do painel e fica conectado até o
        /// Desconectar. Devolve o resumo da listagem ou <c>null</c> se falta a
        /// autorização de Localização, a rede pede uma senha que não está salva,
        /// outra automação está em andamento ou não há scanner.
        public async Task<DownloadRunSummary?> Connect(string ssid)
        {
            if (_scanner == null) return null;
            // A network missing from the last scan is tried with a placeholder RSSI of -60 and
            // unknown security, so the password check below does not block it.
            var network = _store.NearbyNetworks.FirstOrDefault(n => n.Ssid == ssid)
                ?? new WiFiNetwork(ssid, -60, null);
            DashLog.Write($"modoA: conectar escolhido {ssid} {Lock(network)}");
            if (!LocationOk)
            {
                DashLog.Write($"modoA: conectar {ssid} sem Localização");
                _store.AutoActivity = AutoDownloadActivity.NeedsLocationPermission;
                return null; // O aviso de Localização pede na hora.
            }
            // This only triggers when the network is known to be secured. With unknown security,
            // the join is attempted without a password.
            if (network.Secured == true && Password(network) == null)
            {
                // Redes abertas nunca pedem; redes seguras sem senha conhecida
                // não conectam sozinhas, então o aplicativo pergunta.
                DashLog.Write($"modoA: {ssid} tem senha e nenhuma está salva: pede ao usuário");
                _store.PasswordRejected = false;
                _store.PasswordRequest = AvailableDash.From(network);
                return null;
            }
            // Only one voluntary attachment is kept. Leaving the other dashboard first lets its
            // pending return run before the new hop saves an original network.
            if (Attached is { } other && other.Ssid != ssid)
            {
                var otherDash = AvailableDash.From(other);
                await _store.Disconnect(_store.Devices.FirstOrDefault(d => DownloadsStore.Matches(otherDash, d.Info))?.Id ?? otherDash.Id);
            }
            _rejected = null;
            // The result is null when Exclusive skipped the cycle. Then no result is returned, and
            // _rejected stays null, so no password prompt appears.
            var results = await Exclusive(() => Hop(new List<WiFiNetwork> { network }, _scanner, stay: true));
            var result = results?.FirstOrDefault();
            if (_rejected == ssid)
            {
                // A senha salva deixou de ser a da rede (trocada fora): apaga e pede de novo.
                DashLog.Write($"modoA: {ssid} recusou a senha salva: apagada, pede de novo");
                Passwords.Delete(AimSsid.PasswordAccount(ssid));
                _store.PasswordRejected = true;
                _store.PasswordRequest = AvailableDash.From(network);
            }
            _rejected = null;
            return result;
        }

        /// O usuário desistiu de digitar outra senha: volta à rede de origem.
        internal async Task CancelPasswordRetry()
        {
            if (AwaitingPassword == null || _scanner == null) return;
            AwaitingPassword = null;
            DashLog.Write("modoA: pedido de senha cancelado; volta à rede anterior");
            await Exclusive(async () =>
            {
                if (PendingRestore is { } back)
                    await Restore(back, _scanner);
                return new List<DownloadRunSummary>();
            });
        }

        public async Task<List<DownloadRunSummary>> RunOnce()
        {
            // The null result of a skipped cycle becomes an empty list, so callers never see null.
            return await Exclusive(async () =>
            {
                LastRun = Now();
                // Cleared at the start of each cycle, so devices the user disconnected earlier are
                // only excluded for the cycle that follows.
                _store.DisconnectedDeviceIds.Clear();
                var results = new List<DownloadRunSummary>();
                var current = await _store.DownloadNewAutomatic();
                if (!current.IsEmpty) results.Add(current);
                // The current network is always downloaded first. Hopping happens only afterward
                // and only if no cancel arrived meanwhile.
                if (Mode == AutoDownloadMode.AccessPointHopping && _scanner != null && !Cancelled)
                {
                    results.AddRange(await HopAll(_scanner));
                }
                foreach (var r in results)
                    if (r.NotificationBody is { } body && _store.Notifier is { } notifier)
                        await notifier.NotifyAsync("VelroTec", body);
                return results;
            }) ?? new List<DownloadRunSummary>();
        }

        /// <summary>
        /// Começa o monitoramento (idempotente): roda um ciclo agora; os
        /// seguintes vêm do <see cref="RunIfDue"/>.
        /// </summary>
        public void Start()
        {
            if (IsRunning) return;
            IsRunning = true;
            DashLog.Write($"modoA: download automático iniciado (modo {Mode}, intervalo {Interval.TotalSeconds:0} s)");
            TaskForget.Detach(RunOnce()); // pegar o que já está
        }

        /// <summary>Roda um ciclo se o intervalo regular (60 s, configurável) já passou.</summary>
        public async Task RunIfDue()
        {
            if (!IsRunning) return;
            // Interval 60 s, LastRun 10:00:00: a call at 10:00:59 does nothing, a call at 10:01:00
            // runs.
            if (LastRun != null && Now() - LastRun.Value < Interval) return;
            await RunOnce();
        }

        public void Stop()
        {
            DashLog.Write("modoA: download automático parado");
            _stopEpoch++;
            IsRunning = false;
            // A cycle in progress is not interrupted right away. It stops at the next Cancelled
            // check inside the hop and WaitForDash loops.
            if (_store.AutoBusy) _store.CancelRequested = true;
        }

        /// <summary>Mudança de Wi-Fi percebida: com um retorno pendente, dá o
        /// retorno por concluído se a máquina já está fora das redes AiM.</summary>
        internal async Task NetworkChanged()
        {
            // An empty PendingRestore (no original network) is left for Restore. Settled alone
            // would never finish it.
            if (_scanner is { } s && PendingRestore is { Length: > 0 } pending)
                await Settled(pending, s);
        }

        private bool Cancelled => _abortHop || _store.CancelRequested;

        /// <summary>Desconectar durante a visita ao painel: interrompe o ciclo.</summary>
        internal void AbortVisit(string deviceId)
        {
            if (Mode != AutoDownloadMode.AccessPointHopping || _visiting is not { } visiting
                || !Refers(deviceId, visiting)) return;
            DashLog.Write($"modoA: desconectar {deviceId} (interrompe o ciclo)");
            _abortHop = true;
        }

        /// <summary>Desconectar: se a rede atual é a do painel e há retorno
        /// pendente, volta à rede de origem. Devolve true se assumiu o retorno.</summary>
        internal async Task<bool> Leave(string deviceId)
        {
            if (Mode != AutoDownloadMode.AccessPointHopping || _scanner == null
                || PendingRestore is not { } pending) return false;
            var ssid = await _scanner.CurrentSsidAsync();
            // Runs only when the machine is currently on a dashboard network that matches the
            // device. Otherwise the caller handles the disconnect itself.
            if (ssid == null || !AimSsid.Matches(ssid)
                || !Refers(deviceId, new WiFiNetwork(ssid, -60, null))) return false;
            DashLog.Write($"modoA: desconectar {ssid} (volta para {(pending.Length == 0 ? "(nenhuma)" : pending)})");
            Attached = null;
            await Restore(pending, _scanner);
            return true;
        }

        /// Se o aparelho indicado é o painel dessa rede.
        private bool Refers(string deviceId, WiFiNetwork network)
        {
            var dash = AvailableDash.From(network);
            if (dash.Id == deviceId) return true;
            var info = _store.Devices.FirstOrDefault(d => d.Id == deviceId)?.Info;
            return info != null && DownloadsStore.Matches(dash, info);
        }

        /// Um ciclo por vez, fora de download manual e dentro da trava da loja.
        /// <c>null</c> = ciclo pulado.
        private async Task<List<DownloadRunSummary>?> Exclusive(Func<Task<List<DownloadRunSummary>>> body)
        {
            // The check happens before any await, so two calls on the same context cannot both set
            // _inFlight.
            if (_inFlight || _store.IsDownloading || _store.AutoBusy)
            {
                DashLog.Write($"modoA: ciclo pulado ({(_inFlight || _store.AutoBusy ? "outro ciclo em andamento" : "download manual em andamento")})");
                return null;
            }
            _inFlight = true;
            var epoch = _stopEpoch;
            await _store.AcquireGate();
            // State is checked again after waiting for the gate, because a manual download,
            // another cycle or Stop may have started while this call waited.
            if (_store.IsDownloading || _store.AutoBusy || Cancelled || epoch != _stopEpoch)
            {
                DashLog.Write("modoA: ciclo pulado depois da trava");
                _inFlight = false;
                _store.ReleaseGate();
                return null;
            }
            var token = ++_cycleToken;
            _store.AutoBusy = true;
            _store.CancelRequested = false;
            List<DownloadRunSummary> results;
            try
            {
                results = await body();
            }
            finally
            {
                // Release runs even if body throws. ResumePendingNetwork then only runs on
                // success.
                Release();
            }
            // Runs after the gate is released, so the store's resume step does not wait on the
            // gate this cycle held.
            await _store.ResumePendingNetwork();
            return results;

            void Release()
            {
                if (_cycleToken != token || !_store.AutoBusy) return;
                _inFlight = false;
                _store.AutoBusy = false;
                _store.CancelRequested = false;
                _store.ReleaseGate();
            }
        }

        /// Escada de APs: visita cada painel por perto com senha conhecida (ou aberto).
        private async Task<List<DownloadRunSummary>> HopAll(IWiFiScanner scanner)
        {
            if (Location != null)
            {
                // Asking happens without waiting. This cycle still gets only the current network,
                // and the OnChange handler starts a new cycle once permission is granted.
                if (Location.Status == LocationAuthorization.NotDetermined)
                    Location.RequestAuthorization();
                if (Location.Status != LocationAuthorization.Authorized)
                {
                    DashLog.Write("modoA: sem autorização de Localização: só a rede atual");
                    _store.AutoActivity = AutoDownloadActivity.NeedsLocationPermission;
                    return new List<DownloadRunSummary>();
                }
            }
            _store.AutoActivity = AutoDownloadActivity.Scanning;
            var dashes = await ScanDashes(scanner);
            _store.AutoActivity = AutoDownloadActivity.Idle;
            var reachable = dashes.Where(n =>
            {
                if (n.Secured != true || Password(n) != null) return true;
                DashLog.Write($"modoA: {n.Ssid} tem senha e nenhuma está salva: pulado");
                return false;
            }).ToList();
            // Even with nothing to visit, a return left over from an earlier failed cycle is
            // attempted here.
            if (reachable.Count == 0 || Cancelled)
            {
                DashLog.Write("modoA: nenhuma rede AiM" + (Cancelled ? " (cancelado)" : ""));
                if (PendingRestore is { } back)
                    await Restore(back, scanner);
                return new List<DownloadRunSummary>();
            }
            return await Hop(reachable, scanner);
        }

        /// Visita as redes em ordem (um painel por número de série) e volta à
        /// rede de origem; com <paramref name="stay"/>, fica na rede do painel.
        private async Task<List<DownloadRunSummary>> Hop(List<WiFiNetwork> networks, IWiFiScanner scanner, bool stay = false)
        {
            // This resumes after a refused password. The machine is still off its original
            // network, so the saved original is reused instead of reading the dashboard SSID as
            // "original".
            var resuming = stay && networks.Count == 1
                && AwaitingPassword?.Ssid == networks[0].Ssid && PendingRestore != null;
            AwaitingPassword = null;
            if (!resuming && PendingRestore is { } back)
            {
                Attached = null;
                // A failed return aborts the hop. Otherwise the dashboard SSID would be saved as
                // the network to go back to.
                if (!await Restore(back, scanner)) return new List<DownloadRunSummary>();
            }
            _abortHop = false;
            try
            {
                var original = resuming
                    ? (PendingRestore ?? "")
                    : (await scanner.CurrentSsidAsync() ?? "");
                DashLog.Write($"modoA: rede atual guardada {(original.Length == 0 ? "(nenhuma)" : original)}");
                PendingRestore = original;
                var results = new List<DownloadRunSummary>();
                var seen = new HashSet<string>();
                foreach (var network in networks)
                {
                    if (Cancelled) break;
                    var serial = AimSsid.Serial(network.Ssid);
                    // Two SSIDs with the same serial are visited once. Parsing as uint makes
                    // serials "0123" and "123" give the same key "123".
                    var key = serial != null && uint.TryParse(serial, out var number)
                        ? number.ToString(CultureInfo.InvariantCulture)
                        : network.Ssid;
                    if (seen.Contains(key)) continue;
                    var result = await Visit(network, scanner, download: !stay);
                    // A dashboard that could not be reached keeps its key free, so a later SSID
                    // with the same serial can still be tried.
                    if (result.Unreachable.Count == 0) seen.Add(key);
                    results.Add(result);
                    if (stay && _rejected == network.Ssid)
                    {
                        AwaitingPassword = network;
                        DashLog.Write("modoA: senha recusada; aguarda outra senha sem voltar");
                        return results;
                    }
                    // The machine stays on the dashboard network for a successful Connect, or when
                    // the user aborted while on it. Leave then handles the return.
                    if (await scanner.CurrentSsidAsync() == network.Ssid
                        && (stay && result.Unreachable.Count == 0 && !Cancelled || _abortHop))
                    {
                        Attached = network;
                        DashLog.Write($"modoA: conectado a {network.Ssid}; volta no Desconectar");
                        return results;
                    }
                }
                await Restore(original, scanner);
                return results;
            }
            finally
            {
                _abortHop = false;
            }
        }

        /// Associa à rede do painel, espera o HELLO e lista (ou baixa) as sessões.
        private async Task<DownloadRunSummary> Visit(WiFiNetwork network, IWiFiScanner scanner, bool download)
        {
            DashLog.Write($"modoA: escolhido {network.Ssid} (RSSI {network.Rssi}, {Lock(network)})");
            var id = AvailableDash.From(network).Id;
            _store.ConnectingDeviceId = id;
            _visiting = network;
            try
            {
                var summary = new DownloadRunSummary();
                // Marked unreachable up front. Every early return below reports the dashboard as
                // unreachable.
                summary.Unreachable.Add(network.Ssid);
                var password = Password(network);
                var error = await Retry(Timing.JoinBackoff,
                    $"associação {network.Ssid}{(password == null ? "" : " (com senha salva)")}",
                    WiFiException.IsWrongPassword,
                    () => scanner.JoinAsync(network, password));
                if (error != null)
                {
                    if (password != null)
                    {
                        // The password is only flagged when the error may be a wrong password.
                        // Other failures keep the saved password.
                        if (WiFiException.MayBeWrongPassword(error))
                            _rejected = network.Ssid;
                        else
                            DashLog.Write($"modoA: {network.Ssid} falhou sem ser senha: senha salva mantida");
                    }
                    return summary;
                }
                var client = await WaitForDash(network, scanner);
                if (client == null)
                {
                    DashLog.Write($"modoA: HELLO erro (o painel não respondeu em {Timing.DashTimeout.TotalSeconds:0} s)");
                    return summary;
                }
                DashLog.Write("modoA: HELLO ok");
                // This is cleared once HELLO succeeds. The finally only clears it if no one else
                // has replaced it.
                _store.ConnectingDeviceId = null;
                var identity = (AimSsid.Name(network.Ssid), AimSsid.NumericSerial(network.Ssid));
                var listed = download
                    ? await _store.SyncLocked(client, identity)
                    : await _store.ListLocked(client, identity);
                DashLog.Write(listed.Unreachable.Count == 0 ? "modoA: LIST ok" : $"modoA: LIST erro {_store.ListingError ?? "?"}");
                if (download)
                    DashLog.Write($"modoA: download {listed.Downloaded.Count}/{listed.Downloaded.Count + listed.Failed.Count}");
                return listed;
            }
            finally
            {
                if (_store.ConnectingDeviceId == id) _store.ConnectingDeviceId = null;
                _visiting = null;
            }
        }

        /// Clientes possíveis do painel: um por rede (guardado) ou os descobertos pela loja.
        private async Task<List<IDashClient>> Candidates(WiFiNetwork network)
        {
            if (_makeClient != null)
            {
                // One client per SSID is created and reused for later visits to that network.
                if (!_clientsBySsid.TryGetValue(network.Ssid, out var client))
                    _clientsBySsid[network.Ssid] = client = _makeClient(network);
                return new List<IDashClient> { client };
            }
            var discover = _store.DiscoverClients;
            return discover != null ? await discover() : new List<IDashClient>();
        }

        /// Espera até <c>Timing.DashTimeout</c> um painel que responda e confira
        /// com o número de série ou o nome do SSID.
        private async Task<IDashClient?> WaitForDash(WiFiNetwork network, IWiFiScanner scanner)
        {
            var deadline = Now() + Timing.DashTimeout;
            var serial = AimSsid.NumericSerial(network.Ssid);
            var name = AimSsid.Name(network.Ssid);
            while (!Cancelled)
            {
                if (await scanner.CurrentSsidAsync() == network.Ssid)
                {
                    foreach (var client in await Candidates(network))
                    {
                        VelroTec.Core.Database.DeviceInfo info;
                        try
                        {
                            info = await client.DeviceInfoAsync(CancellationToken.None);
                        }
                        catch (Exception)
                        {
                            continue;
                        }
                        // Replies from a host that is not the dashboard access point, or without
                        // an STCP version, are ignored.
                        if (info.StcpVersion == null || !AimSsid.IsApHost(info.Host)) continue;
                        uint? infoSerial = info.Serial == 0 ? null : info.Serial;
                        var infoName = DownloadsStore.IsIpLike(info.Name) || info.Name.Length == 0 ? null : info.Name;
                        bool matches;
                        if (serial != null && infoSerial is { } number)
                            matches = AimSsid.SerialMatches(serial, number);
                        else if (infoSerial == null && infoName == null)
                            matches = true;
                        else if (serial == null && name == null)
                            matches = true;
                        else
                            matches = name != null && string.Equals(infoName, name, StringComparison.OrdinalIgnoreCase);
                        if (matches) return client;
                    }
                }
                // The deadline is checked after a full pass, so at least one probe happens even
                // with DashTimeout zero.
                if (Now() >= deadline) return null;
                await Pause(Timing.DashPoll);
            }
            return null;
        }

        /// Volta à rede de origem (vazia = só desconecta). Falhando, deixa o
        /// retorno pendente para o próximo ciclo.
        private async Task<bool> Restore(string original, IWiFiScanner scanner)
        {
            if (original.Length == 0)
            {
                DashLog.Write("modoA: voltando para (nenhuma rede): desconecta");
                await scanner.DisconnectAsync();
                PendingRestore = null;
                return true;
            }
            if (await Settled(original, scanner)) return true;
            // A disconnect followed by ReassociateWait relies on the OS rejoining a known network.
            // Any non-dashboard network counts as a finished return.
            DashLog.Write($"modoA: retorno: desconecta (o Windows volta sozinho a {original})");
            await scanner.DisconnectAsync();
            await Pause(Timing.ReassociateWait);
            if (await Settled(original, scanner)) return true;
            var current = await scanner.CurrentSsidAsync();
            DashLog.Write($"modoA: retorno erro: SSID atual {current ?? "nenhum"} ≠ {original}; tenta de novo no próximo ciclo");
            PendingRestore = original;
            return false;
        }

        /// O retorno está concluído se a máquina está numa rede que não é de painel.
        private async Task<bool> Settled(string original, IWiFiScanner scanner)
        {
            var current = await scanner.CurrentSsidAsync();
            // Having no network, or still being on a dashboard network, means the return is not
            // yet done.
            if (current == null || AimSsid.Matches(current)) return false;
            DashLog.Write(current == original ? $"modoA: retorno ok {original}" : $"modoA: retorno ok em {current} (original {original})");
            PendingRestore = null;
            return true;
        }

        /// Tenta o passo uma vez e mais uma por pausa de <paramref name="backoff"/>.
        /// Devolve <c>null</c> no sucesso ou o último erro.
        private async Task<Exception?> Retry(TimeSpan[] backoff, string step, Func<Exception, bool> stopIf, Func<Task> action)
        {
            Exception? last = null;
            // A backoff of length n gives up to n+1 attempts. For example, {1 s, 2 s} gives three
            // attempts with pauses of 1 s and 2 s.
            for (var i = 0; i <= backoff.Length; i++)
            {
                try
                {
                    await action();
                    DashLog.Write($"modoA: {step} ok");
                    return null;
                }
                catch (Exception ex)
                {
                    DashLog.Write($"modoA: {step} erro {ex.Message}");
                    last = ex;
                    if (stopIf(ex))
                    {
                        DashLog.Write("modoA: senha incorreta: sem novas tentativas");
                        break;
                    }
                }
                if (i < backoff.Length)
                    await Pause(backoff[i]);
            }
            return last;
        }

        private static Task Pause(TimeSpan t) =>
            t > TimeSpan.Zero ? Task.Delay(t) : Task.CompletedTask;

        private static string Lock(WiFiNetwork n) => n.Secured switch
        {
            true => "🔒",
            false => "aberta",
            null => "segurança ?",
        };
    }
}
