using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using VelroTec.Core.Analise;
using VelroTec.Core.Database;
using VelroTec.Core.Dash;
using VelroTec.Core.Nuvem;
using VelroTec.Core.Telemetria;
using Microsoft.UI.Dispatching;

namespace VelroTec.App.Infra;

/// <summary>
/// O estado da aplicação: a base de sessões, a navegação, a seleção e os
/// ajustes. Disparo de mudanças marshalizado para a thread da interface,
/// para que qualquer parte do código possa notificar sem pensar em thread.
/// </summary>
public sealed class Store
{
    /// <summary>Backend de desenvolvimento — nunca em release.</summary>
    const bool Desenvolvimento = false;

    DispatcherQueue? _ui;
    int _loadId; // descarta aberturas em segundo plano que já não interessam

    public SessionDatabase Database { get; }
    public CloudSync Cloud { get; }
    public DownloadsStore Downloads { get; }
    public AnalysisModel Analysis { get; } = new();
    public Avisos Notifier { get; } = new();

    /// <summary>Pasta de dados da sessão ativa.</summary>
    public string Root => Database.Root;

    public List<DatabaseEntry> Entries { get; private set; } = new();
    // Incrementa em TODA mudança dos dados — recarga de arquivos, sessão
    // atrasada que chega, download novo — para que as grades reconstruam.
    public int Revision { get; private set; }
    public bool AnalysisLoading { get; private set; }
    public string? AnalysisError { get; private set; }

    public event Action? Changed;
    // Nomes da grade — contam na clave de ordenação e de filtro.
    string _aliases = "";

    Store(SessionDatabase db, CloudSync cloud, DownloadsStore downloads)
    {
        Database = db;
        Cloud = cloud;
        Downloads = downloads;
        Analysis.Database = db;
        Library.Trash = Lixeira.Send;

        db.Reloaded += () => Post(Refresh);
        cloud.RemoteChange += () => Post(() => Database.Reload());
        cloud.StateChanged += () => Post(() => Changed?.Invoke());
        cloud.Log = Log.Write;
        Analysis.Changed += () => Changed?.Invoke();
        downloads.Changed += () =>
        {
            // Download changes rebuild the grid only when the alias names changed, since aliases
            // feed sorting and filtering; other download updates do not refresh entries.
            if (AliasKey() != _aliases) Refresh();
        };
        Refresh();
    }

    string AliasKey() => string.Join("\n",
        Downloads.Aliases().OrderBy(k => k.Key).Select(k => k.Key + "=" + k.Value));

    /// <summary>
    /// Liga a base, a nuvem e os downloads.
    /// </summary>
    public static Store Open(string root)
    {
        var db = new SessionDatabase(root);
        var cloud = new CloudSync(db.Bank, db.Root, CloudSettings, new Cofre("VelroTec · nuvem"));
        var c = typeof(Store).Assembly.GetName().Version;
        // Missing version parts default to 1.0.0, for example a null version yields "1.0.0".
        cloud.AppVersion = $"{c?.Major ?? 1}.{c?.Minor ?? 0}.{c?.Build ?? 0}";
        var store = new Store(db, cloud, LiveDownloads(db));
        store.Downloads.Notifier = store.Notifier;
        // The current network state is pushed once up front, because the event only reports later
        // changes.
        cloud.Network(System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable());
        void OnNetwork(object? _, System.Net.NetworkInformation.NetworkAvailabilityEventArgs e) => cloud.Network(e.IsAvailable);
        System.Net.NetworkInformation.NetworkChange.NetworkAvailabilityChanged += OnNetwork;
        Unhook += () => System.Net.NetworkInformation.NetworkChange.NetworkAvailabilityChanged -= OnNetwork;
        cloud.Start();
        return store;
    }

