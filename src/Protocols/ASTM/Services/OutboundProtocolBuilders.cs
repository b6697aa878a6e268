/*
 * Turns lists of ASTM record lines into frames ready to send, for three analyzer families. Each
 * analyzer builder assembles header, patient, order and terminator records as pipe-delimited
 * strings. It then hands the whole list to its own AstmOutboundFrameBuilder, which wraps each line
 * in a separate frame with a sequence digit and checksum. Every analyzer builder has two forms: a
 * work order that lists the pending tests, and a no-pending reply that carries only fixed records.
 */
using ZalneVo.Core.Configuration;
using ZalneVo.Core.Models;
using ZalneVo.Core.Protocols.ASTM.Core;

namespace ZalneVo.Core.Protocols.ASTM.Services;

/// <summary>
/// Constructor de frames ASTM listos para enviar a un analizador.
/// Agrega STX, número de secuencia, CR y ETX tras el texto, checksum y CR LF de cierre.
/// </summary>
public class AstmOutboundFrameBuilder
{
    /// <summary>
    /// Returns one frame per non-blank line, in input order. An empty or all-blank list yields an
    /// empty list.
    /// </summary>
    public List<string> BuildFrames(List<string> messageLines)
    {
        var frames = new List<string>();
        // Frame numbers start at 1 and run 1 through 7, then wrap to 0, so nine lines are numbered
        // 1,2,3,4,5,6,7,0,1.
        var sequence = 1;

        foreach (var line in messageLines)
        {
            // Skipped lines consume no sequence number, so numbering stays contiguous across the
            // frames actually produced.
            if (string.IsNullOrWhiteSpace(line)) continue;

            var frameContent = sequence.ToString() + line;
            // The checksum covers only the sequence digit plus the line text. The CR and ETX
            // appended after it are not part of frameContent.
            var checksum = AstmChecksumUtility.Calculate(frameContent);
            var fullFrame = ASTMConstants.STX + frameContent + ASTMConstants.CR + ASTMConstants.ETX + checksum + "\r\n";

            frames.Add(fullFrame);
            sequence = sequence >= 7 ? 0 : sequence + 1;
        }

        return frames;
    }
}

/// <summary>
/// Construye el Work Order para Diasorin Liaison XL.
/// H|\^&|||analizador|||||LIS||P|1|
/// P|1 (con documentId + apellido^nombre si usePatientData)
/// O|n|sampleId||^^^CODE^||timestamp|...|O  +  Q|n|sampleId||CODE|...
/// L|1|N
/// </summary>
public class DiasorinXLOutboundBuilder
{
    private readonly AstmOutboundFrameBuilder _frameBuilder = new();

    public List<string> BuildWorkOrder(
        string sampleId, List<PendingTest> pendingTests,
        PatientInfo patient, InterfaceConfig config,
        string lisName, bool usePatientData)
    {
        var lines = new List<string>();
        // Local time, taken once so every O record of this order carries the same timestamp.
        var timestamp = DateTime.Now.ToString("yyyyMMddHHmmss");

        lines.Add($"H|\\^&|||{config.AnalyzerNameInFrame}|||||{lisName}||P|1|");

        // Patient fields are read only when usePatientData is set. Otherwise a bare P record is
        // sent.
        if (usePatientData)
            lines.Add($"P|1|{patient.DocumentId}|||{patient.LastName}^{patient.FirstName}||{patient.BirthDate}|{patient.Gender}|||||X^X");
        else
            lines.Add("P|1");

        // O and Q records share one counter, so two tests produce O|1, Q|1, O|2, Q|2.
        int orderSeq = 1;
        foreach (var test in pendingTests)
        {
            lines.Add($"O|{orderSeq}|{sampleId}||^^^{test.TestCode}^||{timestamp}|||||||||||||||||||O");
            lines.Add($"Q|{orderSeq}|{sampleId}||{test.TestCode}||||||||");
            orderSeq++;
        }

        lines.Add("L|1|N");
        return _frameBuilder.BuildFrames(lines);
    }

