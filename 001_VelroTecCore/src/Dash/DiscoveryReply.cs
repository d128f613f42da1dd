using System.Buffers.Binary;
using System.Text;
using VelroTec.Core.Database;
using VelroTec.Core.Nucleo;

namespace VelroTec.Core.Dash;

/// <summary>
/// What a device says it is, in the datagram answering the discovery probe.
/// </summary>
public sealed record DiscoveryReply(
    string ReportedIp,
    string Name,
    string Firmware,
    uint Serial,
    string WifiConfigName,
    string? AimIdentifier = null)
{
    /// <summary>
    /// The reply's fields, or null when the bytes cannot be one.
    /// </summary>
    public static DiscoveryReply? Parse(byte[] b) =>
        Nucleo.Nucleo.Value(Op.Discovery, w => w.Data(b), r => !r.Bool() ? null : new DiscoveryReply(r.Str(), r.Str(), r.Str(), r.U32(), r.Str(), r.OptStr()));

    /// <summary>The 236-byte datagram for these fields.</summary>
    public byte[] Encoded()
    {
        // Unset bytes stay zero, which pads each text field and leaves the absent firmware parts
        // empty.
        var b = new byte[AimProtocol.DiscoveryReplyLength];
        // The first byte states the datagram length, 236.
        b[0] = (byte)AimProtocol.DiscoveryReplyLength;
        b[4] = 2;
        // The address is written only when it has four parts that each fit a byte; otherwise bytes
        // 8 to 11 stay zero.
        var octets = ReportedIp.Split('.').Select(v => byte.TryParse(v, out var h) ? (byte?)h : null).ToList();
        if (octets.Count == 4 && octets.All(x => x.HasValue))
        {
            for (var i = 0; i < 4; i++)
            {
                b[8 + i] = octets[i]!.Value;
            }
        }

        PutC(b, Name, 20, 47);
        PutC(b, "idn\x01", 84, 4);
        // Parts that are not numbers are dropped, so "1.x.3" writes 1 and 3 into the first two
        // slots.
        var parts = Firmware.Split('.').Select(v => ushort.TryParse(v, out var u) ? (ushort?)u : null).Where(x => x is not null).ToList();
        for (var i = 0; i < Math.Min(3, parts.Count); i++)
        {
            BinaryPrimitives.WriteUInt16LittleEndian(b.AsSpan(88 + (2 * i)), parts[i]!.Value);
        }

        BinaryPrimitives.WriteUInt32LittleEndian(b.AsSpan(96), Serial);
        PutC(b, WifiConfigName, 148, 47);
        if (AimIdentifier is not null)
        {
            PutC(b, AimIdentifier, 196, 40);
        }

        return b;
    }

    /// <summary>
    /// Text longer than the field is cut at the byte limit, which can split a multi-byte UTF-8
    /// character; nothing adds a terminator.
    /// </summary>
    private static void PutC(byte[] b, string s, int at, int length)
    {
        var c = Encoding.UTF8.GetBytes(s);
        Array.Copy(c, 0, b, at, Math.Min(c.Length, length));
    }

    /// <summary>The device's model, from whichever field names it.</summary>
    public DeviceModel Model => DeviceModelText.FromIdentifier(AimIdentifier ?? WifiConfigName);
}
