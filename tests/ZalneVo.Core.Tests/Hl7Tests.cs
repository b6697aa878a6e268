/*
 * Runs the HL7 drivers over TCP. Each test builds an InterfaceRunner on a free inbound port and
 * sends framed messages through Hl7Analyzer. It then checks the replies, the rows in both
 * databases and the captured log. Outbound orders go to an Hl7OrderListener whose port becomes
 * OutboundPort. The last two tests cover health evaluation with a blocked port and the frame
 * extractor on its own.
 */
using System.Net;
using System.Net.Sockets;
using Microsoft.Extensions.Logging;
using ZalneVo.Core.Configuration;
using ZalneVo.Core.Health;
using ZalneVo.Core.Interfaces;
using ZalneVo.Core.Protocols.HL7;
using ZalneVo.Stubs.Analyzer;

namespace ZalneVo.Core.Tests;

/// <summary>The HL7 drivers through the runner, the TCP server, the analyzer and SQL stand-ins.</summary>
public class Hl7Tests(SqlStandIn sql) : IClassFixture<SqlStandIn>
{
    private readonly TestLog _log = new();

    /// <summary>
    /// Builds MSH followed by the segments, joined and ended with CR. The type and id fill MSH-9
    /// and MSH-10, so the id is what MSA echoes back, e.g. "MSA|AA|A1".
    /// </summary>
    private static string Message(string type, string id, params string[] segments) =>
        string.Join("\r", segments.Prepend($"MSH|^~\\&|ANALYZER|VENDOR|LIS|LIS|20261214100000||{type}|{id}|P|2.5.1")) + "\r";

    /// <summary>
    /// VerboseHl7Log is on so the raw inbound text reaches the log that the Alinity test searches
    /// for "EQU|PEÑA".
    /// </summary>
    private async Task<InterfaceRunner> StartRunnerAsync(string type, string mw, string lis, int outboundPort = 0)
    {
        var config = new InterfaceConfig
        {
            Enabled = true, AnalyzerAlias = type + "1", AnalyzerType = type, Protocol = "HL7TCP",
            AnalyzerNameInFrame = type.ToUpperInvariant(),
            Tcp = new TcpConfig { InboundPort = FreePort.Next(), OutboundHost = "127.0.0.1", OutboundPort = outboundPort }
        };
        var monitor = new InterfaceHealthMonitor(config, "1.0", _log.CreateLogger<InterfaceHealthMonitor>());
        var runner = new InterfaceRunner(config, new ZalneVoOptions { VerboseHl7Log = true }, mw, lis, monitor, _log);
        await runner.StartAsync();
        return runner;
    }

