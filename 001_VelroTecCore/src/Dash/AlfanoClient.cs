using System.IO;
using VelroTec.Core.Database;
using VelroTec.Core.Nuvem;
using VelroTec.Core.Telemetria;

namespace VelroTec.Core.Dash;

/// <summary>Cliente de um Dash 6. Uma conexão por sessão: abre, usa e desconecta depois de ficar ocioso.</summary>
public sealed class AlfanoClient : IDashClient, ISlowTransfer, IClosableClient, ILapTimeSource
{
    readonly AlfanoBus _bus;
    readonly object _lock = new();
    Dictionary<string, (AlfanoEntry Entry, long End)> _entries = new();
    readonly ISecretStore? _pins;
    readonly Func<string, bool, Task<string?>>? _askPin;
    public double BytesPerSecond => 500d;
    public string Id { get; }
    public string Name { get; }
    /// <summary>Tempo sem uso antes de largar a conexão BLE sozinho.</summary>
    public TimeSpan IdleDisconnect { get; set; } = TimeSpan.FromSeconds(60);

    public AlfanoClient(string id, string name, AlfanoBus bus, ISecretStore? pins = null,
                        Func<string, bool, Task<string?>>? askPin = null)
    {
        Id = id; Name = name; _bus = bus; _pins = pins; _askPin = askPin;
    }

    IAlfanoLink Link => _bus.Link;

    /// <summary>Confirma o PIN; sem ele o Dash também não responde leitura.</summary>
    async Task Open(CancellationToken ct)
    {
        // Com o PIN guardado, senão o da fábrica. Errado, o Dash desconecta;
        // pede outro ou lança PinRejected.
        var saved = _pins?.Get(Name);
        var pin = saved ?? AlfanoProtocol.DefaultPin;
        var typed = false;
        // Up to 4 PINs are tried. typed tells the prompt whether the rejected PIN was one the user
        // entered.
        for (var attempt = 0; attempt < 4; attempt++)
        {
            if (await Accepts(pin, ct))
            {
                // Guarda o PIN só depois de o Dash confirmar; se o da fábrica passou,
                // o guardado sobra.
                if (pin != AlfanoProtocol.DefaultPin) _pins?.Set(pin, Name);
                else if (saved is not null) _pins?.Delete(Name);
                return;
            }
            DashLog.Write($"alfano: PIN recusado em {Name}");
            // A saved PIN that fails is removed so it is not offered again.
            if (pin == saved) _pins?.Delete(Name);
            // The fourth refusal ends the tries without asking for a PIN that would not be sent.
            if (attempt == 3) break;
            var next = _askPin is null ? null : await _askPin(Name, typed);
            if (next is null or "") throw new AlfanoException(AlfanoErrorKind.PinRejected);
            pin = next; typed = true;
            // The Dash drops the link after a wrong PIN, so the link is reconnected before the
            // next attempt.
            if (!Link.IsConnected(Id)) await Link.ConnectAsync(Id, ct); // ela larga quando erra
        }
        throw new AlfanoException(AlfanoErrorKind.PinRejected);
    }

    async Task<bool> Accepts(string pin, CancellationToken ct)
    {
        try
        {
            var r = await _bus.Request(Id, AlfanoCommand.Open(pin), TimeSpan.FromSeconds(4), ct);
            // Only a first response byte of 255 counts as accepted. A timeout counts as a
            // rejection rather than an error.
            return r is not null && r.Length >= 1 && r[0] == 255;
        }
        catch (AlfanoException e) when (e.Kind == AlfanoErrorKind.Timeout) { return false; }
    }

    /// <summary>Abre a conexão se preciso, confirma o PIN e agenda a desconexão no fim.</summary>
    async Task<T> Session<T>(Func<Task<T>> body, CancellationToken ct)
    {
        // Stop a pending disconnect first, or an old timer could drop the link in the middle of
        // this session's requests.
        lock (_lock) { _idle?.Cancel(); _idle = null; }
        try
        {
            if (!Link.IsConnected(Id))
            {
                await Link.ConnectAsync(Id, ct);
                await Open(ct);
                await _bus.Request(Id, AlfanoCommand.Identify, ct: ct);
            }
            return await body();
        }
        finally
        {
            var cts = new CancellationTokenSource();
            // Cancel any timer still pending before storing the new one, so only the latest
            // session end counts and each use restarts the full IdleDisconnect countdown.
            lock (_lock) { _idle?.Cancel(); _idle = cts; }
            _ = DisconnectLater(cts.Token);
        }
    }

    CancellationTokenSource? _idle;

    /// <summary>Larga a conexão BLE se ninguém a usou.</summary>
    async Task DisconnectLater(CancellationToken ct)
    {
        try { await Task.Delay(IdleDisconnect, ct); } catch (OperationCanceledException) { return; }
        // The token is checked again because Close or a new session may cancel it right as the
        // delay ends.
        if (!ct.IsCancellationRequested) Link.Disconnect(Id);
    }

