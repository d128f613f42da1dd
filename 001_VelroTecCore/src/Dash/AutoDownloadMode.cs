/*
 * Lists the automatic-download activity states and the two modes for reaching devices.
 */
using VelroTec.Core.Database;
using VelroTec.Core.Nucleo;

namespace VelroTec.Core.Dash;

public enum AutoDownloadActivity
{
    Idle,
    Scanning,

    NeedsLocationPermission
}

public enum AutoDownloadMode
{
    SameNetwork,
    AccessPointHopping
}
