// STAND-IN (SQL Server, see TdsServer.cs): command line.
//   --port N --data DIR [NAME=schema.sql ...]
// Each schema file is run at start into database NAME when that database does not exist yet.
using ZalneVo.Stubs.SqlServer;

var port = 1433;
var data = "sqldata";
var schemas = new List<(string name, string file)>();
for (var i = 0; i < args.Length; i++)
{
    if (args[i] == "--port") port = int.Parse(args[++i]);
    else if (args[i] == "--data") data = args[++i];
    else if (args[i].Contains('=')) schemas.Add((args[i].Split('=', 2)[0], args[i].Split('=', 2)[1]));
}

using var server = new TdsServer(data, port);
foreach (var (name, file) in schemas)
{
    if (server.DatabaseExists(name)) continue;
    server.RunSchema(name, file);
    Console.WriteLine($"Esquema {file} creado en {name}");
}
Console.WriteLine($"SQL Server stand-in en 127.0.0.1:{server.Port}, datos en {Path.GetFullPath(data)}");
var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
AppDomain.CurrentDomain.ProcessExit += (_, _) => stop.TrySetResult();
await stop.Task;
return 0;
