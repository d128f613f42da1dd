using System.Runtime.CompilerServices;
using VelroTec.Core.Nucleo;

namespace VelroTec.Core.Telemetria;
