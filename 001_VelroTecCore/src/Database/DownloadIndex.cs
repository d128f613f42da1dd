namespace VelroTec.Core.Database;

/// <summary>A session downloaded to disk.</summary>
public sealed record DownloadRecord(
    DashSession Session, string? XrzPath, string? XrkPath, DateTime DownloadedAt,
    List<int>? LapTimesMs = null);

/// <summary>Per-device record: identification, last sighting, folder settings and the
/// sessions downloaded from it.</summary>
public sealed class DeviceRecord {
    public required DeviceInfo Info { get; set; }
    public DateTime? LastSeen { get; set; }
    public bool? SerialFolder { get; set; }
    public string? Folder { get; set; }
    public Dictionary<string, DownloadRecord> Sessions { get; set; } = new();
}

/// <summary>Local index of downloads, grouped per device.</summary>
public sealed class DownloadIndex {
    /// <summary>Device → record, keyed by the device id.</summary>
    public Dictionary<string, DeviceRecord> Devices { get; } = new();
    /// <summary>File name → original device path.</summary>
    public Dictionary<string, string> OriginalPaths { get; } = new();

    /// <summary>
    /// Returns null when either the device or the session id is unknown; lookup is by session id,
    /// so a changed id misses.
    /// </summary>
    public DownloadRecord? Record(DashSession s, string device) =>
        Devices.TryGetValue(device, out var dr) && dr.Sessions.TryGetValue(s.Id, out var r) ? r : null;

    /// <summary>Updates a device's identification and last-seen date without touching
    /// its sessions (the last sighting wins).</summary>
    public void Touch(DeviceInfo info, DateTime date) {
        // Creates the device entry on first sighting; later calls replace Info and LastSeen but
        // keep its sessions and folder settings.
        if (!Devices.TryGetValue(info.Id, out var dr))
            Devices[info.Id] = dr = new DeviceRecord { Info = info };
        dr.Info = info;
        dr.LastSeen = date;
    }

    public void MarkDownloaded(DashSession s, DeviceInfo device, string? xrz, string? xrk,
                               List<int>? lapTimesMs, DateTime date,
                               bool serialFolder = false, string? folder = null) {
        // Touch runs first so the device entry exists before the indexer below; without it a new
        // device would throw.
        Touch(device, date);
        var dr = Devices[device.Id];
        // Folder settings are overwritten on every download, so omitted arguments reset them to
        // false and null.
        dr.SerialFolder = serialFolder;
        dr.Folder = folder;
        // A repeat download of the same session id replaces the earlier record rather than adding
        // one.
        dr.Sessions[s.Id] = new DownloadRecord(s, xrz, xrk, date, lapTimesMs);
    }
}
