// STAND-IN: plays the analyzer's side of an HL7 v2.5.1 TCP link (a device, not rebuilt).
// Framing by analyzer type: Alinity VT message FS CR, Cobas5800 VT message FS CR LF. Hl7Analyzer sends
// a message and reads the reply on the same connection; Hl7OrderListener takes the work orders
// (OML^O33) the host sends, prints them and answers each with an ACK.
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace ZalneVo.Stubs.Analyzer;

public static class Hl7Frames
{
    public static string Wrap(string message, string framing) =>
        "\x0B" + message + (framing == "Cobas5800" ? "\x1C\r\n" : "\x1C\r");

    /// <summary>Takes every whole frame out of the buffer.</summary>
    public static List<string> Take(StringBuilder buffer)
    {
        var messages = new List<string>();
        var text = buffer.ToString();
        int end;
        while ((end = text.IndexOf('\x1C')) >= 0)
        {
            messages.Add(text[..end].TrimStart('\x0B', '\r', '\n'));
            text = text[(end + 1)..];
        }
        buffer.Clear().Append(text);
        return messages;
    }

    public static async Task<List<string>> ReadAsync(NetworkStream stream, StringBuilder buffer, CancellationToken token)
    {
        var bytes = new byte[8192];
        while (true)
        {
            var messages = Take(buffer);
            if (messages.Count > 0) return messages;
            var read = await stream.ReadAsync(bytes, token);
            if (read == 0) return messages;
            buffer.Append(Encoding.UTF8.GetString(bytes, 0, read));
        }
    }
}

public sealed class Hl7Analyzer : IDisposable
{
    private readonly TcpClient _client = new();
    private readonly string _framing;
    private readonly StringBuilder _buffer = new();

    public Hl7Analyzer(string host, int port, string framing)
    {
        _framing = framing;
        _client.Connect(host, port);
    }

    /// <summary>Sends one message (segments separated by CR) and returns the reply, or null when none comes.</summary>
    public async Task<string?> SendAsync(string message, int timeoutMs = 5000)
    {
        var stream = _client.GetStream();
        await stream.WriteAsync(Encoding.UTF8.GetBytes(Hl7Frames.Wrap(message, _framing)));
        using var cts = new CancellationTokenSource(timeoutMs);
        try { return (await Hl7Frames.ReadAsync(stream, _buffer, cts.Token)).FirstOrDefault(); }
        catch (OperationCanceledException) { return null; }
    }

    public void Dispose() => _client.Dispose();
}

public sealed class Hl7OrderListener : IDisposable
{
    private readonly TcpListener _listener;
    private readonly string _framing;
    private readonly CancellationTokenSource _cts = new();

    public int Port { get; }
    public List<string> Orders { get; } = new();

    public Hl7OrderListener(int port, string framing)
    {
        _framing = framing;
        _listener = new TcpListener(IPAddress.Loopback, port);
        _listener.Start();
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        _ = Task.Run(AcceptAsync);
    }

    public async Task<string?> WaitOrderAsync(int count = 1, int timeoutMs = 10000)
    {
        for (var waited = 0; waited < timeoutMs; waited += 50)
        {
            lock (Orders) if (Orders.Count >= count) return Orders[count - 1];
            await Task.Delay(50);
        }
        return null;
    }

    private async Task AcceptAsync()
    {
        while (!_cts.IsCancellationRequested)
        {
            TcpClient client;
            try { client = await _listener.AcceptTcpClientAsync(_cts.Token); }
            catch { return; }
            _ = Task.Run(() => ServeAsync(client));
        }
    }

    private async Task ServeAsync(TcpClient client)
    {
        using (client)
        {
            var stream = client.GetStream();
            var buffer = new StringBuilder();
            try
            {
                List<string> messages;
                while ((messages = await Hl7Frames.ReadAsync(stream, buffer, _cts.Token)).Count > 0)
                {
                    foreach (var message in messages)
                    {
                        Console.WriteLine(message.Replace('\r', '\n'));
                        lock (Orders) Orders.Add(message);
                        var control = message.Split('\r').FirstOrDefault(s => s.StartsWith("MSH"))?.Split('|').ElementAtOrDefault(9) ?? "";
                        var ack = $"MSH|^~\\&|ANALYZER||LIS||{DateTime.Now:yyyyMMddHHmmss}||ACK^O33^ACK|{Guid.NewGuid():N}|P|2.5.1\rMSA|AA|{control}\r";
                        await stream.WriteAsync(Encoding.UTF8.GetBytes(Hl7Frames.Wrap(ack, _framing)));
                    }
                }
            }
            catch (Exception) { }
        }
    }

    public void Dispose()
    {
        _cts.Cancel();
        _listener.Stop();
    }
}