    /// <summary>
    /// A coleta ao vivo real: os downloads ligados ao Wi-Fi, à localização e ao
    /// Bluetooth pelos adaptadores do Windows. O `AutoDownload` fica por último
    /// porque usa a varredura de Wi-Fi que este método já monta.
    /// </summary>
    static DownloadsStore LiveDownloads(SessionDatabase db)
    {
        DashLog.Sink = Log.Write;
        var dl = new DownloadsStore(db)
        {
            DisconnectWhenDone = true,
            OnlyValidLaps = Ajustes.Flag("somenteVoltasValidas", false),
        };
        var wifi = new WindowsWiFi();
        var dir = new DashDirectory(wifi.CurrentSsidAsync);
        var alfano = new AlfanoFinder(new AlfanoBus(new WindowsBluetooth()),
            new Cofre("VelroTec · PIN do Alfano"),
            (name, wrong) => dl.RequestAlfanoPin(name, wrong));
        dl.DiscoverClients = async () =>
        {
            // Both discoveries start before either is awaited, so the Wi-Fi and Bluetooth scans
            // run in parallel.
            var wifiClients = dir.ClientsAsync();
            var bleClients = alfano.ClientsAsync();
            return (await wifiClients).Concat(await bleClients).ToList();
        };
        dl.StartNetworkMonitor = changed =>
        {
            System.Net.NetworkInformation.NetworkAddressChangedEventHandler handler = (_, _) => changed();
            System.Net.NetworkInformation.NetworkChange.NetworkAddressChanged += handler;
            Unhook += () => System.Net.NetworkInformation.NetworkChange.NetworkAddressChanged -= handler;
        };
        dl.AutoDownload = new AutoDownloadCoordinator(dl,
            AutoDownloadMode.AccessPointHopping, TimeSpan.FromSeconds(60),
            scanner: wifi, location: new WindowsLocation(),
            passwords: new Cofre("VelroTec · Wi-Fi do MyChron"));
        return dl;
    }

    /// <summary>
    /// Static so the network handlers registered from the static builders can be removed in
    /// ShutDown; set to null afterwards so a second shutdown does not unsubscribe twice.
    /// </summary>
    static event Action? Unhook;

    /// <summary>Fecha a sessão do app: grava a análise aberta (relembrada no
    /// próximo início), a busca, a coleta automática, os avisos, a nuvem e as
    /// assinaturas de rede.</summary>
    public void ShutDown()
    {
        SaveAnalysis();
        Downloads.StopSearching();
        Downloads.AutoDownload?.Stop();
        Notifier.Unregister();
        Cloud.Stop();
        Unhook?.Invoke();
        Unhook = null;
    }

    public void Attach(DispatcherQueue ui) => _ui = ui;
    /// <summary>
    /// Runs inline before Attach or when already on the UI thread; otherwise queues, so handlers
    /// always run on the interface thread once attached.
    /// </summary>
    void Post(Action a) { if (_ui is null || _ui.HasThreadAccess) a(); else _ui.TryEnqueue(() => a()); }

    void Refresh()
    {
        _aliases = AliasKey();
        Entries = Database.Entries(Downloads.Aliases());
        Revision++;
        Changed?.Invoke();
    }

    // Operações que tocam em arquivos depois terminam chamando Refresh
    // (pelo Reloaded da base): reindexa, varre, importa, apaga.
    public void Saved() => Refresh();

    /// <summary>Ajustes da nuvem: apaga as chaves antigas e lê a configuração
    /// das variáveis de ambiente.</summary>
    public static CloudConfig CloudSettings
    {
        get
        {
            // Reading the settings also removes the old keys, so every access has this side
            // effect.
            foreach (var k in CloudConfig.LegacyKeys) Ajustes.Remove(k);
            return CloudConfig.Load(k => Environment.GetEnvironmentVariable(k), Desenvolvimento);
        }
    }

    /// <summary>Importa arquivos (e o conteúdo de pastas soltas) e recarrega a base.</summary>
    public ImportSummary Import(IEnumerable<string> paths)
    {
        var all = new List<string>();
        foreach (var p in paths)
        {
            // Folders are expanded recursively and filtered by import extension; loose files are
            // passed on as given, whatever their extension.
            if (Directory.Exists(p)) all.AddRange(Directory.EnumerateFiles(p, "*.*", SearchOption.AllDirectories)
                .Where(f => Library.ImportExtensions.Contains(Path.GetExtension(f).ToLowerInvariant())));
            else all.Add(p);
        }
        var summary = Library.ImportFiles(Database, all);
        // Reload raises Reloaded, which posts Refresh, so Entries and Revision update through that
        // path.
        Database.Reload();
        return summary;
    }

