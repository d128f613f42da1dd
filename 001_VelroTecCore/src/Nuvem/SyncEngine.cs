using System.Diagnostics.CodeAnalysis;
using System.Net.Http;
using System.Security.Authentication;
using VelroTec.Core.Database;
using VelroTec.Core.Formato;
using VelroTec.Core.Nucleo;

namespace VelroTec.Core.Nuvem;
