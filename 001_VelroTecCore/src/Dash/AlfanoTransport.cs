/*
 * Declares a two-value tag and the link contract for devices named by string id. A caller scans
 * for a time span, connects, sends frames while waiting for a reply of a given expected size
 * within a timeout, and disconnects.
 */
using System;
using VelroTec.Core.Database;
using VelroTec.Core.Nucleo;

namespace VelroTec.Core.Dash;

public enum StcpTag
{
    Stcp,

    Stnc
}

public interface IAlfanoLink
{
    Task<List<(string Id, string Name)>> ScanAsync(TimeSpan duration, CancellationToken ct = default);

    bool IsConnected(string id);

    string Serial(string id);

    Task ConnectAsync(string id, CancellationToken ct = default);

    Task<byte[]> SendAsync(string id, byte[] frame, int expected, TimeSpan timeout, CancellationToken ct = default);

    void Disconnect(string id);
}
