/*
 * Marks whether a session is new or has already been downloaded.
 */
using System.Diagnostics.CodeAnalysis;
using VelroTec.Core.Database;
using VelroTec.Core.Nucleo;
using VelroTec.Core.Telemetria;

namespace VelroTec.Core.Dash;

public enum SessionStatus { New, Downloaded }
