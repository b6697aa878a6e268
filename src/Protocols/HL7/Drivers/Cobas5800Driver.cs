/*
 * Handles HL7 traffic for one configured Cobas 5800 connection. ProcessInboundAsync stores every
 * inbound message, then routes it by message type and trigger event from the MSH segment. Results
 * go through suffix resolution, homologation, local storage and, when allowed, delivery to the
 * LIS. Queries are answered synchronously with an RSP^K11, while the matching OML^O33 work order
 * is built and sent on a background task over a fresh TCP client. All outgoing messages share the
 * same CR-delimited layout, a local timestamp with a fixed offset, and keys from
 * GenerateMessageKey.
 */
using ZalneVo.Core.Configuration;
using ZalneVo.Core.LIS;
using ZalneVo.Core.Models;
using ZalneVo.Core.Protocols.ASTM.Services;
using ZalneVo.Core.Repository;
using Microsoft.Extensions.Logging;
using System.Text;

namespace ZalneVo.Core.Protocols.HL7.Drivers;

/// <summary>
/// Driver HL7 v2.5.1 para Roche Cobas 5800.
///
/// CONSULTA (analizador pregunta):
///   MSH: QBP^Q11 → respuesta RSP^K11 (WOS_ROCHE^Work Order Step Roche Extension^ROCHE)
///
/// ÓRDENES (LIS envía):
///   MSH: OML^O33  SPM + SAC (rack+posición) + ORC/OBR/TCD por prueba
///
/// RESULTADOS (analizador envía):
///   MSH: OUL  SPM + SAC + OBX|ST por cada prueba
/// </summary>
public class Cobas5800Driver : IHl7Driver
{
    private readonly ILogger<Cobas5800Driver> _logger;
    private readonly IZalneVoRepository _middlewareRepo;
    private readonly ILisRepository _lisRepo;
    private readonly InterfaceConfig _config;
    private readonly string _lisName;
    private readonly int _lisUserId;
    private readonly ILoggerFactory _loggerFactory;
    /// <summary>
    /// One resolver instance serves both result processing and queries. It splits a raw sample id
    /// into a base id and an optional suffix, and filters homologations by that suffix.
    /// </summary>
    private readonly SuffixResolver _suffixResolver = new();

    // Zona horaria fija del Cobas 5800
    private const string TimezoneOffset = "-0500";

    public string AnalyzerType => "Cobas5800";

    public Cobas5800Driver(
        ILogger<Cobas5800Driver> logger,
        IZalneVoRepository middlewareRepo,
        ILisRepository lisRepo,
        InterfaceConfig config,
        string lisName,
        int lisUserId,
        ILoggerFactory loggerFactory)
    {
        _logger = logger; _middlewareRepo = middlewareRepo; _lisRepo = lisRepo;
        _config = config; _lisName = lisName; _lisUserId = lisUserId; _loggerFactory = loggerFactory;
    }

    // ─────────────────────────────────────────────────────────────────
    // ENTRADA — analizador envía al middleware
    // ─────────────────────────────────────────────────────────────────

    public async Task<string> ProcessInboundAsync(Hl7Message message)
    {
        // The raw message is saved before any parsing, so unhandled or malformed messages are also
        // recorded.
        await _middlewareRepo.SaveInboundMessageAsync(message.RawMessage,
            _config.AnalyzerAlias, _config.AnalyzerType);

        // Each helper returns an empty string when MSH is missing. Such a message then matches no
        // branch and ends in the unhandled warning with an AA.
        var msgType = GetMshMsgType(message);
        var triggerEvent = GetMshTriggerEvent(message);
        var msgKey = GetMshMessageKey(message);

        _logger.LogInformation("HL7 recibido Alias:{alias} Tipo:{tipo} Evento:{evento}",
            _config.AnalyzerAlias, msgType, triggerEvent);

        // This check runs before the OUL branch. OUL^R23 and OUL^R24 therefore get an AA here
        // without their OBX results being stored; only other OUL events reach
        // ProcessResultMessageAsync.
        if (IsAutoAckMessage(msgType, triggerEvent))
        {
            _logger.LogInformation("ACK automático para {tipo}^{evento} Alias:{alias}",
                msgType, triggerEvent, _config.AnalyzerAlias);
            return BuildAck(msgKey, "AA", msgType, triggerEvent);
        }

        if (msgType == "OUL")
        {
            await ProcessResultMessageAsync(message);
            return BuildAck(msgKey, "AA", msgType, triggerEvent);
        }

        // A query is answered with an RSP^K11 rather than an ACK.
        if (msgType == "QBP" && triggerEvent == "Q11")
        {
            return await ProcessQueryAsync(message);
        }

        // An acknowledgement from the analyzer gets no reply; the empty string tells the caller
        // there is nothing to send.
        if (msgType == "ACK")
        {
            var code = GetMsaAckCode(message);
            _logger.LogInformation("ACK de analizador Cobas5800 Alias:{alias} Código:{code}",
                _config.AnalyzerAlias, code);
            return string.Empty;
        }

        _logger.LogWarning("Tipo HL7 no manejado:{tipo} Alias:{alias}", msgType, _config.AnalyzerAlias);
        // Unrecognised types are still accepted with AA, so the analyzer never sees a rejection
        // from this driver.
        return BuildAck(msgKey, "AA", msgType, triggerEvent);
    }

