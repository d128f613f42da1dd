/*
 * Talks to devices over Bluetooth Low Energy on Windows. It scans for advertisements whose local
 * name starts with the protocol prefix, connects by hex address, and subscribes to the notify
 * characteristic. Request frames go out through the write characteristic. Open links are kept in
 * _links and last-seen names in _names, both keyed by the address string and guarded by _lock.
 * SendAsync arms a single pending reply (buffer, expected length and completion source) that every
 * link shares; Received fills it from notifications, and a disconnect or Disconnect fails it.
 */
using System.Collections.Concurrent;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using VelroTec.Core.Dash;
using Windows.Storage.Streams;

namespace VelroTec.App.Infra;

/// <summary>BLE do host: nunca um nº de série fixo.</summary>
public sealed class WindowsBluetooth : IAlfanoLink
{
    /// <summary>
    /// Per-connection handles: the open device, the two protocol characteristics found in
    /// ConnectAsync, and the serial from the device information service, which may be null.
    /// </summary>
    private sealed class Link
    {
        public required BluetoothLEDevice Device;
        public required GattCharacteristic Write, Notify;
        public string? Serial;
    }

    private readonly object _lock = new();
    /// <summary>
    /// Keys are the address as 12 uppercase hex digits, the form ScanAsync returns and ConnectAsync
    /// parses back.
    /// </summary>
    private readonly Dictionary<string, Link> _links = new();
    /// <summary>
    /// Names kept across scans, so a connected device that has stopped advertising can still be
    /// listed by name.
    /// </summary>
    private readonly Dictionary<string, string> _names = new();

    // Reply framing to match.
    private List<byte> _reply = new();
    /// <summary>
    /// Byte count the pending reply needs; the reply may arrive over several notifications before
    /// reaching it.
    /// </summary>
    private int _expected;
    /// <summary>
    /// Null when no request is waiting; notifications arriving then are ignored by Received.
    /// </summary>
    private TaskCompletionSource<byte[]>? _pending;

    public async Task<List<(string Id, string Name)>> ScanAsync(TimeSpan duration,
        CancellationToken ct = default)
    {
        await Ready();
        var seen = new Dictionary<string, string>();
        var watcher = new BluetoothLEAdvertisementWatcher {
            ScanningMode = BluetoothLEScanningMode.Active };
        watcher.Received += (_, a) =>
        {
            var name = a.Advertisement.LocalName ?? "";
            if (!name.StartsWith(AlfanoProtocol.NamePrefix,
                    StringComparison.OrdinalIgnoreCase)) return;
            // The handler runs off the caller's thread, so the local map takes its own lock. A
            // later advertisement for the same address overwrites the name. Example: address
            // 0x1A7DDA7113 is keyed as "001A7DDA7113".
            lock (seen) seen[a.BluetoothAddress.ToString("X12")] = name;
        };
        watcher.Start();
        // If ct is cancelled the delay throws, but finally still stops the watcher.
        try { await Task.Delay(duration, ct); } finally { watcher.Stop(); }

        // Already paired: advertising stops, so cache.
        lock (_lock)
        {
            foreach (var (id, l) in _links)
                if (l.Device.ConnectionStatus == BluetoothConnectionStatus.Connected)
                    seen.TryAdd(id, _names.GetValueOrDefault(id, "ALFANO"));
            foreach (var (id, name) in seen) _names[id] = name;
        }
        // Results are sorted by name with ordinal comparison.
        return seen.Select(kv => (kv.Key, kv.Value)).OrderBy(x => x.Value, StringComparer.Ordinal).ToList();
    }

    public bool IsConnected(string id)
    {
        lock (_lock) return _links.TryGetValue(id, out var l) &&
            l.Device.ConnectionStatus == BluetoothConnectionStatus.Connected;
    }

    /// <summary>Serial number from the device information service; falls back to the id.</summary>
    public string? Serial(string id)
    {
        // Null means no link for this id; a link whose serial could not be read reports the id
        // itself.
        lock (_lock) return _links.TryGetValue(id, out var l) ? l.Serial ?? id : null;
    }

