/*
 * Declares small contracts for device connections: an error flag marking the device as gone, a
 * closable client, and a disposable byte stream.
 */
using System;
using System.Net.Http;
using System.Net.Sockets;
using VelroTec.Core.Nucleo;

namespace VelroTec.Core.Dash;

public interface IDeviceGoneError
{
    bool DeviceIsGone { get; }
}

public interface IClosableClient
{
    void Close();
}

public interface IByteStream : IDisposable
{
    Task SendAsync(byte[] bytes, CancellationToken ct);

    /// <summary>
    /// Receive is limited by a maximum length and a timeout, on top of the cancellation token.
    /// </summary>
    Task<byte[]> ReceiveAsync(int maxLength, TimeSpan timeout, CancellationToken ct);
}