    // ─────────────────────────────────────────────────────────────────
    // PROCESAR RESULTADOS — MSH: OUL
    // ─────────────────────────────────────────────────────────────────

    private async Task ProcessResultMessageAsync(Hl7Message message)
    {
        var rawSampleId = ExtractSampleId(message);
        var homologations = await _middlewareRepo.GetAnalyzerHomologationsAsync(
            _config.AnalyzerType, _config.AnalyzerAlias);
        // Homologations are loaded per message, so each result batch uses the current
        // configuration.
        var suffixResolution = _suffixResolver.Resolve(rawSampleId, homologations);
        var sampleId = suffixResolution.BaseSampleId;

        if (suffixResolution.HasSuffix)
            _logger.LogInformation(
                "Sufijo detectado Cobas5800 Alias:{alias} Base:{base} Sufijo:{suf}",
                _config.AnalyzerAlias, sampleId, suffixResolution.DetectedSuffix);

        // QC detection runs on the base id, after any suffix has been stripped.
        bool isQc = IsQualityControl(sampleId);

        if (isQc) message.MessageType = Enums.AnalyzerMessageType.QualityControl;

        _logger.LogInformation(
            "Procesando resultados Cobas5800 Alias:{alias} Muestra:{muestra} QC:{qc}",
            _config.AnalyzerAlias, sampleId, isQc);

        // Only OBX segments whose value type is ST are processed; any other value type is ignored.
        var obxSegments = message.GetSegments("OBX")
            .Where(obx => Hl7MessageParser.GetField(obx, 2) == "ST").ToList();

        // Segments are handled one at a time. Each call has its own try/catch, so a failing OBX
        // does not stop the rest.
        foreach (var obx in obxSegments)
            await ProcessSingleObxAsync(message, obx, sampleId, isQc, suffixResolution);
    }

