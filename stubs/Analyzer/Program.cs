// STAND-IN: command line of the analyzer stand-in (see SerialAnalyzer.cs and Hl7Analyzer.cs).
//   serial PORT FILE [SECONDS]      sends FILE's records (one a line) as one ASTM message on PORT,
//                                   then prints what the host sends back for SECONDS (default 10)
//   hl7 send HOST PORT TYPE FILE    sends FILE's HL7 message (one segment a line) with the framing
//                                   of TYPE (Alinity or Cobas5800) and prints the reply
//   hl7 listen PORT TYPE            takes work orders on PORT, prints them and answers with ACK
using ZalneVo.Stubs.Analyzer;

if (args.Length >= 3 && args[0] == "serial")
{
    using var analyzer = new SerialAnalyzer(args[1]);
    var records = File.ReadAllLines(args[2]).Where(l => l.Length > 0).ToList();
    var sent = await analyzer.SendMessageAsync(records);
    Console.WriteLine(sent ? $"enviados {records.Count} registros" : "el host no confirmó el mensaje");
    await Task.Delay(TimeSpan.FromSeconds(args.Length > 3 ? int.Parse(args[3]) : 10));
    return sent ? 0 : 1;
}
if (args.Length >= 6 && args[0] == "hl7" && args[1] == "send")
{
    using var analyzer = new Hl7Analyzer(args[2], int.Parse(args[3]), args[4]);
    var message = string.Join("\r", File.ReadAllLines(args[5]).Where(l => l.Length > 0)) + "\r";
    var reply = await analyzer.SendAsync(message);
    Console.WriteLine(reply?.Replace('\r', '\n') ?? "sin respuesta");
    return reply != null ? 0 : 1;
}
if (args.Length >= 4 && args[0] == "hl7" && args[1] == "listen")
{
    using var listener = new Hl7OrderListener(int.Parse(args[2]), args[3]);
    Console.WriteLine($"esperando órdenes en el puerto {listener.Port}");
    await Task.Delay(Timeout.Infinite);
}
Console.Error.WriteLine("uso: serial PUERTO ARCHIVO [SEGUNDOS] | hl7 send HOST PUERTO TIPO ARCHIVO | hl7 listen PUERTO TIPO");
return 2;
