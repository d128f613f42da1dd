/*
 * Lists the error kinds a dash client can report and the async contract a client offers. That
 * contract covers reading device info, listing sessions, checking whether the dash is recording,
 * and downloading one session.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using VelroTec.Core.Database;
using VelroTec.Core.Nucleo;

namespace VelroTec.Core.Dash;

public enum DashErrorKind
{
    Timeout,
    ConnectionClosed,
    ConnectionFailed,
    HandshakeFailed,
    ProtocolError,
    BadChecksum,
    Recording,
    RecordingStateUnknown,
    FileNotFound,
    InvalidFileName,
    DecompressionFailed,
    NotSupported,
    LocalNetworkDenied,
    DownloadStalled,
    DownloadTooLong,
    ListingTimeout,
    NotFound
}

public interface IDashClient
{
    Task<DeviceInfo> DeviceInfoAsync(CancellationToken ct = default);

    Task<List<DashSession>> ListSessionsAsync(CancellationToken ct = default);

    Task<bool> IsRecordingAsync(CancellationToken ct = default);

    /// <summary>
    /// Progress comes through a callback that takes two long values. The completed task yields a
    /// string.
    /// </summary>
    Task<string> DownloadAsync(DashSession session, Action<long, long> progress, CancellationToken ct = default);
}
