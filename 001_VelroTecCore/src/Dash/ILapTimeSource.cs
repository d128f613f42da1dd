using VelroTec.Core.Database;

namespace VelroTec.Core.Dash;

/// <summary>
/// Gives the lap times, in milliseconds, of a session read from a file.
/// </summary>
public interface ILapTimeSource
{
    List<int> LapTimesMs(DashSession session, string file);
}
