/*
 * Runs both directions of an ASTM E1381 link on one SerialPort, with a single AstmSession acting
 * as a state machine guarded by _lock. Incoming bytes arrive on the DataReceived thread and are
 * fed one character at a time to HandleChar. When an EOT ends a session that holds frames, the
 * parsed message goes to the callback on a thread-pool task, and any frames it returns are sent
 * back with SendFramesAsync. Sending holds _sendLock, waits for Idle, then moves through EnqSent
 * and WaitingFrameAck, where incoming ACK, NAK or EOT complete the pending reply. A one-second
 * timer returns a stalled inbound session to Idle.
 */
using System.IO.Ports;
using System.Text;
using Microsoft.Extensions.Logging;
using ZalneVo.Core.Configuration;
using ZalneVo.Core.Enums;
using ZalneVo.Core.Health;
using ZalneVo.Core.Models;
using ZalneVo.Core.Protocols.ASTM.Services;

namespace ZalneVo.Core.Transport;

/// <summary>
/// Enlace ASTM E1381 sobre puerto serial: recibe ENQ, frames y EOT, arma el mensaje E1394, lo
/// entrega al manejador y envía los frames de respuesta (ENQ, frame/ACK, EOT).
/// </summary>
public class AstmSerialLink
{
    /// <summary>
    /// Each frame is written at most six times: the first send plus five resends after NAK.
    /// </summary>
    private const int MaxFrameRetries = 6;

    private readonly ILogger<AstmSerialLink> _logger;
    private readonly InterfaceConfig _config;
    private readonly Func<AstmMessage, Task<List<string>>> _handleMessage;
    private readonly InterfaceHealthMonitor? _monitor;
    private readonly bool _verbose;
    private readonly AstmFrameValidator _validator;
    private readonly AstmRecordParser _parser = new();
    private readonly object _lock = new();
    /// <summary>
    /// Serialises whole outbound transmissions. _lock guards only the session and buffer and is
    /// never held across an await.
    /// </summary>
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    private readonly StringBuilder _frameBuffer = new();
    private AstmSession _session = new() { State = AstmSessionState.Idle };
    /// <summary>
    /// Holds the reply awaited by the current ExchangeAsync. HandleChar completes it on ACK, NAK or
    /// EOT, and Close completes it with '\0'.
    /// </summary>
    private TaskCompletionSource<char>? _reply;
    private Timer? _timeoutTimer;

    public SerialPort Port { get; }
    public SerialConnectionHealth ConnectionHealth { get; } = new();
    public bool IsOpen => Port.IsOpen;

    public AstmSerialLink(InterfaceConfig config, Func<AstmMessage, Task<List<string>>> handleMessage,
        InterfaceHealthMonitor? monitor, bool verbose, ILoggerFactory loggerFactory)
    {
        _config = config;
        _handleMessage = handleMessage;
        _monitor = monitor;
        _verbose = verbose;
        _logger = loggerFactory.CreateLogger<AstmSerialLink>();
        _validator = new AstmFrameValidator(loggerFactory);
        var serial = config.Serial;
        // Parity and StopBits are parsed by name, ignoring case, so "none" and "One" both work. An
        // unknown name throws here in the constructor, not in Open.
        Port = new SerialPort(serial.PortName, serial.BaudRate,
            Enum.Parse<Parity>(serial.Parity, true), serial.DataBits, Enum.Parse<StopBits>(serial.StopBits, true))
        {
            // Latin1 keeps each byte as one char, so checksums sum the bytes on the wire.
            Encoding = Encoding.Latin1
        };
        ConnectionHealth.PortName = serial.PortName;
    }

