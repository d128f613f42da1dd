using System.Diagnostics;
using VelroTec.Core.Dash;
using VelroTec.Core.Database;
using VelroTec.Core.Telemetria;
using VelroTec.Stubs.MyChron;

namespace VelroTec.Core.Tests;

/// <summary>Download de um MyChron pelo Wi-Fi contra o dublê (stubs/MyChron) em 127.0.0.1.</summary>
public sealed class MyChronTests : IDisposable
{
    /// <summary>
    /// _dir holds the files the dash serves, and _lib holds the library that downloads go into.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("mychron-").FullName;
    private readonly string _lib = Directory.CreateTempSubdirectory("mychron-lib-").FullName;
    private readonly MyChronDash _dash;

    /// <summary>
    /// In session i, lap 2 runs from 60 to 110.5 + i s, so the best lap is 51.5, 52.5 or 53.5 s,
    /// and the GPS track differs in length for each session.
    /// </summary>
    public MyChronTests()
    {
        // Três sessões .xrk de dias e melhores voltas diferentes.
        for (var i = 1; i <= 3; i++)
            XrkFile.Write(Path.Combine(_dir, $"a_000{i}.xrk"), new XrkSession
            {
                Driver = "Ana", Track = "Granja Viana", Date = $"05/0{i}/24", Time = "10:30:00",
                Laps = [new(1, 0, 60, LapKind.Out), new(2, 60, 110.5 + i, LapKind.Timed), new(3, 110.5 + i, 170, LapKind.In)],
                Gps = [.. Enumerable.Range(0, 18 * i).Select(k => new GpsSample(k * 10.0 / i, -23.5 + k * 1e-4, -46.8, 60))],
            });
        _dash = new MyChronDash(_dir) { Stride = 64 };
        _dash.Start();
    }

    public void Dispose()
    {
        _dash.Dispose();
        Directory.Delete(_dir, true);
        Directory.Delete(_lib, true);
    }

    /// <summary>
    /// Each read returns a new config, and the empty RetryDelays makes a failed call fail at once.
    /// </summary>
    private AimClientConfig Config => new()
    {
        Host = "127.0.0.1", TcpPort = _dash.TcpPort, UdpPort = _dash.UdpPort, ConnectTimeout = TimeSpan.FromSeconds(2),
        ReadTimeout = TimeSpan.FromSeconds(2), ListTimeout = TimeSpan.FromSeconds(5), TransferTimeout = TimeSpan.FromSeconds(10),
        RetryDelays = [],
    };

    private long Size(int i) => new FileInfo(Path.Combine(_dir, $"a_000{i}.xrk")).Length;

    /// <summary>
    /// Exactly one dash must be discovered on the current network.
    /// </summary>
    private async Task<IDashClient> Client() => Assert.Single(await new DashDirectory(new MockWiFiScanner().CurrentSsidAsync, Config).ClientsAsync());

    /// <summary>Uma biblioteca nova que acha o dublê como o programa acha os painéis.</summary>
    private DownloadsStore Store()
    {
        var dir = new DashDirectory(new MockWiFiScanner().CurrentSsidAsync, Config);
        return new DownloadsStore(new SessionDatabase(_lib))
        {
            DiscoverClients = async () => [.. await dir.ClientsAsync()],
            Timeouts = new DownloadTimeouts { Inactivity = TimeSpan.FromSeconds(2), Listing = TimeSpan.FromSeconds(5) },
        };
    }

    [Fact]
    public async Task FindsTheDashAndReadsItsIdentity()
    {
        var info = await (await Client()).DeviceInfoAsync();
        Assert.Equal((MyChronDash.DefaultName, MyChronDash.DefaultSerial, DeviceModel.MyChron6, 9),
                     (info.Name, info.Serial, info.Model, info.StcpVersion));
    }

    [Fact]
    public async Task DownloadsNewSessionsIntoTheLibraryOnce()
    {
        var store = Store();
        // In SameNetwork mode a single run makes one visit, which downloads all three sessions.
        var auto = new AutoDownloadCoordinator(store, AutoDownloadMode.SameNetwork, scanner: new MockWiFiScanner(), location: new MockLocationAuthorizer());
        Assert.Equal(3, Assert.Single(await auto.RunOnce()).Downloaded.Count);
        // Newest first: the file written with date 05/0i/24 lists as 0i/05/2024 with 3 laps, and
        // for i = 1 the best lap is 111.5 − 60 = 51.5 s = 51500 ms.
        Assert.Equal(new[] { 3, 2, 1 }.Select(i => $"a_000{i}.xrk 0{i}/05/2024 10:30:00 {Size(i)} 3 {50500 + 1000 * i}"),
                     store.Sessions.Select(r => $"{r.Session.FileName} {r.Session.Date} {r.Session.Time} {r.Session.Size} {r.Session.Laps} {r.Session.BestLapMs}"));
        var entries = store.Database.Entries();
        Assert.Equal(3, entries.Count);
        // Each library file must match the file on the dash byte for byte.
        Assert.All(entries, e => Assert.Equal(File.ReadAllBytes(Path.Combine(_dir, e.Session.FileName)), File.ReadAllBytes(e.FilePath)));
        Assert.All(entries, e => Assert.Equal(MyChronDash.DefaultSerial.ToString(), e.DeviceId));
        // A second pass finds every session already in the library and downloads nothing.
        Assert.Empty((await store.DownloadNew()).Downloaded);
    }

