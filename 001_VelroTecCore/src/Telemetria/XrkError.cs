using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using VelroTec.Core.Enderecos;
using VelroTec.Core.Nucleo;

namespace VelroTec.Core.Telemetria;

public enum XrkErrorKind { NotXrk, Damaged, NoLaps, NoGps }

/// <summary>
/// None is zero, so an unset background reads as None.
/// </summary>
public enum MapBackground { None, Osm, Satellite }