    public void Open()
    {
        ConnectionHealth.State = SerialConnectionState.Connecting;
        try
        {
            Port.DataReceived += OnDataReceived;
            Port.Open();
            ConnectionHealth.State = SerialConnectionState.Connected;
            ConnectionHealth.LastConnectedAt = DateTime.Now;
            // The timer ticks every second, so a stalled inbound session is dropped between
            // AstmSessionTimeoutSeconds and one second after that.
            _timeoutTimer = new Timer(_ => CheckSessionTimeout(), null, 1000, 1000);
            _logger.LogInformation("Puerto serial abierto Alias:{alias} Puerto:{port}",
                _config.AnalyzerAlias, Port.PortName);
        }
        catch (Exception ex)
        {
            ConnectionHealth.State = SerialConnectionState.Error;
            ConnectionHealth.LastError = ex.Message;
            _logger.LogError(ex, "Error abriendo puerto serial Alias:{alias} Puerto:{port}",
                _config.AnalyzerAlias, Port.PortName);
        }
    }

    public void Close()
    {
        _timeoutTimer?.Dispose();
        Port.DataReceived -= OnDataReceived;
        try { if (Port.IsOpen) Port.Close(); }
        catch (Exception ex) { _logger.LogWarning(ex, "Error cerrando puerto serial Alias:{alias}", _config.AnalyzerAlias); }
        ConnectionHealth.State = SerialConnectionState.Disconnected;
        // Completing a pending exchange with '\0' makes a send in progress abort now instead of
        // waiting out its timeout.
        _reply?.TrySetResult('\0');
        _logger.LogInformation("Puerto serial cerrado Alias:{alias}", _config.AnalyzerAlias);
    }

    private void OnDataReceived(object sender, SerialDataReceivedEventArgs e)
    {
        // Durante el ENQ probe del monitor el enlace no lee: el ACK es para el probe.
        if (_monitor?.Status == InterfaceHealthStatus.Probing) return;
        string data;
        try { data = Port.ReadExisting(); }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error leyendo puerto serial Alias:{alias}", _config.AnalyzerAlias);
            return;
        }

        AstmMessage? completed = null;
        // All characters of one read are handled under a single lock. If one read ends two
        // sessions, only the later message is dispatched.
        lock (_lock)
        {
            ConnectionHealth.LastActivityAt = DateTime.Now;
            _session.LastActivityAt = DateTime.Now;
            foreach (var c in data)
                completed = HandleChar(c) ?? completed;
        }

