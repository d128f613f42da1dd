/*
 * Lists the categories that telemetry channels are grouped into.
 */
using System.Runtime.CompilerServices;
using VelroTec.Core.Nucleo;

namespace VelroTec.Core.Telemetria;

public enum ChannelCategory { Time, Pedals, Corner, Grip, Engine, Temperature, Other }
