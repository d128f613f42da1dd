/*
 * Lists the reasons an XRK telemetry file can fail to load.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using VelroTec.Core.Nucleo;

namespace VelroTec.Core.Telemetria;

public enum XrkErrorKind { NotXrk, Damaged, NoLaps, NoGps }
