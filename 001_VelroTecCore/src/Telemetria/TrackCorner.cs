namespace VelroTec.Core.Telemetria;

using VelroTec.Core.Nucleo;

/// <summary>A corner, on a lap's distance axis.</summary>
public sealed record TrackCorner(int Number, double Start, double Apex, double End, bool Left)
{
    /// <summary>The corners of a reference lap, numbered on that lap's axis.</summary>
    public static List<TrackCorner> Detect(LapTrace trace)
        => Nucleo.Value(Op.Corners, w => Codec.Trace(w, trace), r => Codec.Corners(r));
}
