/*
 * Exercises the ASTM serial link and the interface runner over a pseudo-terminal pair, with a
 * SerialAnalyzer answering on the far end. The first two tests build an AstmSerialLink directly.
 * One checks how incoming frames are acknowledged, checksum-checked, deduplicated and assembled
 * into one message. The other checks how outgoing frames are resent after a NAK and abandoned when
 * ENQ goes unanswered. The third starts a whole InterfaceRunner on TestConfig.ClosedDatabase and
 * checks that the health monitor's ENQ probe sets the interface Online when answered and requests
 * a restart when not. Each test opens its own SerialPair, so no port is shared.
 */
using Microsoft.Extensions.Logging;
using ZalneVo.Core.Configuration;
using ZalneVo.Core.Enums;
using ZalneVo.Core.Health;
using ZalneVo.Core.Interfaces;
using ZalneVo.Core.Models;
using ZalneVo.Core.Transport;
using ZalneVo.Stubs.Analyzer;
using static ZalneVo.Stubs.Analyzer.SerialAnalyzer;

namespace ZalneVo.Core.Tests;

public class SerialLinkTests
{
    /// <summary>
    /// Receives every log line from the link, monitor and runner, so the assertions can search for
    /// expected messages.
    /// </summary>
    private readonly TestLog _log = new();

    /// <summary>
    /// The same connection string is passed for both databases, and StartAsync completes before the
    /// caller touches the monitor or the port.
    /// </summary>
    private async Task<InterfaceRunner> StartRunnerAsync(InterfaceConfig config, string database)
    {
        var monitor = new InterfaceHealthMonitor(config, "1.0", _log.CreateLogger<InterfaceHealthMonitor>());
        var runner = new InterfaceRunner(config, new ZalneVoOptions(), database, database, monitor, _log);
        await runner.StartAsync();
        return runner;
    }

    [Fact]
    public async Task Link_ChecksFramesAndDropsStaleSession()
    {
        using var pair = new SerialPair();
        var received = new TaskCompletionSource<AstmMessage>();
        var config = TestConfig.Serial("Architect", pair.Host);
        config.AstmSessionTimeoutSeconds = 1;
        // The callback completes the TaskCompletionSource with the first message delivered and
        // replies with no frames; any later message is ignored by TrySetResult.
        var link = new AstmSerialLink(config, m =>
        {
            received.TrySetResult(m);
            return Task.FromResult(new List<string>());
        }, null, true, _log);
        link.Open();
        using var analyzer = new SerialAnalyzer(pair.Analyzer);

        // A session that goes silent is dropped: its frame is not part of the next message.
        Assert.Equal(ACK, await analyzer.ExchangeAsync(ENQ.ToString()));
        Assert.Equal(ACK, await analyzer.ExchangeAsync(BuildFrame(1, "H|stale")));
        // The pause of 2.5 s is longer than the one-second session timeout set above, so the
        // half-received "H|stale" session has expired before the next ENQ.
        await Task.Delay(2500);

        Assert.Equal(ACK, await analyzer.ExchangeAsync(ENQ.ToString()));
        var header = BuildFrame(1, @"H|\^&");
        // The frame ends in two checksum characters followed by CR LF, so [..^4] keeps everything
        // before the checksum and [^4..^2] is the checksum itself. Replacing it with "00", or with
        // "01" when it already is "00", always gives a wrong checksum, which must be NAKed before
        // the correct header is ACKed.
        var badChecksum = header[..^4] + (header[^4..^2] == "00" ? "01" : "00") + "\r\n";
        Assert.Equal(NAK, await analyzer.ExchangeAsync(badChecksum));
        Assert.Equal(ACK, await analyzer.ExchangeAsync(header));
        var order = BuildFrame(2, "O|1|SID7^A||^^^TSH");
        Assert.Equal(ACK, await analyzer.ExchangeAsync(order));
        // Frame 2 is sent twice and both copies are ACKed, yet the assertions below show one Order
        // segment, so the repeated frame does not enter the message.
        Assert.Equal(ACK, await analyzer.ExchangeAsync(order));
        Assert.Equal(ACK, await analyzer.ExchangeAsync(BuildFrame(3, "L|1|N")));
        analyzer.Send(EOT.ToString());

        // Waits up to five seconds for the callback; the message must hold neither the stale frame
        // nor the bad-checksum copy.
        var message = await received.Task.WaitAsync(TimeSpan.FromSeconds(5));
        link.Close();
        Assert.Equal(new[] { AstmSegmentType.Header, AstmSegmentType.Order, AstmSegmentType.Terminator },
            message.Segments.Select(s => s.SegmentType));
        Assert.Equal("SID7^A", message.Segments[1].Fields[2]);
        // RawMessage joins the segment texts with CR, while RawFrames is the accepted frames
        // concatenated exactly as sent.
        Assert.Equal("H|\\^&\rO|1|SID7^A||^^^TSH\rL|1|N", message.RawMessage);
        Assert.Equal(header + order + BuildFrame(3, "L|1|N"), message.RawFrames);
    }