    public List<string> BuildNoPending(string analyzerName, string lisName) =>
        _frameBuilder.BuildFrames(new List<string>
        {
            $"H|\\^&|||{analyzerName}|||||{lisName}||P|1|",
            "L|1|I"
        });
}

/// <summary>
/// Construye el Work Order para Vitros 5600 (Ortho).
/// H|\^&|||LIS||||||||analizador|timestamp
/// P|1
/// O|1|sampleId^^||^^^1.0000+testCode+1.0|R||||||N||||5||||||||||O
/// L|1|N
/// </summary>
public class VitrosOutboundBuilder
{
    private readonly AstmOutboundFrameBuilder _frameBuilder = new();

    public List<string> BuildWorkOrder(
        string sampleId, List<PendingTest> pendingTests,
        InterfaceConfig config, string lisName)
    {
        var lines = new List<string>();
        var timestamp = DateTime.Now.ToString("yyyyMMddHHmmss");

        lines.Add($"H|\\^&|||{lisName}||||||||{config.AnalyzerNameInFrame}|{timestamp}");
        lines.Add("P|1");

        // Every O record carries sequence number 1, however many tests there are.
        foreach (var test in pendingTests)
            lines.Add($"O|1|{sampleId}^^||^^^1.0000+{test.TestCode}+1.0|R||||||N||||5||||||||||O");

        lines.Add("L|1|N");
        return _frameBuilder.BuildFrames(lines);
    }

    /// <summary>
    /// Unlike the Diasorin and Architect variants, this reply keeps the P record and stamps the
    /// header with the current time.
    /// </summary>
    public List<string> BuildNoPending(string analyzerName, string lisName)
    {
        var timestamp = DateTime.Now.ToString("yyyyMMddHHmmss");
        var lines = new List<string>
        {
            $"H|\\^&|||{lisName}||||||||{analyzerName}|{timestamp}",
            "P|1",
            "L|1|I"
        };
        return _frameBuilder.BuildFrames(lines);
    }
}

/// <summary>
/// Construye el Work Order para Abbott Architect.
/// H|\^&|||analizador|||||LIS||P|1|
/// P|1|1 (con documentId + apellido^nombre si usePatientData)
/// O|1|sampleId||^^^CODE^^^|||timestamp||||A|...|Q
/// L|1|F
/// </summary>
public class ArchitectOutboundBuilder
{
    private readonly AstmOutboundFrameBuilder _frameBuilder = new();

    public List<string> BuildWorkOrder(
        string sampleId, List<PendingTest> pendingTests,
        PatientInfo patient, InterfaceConfig config,
        string lisName, bool usePatientData)
    {
        var lines = new List<string>();
        var timestamp = DateTime.Now.ToString("yyyyMMddHHmmss");

        lines.Add($"H|\\^&|||{config.AnalyzerNameInFrame}|||||{lisName}||P|1|");

        if (usePatientData)
            lines.Add($"P|1|{patient.DocumentId}|||{patient.LastName}^{patient.FirstName}||{patient.BirthDate}|{patient.Gender}|||||X^X");
        else
            lines.Add("P|1|1");

        // As with Vitros, each O record is numbered 1. Its last field is the fixed value Q.
        foreach (var test in pendingTests)
            lines.Add($"O|1|{sampleId}||^^^{test.TestCode}^^^|||{timestamp}||||A||||||||||||||Q");

        lines.Add("L|1|F");
        return _frameBuilder.BuildFrames(lines);
    }

    /// <summary>
    /// Same header and L|1|F terminator as the work order, with the fixed P|1|1 record between
    /// them.
    /// </summary>
    public List<string> BuildNoPending(string analyzerName, string lisName) =>
        _frameBuilder.BuildFrames(new List<string>
        {
            $"H|\\^&|||{analyzerName}|||||{lisName}||P|1|",
            "P|1|1",
            "L|1|F"
        });
}