    /// <summary>O dublê como o painel responde na rede dele: com o endereço do ponto de acesso.</summary>
    private sealed class OnItsNetwork(IDashClient dash) : IDashClient
    {
        /// <summary>
        /// Reports the access-point host as the dash's address, and the other calls pass through
        /// unchanged.
        /// </summary>
        public async Task<DeviceInfo> DeviceInfoAsync(CancellationToken ct = default) =>
            await dash.DeviceInfoAsync(ct) with { Host = AimProtocol.AccessPointHost };
        public Task<List<DashSession>> ListSessionsAsync(CancellationToken ct = default) => dash.ListSessionsAsync(ct);
        public Task<bool> IsRecordingAsync(CancellationToken ct = default) => dash.IsRecordingAsync(ct);
        public Task<string> DownloadAsync(DashSession session, Action<long, long> progress, CancellationToken ct = default) =>
            dash.DownloadAsync(session, progress, ct);
    }

    [Fact]
    public async Task HoppingVisitsEveryDashThoughEachIsDisconnectedWhenDone()
    {
        var folder = Directory.CreateTempSubdirectory("mychron-2-").FullName;
        File.Copy(Path.Combine(_dir, "a_0001.xrk"), Path.Combine(folder, "a_0009.xrk"));
        // A second dash with another serial serves a copy of a_0001 as a_0009.
        using var second = new MyChronDash(folder, 6020001) { Stride = 64 };
        second.Start();
        // Da rede do box nenhum painel é visto: só o salto entre as redes deles alcança os dois. Criada fora do
        // contexto do xunit, a loja recebe o progresso na hora, em ordem, como na janela de um só thread.
        var store = await Task.Run(() => new DownloadsStore(new SessionDatabase(_lib)) { DisconnectWhenDone = true });
        // Paddock is the starting network, and the two dashes' networks are reachable only by
        // hopping.
        var scanner = new MockWiFiScanner([new("Paddock", -50, true), new("AiM-MYC6-6013123", -55, false), new("AiM-MYC6-6020001", -60, false)]);
        // makeClient points the network ending in 6020001 at the second dash's ports and every
        // other network at the first.
        store.AutoDownload = new AutoDownloadCoordinator(store, AutoDownloadMode.AccessPointHopping, scanner: scanner,
            location: new MockLocationAuthorizer(), timing: HopTiming.Instant,
            makeClient: n => new OnItsNetwork(new AimDashClient(n.Ssid.EndsWith("6020001")
                ? Config with { TcpPort = second.TcpPort, UdpPort = second.UdpPort } : Config)));
        var visits = await store.AutoDownload.RunOnce();
        // The first dash yields its three sessions and the second its single one.
        Assert.Equal([3, 1], visits!.Select(v => v.Downloaded.Count));
        // After hopping, the scanner is back on the starting network.
        Assert.Equal("Paddock", await scanner.CurrentSsidAsync());
        Directory.Delete(folder, true);
    }

    [Fact]
    public async Task RenameAndForgetTheDashAndItsDownloads()
    {
        var store = Store();
        await store.Refresh();
        await store.DownloadNew();
        var id = MyChronDash.DefaultSerial.ToString();
        // The device id is the serial as text, and Rename changes the title shown for that device.
        store.Rename(id, "Kart 7");
        Assert.Equal("Kart 7", store.Title(Assert.Single(store.Devices)));
        // Forgetting downloads without deleting files empties the library entries and marks every
        // listed session New again.
        store.ForgetDownloads(id, deleteFiles: false);
        Assert.Empty(store.Database.Entries());
        Assert.All(store.Sessions, r => Assert.Equal(SessionStatus.New, r.Status));
        store.Forget(id);
        Assert.Empty(store.Devices);
    }

