/*
 * Moves HL7 messages over TCP in both directions for one analyzer configuration. Hl7TcpServer
 * listens on the configured inbound port and gives each accepted connection its own background
 * loop. That loop decodes bytes to text, splits the text into messages with a per-connection
 * Hl7FrameExtractor and parses each one. It then raises MessageReceived with a callback that
 * writes a framed reply back on the same stream. ConnectionHealth and a client counter are shared
 * by every connection loop. Hl7TcpClient opens a new connection per send, writes one framed
 * message and waits briefly for a reply that is only logged.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.Extensions.Logging;
using ZalneVo.Core.Configuration;
using ZalneVo.Core.Models;
using ZalneVo.Core.Enums;

namespace ZalneVo.Core.Protocols.HL7;

public class Hl7MessageReceivedEventArgs : EventArgs
{
    public Hl7Message Message { get; }
    /// <summary>
    /// The callback the server supplies frames the string with the server's framing type and writes
    /// it to the connection the message arrived on; a null or whitespace string writes nothing.
    /// </summary>
    public Func<string, Task> RespondAsync { get; }

    public Hl7MessageReceivedEventArgs(Hl7Message message, Func<string, Task> respondAsync)
    { Message = message; RespondAsync = respondAsync; }
}

public class Hl7TcpServer
{
    private readonly ILogger<Hl7TcpServer> _logger;
    private readonly ILoggerFactory _loggerFactory;
    private readonly InterfaceConfig _config;
    private readonly Hl7FramingType _framingType;
    private readonly Hl7MessageParser _parser;

    private TcpListener? _listener;
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Number of connections whose handler is running: incremented on accept, decremented in the
    /// handler's finally block, and read there to decide when ConnectionHealth returns to
    /// Listening.
    /// </summary>
    private int _clients;
    public TcpConnectionHealth ConnectionHealth { get; } = new();
    public event EventHandler<Hl7MessageReceivedEventArgs>? MessageReceived;

    public Hl7TcpServer(InterfaceConfig config, Hl7FramingType framingType, ILoggerFactory loggerFactory)
    {
        _config = config;
        _framingType = framingType;
        _loggerFactory = loggerFactory;
        _logger = loggerFactory.CreateLogger<Hl7TcpServer>();
        _parser = new Hl7MessageParser(loggerFactory);
        ConnectionHealth.AnalyzerAlias = config.AnalyzerAlias;
        ConnectionHealth.State = TcpConnectionState.Disconnected;
    }

    /// <summary>
    /// Returns a completed task at once, with the accept loop left running in the background. A
    /// failure to create or start the listener is not thrown to the caller but recorded in
    /// ConnectionHealth as Error with the exception message.
    /// </summary>
    public Task StartAsync()
    {
        try
        {
            int port = _config.Tcp.InboundPort;
            _listener = new TcpListener(IPAddress.Any, port);
            _listener.Start();
            ConnectionHealth.State = TcpConnectionState.Listening;
            _logger.LogInformation("HL7 TCP Server escuchando en puerto {port} Alias:{alias}", port, _config.AnalyzerAlias);
            _cts = new CancellationTokenSource();
            // The token passed here is the one StopAsync cancels, which ends this loop and every
            // connection started from it.
            _ = Task.Run(() => AcceptClientsAsync(_cts.Token));
        }
        catch (Exception ex)
        {
            ConnectionHealth.State = TcpConnectionState.Error;
            ConnectionHealth.LastError = ex.Message;
            _logger.LogError(ex, "Error iniciando HL7 TCP Server Alias:{alias}", _config.AnalyzerAlias);
        }
        return Task.CompletedTask;
    }

    public Task StopAsync()
    {
        // Cancelling before stopping the listener lets the accept loop see the token and leave
        // through its OperationCanceledException catch.
        _cts?.Cancel();
        _listener?.Stop();
        ConnectionHealth.State = TcpConnectionState.Disconnected;
        _logger.LogInformation("HL7 TCP Server detenido Alias:{alias}", _config.AnalyzerAlias);
        return Task.CompletedTask;
    }

    private async Task AcceptClientsAsync(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            try
            {
                var client = await _listener!.AcceptTcpClientAsync(token);
                var remoteIp = ((IPEndPoint)client.Client.RemoteEndPoint!).Address.ToString();
                _logger.LogInformation("Conexión TCP recibida de {ip} Alias:{alias}", remoteIp, _config.AnalyzerAlias);
                Interlocked.Increment(ref _clients);
                ConnectionHealth.State = TcpConnectionState.Connected;
                ConnectionHealth.LastConnectedAt = DateTime.Now;
                // The accept loop does not wait for the handler, so several connections can be
                // open at once, all sharing the parser and ConnectionHealth.
                _ = Task.Run(() => HandleClientAsync(client, token), token);
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex)
            {
                if (!token.IsCancellationRequested)
                {
                    ConnectionHealth.LastError = ex.Message;
                    _logger.LogError(ex, "Error aceptando conexión TCP Alias:{alias}", _config.AnalyzerAlias);
                    // After an unexpected accept error the loop pauses 2 seconds before retrying,
                    // so a repeating failure does not spin.
                    await Task.Delay(2000, token);
                }
            }
        }
    }

    private async Task HandleClientAsync(TcpClient client, CancellationToken token)
    {
        // Each connection gets its own extractor so text from one client is never fed together
        // with text from another.
        var extractor = new Hl7FrameExtractor(_framingType);
        var decoder = Encoding.UTF8.GetDecoder();
        try
        {
            using (client)
            {
                var stream = client.GetStream();
                var buffer = new byte[8192];
                // Sized to the largest char count 8192 UTF-8 bytes can decode to, so GetChars
                // always fits in this array.
                var chars = new char[Encoding.UTF8.GetMaxCharCount(buffer.Length)];
                while (!token.IsCancellationRequested && client.Connected)
                {
                    int read;
                    try
                    {
                        var readTask = stream.ReadAsync(buffer, 0, buffer.Length, token);
                        var timeoutTask = Task.Delay(60000, token);
                        // If no data arrives within 60 seconds the loop breaks and the using block
                        // disposes the client; any exception from the read also ends the
                        // connection without an error log.
                        if (await Task.WhenAny(readTask, timeoutTask) != readTask)
                        { _logger.LogWarning("Timeout lectura TCP Alias:{alias}", _config.AnalyzerAlias); break; }
                        read = await readTask;
                    }
                    catch { break; }

                    // A zero-byte read means the peer closed its side.
                    if (read == 0) break;
                    // One decoder per connection keeps the bytes of a UTF-8 character split across
                    // two reads until the rest arrives.
                    var raw = new string(chars, 0, decoder.GetChars(buffer, 0, read, chars, 0));
                    _logger.LogDebug("HL7 TCP IN Alias:{alias} Bytes:{bytes}", _config.AnalyzerAlias, read);
                    ConnectionHealth.LastActivityAt = DateTime.Now;

                    // Feed returns a sequence, so one read can yield any number of messages,
                    // including none.
                    foreach (var message in extractor.Feed(raw))
                    {
                        var parsed = _parser.Parse(message, _config.AnalyzerAlias);
                        // Invalid messages are logged and skipped, and no reply is sent for them.
                        if (!parsed.IsValid)
                        { _logger.LogWarning("Mensaje HL7 inválido Alias:{alias}", _config.AnalyzerAlias); continue; }

                        // Handlers run on this connection's loop, so the next read waits until
                        // they return; the callback captures this connection's stream and token,
                        // so a reply goes back to the sender.
                        MessageReceived?.Invoke(this, new Hl7MessageReceivedEventArgs(parsed, async responseMsg =>
                        {
                            if (string.IsNullOrWhiteSpace(responseMsg)) return;
                            var framed = Hl7FrameExtractor.WrapMessage(responseMsg, _framingType);
                            var respBytes = Encoding.UTF8.GetBytes(framed);
                            await stream.WriteAsync(respBytes, 0, respBytes.Length, token);
                            _logger.LogDebug("HL7 TCP OUT Alias:{alias} Bytes:{bytes}", _config.AnalyzerAlias, respBytes.Length);
                        }));
                    }
                }
            }
        }
        catch (Exception ex)
        { _logger.LogError(ex, "Error manejando cliente TCP Alias:{alias}", _config.AnalyzerAlias); }
        finally
        {
            // Only the last open client to close marks the server Listening again.
            if (Interlocked.Decrement(ref _clients) == 0)
                ConnectionHealth.State = TcpConnectionState.Listening;
            _logger.LogInformation("Conexión TCP cerrada Alias:{alias}", _config.AnalyzerAlias);
        }
    }
}

/// <summary>
/// Sends outbound messages by opening a new TCP connection per call to the host and port given at
/// construction.
/// </summary>
public class Hl7TcpClient
{
    private readonly ILogger<Hl7TcpClient> _logger;
    private readonly string _host;
    private readonly int _port;
    private readonly Hl7FramingType _framingType;
    private readonly string _analyzerAlias;

    public Hl7TcpClient(ILogger<Hl7TcpClient> logger, string host, int port, Hl7FramingType framingType, string analyzerAlias)
    {
        _logger = logger; _host = host; _port = port; _framingType = framingType; _analyzerAlias = analyzerAlias;
    }

    /// <summary>
    /// Returns true once the framed message is written, whether or not a reply arrives; false on
    /// connect timeout or an exception while connecting or writing.
    /// </summary>
    public async Task<bool> SendAsync(string hl7Message)
    {
        try
        {
            using var client = new TcpClient();
            var connectTask = client.ConnectAsync(_host, _port);
            // The 10-second wait does not cancel ConnectAsync; on timeout the method returns false
            // and the using declaration disposes the client.
            if (await Task.WhenAny(connectTask, Task.Delay(10000)) != connectTask)
            { _logger.LogError("Timeout conectando a {host}:{port} Alias:{alias}", _host, _port, _analyzerAlias); return false; }

            _logger.LogInformation("Conectado a {host}:{port} Alias:{alias}", _host, _port, _analyzerAlias);
            var stream = client.GetStream();
            var framed = Hl7FrameExtractor.WrapMessage(hl7Message, _framingType);
            var data = Encoding.UTF8.GetBytes(framed);
            await stream.WriteAsync(data);
            _logger.LogInformation("OML HL7 enviado Alias:{alias} Bytes:{bytes}", _analyzerAlias, data.Length);

            // Reading the reply is best effort: one read of at most 1024 bytes, waited for up to 5
            // seconds and logged only at debug level. Errors here are swallowed so they cannot
            // turn a completed send into false.
            try
            {
                var buf = new byte[1024];
                var readTask = stream.ReadAsync(buf, 0, buf.Length);
                if (await Task.WhenAny(readTask, Task.Delay(5000)) == readTask)
                {
                    var read = await readTask;
                    _logger.LogDebug("ACK OML recibido Alias:{alias}: {resp}", _analyzerAlias, Encoding.UTF8.GetString(buf, 0, read));
                }
            }
            catch { }
            return true;
        }
        catch (Exception ex)
        { _logger.LogError(ex, "Error enviando OML a {host}:{port} Alias:{alias}", _host, _port, _analyzerAlias); return false; }
    }
}