    private async Task ProcessSingleObxAsync(
        Hl7Message message, Hl7Segment obx,
        string sampleId, bool isQc,
        SuffixResolution? suffixResolution = null)
    {
        try
        {
            // OBX-3: TestCode^TestName^System
            var testCode = Hl7MessageParser.GetSubField(obx, 3, 0);
            // Only the first component of OBX-5 is kept as the result value.
            var resultValue = Hl7MessageParser.GetSubField(obx, 5, 0);

            _logger.LogInformation(
                "Resultado Cobas5800 Muestra:{muestra} Test:{test} Resultado:{result}",
                sampleId, testCode, resultValue);

            // With no suffix, an empty string is passed so homologation uses the plain test code.
            var homologated = await _middlewareRepo.HomologateAsync(
                _config.AnalyzerType, _config.AnalyzerAlias, testCode, resultValue,
                suffixResolution?.DetectedSuffix ?? string.Empty);

            // RawLine holds the whole message, so each result row of the same message stores the
            // same text.
            var labResult = new LaboratoryResult
            {
                AnalyzerType = _config.AnalyzerType,
                AnalyzerAlias = _config.AnalyzerAlias,
                SampleId = sampleId,
                TestCode = testCode,
                ResultValue = resultValue,
                LisTestId = homologated.TestId,
                LisResultId = homologated.ResultId,
                IsTestHomologated = homologated.IsTestHomologated,
                IsResultHomologated = homologated.IsResultHomologated,
                IsQuantitative = homologated.IsQuantitative,
                IsQualityControl = isQc,
                RawLine = message.RawMessage
            };

            // NumericValue is set only for quantitative tests whose text parses with invariant
            // culture. For example, "12.5" gives 12.5, while "<0.5" fails and leaves it unset.
            if (homologated.IsQuantitative &&
                decimal.TryParse(resultValue, System.Globalization.NumberStyles.Number,
                    System.Globalization.CultureInfo.InvariantCulture, out var numVal))
                labResult.NumericValue = numVal;

            // Every result is stored first, whether or not it will reach the LIS.
            var idResult = await _middlewareRepo.SaveResultAsync(labResult);

            // Results without a test homologation stay stored but flagged, and are never sent.
            if (!homologated.IsTestHomologated)
            {
                await _middlewareRepo.MarkResultNotHomologatedAsync(idResult);
                _logger.LogWarning(
                    "Prueba sin homologación Test:{test} — no se enviará al LIS", testCode);
                return;
            }

            // QC results are stored but not sent to the LIS.
            if (isQc) return;

            // A false return leaves the stored result unmarked as sent; only a true return calls
            // MarkResultSentAsync.
            var sent = await _lisRepo.SendResultAsync(labResult, _lisUserId);
            if (sent)
            {
                await _middlewareRepo.MarkResultSentAsync(idResult);
                _logger.LogInformation(
                    "Resultado enviado al LIS Muestra:{muestra} Test:{test}",
                    sampleId, testCode);
            }
            else
            {
                _logger.LogWarning(
                    "No se pudo enviar al LIS (reintentará) Muestra:{muestra} Test:{test}",
                    sampleId, testCode);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error procesando OBX Cobas5800 Muestra:{muestra}", sampleId);
        }
    }

    // ─────────────────────────────────────────────────────────────────
    // PROCESAR CONSULTA — QBP^Q11
    //
    // Construye el RSP^K11, resuelve las pruebas pendientes y lanza una
    // tarea en segundo plano que envía el OML^O33 (con pruebas o vacío).
    // La respuesta no espera a que se envíe la orden.
    // ─────────────────────────────────────────────────────────────────

    private async Task<string> ProcessQueryAsync(Hl7Message message)
    {
        // Without a QPD segment, tag, sample, rack and position all become empty strings.
        var qpdSegment = message.GetSegment("QPD");
        var qpdTag = qpdSegment != null ? Hl7MessageParser.GetField(qpdSegment, 2) : string.Empty;
        var rawSampleId = qpdSegment != null ? Hl7MessageParser.GetField(qpdSegment, 3) : string.Empty;
        var rack = qpdSegment != null ? Hl7MessageParser.GetField(qpdSegment, 4) : string.Empty;
        var position = qpdSegment != null ? Hl7MessageParser.GetField(qpdSegment, 5) : string.Empty;
        var msgKey = GetMshMessageKey(message);

        _logger.LogInformation(
            "Query Cobas5800 Alias:{alias} Muestra:{muestra} Rack:{rack} Pos:{pos}",
            _config.AnalyzerAlias, rawSampleId, rack, position);

        // Respuesta RSP^K11 a la consulta
        var rspK11 = BuildRspK11(msgKey, qpdTag, rawSampleId, rack, position);

        // Resolver las pruebas pendientes de la muestra
        var homologations = await _middlewareRepo.GetAnalyzerHomologationsAsync(
            _config.AnalyzerType, _config.AnalyzerAlias);
        var suffixResolution = _suffixResolver.Resolve(rawSampleId, homologations);
        var sampleId = suffixResolution.BaseSampleId;

        if (suffixResolution.HasSuffix)
            _logger.LogInformation(
                "Sufijo detectado Cobas5800 Query Alias:{alias} Base:{base} Sufijo:{suf}",
                _config.AnalyzerAlias, sampleId, suffixResolution.DetectedSuffix);

        // Only homologations matching the detected suffix are considered for this sample.
        var testsForSample = _suffixResolver.FilterBySuffix(homologations, suffixResolution);
        var testsToSend = await ResolvePendingTestsAsync(sampleId, testsForSample);
        // An empty PatientInfo is used unless patient data is enabled and there is at least one
        // test to send.
        var patient = new PatientInfo();
        if (_config.UsePatientData && testsToSend.Any())
            patient = await _lisRepo.GetPatientInfoAsync(sampleId);

        // Fire-and-forget: el envío de la orden no bloquea la respuesta.
        _ = Task.Run(async () =>
        {
            // The order uses the raw sample id, suffix included, while pending tests were resolved
            // for the base id. Exceptions end up in the log only, since nothing awaits this task.
            try { await SendWorkOrderAsync(rawSampleId, testsToSend, patient, rack, position); }
            catch (Exception ex) { _logger.LogError(ex, "Error enviando OML Cobas5800 Muestra:{muestra}", sampleId); }
        });

        // Returned immediately; the RSP may reach the analyzer before or after the OML, with no
        // ordering between them.
        return rspK11;
    }

    // ─────────────────────────────────────────────────────────────────
    // ENVÍO DE ÓRDENES
    // ─────────────────────────────────────────────────────────────────

    /// <summary>
    /// Envía al Cobas 5800 un OML^O33 con las pruebas pendientes,
    /// o un OML^O33 vacío si no hay pruebas.
    /// </summary>
    public async Task SendWorkOrderAsync(
        string sampleId, List<PendingTest> tests, PatientInfo patient)
    {
        // Callers outside the query path supply no rack or position, so SAC-10 and SAC-11 go out
        // empty.
        await SendWorkOrderAsync(sampleId, tests, patient, string.Empty, string.Empty);
    }

    private async Task SendWorkOrderAsync(
        string sampleId, List<PendingTest> tests, PatientInfo patient,
        string rack, string position)
    {
        // An empty test list produces an order with no OBR or TCD segments instead of sending
        // nothing.
        var hl7 = tests.Any()
            ? BuildOmlO33(sampleId, tests, patient, rack, position)
            : BuildOmlO33NoPending(sampleId, rack, position);

        // A new client is created for every send and targets the outbound host and port, not the
        // inbound connection.
        var client = new Hl7TcpClient(
            _loggerFactory.CreateLogger<Hl7TcpClient>(),
            _config.Tcp.OutboundHost, _config.Tcp.OutboundPort, Hl7FramingType.Cobas5800,
            _config.AnalyzerAlias);

        var sent = await client.SendAsync(hl7);
        // The count is logged in both outcomes, but the failure template has no placeholder for
        // it.
        _logger.LogInformation(
            sent ? "OML_O33 enviado a Cobas5800 Muestra:{muestra} Pruebas:{count}"
                  : "Error enviando OML_O33 a Cobas5800 Muestra:{muestra}",
            sampleId, tests.Count);
    }

    // ─────────────────────────────────────────────────────────────────
    // CONSTRUCCIÓN DE MENSAJES HL7
    // ─────────────────────────────────────────────────────────────────

    /// <summary>
    /// RSP^K11 — respuesta a QBP^Q11.
    /// QAK.1 y QPD.2 repiten el query tag recibido en el QBP.
    /// MSA.2 transporta el MSH-10 original del QBP para correlación.
    /// </summary>
    private string BuildRspK11(
        string originalMsgKey, string qpdTag,
        string sampleId, string rack, string position)
    {
        // The offset is appended as a constant and is not derived from the machine's time zone.
        var timestamp = DateTime.Now.ToString("yyyyMMddHHmmss") + TimezoneOffset;
        var msgKey = GenerateMessageKey();

        var sb = new StringBuilder();
        // Every message built here starts with CR, and every segment is followed by one.
        sb.Append('\r');
        // RSP con RFP WOS_ROCHE (Work Order Step Roche Extension)
        sb.Append($"MSH|^~\\&|{_lisName}||{_config.AnalyzerNameInFrame}||{timestamp}||RSP^K11^RSP_K11|{msgKey}|P|2.5.1||||||UNICODE UTF-8|||LAB-27R^ROCHE");
        sb.Append('\r');
        // MSA carries the QBP's own key so the analyzer can pair this response with its query.
        sb.Append($"MSA|AA|{originalMsgKey}");
        sb.Append('\r');
        sb.Append($"QAK|{qpdTag}|OK|WOS_ROCHE^Work Order Step Roche Extension^ROCHE");
        sb.Append('\r');
        // QPD eco con muestra, rack y posición del QBP
        sb.Append($"QPD|WOS_ROCHE^Work Order Step Roche Extension^ROCHE|{qpdTag}|{sampleId}|{rack}|{position}");
        sb.Append('\r');
        return sb.ToString();
    }

    /// <summary>
    /// OML^O33 con extensión Roche WOS — Work Order Step Roche Extension.
    /// Por cada prueba: ORC|NW + OBR + TCD.
    /// </summary>
    private string BuildOmlO33(string sampleId, List<PendingTest> tests, PatientInfo patient,
        string rack, string position)
    {
        var timestamp = DateTime.Now.ToString("yyyyMMddHHmmss") + TimezoneOffset;
        var msgKey = GenerateMessageKey();

        var sbOrders = new StringBuilder();
        // Each test gets its own key, used in both ORC-2 and OBR-2. OBR's set id stays 1 for every
        // test.
        foreach (var test in tests)
        {
            var testMsgKey = GenerateMessageKey();
            // Each order block begins with CR, which also terminates the SAC line appended before
            // it.
            sbOrders.Append('\r');
            sbOrders.Append($"ORC|NW|{testMsgKey}");
            sbOrders.Append('\r');
            sbOrders.Append($"OBR|1|{testMsgKey}||{test.TestCode}^{test.TestName}^ROCHE");
            sbOrders.Append('\r');
            sbOrders.Append($"TCD|{test.TestCode}^{test.TestName}^ROCHE");
        }

        var sb = new StringBuilder();
        sb.Append('\r');
        // RFP WOS_ROCHE — Work Order Step Roche Extension
        sb.Append($"MSH|^~\\&|{_lisName}||{_config.AnalyzerNameInFrame}||{timestamp}||OML^O33^OML_O33|{msgKey}|P|2.5.1|||NE|AL||UNICODE UTF-8|||LAB-28^ROCHE");
        sb.Append('\r');
        // The patient fetched for the order goes in a PID when patient data is on.
        if (_config.UsePatientData)
            sb.Append($"PID|||{patient.DocumentId}||{patient.LastName}^{patient.FirstName}^^^^^L||{patient.BirthDate}|{patient.Gender}\r");
        // The specimen type is always PLASMA.
        sb.Append($"SPM|1|{sampleId}||PLASMA|||||||P");
        sb.Append('\r');
        // SAC con rack y posición
        sb.Append($"SAC|||{sampleId}|||||||{rack}|{position}");
        sb.Append(sbOrders);
        // Closes the last TCD segment.
        sb.Append('\r');
        return sb.ToString();
    }

    /// <summary>
    /// OML^O33 vacío — sin pruebas pendientes.
    /// Solo SPM + SAC + ORC sin OBR.
    /// </summary>
    private string BuildOmlO33NoPending(string sampleId, string rack, string position)
    {
        var timestamp = DateTime.Now.ToString("yyyyMMddHHmmss") + TimezoneOffset;
        var msgKey = GenerateMessageKey();

        var sb = new StringBuilder();
        sb.Append('\r');
        sb.Append($"MSH|^~\\&|{_lisName}||{_config.AnalyzerNameInFrame}||{timestamp}||OML^O33^OML_O33|{msgKey}|P|2.5.1|||NE|AL||UNICODE UTF-8|||LAB-28^ROCHE");
        sb.Append('\r');
        sb.Append($"SPM|1|{sampleId}||PLASMA|||||||P");
        sb.Append('\r');
        sb.Append($"SAC|||{sampleId}|||||||{rack}|{position}");
        sb.Append('\r');
        // ORC|NW is sent with no key and no OBR or TCD.
        sb.Append("ORC|NW");
        sb.Append('\r');
        return sb.ToString();
    }

    private string BuildAck(string originalMsgKey, string ackCode,
        string msgType, string triggerEvent)
    {
        var timestamp = DateTime.Now.ToString("yyyyMMddHHmmss") + TimezoneOffset;
        var msgKey = GenerateMessageKey();

        var sb = new StringBuilder();
        sb.Append('\r');
        // MSH-9 echoes the incoming trigger event; when the trigger is empty it becomes "ACK^".
        sb.Append($"MSH|^~\\&|{_lisName}||{_config.AnalyzerNameInFrame}||{timestamp}||ACK^{triggerEvent}|{msgKey}|P|2.5.1");
        sb.Append('\r');
        sb.Append($"MSA|{ackCode}|{originalMsgKey}");
        sb.Append('\r');
        return sb.ToString();
    }

    // ─────────────────────────────────────────────────────────────────
    // HELPERS
    // ─────────────────────────────────────────────────────────────────

    /// <summary>
    /// Obtiene el SampleId según la estructura del Cobas 5800:
    /// SAC[3] cuando el mensaje incluye SAC.
    /// SPM[2] cuando no hay SAC.
    /// </summary>
    private string ExtractSampleId(Hl7Message message)
    {
        // SAC[3] = Sample/Cup ID — prioritario
        var sac = message.GetSegment("SAC");
        if (sac != null)
        {
            // A blank SAC-3 falls through to SPM instead of being returned.
            var sampleId = Hl7MessageParser.GetField(sac, 3);
            if (!string.IsNullOrWhiteSpace(sampleId)) return sampleId;
        }

        // SPM[2] = Specimen ID — fallback para mensajes sin SAC
        var spm = message.GetSegment("SPM");
        if (spm != null)
        {
            // Only the first subcomponent is kept; for example, "12345&LAB" yields "12345".
            var sampleId = Hl7MessageParser.GetField(spm, 2).Split('&')[0];
            if (!string.IsNullOrWhiteSpace(sampleId)) return sampleId;
        }

        // An empty id is passed on to suffix resolution and the QC check without complaint.
        return string.Empty;
    }

    private bool IsQualityControl(string sampleId)
    {
        // Case-insensitive substring match anywhere in the id; for example, "ctl001" and "QC-2"
        // both count as QC.
        var upper = sampleId.ToUpperInvariant();
        return upper.Contains("QC") || upper.Contains("CTL") ||
               upper.Contains("CTRL") || upper.Contains("CAL");
    }

    private async Task<List<PendingTest>> ResolvePendingTestsAsync(
        string sampleId, List<HomologationEntry> homologations)
    {
        // Without homologations there is nothing to order, and the LIS is not queried.
        if (!homologations.Any()) return new List<PendingTest>();

        // FULL_PANEL orders every homologated test for the suffix without asking the LIS.
        if (_config.WorkOrderMode == "FULL_PANEL")
            return homologations.Select(h => new PendingTest
            {
                LisTestId = h.LisHomologationId,
                TestCode = h.ParameterCode,
                TestName = h.LisParameterName
            }).ToList();

        var pending = await _lisRepo.GetPendingTestsAsync(
            sampleId, _config.AnalyzerAlias, homologations);

        // With AutoProgramIfNoSample, an empty LIS answer falls back to the full homologated
        // panel.
        if (!pending.Any() && _config.AutoProgramIfNoSample)
            return homologations.Select(h => new PendingTest
            {
                LisTestId = h.LisHomologationId,
                TestCode = h.ParameterCode,
                TestName = h.LisParameterName
            }).ToList();

        return pending;
    }

    /// <summary>
    /// Because &amp;&amp; binds tighter than ||, the OUL clause applies only to triggers R23 and
    /// R24; each other pair must match both type and trigger.
    /// </summary>
    private bool IsAutoAckMessage(string msgType, string triggerEvent) =>
        msgType == "OUL" &&
        (triggerEvent == "R24" || triggerEvent == "R23") ||
        (msgType == "SSU" && triggerEvent == "U03") ||
        (msgType == "NMD" && triggerEvent == "N02") ||
        (msgType == "EAC" && triggerEvent == "U07") ||
        (msgType == "INU" && triggerEvent == "U05") ||
        (msgType == "ESU" && triggerEvent == "U01") ||
        (msgType == "TCU" && triggerEvent == "U10");

    private string GetMshMsgType(Hl7Message msg)
    {
        var msh = msg.GetSegment("MSH");
        return msh == null ? string.Empty : Hl7MessageParser.GetSubField(msh, 8, 0);
    }

    private string GetMshTriggerEvent(Hl7Message msg)
    {
        var msh = msg.GetSegment("MSH");
        return msh == null ? string.Empty : Hl7MessageParser.GetSubField(msh, 8, 1);
    }

    private string GetMshMessageKey(Hl7Message msg)
    {
        var msh = msg.GetSegment("MSH");
        return msh == null ? string.Empty : Hl7MessageParser.GetField(msh, 9);
    }

    private string GetMsaAckCode(Hl7Message msg)
    {
        var msa = msg.GetSegment("MSA");
        return msa == null ? string.Empty : Hl7MessageParser.GetField(msa, 1);
    }

    private static string GenerateMessageKey() =>
        DateTime.Now.ToString("yyMMddHHmmss") + "-" +
        Guid.NewGuid().ToString("N").Substring(0, 8);
}