    [Fact]
    public async Task Alinity_Results_Query_AndAutoAck()
    {
        var (mw, lis) = sql.NewDatabases();
        await Db.HomologateAsync(mw, "Alinity", "Alinity1", "test", "1017", 40);
        await Db.OrderAsync(lis, "SID500", DateTime.Now, false, 40);
        await Db.OrderAsync(lis, "SID501", DateTime.Now, false, 40);
        using var orders = new Hl7OrderListener(0, "Alinity");
        var runner = await StartRunnerAsync("Alinity", mw, lis, orders.Port);
        using var analyzer = new Hl7Analyzer("127.0.0.1", runner.Config.Tcp!.InboundPort, "Alinity");

        // The analyzer sends "12,5" with a decimal comma, and the LIS row must hold "12.5". Both
        // OBX segments, the value and the .I interpretation, become middleware rows, which gives
        // the count of 2.
        var ack = await analyzer.SendAsync(Message("OUL^R22^OUL_R22", "A1", "SPM|1|||\"\"|||||||P", "SAC|||SID500", "OBR|1",
            "OBX|1|ST|1017^HIV Ag/Ab^99ABT||12,5|S/CO", "OBX|2|ST|1017.I^HIV Ag/Ab^99ABT||Reactive"));
        Assert.Contains("ACK^R22^OUL_R22", ack);
        Assert.Contains("MSA|AA|A1", ack);
        Assert.Equal(2, await Db.ScalarAsync(mw, "SELECT COUNT(1) FROM tra_resultados_middleware WHERE muestra = 'SID500'"));
        Assert.Equal("12.5", await Db.ScalarAsync(lis, "SELECT DES_RESULT FROM DONATION_TEST WHERE ID_DONATION = 1"));

        // SID501 is ordered but has no result, so the query is answered with RSP^K11 and,
        // separately, an OML^O33 order on the outbound connection.
        var rsp = await analyzer.SendAsync(Message("QBP^Q11^QBP_Q11", "A2", "QPD|WOS^Work Order Step^IHELAW|Q0001|SID501", "RCP|I|1^RD"));
        Assert.Contains("RSP^K11", rsp);
        Assert.Contains("MSA|AA|A2", rsp);
        var oml = await orders.WaitOrderAsync();
        Assert.Contains("OML^O33", oml);
        Assert.Contains("OBR||ORDER#1#SID501||1017^1017^99ABT", oml);

        var status = await analyzer.SendAsync(Message("SSU^U03^SSU_U03", "A3", "EQU|ALINITY"));
        Assert.Contains("ACK^U03^SSU_U03", status);
        Assert.Contains("MSA|AA|A3", status);

        // A character whose UTF-8 bytes fall across two reads is decoded whole.
        using (var client = new TcpClient("127.0.0.1", runner.Config.Tcp.InboundPort))
        {
            var bytes = System.Text.Encoding.UTF8.GetBytes(Hl7Frames.Wrap(Message("SSU^U03^SSU_U03", "A4", "EQU|PEÑA"), "Alinity"));
            // 0xC3 is the UTF-8 lead byte of Ñ, so cutting one byte after it splits that character
            // across two writes. The delay lets the first part arrive alone.
            var cut = Array.IndexOf(bytes, (byte)0xC3) + 1;
            await client.GetStream().WriteAsync(bytes.AsMemory(0, cut));
            await Task.Delay(300);
            await client.GetStream().WriteAsync(bytes.AsMemory(cut));
            using var cts = new CancellationTokenSource(5000);
            // A new reader state is passed, and the first whole message read must be the ACK for
            // A4.
            Assert.Contains("MSA|AA|A4", (await Hl7Frames.ReadAsync(client.GetStream(), new(), cts.Token))[0]);
        }
        await runner.StopAsync();
        Assert.True(_log.Contains("HL7 IN Alias:Alinity1"));
        Assert.True(_log.Contains("EQU|PEÑA"));
    }

    [Fact]
    public async Task Cobas5800_Result_NoPendingQuery_AndAnalyzerAckUnanswered()
    {
        var (mw, lis) = sql.NewDatabases();
        await Db.HomologateAsync(mw, "Cobas5800", "Cobas58001", "test", "HBV", 50);
        using var orders = new Hl7OrderListener(0, "Cobas5800");
        var runner = await StartRunnerAsync("Cobas5800", mw, lis, orders.Port);
        using var analyzer = new Hl7Analyzer("127.0.0.1", runner.Config.Tcp!.InboundPort, "Cobas5800");

        // Here the sample id appears in SPM-2 as well as SAC-3, and the middleware stores the
        // OBX-3 code HBV.
        var ack = await analyzer.SendAsync(Message("OUL^R22^OUL_R22", "C1", "SPM|1|SID600||PLASMA|||||||P", "SAC|||SID600",
            "OBX|1|ST|HBV^HBV DNA^ROCHE||250|IU/mL"));
        Assert.Contains("MSA|AA|C1", ack);
        Assert.Equal("HBV", await Db.ScalarAsync(mw, "SELECT codigo_prueba_analizador FROM tra_resultados_middleware WHERE muestra = 'SID600'"));

        // SID601 has no LIS order. The reply still echoes the whole QPD segment, and the outbound
        // order carries R1 and 3 in SAC with no OBR segment.
        var rsp = await analyzer.SendAsync(Message("QBP^Q11^QBP_Q11", "C2", "QPD|WOS_ROCHE^Work Order Step Roche Extension^ROCHE|Q1|SID601|R1|3"));
        Assert.Contains("RSP^K11", rsp);
        Assert.Contains("QPD|WOS_ROCHE^Work Order Step Roche Extension^ROCHE|Q1|SID601|R1|3", rsp);
        var oml = await orders.WaitOrderAsync();
        Assert.Contains("SAC|||SID601|||||||R1|3", oml);
        Assert.DoesNotContain("OBR|", oml);

        // An ACK sent by the analyzer gets no answer, so SendAsync returns null once its 1000 ms
        // wait ends.
        Assert.Null(await analyzer.SendAsync(Message("ACK^O33^ACK", "C3", "MSA|AA|X1"), 1000));
        await runner.StopAsync();
    }

