using System.Diagnostics.CodeAnalysis;
using VelroTec.Core.Formato;
using VelroTec.Core.Nuvem;

namespace VelroTec.Core.Nuvem;
