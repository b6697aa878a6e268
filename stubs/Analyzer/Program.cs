// STAND-IN: command line of the analyzer stand-in (see SerialAnalyzer.cs).
//   serial PORT FILE [SECONDS]   sends FILE's records (one a line) as one ASTM message on PORT,
//                                then prints what the host sends back for SECONDS (default 10)
using ZalneVo.Stubs.Analyzer;

if (args.Length < 3 || args[0] != "serial")
{
    Console.Error.WriteLine("uso: serial PUERTO ARCHIVO [SEGUNDOS]");
    return 2;
}

using var analyzer = new SerialAnalyzer(args[1]);
var records = File.ReadAllLines(args[2]).Where(l => l.Length > 0).ToList();
var sent = await analyzer.SendMessageAsync(records);
Console.WriteLine(sent ? $"enviados {records.Count} registros" : "el host no confirmó el mensaje");
await Task.Delay(TimeSpan.FromSeconds(args.Length > 3 ? int.Parse(args[3]) : 10));
return sent ? 0 : 1;
