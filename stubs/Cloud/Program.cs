// STAND-IN (the local cloud replacement, see Server.cs): the console program.
// Usage: CloudStandIn <folder> <port> [--chave KEY] [--admin EMAIL]... [--vida SECONDS]
using VelroTec.CloudStandIn;

if (args.Length < 2 || !int.TryParse(args[1], out var port))
{
    Console.Error.WriteLine("uso: CloudStandIn <pasta> <porta> [--chave CHAVE] [--admin EMAIL]... [--vida SEGUNDOS]");
    return 2;
}
string Opt(string name, string fallback) => args.SkipWhile(a => a != name).Skip(1).FirstOrDefault() ?? fallback;
var admins = args.Select((a, i) => (a, i)).Where(x => x.a == "--admin" && x.i + 1 < args.Length).Select(x => args[x.i + 1]);
await using var server = await CloudServer.Start(args[0], port, Opt("--chave", "chave-local"),
    int.Parse(Opt("--vida", "3600")), admins.ToList());
Console.WriteLine($"nuvem local (stand-in) em {server.Url}, chave \"{Opt("--chave", "chave-local")}\", pasta {args[0]}; Ctrl+C ou kill para parar");
var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
using var term = System.Runtime.InteropServices.PosixSignalRegistration.Create(System.Runtime.InteropServices.PosixSignal.SIGTERM,
    e => { e.Cancel = true; stop.TrySetResult(); });
await stop.Task;
return 0;