    [Fact]
    public async Task Cobas5800_DecimalPoint_ParsedInvariant_OnDecimalCommaHost()
    {
        var (mw, lis) = sql.NewDatabases();
        await Db.HomologateAsync(mw, "Cobas5800", "Cobas58001", "test", "HBV", 50);
        await Db.OrderAsync(lis, "SID700", DateTime.Now, false, 50);
        var culture = System.Globalization.CultureInfo.CurrentCulture;
        System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("es-CO");
        try
        {
            // The runner starts and stops while es-CO is current. The check runs after the culture
            // is restored and expects "152,7" for the "152.7" sent.
            var runner = await StartRunnerAsync("Cobas5800", mw, lis);
            using var analyzer = new Hl7Analyzer("127.0.0.1", runner.Config.Tcp!.InboundPort, "Cobas5800");
            await analyzer.SendAsync(Message("OUL^R22^OUL_R22", "C1", "SPM|1|SID700||PLASMA|||||||P", "SAC|||SID700",
                "OBX|1|ST|HBV^HBV DNA^ROCHE||152.7|IU/mL"));
            await runner.StopAsync();
        }
        finally { System.Globalization.CultureInfo.CurrentCulture = culture; }
        Assert.Equal("152,7", await Db.ScalarAsync(lis, "SELECT DES_RESULT FROM DONATION_TEST WHERE ID_DONATION = 1"));
    }

    [Fact]
    public async Task Health_ClosedServerRestartsOnce_SilenceIsUnreachable()
    {
        var runner = await StartRunnerAsync("Alinity", TestConfig.ClosedDatabase, TestConfig.ClosedDatabase);
        var reasons = new List<string>();
        runner.Monitor.RestartRequested += (_, reason) => reasons.Add(reason);

        // Over a second passes with no message. With 0 as the first argument to EvaluateAsync, the
        // status becomes Unreachable.
        await Task.Delay(1100);
        await runner.EvaluateAsync(0, 1800);
        Assert.Equal(InterfaceHealthStatus.Unreachable, runner.Monitor.Status);
        await runner.StopAsync();

        // The port is taken, so the server cannot listen: one restart request, and it stays in Error.
        var blocker = new TcpListener(IPAddress.Any, runner.Config.Tcp!.InboundPort);
        blocker.Start();
        await runner.StartAsync();
        Assert.False(runner.IsRunning);
        await runner.EvaluateAsync(300, 1800);
        // The second evaluation must not add a request: reasons holds one entry and RestartsToday
        // is 1.
        await runner.EvaluateAsync(300, 1800);
        Assert.Equal(new[] { "Servidor TCP no escuchando" }, reasons);
        Assert.Equal(InterfaceHealthStatus.Error, runner.Monitor.Status);
        Assert.Equal(1, runner.Monitor.GetSnapshot().RestartsToday);
        blocker.Stop();
    }

    [Fact]
    public void FrameExtractor_SplitReads_AndTwoMessagesInOneRead()
    {
        var alinity = new Hl7FrameExtractor(Hl7FramingType.Alinity);
        // Until the closing FS CR arrives, Feed returns nothing and keeps the partial text for the
        // next call.
        Assert.Empty(alinity.Feed("\x0BMSH|1\rPID|1"));
        Assert.Equal(new[] { "MSH|1\rPID|1" }, alinity.Feed("\r\x1C\r"));
        // One read holding two complete frames yields both messages in order.
        Assert.Equal(new[] { "MSH|2", "MSH|3" }, alinity.Feed("\x0BMSH|2\x1C\r\x0BMSH|3\x1C\r"));

        var cobas = new Hl7FrameExtractor(Hl7FramingType.Cobas5800);
        Assert.Empty(cobas.Feed("\x0BMSH|1\rOB"));
        // This framing ends with FS CR LF. "OB" from the earlier read and "X|1" are joined before
        // the message is returned.
        Assert.Equal(new[] { "MSH|1\rOBX|1", "MSH|2" }, cobas.Feed("X|1\x1C\r\n\x0BMSH|2\x1C\r\n"));
        // WrapMessage puts VT before the text and FS CR LF after it, the same bytes Feed strips.
        Assert.Equal("\x0BMSH|1\x1C\r\n", Hl7FrameExtractor.WrapMessage("MSH|1", Hl7FramingType.Cobas5800));
    }
}
