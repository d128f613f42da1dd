// Dublê (stand-in) de um painel AiM MyChron no Wi-Fi, em 127.0.0.1, para baixar sem o aparelho.
// Uso: dotnet run --project stubs/MyChron -- <pasta com .xrk> [porta TCP=2000] [porta UDP=36002] [serial] [nome]
using System.Globalization;
using VelroTec.Stubs.MyChron;

if (args.Length == 0 || !Directory.Exists(args[0]))
{
    Console.Error.WriteLine("uso: MyChron <pasta com .xrk> [porta TCP=2000] [porta UDP=36002] [serial] [nome]");
    return 1;
}
int Arg(int i, int fallback) => args.Length > i ? int.Parse(args[i], CultureInfo.InvariantCulture) : fallback;
using var dash = new MyChronDash(args[0],
    args.Length > 3 ? uint.Parse(args[3], CultureInfo.InvariantCulture) : MyChronDash.DefaultSerial,
    args.Length > 4 ? args[4] : MyChronDash.DefaultName,
    Arg(1, VelroTec.Core.Dash.AimProtocol.TcpPort), Arg(2, VelroTec.Core.Dash.AimProtocol.UdpPort));
dash.Start();
var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
Console.WriteLine($"MyChron dublê: TCP 127.0.0.1:{dash.TcpPort}, UDP 127.0.0.1:{dash.UdpPort}, pasta {args[0]}. Ctrl+C encerra.");
await stop.Task;
return 0;