    public void Close() { lock (_lock) { _idle?.Cancel(); _idle = null; } Link.Disconnect(Id); }

    async Task<byte[]> Block(int n, CancellationToken ct) =>
        AlfanoProtocol.BlockPayload(await _bus.Request(Id, AlfanoCommand.Block(n), ct: ct));

    async Task<byte[]> Pages(long address, long bytes, CancellationToken ct,
                             Action<long>? progress = null)
    {
        var output = new List<byte>((int)Math.Min(bytes + AlfanoProtocol.PageSize, int.MaxValue));
        // Round up to whole 256-byte pages. For example, 600 bytes needs 3 pages (768 bytes), and
        // the extra 168 are trimmed at the end.
        long total = (bytes + AlfanoProtocol.PageSize - 1) / AlfanoProtocol.PageSize;
        for (long done = 0; done < total;)
        {
            ct.ThrowIfCancellationRequested();
            // Each request asks for at most 8 pages, so the last request may be shorter.
            var n = (int)Math.Min(AlfanoProtocol.MaxPagesPerRead, total - done);
            output.AddRange(await ReadPages(AlfanoCommand.Pages(address + done * AlfanoProtocol.PageSize, n), n, ct));
            done += n;
            // Progress is capped at the requested size, because the last page can run past it.
            progress?.Invoke(Math.Min(output.Count, bytes));
        }
        // Drop the padding from the last page so exactly bytes are returned.
        return [.. output.Take((int)bytes)];
    }