    public async Task ConnectAsync(string id, CancellationToken ct = default)
    {
        await Ready();
        if (IsConnected(id)) return;
        // Any stale, no longer connected link is removed and disposed before a new device is
        // opened.
        Drop(id);

        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // A single 12-second budget covers opening, service discovery, subscription and the serial
        // read. It is linked to ct, so caller cancellation still applies.
        timeout.CancelAfter(TimeSpan.FromSeconds(12));
        BluetoothLEDevice? opened = null;
        try
        {
            var device = await BluetoothLEDevice.FromBluetoothAddressAsync(
                ulong.Parse(id, System.Globalization.NumberStyles.HexNumber)).AsTask(timeout.Token)
                ?? throw new AlfanoException(AlfanoErrorKind.NotConnected);
            opened = device;

            var services = await device.GetGattServicesForUuidAsync(
                AlfanoProtocol.Service, BluetoothCacheMode.Uncached).AsTask(timeout.Token);
            if (services.Status != GattCommunicationStatus.Success || services.Services.Count == 0)
            throw new AlfanoException(AlfanoErrorKind.NotConnected);

            var chars = await services.Services[0].GetCharacteristicsAsync(
                BluetoothCacheMode.Uncached).AsTask(timeout.Token);
            var write = chars.Characteristics.FirstOrDefault(
                c => c.Uuid == AlfanoProtocol.WriteCharacteristic);
            var notify = chars.Characteristics.FirstOrDefault(
                c => c.Uuid == AlfanoProtocol.NotifyCharacteristic);
            if (write is null || notify is null)
            throw new AlfanoException(AlfanoErrorKind.NotConnected);

            // The handler is attached before the descriptor write, so notifications sent right
            // after subscribing reach Received.
            notify.ValueChanged += (_, e) => Received(e.CharacteristicValue);
            var status = await notify
                .WriteClientCharacteristicConfigurationDescriptorAsync(
                    GattClientCharacteristicConfigurationDescriptorValue.Notify)
                .AsTask(timeout.Token);
            if (status != GattCommunicationStatus.Success)
            throw new AlfanoException(AlfanoErrorKind.NotConnected);

            var link = new Link { Device = device, Write = write, Notify = notify };
            link.Serial = await ReadSerial(device, timeout.Token);

            // On a later disconnect the link is removed and any pending SendAsync fails with
            // NotConnected.
            device.ConnectionStatusChanged += (d, _) =>
            {
                if (d.ConnectionStatus != BluetoothConnectionStatus.Disconnected) return;
                Log.Write($"alfano: desconectado {d.Name}");
                Drop(id);
                Fail(new AlfanoException(AlfanoErrorKind.NotConnected));
            };
            lock (_lock) _links[id] = link;
            // Clearing opened hands the device to the stored link, so the finally block disposes
            // it only on failure paths.
            opened = null;
            Log.Write($"alfano: conectado {device.Name}");
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        { throw new AlfanoException(AlfanoErrorKind.Timeout); }
        catch (UnauthorizedAccessException)
        { throw new AlfanoException(AlfanoErrorKind.BluetoothDenied); }
        catch (Exception e) when (e is ArgumentException or System.Runtime.InteropServices.COMException)
        {
            // A timer expiry becomes Timeout only when ct itself was not cancelled; caller
            // cancellation propagates as OperationCanceledException.
            Log.Write($"alfano: falha ao conectar: {e.Message}");
            throw new AlfanoException(AlfanoErrorKind.NotConnected);
        }
        finally
        {
            // Disposal errors are swallowed so they cannot replace the exception already being
            // thrown.
            try { opened?.Dispose(); } catch { }
        }
    }

    /// <summary>
    /// Yields null instead of throwing when the service or characteristic is missing, the read
    /// fails, the token is cancelled, or the value is empty.
    /// </summary>
    private static async Task<string?> ReadSerial(BluetoothLEDevice device, CancellationToken ct)
    {
        try
        {
            var services = await device.GetGattServicesForUuidAsync(
                GattServiceUuids.DeviceInformation, BluetoothCacheMode.Uncached).AsTask(ct);
            if (services.Status != GattCommunicationStatus.Success || services.Services.Count == 0)
                return null;
            var chars = await services.Services[0].GetCharacteristicsForUuidAsync(
                GattCharacteristicUuids.SerialNumberString).AsTask(ct);
            if (chars.Status != GattCommunicationStatus.Success || chars.Characteristics.Count == 0)
                return null;
            var read = await chars.Characteristics[0].ReadValueAsync(
                BluetoothCacheMode.Uncached).AsTask(ct);
            if (read.Status != GattCommunicationStatus.Success) return null;
            // Bytes stop at the first zero, so a padded value 41 42 00 00 yields "AB".
            var bytes = Bytes(read.Value).TakeWhile(b => b != 0).ToArray();
            return bytes.Length == 0 ? null : System.Text.Encoding.UTF8.GetString(bytes);
        }
        catch (Exception e) when (e is System.Runtime.InteropServices.COMException
            or OperationCanceledException) { return null; }
    }

    public void Disconnect(string id)
    {
        Drop(id);
        // After the link is dropped, whatever reply is pending fails with NotConnected.
        Fail(new AlfanoException(AlfanoErrorKind.NotConnected));
    }

    private void Drop(string id)
    {
        // Removal happens under the lock and disposal outside it.
        Link? l; lock (_lock) _links.Remove(id, out l);
        try { l?.Device.Dispose(); } catch { }
    }

    public async Task<byte[]> SendAsync(string id, byte[] frame, int expected,
        TimeSpan timeout, CancellationToken ct = default)
    {
        // RunContinuationsAsynchronously keeps the awaiting caller from resuming inline inside
        // Received while _lock is held.
        var tcs = new TaskCompletionSource<byte[]>(TaskCreationOptions.RunContinuationsAsynchronously);
        Link? l;
        lock (_lock)
        {
            if (!_links.TryGetValue(id, out l) ||
                l.Device.ConnectionStatus != BluetoothConnectionStatus.Connected)
                throw new AlfanoException(AlfanoErrorKind.NotConnected);
            // Reply state is reset before the write, so response bytes land in a fresh buffer
            // sized for expected.
            _reply = new List<byte>(expected);
            _expected = expected;
            _pending = tcs;
        }
        try
        {
            var writer = new DataWriter();
            writer.WriteBytes(frame);
            var status = await l.Write.WriteValueAsync(writer.DetachBuffer(),
                GattWriteOption.WriteWithResponse).AsTask(ct);
            if (status != GattCommunicationStatus.Success)
                throw new AlfanoException(AlfanoErrorKind.NotConnected);

            // If ct is cancelled during the wait, the delay task finishes first, and that case is
            // also reported as Timeout.
            var done = await Task.WhenAny(tcs.Task, Task.Delay(timeout, ct));
            if (done != tcs.Task) throw new AlfanoException(AlfanoErrorKind.Timeout);
            // tcs may hold an exception set by Fail, which this await rethrows.
            return await tcs.Task;
        }
        catch (Exception e) when (e is System.Runtime.InteropServices.COMException
            or ObjectDisposedException)
        { throw new AlfanoException(AlfanoErrorKind.NotConnected); }
        finally
        {
            // Only its own request is cleared, so a newer request armed meanwhile is left in
            // place.
            lock (_lock) if (_pending == tcs) _pending = null;
        }
    }

    private void Received(IBuffer value)
    {
        lock (_lock)
        {
            if (_pending is null) return; // unsolicited
            _reply.AddRange(Bytes(value));
            // Example: with expected 30, notifications of 20 and 20 bytes return early at 20, then
            // reach 40. The first 30 bytes are returned and the other 10 are dropped.
            if (_reply.Count < _expected) return;
            var reply = _reply.Take(_expected).ToArray();
            var pending = _pending; _pending = null;
            pending.TrySetResult(reply);
        }
    }

    private void Fail(Exception e)
    {
        TaskCompletionSource<byte[]>? p;
        // The completion source is taken under the lock and faulted outside it.
        lock (_lock) { p = _pending; _pending = null; }
        p?.TrySetException(e);
    }

    private static byte[] Bytes(IBuffer b)
    {
        var data = new byte[b.Length];
        DataReader.FromBuffer(b).ReadBytes(data);
        return data;
    }

    private static async Task Ready()
    {
        // Ready checks in order: denied access gives BluetoothDenied; no adapter or no LE support
        // gives NoBluetooth; no radio gives BluetoothDenied; a radio that is not on gives
        // BluetoothOff.
        BluetoothAdapter? adapter;
        try { adapter = await BluetoothAdapter.GetDefaultAsync(); }
        catch (UnauthorizedAccessException)
        { throw new AlfanoException(AlfanoErrorKind.BluetoothDenied); }
        if (adapter is null || !adapter.IsLowEnergySupported)
            throw new AlfanoException(AlfanoErrorKind.NoBluetooth);
        var radio = await adapter.GetRadioAsync();
        if (radio is null) throw new AlfanoException(AlfanoErrorKind.BluetoothDenied);
        if (radio.State != Windows.Devices.Radios.RadioState.On)
            throw new AlfanoException(AlfanoErrorKind.BluetoothOff);
    }
}