    [Fact]
    public async Task CancelMidTransferLeavesNoPartFile()
    {
        var store = Store();
        await store.Refresh();
        // A 50 ms delay per chunk keeps the transfer running long enough for the handler to see
        // progress.
        _dash.ChunkDelay = TimeSpan.FromMilliseconds(50);
        // Cancels as soon as any session reports progress.
        store.Changed += () => { if (store.Sessions.Any(r => r.Progress > 0)) store.CancelDownload(); };
        Assert.Empty((await store.DownloadNew()).Downloaded);
        Assert.All(store.Sessions, r => Assert.Equal(SessionStatus.New, r.Status));
        // The library holds no .xrk or partial file, and the temp folder holds no part file for
        // a_0003.
        Assert.Empty(Directory.GetFiles(_lib, "*.xrk*", SearchOption.AllDirectories));
        Assert.Empty(Directory.GetFiles(Path.Combine(Path.GetTempPath(), "VelroTec"), "*-a_0003.xrk.part"));
    }

    [Fact]
    public async Task DashStoppedMidDownloadGoesOffline()
    {
        var store = Store();
        await store.Refresh();
        _dash.ChunkDelay = TimeSpan.FromMilliseconds(50);
        // Stops the dash during the transfer.
        store.Changed += () => { if (store.Sessions.Any(r => r.Progress > 0)) _dash.Dispose(); };
        var clock = Stopwatch.StartNew();
        var summary = await store.DownloadNew();
        // The 2 s inactivity timeout must end the attempt well under 5 s.
        Assert.True(clock.Elapsed < TimeSpan.FromSeconds(5));
        // An interrupted session counts as neither downloaded nor failed.
        Assert.Equal((0, 0), (summary.Downloaded.Count, summary.Failed.Count));
        Assert.Equal(ConnectionStatus.Offline, Assert.Single(store.Devices).Status);
        Assert.Empty(Directory.GetFiles(_lib, "*.xrk*", SearchOption.AllDirectories));
    }

    [Fact]
    public async Task MissingFileIsNotFound()
    {
        // a_0009.xrk is not on the dash, so the download throws FileNotFound.
        var e = await Assert.ThrowsAsync<DashException>(async () => await (await Client()).DownloadAsync(new DashSession("a_0009.xrk", 10, "", "", 0), (_, _) => { }));
        Assert.Equal(DashErrorKind.FileNotFound, e.Kind);
    }

    [Fact]
    public void HelloFrameIsTheDocumentedBytes()
    {
        byte[] hello = [0x3C, 0x68, 0x53, 0x54, 0x43, 0x50, 8, 0, 0, 0, 0, 0x3E, 0, 0, 0, 0, 6, 8, 0, 0, 0x3C, 0x53, 0x54, 0x43, 0x50, 0x0E, 0, 0x3E];
        Assert.Equal(hello, AimProtocol.Hello().Encoded());
        // Lixo antes do quadro sai; um quadro com a soma errada é descartado com erro.
        var d = new StcpDecoder();
        // The decoder gets two junk bytes, a whole hello, and a copy of hello whose last three
        // bytes are replaced.
        d.Append([1, 2, .. hello, .. hello[..^3], 0x0F, 0, 0x3E]);
        Assert.Equal(AimProtocol.HelloPayload, d.Next()!.Payload);
        Assert.Equal(DashErrorKind.BadChecksum, Assert.Throws<DashException>(() => d.Next()).Kind);
        // Once the faulty frame is dropped, nothing is left to decode.
        Assert.Null(d.Next());
    }

    [Fact]
    public void DashListingColumnsAreReadByName()
    {
        var csv = "name,size,date,hour,nlap,nbest,best,pilota,track_name,veicolo,valid,\r\n"
                + "a_0053.xrz,477678,14/06/2025,09:12:40,12,7,54321,Ana,Interlagos,,1,\r\n"
                + "a_0052.xrz,1000,13/06/2025,18:00:00,0,,,,,,,\r\n";
        var list = SessionListParser.Parse(System.Text.Encoding.ASCII.GetBytes(csv));
        // Fields are read by header name, and the trailing comma adds an empty column.
        Assert.Equal(new DashSession("a_0053.xrz", 477678, "14/06/2025", "09:12:40", 12, 7, 54321, "Ana", "Interlagos"), list[0]);
        // Empty fields in the second row leave the optional values at their defaults.
        Assert.Equal(new DashSession("a_0052.xrz", 1000, "13/06/2025", "18:00:00", 0), list[1]);
    }

    [Theory]
    [InlineData("../etc")]
    [InlineData("a_0001_with_a_long_name.xrk")]
    public void UnsafeOrLongNamesAreRefused(string name) =>
        Assert.Equal(DashErrorKind.InvalidFileName, Assert.Throws<DashException>(() => AimProtocol.ReadFileRequest(name)).Kind);
}