    async Task<byte[]> ReadPages(AlfanoCommand cmd, int n, CancellationToken ct)
    {
        // The filter allows up to 3 retries (4 requests in all) for a short reply (poor connection),
        // bad checksum or timeout. Any other error, or a 4th failure, passes up to the caller.
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                return AlfanoProtocol.PagesPayload(await _bus.Request(Id, cmd, ct: ct), n);
            }
            catch (AlfanoException e) when (e.Kind
                is AlfanoErrorKind.ShortReply or AlfanoErrorKind.BadChecksum
                   or AlfanoErrorKind.Timeout && attempt < 3)
            {
                DashLog.Write($"alfano: {e.Kind} na leitura, tentativa {attempt + 2}");
                ct.ThrowIfCancellationRequested();
            }
        }
    }

    // O Dash não diz quem é. Nome e serial vêm do que o Windows descobriu na busca.
    public async Task<DeviceInfo> DeviceInfoAsync(CancellationToken ct = default)
    {
        await Session(() => Task.FromResult(0), ct);
        // Without a reported serial, the name after the "ALFANO-" prefix is used. If the name is
        // no longer than the prefix, the whole name is used.
        var serial = Link.Serial(Id) ?? (Name.Length > AlfanoProtocol.NamePrefix.Length ? Name[AlfanoProtocol.NamePrefix.Length..] : Name);
        var digits = serial.Length > 8 ? serial[^8..] : serial;
        // Use the last 8 characters as a hex uint. If they do not parse or give zero, fall back to
        // the hash, so the id is never zero.
        var id = uint.TryParse(digits, System.Globalization.NumberStyles.HexNumber, null, out var n) && n != 0
            ? n : StableHash(serial);
        return new DeviceInfo(Name, id, "", DeviceModel.Alfano6, "bluetooth");
    }

    static uint StableHash(string s)
    {
        // FNV-1a 32-bit over UTF-16 chars gives the same value on every run. A result of 0 is
        // mapped to 1 so it never looks like a missing id.
        var h = 2166136261u;
        foreach (var c in s) { h = (h ^ c) * 16777619u; }
        return h == 0 ? 1u : h;
    }

    List<DashSession>? _lastList;
    int _downloading;

    public async Task<List<DashSession>> ListSessionsAsync(CancellationToken ct = default)
    {
        // O download reconecta e usa o mesmo link; ressondar nesse meio tempo
        // dispara sessões paralelas para o mesmo link.
        lock (_lock) if (_downloading > 0 && _lastList is not null) return _lastList;
        return await Session(async () =>
        {
            var dir = AlfanoDirectory.Parse(await Block(AlfanoDirectory.Block, ct));
            if (dir is null) return [];
            var found = new List<AlfanoEntry>();
            foreach (var index in dir.Entries)
            {
                var e = AlfanoEntry.Parse(index, await Block(index, ct));
                if (e is not null) found.Add(e);
            }
            var sessions = new List<DashSession>();
            var map = new Dictionary<string, (AlfanoEntry, long)>();
            for (var i = 0; i < found.Count; i++)
            {
                var e = found[i];
                // A última entrada vai até o ponteiro de escrita.
                var end = i + 1 < found.Count ? found[i + 1].Start : dir.WritePointer;
                // Entries with an end at or before their start have no data and are left out of
                // the list and the map.
                if (end <= e.Start) continue;
                var h = AlfanoHeader.Parse(await Pages(e.Start, 512, ct));
                if (h is null) continue;
                // Data é DD/MM/AAAA; invertida fica AAAAMMDD.
                var date = string.Concat(h.Date.Split('/').Reverse());
                var time = h.Time.Replace(":", "");
                var s = new DashSession($"alfano_{date}_{time}.alf",
                    end - e.Start, h.Date, h.Time, e.Laps, null, e.BestLapMs, h.Driver, h.Track);
                sessions.Add(s);
                // Only sessions stored here can be downloaded. Any other Id throws UnknownSession.
                map[s.Id] = (e, end);
            }
            lock (_lock) { _entries = map; _lastList = sessions; }
            DashLog.Write($"alfano: {sessions.Count} sessões em {Name}");
            return sessions;
        }, ct);
    }

    public Task<bool> IsRecordingAsync(CancellationToken ct = default) => Task.FromResult(false);

    public async Task<string> DownloadAsync(DashSession session, Action<long, long>? progress,
                                            CancellationToken ct = default)
    {
        (AlfanoEntry, long) known;
        lock (_lock)
        {
            if (!_entries.TryGetValue(session.Id, out known))
                throw new AlfanoException(AlfanoErrorKind.UnknownSession);
            // The counter is raised inside the lock together with the lookup, and the finally
            // lowers it even if the download fails.
            _downloading++;
        }
        try
        {
        return await Session(async () =>
        {
            // Tabela de voltas: 4 × 82 bytes por volta, mais duas; no mínimo uma página.
            var sectorBytes = Math.Max(256, (known.Item1.Laps + 2) * 4 * 82);
            var sectors = await Pages(known.Item1.LapTable, sectorBytes, ct);
            var length = known.Item2 - known.Item1.Start;
            var body = await Pages(known.Item1.Start, length, ct, done => progress?.Invoke(done, length));
            var path = TempFiles.MakePartPath(session.FileName);
            await File.WriteAllBytesAsync(path, AlfanoFile.Encode(known.Item1.Raw, sectors, body), ct);
            return path;
        }, ct);
        }
        finally { lock (_lock) _downloading--; }
    }

    /// <summary>Tempos de volta lidos do arquivo baixado.</summary>
    public List<int>? LapTimesMs(DashSession session, string? file)
    {
        if (file is null || !file.EndsWith(".alf", StringComparison.OrdinalIgnoreCase))
            return null;
        try
        {
            // Duração em segundos arredondada para ms.
            var laps = XrkReader.Read(file).TimedLaps.Select(l => (int)Math.Round(l.Duration * 1000d,
                MidpointRounding.AwayFromZero)).ToList();
            // An empty lap list is returned as null, the same as an unreadable file.
            return laps.Count == 0 ? null : laps;
        }
        catch (Exception e) when (e is IOException or XrkException)
        {
            return null;
        }
    }
}

/// <summary>Monta os AlfanoClient a partir do que o Windows descobriu na busca BLE.</summary>
public sealed class AlfanoFinder
{
    readonly AlfanoBus _bus;
    readonly ISecretStore? _pins;
    readonly Func<string, bool, Task<string?>>? _askPin;
    readonly Dictionary<string, AlfanoClient> _cache = new();

    public AlfanoFinder(AlfanoBus bus, ISecretStore? pins = null,
                        Func<string, bool, Task<string?>>? askPin = null)
    { _bus = bus; _pins = pins; _askPin = askPin; }

    /// <summary>Duração de cada busca BLE.</summary>
    public TimeSpan ScanDuration { get; set; } = TimeSpan.FromSeconds(3);

    public async Task<List<IDashClient>> ClientsAsync()
    {
        IReadOnlyList<(string Id, string Name)> found;
        try
        {
            found = await _bus.Link.ScanAsync(ScanDuration);
        }
        catch (Exception e) when (e is AlfanoException or InvalidOperationException
                                  or UnauthorizedAccessException or System.Runtime.InteropServices.COMException)
        {
            // Busca que falha não pode derrubar a lista
            DashLog.Write($"alfano: busca indisponível ({e.Message})");
            return [];
        }
        lock (_cache)
            return found.Select(f =>
            {
                // Keep one client per device Id across scans, so each device keeps its idle timer,
                // session map and download counter.
                if (!_cache.TryGetValue(f.Id, out var c)) _cache[f.Id] = c = new AlfanoClient(f.Id, f.Name, _bus, _pins, _askPin);
                return (IDashClient)c;
            }).ToList();
    }
}
