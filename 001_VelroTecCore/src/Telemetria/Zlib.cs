/*
 * Wraps the Nucleo zlib operations for inflating data and for producing store-only output.
 */
namespace VelroTec.Core.Telemetria;

using VelroTec.Core.Nucleo;

/// <summary>Raw zlib.</summary>
public static class Zlib
{
    public static byte[] Inflate(byte[] data)
    {
        // A NucleoException from inflation is rethrown as an XrkException marked Damaged.
        try { return Nucleo.Call(Op.ZlibInflate, w => w.Data(data), r => r.Bytes()); }
        catch (NucleoException) { throw new XrkException(XrkErrorKind.Damaged); }
    }

    /// <summary>Store-only: a verbatim flat fixture.</summary>
    public static byte[] Stored(byte[] data) => Nucleo.Value(Op.ZlibStored, w => w.Data(data), r => r.Bytes());
}