    [Fact]
    public async Task Link_SendResendsOnNak_AndGivesUpOnSilence()
    {
        using var pair = new SerialPair();
        var config = TestConfig.Serial("Architect", pair.Host);
        config.AstmSessionTimeoutSeconds = 1;
        var link = new AstmSerialLink(config, _ => Task.FromResult(new List<string>()), null, false, _log);
        link.Open();
        // With NakNext = 1 the analyzer refuses one frame, so the first send only succeeds if the
        // link resends it; NaksSent confirms there was exactly one refusal.
        using var analyzer = new SerialAnalyzer(pair.Analyzer) { NakNext = 1 };
        var frames = new[] { BuildFrame(1, "H|1"), BuildFrame(2, "L|1|N") }.ToList();

        Assert.True(await link.SendFramesAsync(frames));
        Assert.Equal(new[] { "H|1", "L|1|N" }, await analyzer.WaitMessageAsync());
        Assert.Equal(1, analyzer.NaksSent);

        // Once ENQ goes unanswered, SendFramesAsync returns false and logs that the analyzer does
        // not answer the ENQ.
        analyzer.AnswerEnq = false;
        Assert.False(await link.SendFramesAsync(frames));
        Assert.True(_log.Contains("Analizador no responde al ENQ"));
        link.Close();
    }

    [Fact]
    public async Task EnqProbe_AckedGoesOnline_UnansweredRestartsInterface()
    {
        using var pair = new SerialPair();
        var runner = await StartRunnerAsync(TestConfig.Serial("Vitros", pair.Host), TestConfig.ClosedDatabase);
        using var analyzer = new SerialAnalyzer(pair.Analyzer);
        string? reason = null;
        runner.Monitor.RestartRequested += (_, r) => reason = r;

        // Answered, the probe leaves the status Online, and the link then ends the exchange with
        // EOT; the loop polls for it for at most 40 × 50 ms = 2 s.
        await runner.Monitor.EvaluateAsync(0, 0);
        Assert.Equal(InterfaceHealthStatus.Online, runner.Monitor.Status);
        for (var i = 0; i < 40 && analyzer.EotReceived == 0; i++) await Task.Delay(50);
        Assert.Equal(1, analyzer.EotReceived);

        // No answer: a restart is requested, and the runner closes and reopens the port.
        analyzer.AnswerEnq = false;
        // This evaluation goes through the runner rather than the monitor. The restart reason is
        // captured, RestartsToday reaches 1, and the runner is still running afterwards.
        await runner.EvaluateAsync(0, 0);
        Assert.Equal("Analizador no responde al ENQ probe", reason);
        Assert.Equal(1, runner.Monitor.GetSnapshot().RestartsToday);
        Assert.True(runner.IsRunning);
        await runner.StopAsync();
    }
}
