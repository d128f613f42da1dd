using VelroTec.Core.Database;
using VelroTec.Core.Nucleo;
using VelroTec.Core.Telemetria;

namespace VelroTec.Core.Telemetria;
