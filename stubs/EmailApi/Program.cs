// STAND-IN (e-mail API, see EmailApiServer.cs): command line.
//   --port N [--key KEY]
using ZalneVo.Stubs.EmailApi;

var port = 14340;
string? key = null;
for (var i = 0; i < args.Length; i++)
{
    if (args[i] == "--port") port = int.Parse(args[++i]);
    else if (args[i] == "--key") key = args[++i];
}

using var server = new EmailApiServer(port, key);
Console.WriteLine($"API de e-mail (stand-in) en {server.Url}");
var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
AppDomain.CurrentDomain.ProcessExit += (_, _) => stop.TrySetResult();
await stop.Task;
