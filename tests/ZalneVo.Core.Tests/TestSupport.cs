/*
 * Shared fixtures for the tests. SerialPair joins two pseudo-terminals through a socat process, so
 * the middleware and the analyzer side can talk as if over a serial cable. TestLog keeps formatted
 * log lines in memory. TestConfig builds a serial InterfaceConfig and a connection string pointing
 * at port 1 on loopback with a one-second connect timeout. FreePort asks the OS for an unused TCP
 * port.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using Microsoft.Extensions.Logging;
using ZalneVo.Core.Configuration;

namespace ZalneVo.Core.Tests;

/// <summary>A socat pair of pseudo-terminals: Host for the middleware, Analyzer for the stand-in.</summary>
public sealed class SerialPair : IDisposable
{
    private readonly Process _socat;
    private readonly string _dir = Directory.CreateTempSubdirectory("zalnevo").FullName;
    public string Host => Path.Combine(_dir, "host");
    public string Analyzer => Path.Combine(_dir, "analyzer");

    public SerialPair()
    {
        // raw,echo=0 passes bytes unchanged with no echo, and each link= option creates a symlink
        // at Host or Analyzer for the pseudo-terminal.
        _socat = Process.Start("socat", $"pty,raw,echo=0,link={Host} pty,raw,echo=0,link={Analyzer}");
        // Waits up to 100 × 50 ms = 5 s for both links; if they never appear, the constructor
        // returns anyway.
        for (var i = 0; i < 100 && !(File.Exists(Host) && File.Exists(Analyzer)); i++) Thread.Sleep(50);
    }

    public void Dispose()
    {
        // socat is stopped and waited for before the directory holding its links is deleted.
        _socat.Kill();
        _socat.WaitForExit();
        Directory.Delete(_dir, true);
    }
}

/// <summary>Logger factory that keeps every line, so tests can read what was logged.</summary>
public sealed class TestLog : ILoggerFactory
{
    /// <summary>
    /// A concurrent queue, because background tasks in the link and runner log from several threads
    /// at once.
    /// </summary>
    public ConcurrentQueue<string> Lines { get; } = new();
    public bool Contains(string text) => Lines.Any(l => l.Contains(text));
    /// <summary>
    /// Every category shares the same queue, so Contains searches all loggers together.
    /// </summary>
    public ILogger CreateLogger(string categoryName) => new Logger(this);
    public void AddProvider(ILoggerProvider provider) { }
    public void Dispose() { }

    private sealed class Logger(TestLog log) : ILogger
    {
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
        public bool IsEnabled(LogLevel logLevel) => true;
        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception,
            Func<TState, Exception?, string> formatter) => log.Lines.Enqueue($"{logLevel}: {formatter(state, exception)}");
    }
}

public static class TestConfig
{
    public const string ClosedDatabase =
        "Server=127.0.0.1,1;Database=x;User Id=sa;Password=x;Encrypt=False;Connect Timeout=1";

    public static InterfaceConfig Serial(string analyzerType, string port) => new()
    {
        Enabled = true,
        AnalyzerAlias = analyzerType + "1",
        AnalyzerType = analyzerType,
        Protocol = "ASTMSERIAL",
        AnalyzerNameInFrame = analyzerType.ToUpperInvariant(),
        AstmSessionTimeoutSeconds = 5,
        Serial = new SerialConfig { PortName = port }
    };
}

public static class FreePort
{
    public static int Next()
    {
        // Port 0 lets the OS choose a port. The listener is stopped before returning, so the port
        // is free for the caller to bind.
        var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        var port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}