    /// <summary>Apaga as fontes (com seus sobrepostos) e recarrega a lista.</summary>
    public void Remove(IReadOnlyCollection<string> ids, bool deleteFiles)
    {
        Library.Remove(Database, ids, deleteFiles);
        Database.Reload();
    }

    /// <summary>Abre a pasta da sessão no gerenciador de arquivos do sistema.</summary>
    public void OpenFolder()
    {
        // Explorer is given an existing folder even on a first run with no data yet.
        Directory.CreateDirectory(Root);
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe",
            "\"" + Root + "\"") { UseShellExecute = true });
    }

    /// <summary>
    /// Mostra o arquivo no gerenciador de arquivos, selecionado quando ele
    /// existe — ou a pasta dele, quando só ela existe.
    /// </summary>
    public static void Reveal(string path)
    {
        if (File.Exists(path))
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe",
                "/select,\"" + path + "\"") { UseShellExecute = true });
        else if (Path.GetDirectoryName(path) is { } dir && Directory.Exists(dir))
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe",
                "\"" + dir + "\"") { UseShellExecute = true });
    }

    // ---- modo de gestão: a conta inteira, só para olhar ----

    /// <summary>A conta que o admin está olhando: o que aparece nas grades e o
    /// que abre na análise vêm daqui.</summary>
    public sealed record AdminView(string Account, string Email, string Root,
        SessionDatabase Db, List<DatabaseEntry> Entries);

    /// <summary>Nulo fora do modo de gestão.</summary>
    public AdminView? Viewing { get; private set; }

    /// <summary>O que a análise e os rankings usam: a conta olhada, quando há.</summary>
    public List<DatabaseEntry> AnalysisEntries => Viewing?.Entries ?? Entries;

    /// <summary>Espelho no Local, separado do cache do cliente.</summary>
    public static string AdminCache =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VelroTec", "admin");

    /// <summary>Abre a conta do cliente: a análise recomeça sobre ela.</summary>
    public void StartViewing(string account, string email, string root)
    {
        // Saved before the sessions are cleared; afterwards Viewing is set and SaveAnalysis would
        // skip, losing the owner's analysis. While a customer is already viewed it skips itself,
        // so the owner's analysis saved on entering stays.
        SaveAnalysis();
        // Switching straight from one viewed account to another closes the previous mirror first
        // without reopening the owner's analysis in between.
        if (Viewing is not null) StopViewing(reopen: false);
        // Bumping the id discards any opening still running against the previous database.
        _loadId++;
        AnalysisLoading = false;
        while (Analysis.Sessions.Count > 0) Analysis.Remove(0);
        var db = new SessionDatabase(root);
        // Aliases are null for the customer's entries because the download aliases belong to the
        // local account.
        Viewing = new AdminView(account, email, root, db, db.Entries(null));
        Analysis.Database = db;
        Changed?.Invoke();
    }

    /// <summary>Volta ao login do admin: a análise reabre a do dono (relembrada).</summary>
    public void StopViewing(bool reopen = true)
    {
        if (Viewing is null) return;
        _loadId++;
        // Cleared directly because a pending load will be ignored by the id check and would never
        // reset it.
        AnalysisLoading = false;
        while (Analysis.Sessions.Count > 0) Analysis.Remove(0);
        Analysis.Database = Database;
        var acc = Viewing.Account;
        // Viewing is cleared before RestoreAnalysis runs, otherwise the restore would read the
        // owner's key but see the admin state.
        Viewing = null;
        // Saiu do modo de gestão: o que o admin baixou para ver não fica no disco.
        AdminMirror.Close(AdminCache, acc);
        Changed?.Invoke();
        if (reopen) RestoreAnalysis();
    }

    /// <summary>Abre uma sessão na análise, em segundo plano. `compare`
    /// acrescenta a sessão à que está aberta, em vez de substituí-la.</summary>
    public void OpenAnalysis(DatabaseEntry e, bool compare = false)
    {
        // Each new opening claims a fresh id, so a slower read that finishes later finds a
        // different _loadId and is dropped instead of overwriting a newer session.
        var id = ++_loadId;
        AnalysisLoading = true;
        AnalysisError = null;
        // Index 0 is removed whether or not a session is open; a comparison keeps the current
        // session and adds the new one.
        if (!compare) Analysis.Remove(0);
        Changed?.Invoke();
        // Only a comparison reuses the open session's origin; a plain opening reads with no origin
        // so the new session sets its own.
        var origin = compare ? Analysis.Data?.Origin : null;
        // The math channel list is copied on the calling thread, so the background read never
        // touches the live collection while it changes.
        var math = (Viewing?.Db ?? Database).MathChannels.ToList();
        Task.Run(() => AnalysisModel.Read(e, origin, math)).ContinueWith(t => Post(() =>
        {
            // Both AnalysisLoading and the error are left as the newer opening set them, since
            // that opening owns them now.
            if (id != _loadId) return; // substituída; fica a nova
            AnalysisLoading = false;
            if (t.Exception is { } ex)
            {
                // A faulted task wraps the read's exception in an AggregateException; the inner
                // message is the one worth showing.
                AnalysisError = ex.InnerException?.Message ?? ex.Message;
                Changed?.Invoke();
                return;
            }
            if (compare) Analysis.Compare(t.Result, e);
            else Analysis.Show(t.Result, e);
        }));
    }

    /// <summary>Grava o que a janela de análise mostra, para a relembrar ao
    /// iniciar o app. Não grava durante uma abertura nem no modo de gestão.</summary>
    public void SaveAnalysis()
    {
        // Saving mid-load would store the half-cleared analysis, and in management mode it would
        // overwrite the owner's remembered analysis with the customer's.
        if (AnalysisLoading || Viewing is not null) return;
        Ajustes.Set(SavedAnalysis.Key(Root), Analysis.Saved.Json());
    }

    /// <summary>Reabre, em segundo plano, o que estava na análise quando o
    /// app fechou. Uma abertura manual que tenha ganhado antes vence.</summary>
    public void RestoreAnalysis()
    {
        var saved = SavedAnalysis.From(Ajustes.Text(SavedAnalysis.Key(Root), ""));
        if (saved is null) return;
        var found = AnalysisModel.Reopenable(saved, Entries);
        // A manual opening that started or finished first wins: with a session already shown or a
        // load in flight, the remembered analysis is not restored.
        if (found.Count == 0 || Analysis.Sessions.Count > 0 || AnalysisLoading) return; // decidido antes
        var id = ++_loadId;
        AnalysisLoading = true;
        AnalysisError = null;
        Changed?.Invoke();
        var math = Database.MathChannels.ToList();
        Task.Run(() =>
        {
            var loaded = new List<(int Session, DatabaseEntry Entry, AnalysisData Data)>();
            foreach (var (session, e) in found)
            {
                // Sessions after the first are read against the first loaded session's origin so
                // they align for comparison; if the first file fails, the next one that opens
                // becomes the reference.
                try { loaded.Add((session, e, AnalysisModel.Read(e, loaded.Count > 0 ? loaded[0].Data.Origin : null, math))); }
                // Arquivo removido ou ilegível: a relembrança continua com o que abre.
                catch (Exception ex) { Log.Write("Análise: não reabriu " + e.Id + ": " + ex.Message); }
            }
            return loaded;
        }).ContinueWith(t => Post(() =>
        {
            if (id != _loadId) return; // já escolheram outra sessão
            AnalysisLoading = false;
            // A faulted task or one where every file failed ends here with no sessions, and the
            // notification lets the view hide the analysis section.
            if (t.IsCompletedSuccessfully && t.Result.Count > 0) Analysis.Restore(saved, t.Result);
            else Changed?.Invoke(); // nada reabriu: a seção some da Análise
        }));
    }
}