        if (completed != null)
            _ = Task.Run(() => DispatchAsync(completed));
    }

    private AstmMessage? HandleChar(char c)
    {
        switch (_session.State)
        {
            // While this link is sending, only ACK, NAK and EOT matter; any other byte, including
            // an analyzer ENQ, is dropped.
            case AstmSessionState.EnqSent:
            case AstmSessionState.WaitingFrameAck:
                if (c is ASTMConstants.ACK or ASTMConstants.NAK or ASTMConstants.EOT) _reply?.TrySetResult(c);
                return null;

            case AstmSessionState.Idle:
                // Only ENQ leaves Idle. The fresh session starts with no frames or counters, and
                // the ACK invites the analyzer to send.
                if (c == ASTMConstants.ENQ)
                {
                    _session = new AstmSession
                    {
                        State = AstmSessionState.WaitingFrame,
                        StartedAt = DateTime.Now,
                        LastActivityAt = DateTime.Now,
                        AnalyzerAlias = _config.AnalyzerAlias
                    };
                    _frameBuffer.Clear();
                    SendControl(AstmResponseType.Ack);
                }
                return null;

            default:
                if (c == ASTMConstants.EOT)
                {
                    _frameBuffer.Clear();
                    return CompleteSession();
                }
                // STX starts a frame and discards any partial one, and bytes before the first STX
                // are skipped. An LF ends the frame only once the buffer holds an ETX, so the CR
                // LF after the checksum closes it.
                if (c == ASTMConstants.STX) _frameBuffer.Clear();
                if (_frameBuffer.Length == 0 && c != ASTMConstants.STX) return null;
                _frameBuffer.Append(c);
                if (c == ASTMConstants.LF && _frameBuffer.ToString().Contains(ASTMConstants.ETX))
                {
                    var raw = _frameBuffer.ToString();
                    _frameBuffer.Clear();
                    SendControl(ProcessFrame(raw).IsValid ? AstmResponseType.Ack : AstmResponseType.Nak);
                }
                return null;
        }
    }

    private AstmFrameProcessingResult ProcessFrame(string raw)
    {
        var frame = _validator.Validate(raw);
        if (_verbose)
            _logger.LogInformation("ASTM IN Alias:{alias} Frame:{frame} Valido:{valid}",
                _config.AnalyzerAlias, raw, frame.IsValid);
        if (!frame.IsValid)
            return new AstmFrameProcessingResult { Description = "Checksum inválido" };

        // A sequence number that fails to parse becomes 0.
        int.TryParse(frame.Sequence, out var sequence);
        // Un frame con el mismo número que el anterior es una retransmisión: se confirma y no se
        // guarda dos veces.
        if (_session.Frames.Count > 0 && sequence == _session.LastSequenceNumber)
        {
            // The check needs a stored frame, so a session's first frame is always stored whatever
            // its number. A retransmission is ACKed but leaves the state unchanged.
            _session.RetransmissionCount++;
            return new AstmFrameProcessingResult { IsValid = true, IsRetransmission = true };
        }

        _session.State = AstmSessionState.ReceivingFrames;
        _session.LastSequenceNumber = sequence;
        _session.Frames.Add(frame);
        _session.RawFramesAccumulator += raw;
        return new AstmFrameProcessingResult { IsValid = true };
    }

    private AstmMessage? CompleteSession()
    {
        // The live session is swapped for a new Idle one before parsing, so the link is ready for
        // the next ENQ. An EOT with no stored frames yields no message.
        var session = _session;
        _session = new AstmSession { State = AstmSessionState.Idle };
        session.State = AstmSessionState.Completed;
        session.IsCompleted = true;
        session.FinishedAt = DateTime.Now;
        if (session.Frames.Count == 0) return null;

        var message = _parser.Parse(session.Frames, Port.PortName);
        message.AnalyzerAlias = _config.AnalyzerAlias;
        return message;
    }

    private void CheckSessionTimeout()
    {
        lock (_lock)
        {
            // Only inbound sessions time out here; outbound waits are bounded by ExchangeAsync and
            // WaitIdleAsync.
            if (_session.State is not (AstmSessionState.WaitingFrame or AstmSessionState.ReceivingFrames)) return;
            // Every read, valid or not, refreshes LastActivityAt and so restarts this countdown.
            if ((DateTime.Now - _session.LastActivityAt).TotalSeconds < _config.AstmSessionTimeoutSeconds) return;
            _logger.LogWarning("Timeout de sesión ASTM Alias:{alias} Frames:{frames}",
                _config.AnalyzerAlias, _session.Frames.Count);
            _session = new AstmSession { State = AstmSessionState.Idle };
            _frameBuffer.Clear();
        }
    }

    private async Task DispatchAsync(AstmMessage message)
    {
        try
        {
            var frames = await _handleMessage(message);
            // SendFramesAsync reports failures by logging and returning false, not by throwing, so
            // they never reach this catch.
            if (frames.Count > 0) await SendFramesAsync(frames);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error procesando mensaje ASTM Alias:{alias}", _config.AnalyzerAlias);
        }
    }

    /// <summary>
    /// Envía los frames al analizador: ENQ, cada frame esperando su ACK (reenvía en NAK), EOT.
    /// </summary>
    public async Task<bool> SendFramesAsync(List<string> frames)
    {
        await _sendLock.WaitAsync();
        try
        {
            // On success the session is already EnqSent, which stops HandleChar from opening an
            // inbound session.
            if (!await WaitIdleAsync()) return false;

            // Any reply other than ACK, whether NAK, EOT or silence, aborts before any frame is
            // sent.
            if (await ExchangeAsync(ASTMConstants.ENQ.ToString(), AstmSessionState.EnqSent) != ASTMConstants.ACK)
                return Abort("Analizador no responde al ENQ");

            foreach (var frame in frames)
            {
                var acked = false;
                for (var attempt = 0; attempt < MaxFrameRetries && !acked; attempt++)
                {
                    if (_verbose)
                        _logger.LogInformation("ASTM OUT Alias:{alias} Frame:{frame}", _config.AnalyzerAlias, frame);
                    var reply = await ExchangeAsync(frame, AstmSessionState.WaitingFrameAck);
                    // Silence or Close aborts at once without retrying. Only NAK causes a resend,
                    // so an EOT counts as acknowledged.
                    if (reply == '\0') return Abort("Analizador no confirma el frame");
                    acked = reply != ASTMConstants.NAK;
                }
                if (!acked) return Abort("Frame rechazado (NAK) tras reintentos");
            }

            Write(ASTMConstants.EOT.ToString());
            lock (_lock) _session = new AstmSession { State = AstmSessionState.Idle };
            _logger.LogInformation("Respuesta ASTM enviada Alias:{alias} Frames:{count}",
                _config.AnalyzerAlias, frames.Count);
            return true;
        }
        catch (Exception ex)
        {
            return Abort("Error enviando: " + ex.Message);
        }
        finally
        {
            _sendLock.Release();
        }
    }

    private async Task<bool> WaitIdleAsync()
    {
        var until = DateTime.Now.AddSeconds(_config.AstmSessionTimeoutSeconds);
        while (DateTime.Now < until)
        {
            lock (_lock)
            {
                // The Idle check and the claim happen under one lock, so an analyzer ENQ cannot
                // slip in between them.
                if (_session.State == AstmSessionState.Idle)
                {
                    _session = new AstmSession { State = AstmSessionState.EnqSent, IsOutbound = true, StartedAt = DateTime.Now };
                    return true;
                }
            }
            await Task.Delay(100);
        }
        _logger.LogWarning("Envío ASTM abortado Alias:{alias} Motivo:{reason}",
            _config.AnalyzerAlias, "El analizador no libera la línea");
        return false;
    }

    /// <summary>Escribe y espera ACK, NAK o EOT; '\0' si no llega nada a tiempo.</summary>
    private async Task<char> ExchangeAsync(string text, AstmSessionState state)
    {
        // RunContinuationsAsynchronously keeps the awaiting sender from resuming on the serial
        // event thread while HandleChar still holds _lock.
        var reply = new TaskCompletionSource<char>(TaskCreationOptions.RunContinuationsAsynchronously);
        lock (_lock)
        {
            // The state and _reply are set before writing, so even an immediate answer is routed
            // to this exchange.
            _session.State = state;
            _reply = reply;
        }
        Write(text);
        var timeout = Task.Delay(TimeSpan.FromSeconds(_config.AstmSessionTimeoutSeconds));
        return await Task.WhenAny(reply.Task, timeout) == reply.Task ? reply.Task.Result : '\0';
    }

    private bool Abort(string reason)
    {
        _logger.LogWarning("Envío ASTM abortado Alias:{alias} Motivo:{reason}", _config.AnalyzerAlias, reason);
        lock (_lock) _session = new AstmSession { State = AstmSessionState.Idle };
        // EOT closes this host's session on the line. Write errors are ignored because the send
        // has already failed.
        try { if (Port.IsOpen) Write(ASTMConstants.EOT.ToString()); } catch { }
        return false;
    }

    private void SendControl(AstmResponseType type)
    {
        var response = new AstmProtocolResponse
        {
            ResponseType = type,
            ControlCharacter = type switch
            {
                AstmResponseType.Ack => ASTMConstants.ACK,
                AstmResponseType.Nak => ASTMConstants.NAK,
                AstmResponseType.Enq => ASTMConstants.ENQ,
                _ => ASTMConstants.EOT
            }
        };
        Write(response.ControlCharacter.ToString());
    }

    private void Write(string text)
    {
        Port.Write(text);
        ConnectionHealth.LastActivityAt = DateTime.Now;
    }
}
