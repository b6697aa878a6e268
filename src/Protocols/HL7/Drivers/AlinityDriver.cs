/*
 * Connects an Alinity analyzer that speaks HL7 to the middleware store and the LIS.
 * ProcessInboundAsync reads the MSH type and trigger, stores business messages, and sends each
 * message to one of three paths: an immediate ACK, result handling, or work-order query handling.
 * Every path returns the HL7 reply string for the caller to send back. Results go one OBX at a
 * time through sample-suffix resolution, homologation, storage and, for non-QC results, forwarding
 * to the LIS, and QC messages can also be queued for Unity. Queries get an RSP^K11 right away, and
 * the matching OML^O33 work order is then pushed on a background task over a new outbound TCP
 * connection.
 */
using System.Text;
using ZalneVo.Core.Configuration;
using ZalneVo.Core.Enums;
using ZalneVo.Core.LIS;
using ZalneVo.Core.Models;
using ZalneVo.Core.Protocols.ASTM.Services;
using ZalneVo.Core.Repository;
using ZalneVo.Core.Services.Unity;
using Microsoft.Extensions.Logging;

namespace ZalneVo.Core.Protocols.HL7.Drivers;

/// <summary>
/// Driver HL7 para el analizador Alinity i del fabricante Abbott.
///
/// Cobertura: OUL^R22 (result), QBP^Q11 (query/work order), R23, R24, SSU, NMD, EAC, INU, ESU, TCU
/// </summary>
public class AlinityDriver : IHl7Driver
{
    private readonly ILogger<AlinityDriver> _logger;
    private readonly IZalneVoRepository _middlewareRepo;
    private readonly ILisRepository _lisRepo;
    private readonly InterfaceConfig _config;
    /// <summary>
    /// Written as both sending application and sending facility in the MSH of every outgoing
    /// message.
    /// </summary>
    private readonly string _lisName;
    /// <summary>
    /// Passed with every result forwarded to the LIS.
    /// </summary>
    private readonly int _lisUserId;
    /// <summary>
    /// Creates a logger for the outbound TCP client built for each work order.
    /// </summary>
    private readonly ILoggerFactory _loggerFactory;
    /// <summary>
    /// Optional; when it is null or not enabled, QC results are not queued for Unity.
    /// </summary>
    private readonly UnityQcService? _unityQc;

    public string AnalyzerType => "Alinity";

    /// <summary>
    /// One resolver per driver instance, shared by the result and query paths to split a suffix off
    /// the sample ID and to pick homologations for that suffix.
    /// </summary>
    private readonly SuffixResolver _suffixResolver = new();

    public AlinityDriver(
        ILogger<AlinityDriver> logger,
        IZalneVoRepository middlewareRepo,
        ILisRepository lisRepo,
        InterfaceConfig config,
        string lisName,
        int lisUserId,
        ILoggerFactory loggerFactory,
        UnityQcService? unityQc = null)
    {
        _logger = logger;
        _middlewareRepo = middlewareRepo;
        _lisRepo = lisRepo;
        _config = config;
        _lisName = lisName;
        _lisUserId = lisUserId;
        _loggerFactory = loggerFactory;
        _unityQc = unityQc;
    }

    public async Task<string> ProcessInboundAsync(Hl7Message message)
    {
        string msgType = GetMshMsgType(message);
        string triggerEvent = GetMshTriggerEvent(message);
        string msgKey = GetMshMessageKey(message);

        _logger.LogInformation("HL7 recibido Alias:{alias} Tipo:{tipo} Evento:{evento}", _config.AnalyzerAlias, msgType, triggerEvent);

        // Guardar mensajes de negocio (no ACKs/confirmaciones) en tabla mensajes
        if ((msgType == "OUL" && triggerEvent == "R22") ||
            (msgType == "QBP" && triggerEvent == "Q11") ||
            msgType == "ORU")
        {
            // Only OUL^R22, QBP^Q11 and ORU with any trigger are stored; ORU then falls through to
            // the unhandled branch and still gets an AA.
            await _middlewareRepo.SaveInboundMessageAsync(message.RawMessage, _config.AnalyzerAlias, _config.AnalyzerType);
        }

        // ACKs / confirmaciones que el analizador requiere (R24, R23, SSU^U03, NMD^N02, EAC^U07, INU^U05, ESU^U01, TCU^U10)
        if (IsAutoAckMessage(msgType, triggerEvent))
        {
            // This check comes before the OUL branch, so OUL^R23 and OUL^R24 are acknowledged
            // without being parsed as results; moving it lower would send them through result
            // processing.
            _logger.LogInformation("ACK automático para {tipo}^{evento} Alias:{alias}",
                msgType, triggerEvent, _config.AnalyzerAlias);
            return BuildAck(msgKey, "AA", message);
        }

        // Resultado de paciente (OUL^R22)
        if (msgType == "OUL")
        {
            // Any OUL trigger other than R23 or R24 lands here, not only R22. The ACK is AA even
            // when single OBX fail, because ProcessSingleObxAsync catches its own exceptions.
            await ProcessResultMessageAsync(message);
            return BuildAck(msgKey, "AA", message);
        }

        // Solicitud de work order (QBP^Q11) → RSP^K11 + OML^O33
        if (msgType == "QBP" && triggerEvent == "Q11")
        {
            // The returned string is the RSP^K11 only; the OML^O33 goes out separately from
            // ProcessQueryAsync.
            return await ProcessQueryAsync(message);
        }

        // Unknown types, including stored ORU messages, still receive an AA ACK rather than an
        // error code.
        _logger.LogWarning("Tipo de mensaje HL7 no manejado:{tipo} Alias:{alias}", msgType, _config.AnalyzerAlias);
        return BuildAck(msgKey, "AA", message);
    }

    // ─── Procesar OUL^R22 (resultados) ──────────────────────────────────────

    private async Task ProcessResultMessageAsync(Hl7Message message)
    {
        // Empty when there is no SAC or its sample field is blank; suffix resolution and QC checks
        // then run on an empty ID.
        string rawSampleId = ExtractSampleId(message);

        // ── Sufijo T/C/V ──────────────────────────────────────────────────
        var homologations = await _middlewareRepo.GetAnalyzerHomologationsAsync(_config.AnalyzerType, _config.AnalyzerAlias);
        // Resolution needs the analyzer's full homologation list. The detected suffix later picks
        // the homologation variant in HomologateAsync, while the base ID is what gets stored and
        // sent to the LIS.
        var suffixResolution = _suffixResolver.Resolve(rawSampleId, homologations);
        string sampleId      = suffixResolution.BaseSampleId;

        if (suffixResolution.HasSuffix)
        {
            _logger.LogInformation("Sufijo detectado Alinity Alias:{alias} Base:{base} Sufijo:{suf}",
                _config.AnalyzerAlias, sampleId, suffixResolution.DetectedSuffix);
        }

        // Determinar si es QC por convención / SPM-12-2 = Q
        bool isQc = IsQualityControl(message, sampleId);

        // This changes the message object the caller passed in, so code that inspects it
        // afterwards sees it as QC.
        if (isQc)
            message.MessageType = AnalyzerMessageType.QualityControl;

        // Unity queuing needs both a QC sample and an injected, enabled service. It runs before
        // any result is stored, and it catches its own exceptions.
        if (isQc && _unityQc?.IsEnabled == true)
            ExtractAndQueueUnityQcAlinity(message, sampleId);

        _logger.LogInformation("Procesando resultados Alinity Alias:{alias} Muestra:{muestra} QC:{qc}",
            _config.AnalyzerAlias, sampleId, isQc);

        // Iterar OBX de resultados clínicos (OBX-3 termina en .I o solo el código similar a códigos LIS internos)
        // Alinity i: OBX-3 = "202208301128" (código sin .I) o "1017.I^Millipore Tube^99MMT" (con .I)
        var obxSegments = message.GetSegments("OBX").Where(obx => IsResultObx(obx)).ToList();

        // OBX segments are handled one at a time in message order; a failure in one is logged and
        // the loop goes on.
        foreach (var obx in obxSegments)
        {
            await ProcessSingleObxAsync(message, obx, sampleId, isQc, suffixResolution);
        }
    }

    // ─── Procesar un OBX de resultado ────────────────────────────────────────

    private async Task ProcessSingleObxAsync(Hl7Message message, Hl7Segment obx, string sampleId, bool isQc, SuffixResolution? suffixResolution = null)
    {
        try
        {
            string obxId = Hl7MessageParser.GetField(obx, 3); // "1017.I^Millipore Tube^99MMT" o "202208301128"
            string testCode = ExtractAlinityTestCode(obxId); // "1017" o "202208301128"
            // Decimal commas become points, so "12,5" parses as 12.5 under InvariantCulture below;
            // the converted text is also what is stored and sent.
            string resultValue = Hl7MessageParser.GetField(obx, 5).Replace(',', '.');

            _logger.LogInformation("Resultado Alinity Muestra:{muestra} Test:{test} Resultado:{result}", sampleId, testCode, resultValue);

            // An empty suffix is passed when no resolution was given or no suffix was detected.
            var homologated = await _middlewareRepo.HomologateAsync(
                _config.AnalyzerType, _config.AnalyzerAlias, testCode, resultValue,
                suffixResolution?.DetectedSuffix ?? string.Empty);

            var labResult = new LaboratoryResult
            {
                AnalyzerType       = _config.AnalyzerType,
                AnalyzerAlias      = _config.AnalyzerAlias,
                SampleId           = sampleId,
                TestCode           = testCode,
                ResultValue        = resultValue,
                LisTestId          = homologated.TestId,
                LisResultId        = homologated.ResultId,
                IsTestHomologated  = homologated.IsTestHomologated,
                IsResultHomologated = homologated.IsResultHomologated,
                IsQuantitative     = homologated.IsQuantitative,
                IsQualityControl   = isQc,
                RawLine            = message.RawMessage
            };

            // NumericValue stays unset for qualitative homologations or for text that does not
            // parse, such as "<0.05".
            if (homologated.IsQuantitative && decimal.TryParse(resultValue,
                System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture, out decimal numVal))
                labResult.NumericValue = numVal;

            // Every result is stored first, homologated or not, so the returned ID can be flagged
            // afterwards.
            long idResult = await _middlewareRepo.SaveResultAsync(labResult);

            if (!homologated.IsTestHomologated)
            {
                await _middlewareRepo.MarkResultNotHomologatedAsync(idResult);
                _logger.LogWarning(
                    "Prueba sin homologación Alias:{alias} Test:{test} — no se enviará al LIS",
                    _config.AnalyzerAlias, testCode);
                return;
            }

            // Envío al LIS:
            // - Cuantitativo: OBX-3 SIN sufijo .I  (ej. "202208301128")
            // - Cualitativo:  OBX-3 CON sufijo .I  (ej. "1020.I^Treponema TP^99DMP")
            bool isQuantitativeObx = !obxId.Contains('.');
            // Only OBX that pass IsResultObx reach this method, so a dotted ID here always carries
            // I, and this flag matches isQuantitativeObx negated.
            bool isQualitativeObx  = obxId.Contains('.') &&
                                      obxId.Split('.')[1].Split('^')[0].ToUpperInvariant() == "I";

            // The homologation decides which OBX form is forwarded: a quantitative test only from
            // its undotted OBX, a qualitative test only from its .I OBX. Example: a qualitative
            // homologation matched from an undotted OBX-3 gives shouldSend false.
            bool shouldSend = homologated.IsQuantitative ? isQuantitativeObx : isQualitativeObx;

            // QC results that would otherwise be sent match neither branch, so they stay stored
            // but are neither sent nor marked.
            if (!isQc && shouldSend)
            {
                bool sent = await _lisRepo.SendResultAsync(labResult, _lisUserId);

                if (sent)
                {
                    await _middlewareRepo.MarkResultSentAsync(idResult);
                    _logger.LogInformation("Resultado enviado al LIS Muestra:{muestra} Test:{test}", sampleId, testCode);
                }
                else
                {
                    // After a failed send the result is left unmarked; this method makes no second
                    // attempt.
                    _logger.LogWarning("No se pudo enviar al LIS (reintentará) Muestra:{muestra} Test:{test}", sampleId, testCode);
                }
            }
            else if (!shouldSend)
            {
                // Results in a form the homologation does not forward, QC or not, are marked sent
                // without going to the LIS.
                await _middlewareRepo.MarkResultSentAsync(idResult);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error procesando OBX Alinity Muestra:{muestra}", sampleId);
        }
    }

    // ─── Procesar QBP^Q11 (work order request → RSP^K11) ─────────────────────

    private async Task<string> ProcessQueryAsync(Hl7Message message)
    {
        // QPD field 2 is the query tag echoed in the reply's QAK and QPD; field 3 is the sample ID
        // exactly as the analyzer sent it, suffix included.
        var qpd = message.GetSegment("QPD");
        string qpdTag = qpd != null ? Hl7MessageParser.GetField(qpd, 2) : string.Empty;
        string rawSampleId = qpd != null ? Hl7MessageParser.GetField(qpd, 3) : string.Empty;
        string msgKey = GetMshMessageKey(message);
        string msgDate = GetMshDate(message);

        _logger.LogInformation("Query Alinity Alias:{alias} Muestra:{muestra}", _config.AnalyzerAlias, rawSampleId);

        // Construir respuesta RSP^K11 (confirmar QBP^Q11)
        string rspK11 = BuildRspK11(msgKey, qpdTag, qpd, message);

        // ── Sufijo T/C/V ──────────────────────────────────────────────────
        var allHomologations = await _middlewareRepo.GetAnalyzerHomologationsAsync(_config.AnalyzerType, _config.AnalyzerAlias);
        // The RSP^K11 above was built from the raw QPD values before this point, so its content
        // depends on neither homologations nor LIS lookups.
        var resolution       = _suffixResolver.Resolve(rawSampleId, allHomologations);
        string sampleId      = resolution.BaseSampleId;

        if (resolution.HasSuffix)
        {
            _logger.LogInformation("Sufijo detectado Alinity Query Alias:{alias} Base:{base} Sufijo:{suf}",
                _config.AnalyzerAlias, sampleId, resolution.DetectedSuffix);
        }

        // Filtrar homologaciones por sufijo detectado
        var homologations = _suffixResolver.FilterBySuffix(allHomologations, resolution);

        // LIS lookups use the base ID, while the OML below addresses the tube by rawSampleId,
        // suffix included.
        var testsToSend = await ResolvePendingTestsAsync(sampleId, homologations);

        // Datos paciente si aplica
        var patient = new PatientInfo();
        // The patient lookup is skipped when there is nothing to order. The OML then carries a
        // default PatientInfo, and the no-pending OML has no PID at all.
        if (_config.UsePatientData && testsToSend.Any())
            patient = await _lisRepo.GetPatientInfoAsync(sampleId);

        // OML^O33 en background (no bloquear la respuesta RSP^K11 al analizador)
        _ = Task.Run(async () =>
        {
            // The RSP is returned without waiting for this task, so errors in building or sending
            // the OML are only logged and never show in the reply. msgDate here is the query's
            // normalized MSH date.
            try { await SendWorkOrderAsync(rawSampleId, testsToSend, patient, msgDate); }
            catch (Exception ex) { _logger.LogError(ex, "Error enviando OML Alinity Muestra:{muestra}", sampleId); }
        });

        return rspK11;
    }

    // ─── Enviar OML^O33 al analizador Alinity ────────────────────────────────

    public async Task SendWorkOrderAsync(string sampleId, List<PendingTest> tests, PatientInfo patient)
    {
        // Entry point for callers outside the query flow; it stamps the OML with the current time
        // instead of a query's MSH date.
        await SendWorkOrderAsync(sampleId, tests, patient, DateTime.Now.ToString("yyyyMMddHHmmss"));
    }

    private async Task SendWorkOrderAsync(string sampleId, List<PendingTest> tests, PatientInfo patient, string msgDate)
    {
        // Each call sends exactly one OML: the full order when there are tests, otherwise the
        // discontinue form.
        string omlMessage = tests.Any()
            ? BuildOmlO33(sampleId, tests, patient, msgDate)
            : BuildOmlO33NoPending(sampleId, msgDate);

        // A new client is created for each work order from the configured outbound host and port
        // with Alinity framing; nothing is reused between sends.
        var client = new Hl7TcpClient(_loggerFactory.CreateLogger<Hl7TcpClient>(),
            _config.Tcp.OutboundHost, _config.Tcp.OutboundPort, Hl7FramingType.Alinity, _config.AnalyzerAlias);

        // The send outcome is only logged; callers get no sign of failure.
        bool sent = await client.SendAsync(omlMessage);
        _logger.LogInformation(sent ? "OML_O33 enviado a Alinity Muestra:{muestra} Pruebas:{count}" : "Error enviando OML_O33 a Alinity Muestra:{muestra}",
            sampleId, tests.Count);
    }

    // ─── Construir RSP^K11 (respuesta al QBP^Q11) ────────────────────────────

    private string BuildRspK11(string originalMsgKey, string qpdTag, Hl7Segment? qpd, Hl7Message originalMessage)
    {
        // Each reply gets its own timestamp and a new control key; the analyzer's key appears only
        // in MSA.
        string msgDateTime = DateTime.Now.ToString("yyyyMMddHHmmss");
        string envKey = GenerateMessageKey();
        string sampleIdentifier = qpd != null ? Hl7MessageParser.GetField(qpd, 3) : string.Empty;

        var sb = new StringBuilder();
        // Usar el QPD tag y IHE profile del mensaje original de Alinity
        sb.Append($"MSH|^~\\&|{_lisName}|{_lisName}|{_config.AnalyzerNameInFrame}|{_config.AnalyzerNameInFrame}|{msgDateTime}||RSP^K11^RSP_K11|{envKey}|P|2.5.1||||||UNICODE UTF-8|||LAB-27^IHE\r");
        sb.Append($"MSA|AA|{originalMsgKey}\r");
        // QAK always reports OK, even when the work order that follows lists no tests.
        sb.Append($"QAK|{qpdTag}|OK|WOS^Work Order Step^IHELAW\r");
        sb.Append($"QPD|WOS^Work Order Step^IHELAW|{qpdTag}|{sampleIdentifier}\r");
        return sb.ToString();
    }

    // ─── Construir OML^O33 ───────────────────────────────────────────────────

    private string BuildOmlO33(string sampleId, List<PendingTest> tests, PatientInfo patient, string msgDate)
    {
        string envKey = GenerateMessageKey();
        var sb = new StringBuilder();

        sb.Append($"MSH|^~\\&|{_lisName}|{_lisName}|{_config.AnalyzerNameInFrame}|{_config.AnalyzerNameInFrame}|{msgDate}||OML^O33^OML_O33|{envKey}|P|2.5.1|||NE|AL||UNICODE UTF-8|||LAB-28^IHE\r");
        sb.Append($"PID|||{patient.DocumentId}||{patient.LastName}^{patient.FirstName}^^^^^L||{patient.BirthDate}|{patient.Gender}\r");
        sb.Append("PV1||N|^UNKN\r");
        sb.Append("SPM|1|||\"\"|||||||P^Patient^HL70369\r");
        sb.Append($"SAC|||{sampleId}\r");
        // MSH and ORC share msgDate, which is the query's date on the query path and the current
        // time through the public overload.
        sb.Append($"ORC|NW||||||||{msgDate}\r");
        sb.Append("TQ1|||||||||R^Routine^HL70485\r");

        // Orders are numbered from 1 in list order and carry the sample ID; two tests for sample
        // S1 give ORDER#1#S1 and ORDER#2#S1.
        int orderNum = 1;
        foreach (var test in tests)
        {
            sb.Append($"OBR||ORDER#{orderNum}#{sampleId}||{test.TestCode}^{test.TestName}^99ABT|||||||A\r");
            orderNum++;
        }

        return sb.ToString();
    }

    private string BuildOmlO33NoPending(string sampleId, string msgDate)
    {
        string envKey = GenerateMessageKey();
        var sb = new StringBuilder();
        sb.Append($"MSH|^~\\&|{_lisName}|{_lisName}|{_config.AnalyzerNameInFrame}|{_config.AnalyzerNameInFrame}|{msgDate}||OML^O33^OML_O33|{envKey}|P|2.5.1|||NE|AL||UNICODE UTF-8|||LAB-28^IHE\r");
        // With no tests, the message has no PID, PV1 or OBR. It carries an unknown specimen role
        // and an ORC with order control DC, and this ORC time is the current clock, not msgDate.
        sb.Append("SPM|1|||\"\"|||||||U^Unknown^HL70369\r");
        sb.Append($"SAC|||{sampleId}\r");
        sb.Append($"ORC|DC||||||||{DateTime.Now:yyyyMMddHHmmss}\r");
        return sb.ToString();
    }

    // ─── Construir ACK ───────────────────────────────────────────────────────

    private string BuildAck(string originalMsgKey, string ackCode, Hl7Message originalMessage)
    {
        string msgDateTime = DateTime.Now.ToString("yyyyMMddHHmmss");
        string envKey = GenerateMessageKey();
        string ackTrigger = GetMshTriggerFull(originalMessage); // evento^estructura, ej. "R22^OUL_R22"

        var sb = new StringBuilder();
        // Example: an incoming type OUL^R22^OUL_R22 gives ACK^R22^OUL_R22; with no MSH it gives
        // just ACK^, and with no structure component it gives ACK^R22^.
        sb.Append($"MSH|^~\\&|{_lisName}|{_lisName}|{_config.AnalyzerNameInFrame}|{_config.AnalyzerNameInFrame}|{msgDateTime}||ACK^{ackTrigger}|{envKey}|P|2.5.1\r");
        // Every caller in this class passes AA.
        sb.Append($"MSA|{ackCode}|{originalMsgKey}\r");
        return sb.ToString();
    }

    // ─── Helpers de extracción ───────────────────────────────────────────────

    private string ExtractSampleId(Hl7Message message)
    {
        var sac = message.GetSegment("SAC");
        if (sac != null)
        {
            string id = Hl7MessageParser.GetField(sac, 3);
            if (!string.IsNullOrWhiteSpace(id)) return id;
        }
        return string.Empty;
    }

    private void ExtractAndQueueUnityQcAlinity(Hl7Message message, string sampleId)
    {
        try
        {
            // Obtener lote del INV (Assay or Reagent)
            string lotNumber = string.Empty;
            // Only the first INV of either kind supplies the lot: the reagent kind reads field 16,
            // the control kind the first component of field 1. With neither present, the lot stays
            // empty.
            var invSegments = message.GetSegments("INV");
            foreach (var inv in invSegments)
            {
                string invType = Hl7MessageParser.GetField(inv, 3);
                if (invType.Contains("Single Test Reagent", StringComparison.OrdinalIgnoreCase))
                { lotNumber = Hl7MessageParser.GetField(inv, 16); break; }
                if (invType.Contains("Assay Control", StringComparison.OrdinalIgnoreCase))
                { lotNumber = Hl7MessageParser.GetSubField(inv, 1, 0); break; }
            }

            var obrSegments = message.GetSegments("OBR");
            foreach (var obr in obrSegments)
            {
                string obr4 = Hl7MessageParser.GetField(obr, 4);
                string testCode = Hl7MessageParser.GetSubField(obr, 4, 0); // código LIS
                // The name is the second component of the OBR field at index 4, or the whole field
                // when that field has no components.
                string testName = obr4.Contains("^") ? obr4.Split('^')[1] : obr4;

                // Resultado quantitativo y ratio SCO para este OBR
                string quantitative = string.Empty;
                string scoRatio = string.Empty;
                string analyzer = string.Empty;
                string resultDateRaw = string.Empty;

                // The scan covers every OBX in the message, not only those under the current OBR.
                // Each OBR therefore gets the values of the same first OBX with set ID 1, type ST
                // and an undotted code; with no such OBX, all four values stay empty.
                foreach (var obx in message.GetSegments("OBX"))
                {
                    string id = Hl7MessageParser.GetField(obx, 1);
                    string vt = Hl7MessageParser.GetField(obx, 2);
                    string oid = Hl7MessageParser.GetField(obx, 3);
                    string oidCode = Hl7MessageParser.GetSubField(obx, 3, 0);
                    if (id == "1" && vt == "ST" && !oidCode.Contains('.'))
                    {
                        quantitative = Hl7MessageParser.GetField(obx, 5).Replace(',', '.');
                        scoRatio = Hl7MessageParser.GetSubField(obx, 6, 0);
                        analyzer = Hl7MessageParser.GetField(obx, 18);
                        resultDateRaw = Hl7MessageParser.GetField(obx, 19);
                        break;
                    }
                }

                // OBRs without a test code are skipped, but only after the OBX scan has run.
                if (string.IsNullOrWhiteSpace(testCode)) continue;

                var resultDate = DateTime.Now;
                if (!string.IsNullOrWhiteSpace(resultDateRaw))
                {
                    // Truncation drops fractions and zone offsets. A value of 14 or more
                    // characters keeps its first 14 and parses as yyyyMMddHHmmss; 8 to 13
                    // characters keep 8 and parse as a date only; shorter values fail the yyyyMMdd
                    // parse and leave the current time.
                    string cleanDate = resultDateRaw.Length >= 14
                        ? resultDateRaw[..14] : resultDateRaw.Length >= 8
                        ? resultDateRaw[..8] : resultDateRaw;
                    string dateFormat = cleanDate.Length == 14 ? "yyyyMMddHHmmss" : "yyyyMMdd";
                    if (DateTime.TryParseExact(cleanDate, dateFormat,
                        System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.None, out var parsedDate))
                        resultDate = parsedDate;
                }

                // One record is queued per OBR that has a test code, all with the same lot and
                // sample ID.
                _unityQc?.AddQcRecord(new UnityQcRecord
                {
                    FechaResultado          = resultDate,
                    Equipo                  = analyzer,
                    NumeroLote              = lotNumber,
                    NumeroMuestra           = sampleId,
                    CodigoTest              = testCode,
                    NombreTest              = testName,
                    ResultadoCuantitativo   = quantitative,
                    RatioSCO                = scoRatio,
                    AnalyzerType            = _config.AnalyzerType
                });
            }
        }
        catch (Exception ex)
        {
            // An exception ends queuing for the rest of this message and is logged as a warning;
            // records added before it are not removed here.
            _logger.LogWarning(ex, "Unity QC: error extrayendo datos Alinity Muestra:{m}", sampleId);
        }
    }

    /// <summary>
    /// A naming convention or the specimen role marks QC. The substring test ignores case, so an ID
    /// such as abc-viro-1 counts, and an empty ID matches none of the three.
    /// </summary>
    private bool IsQualityControl(Hl7Message message, string sampleId)
    {
        // Convención: ID contiene VIRO, VITRO o ANTREP
        if (sampleId.ToUpperInvariant().Contains("VIRO") ||
            sampleId.ToUpperInvariant().Contains("VITRO") ||
            sampleId.ToUpperInvariant().Contains("ANTREP"))
            return true;

        // SPM-12-2 = Q (código HL70369)
        var spm = message.GetSegment("SPM");
        // Reads the first component of the SPM field at parser index 11; only an exact uppercase Q
        // counts.
        if (spm != null && Hl7MessageParser.GetSubField(spm, 11, 0) == "Q")
            return true;

        return false;
    }

    private bool IsResultObx(Hl7Segment obx)
    {
        string obxId = Hl7MessageParser.GetField(obx, 3);
        if (string.IsNullOrWhiteSpace(obxId)) return false;

        // Cuantitativo sin sufijo: "202208301128" o "202208301137"
        if (!obxId.Contains('.'))
        {
            string obxType = Hl7MessageParser.GetField(obx, 2);
            return obxType == "ST" || obxType == "NM" || obxType == "SN";
        }

        // Cualitativo con sufijo .I: "1017.I^Millipore Tube^99MMT"
        string suffix = obxId.Split('.')[1].Split('^')[0];
        return suffix.ToUpperInvariant() == "I";
    }

    /// <summary>
    /// Normaliza OBX-3 de Alinity al código interno del LIS.
    /// - Cuantitativo sin sufijo: "202208301128" → "202208301128" (sin cambio)
    /// - Cualitativo con sufijo:  "1017.I^Millipore Tube^99MMT" → "1017"
    /// </summary>
    private static string ExtractAlinityTestCode(string obxId)
    {
        if (string.IsNullOrWhiteSpace(obxId)) return string.Empty;
        // Only the first component is used, and the code is trimmed before the dot split; a code
        // with several dots keeps the text before the first dot.
        string beforeCaret = obxId.Split('^')[0].Trim();
        if (!beforeCaret.Contains('.')) return beforeCaret; // sin punto → ya es el código interno
        return beforeCaret.Split('.')[0]; // con .I o .C → código antes del punto
    }

    /// <summary>
    /// Decides which tests go into the OML. In FULL_PANEL mode every filtered homologation becomes
    /// a test without asking the LIS. Otherwise the LIS pending list is used, or the full filtered
    /// list when that list is empty and AutoProgramIfNoSample is set. No homologations always gives
    /// an empty list and the discontinue OML.
    /// </summary>
    private async Task<List<PendingTest>> ResolvePendingTestsAsync(string sampleId, List<HomologationEntry> homologations)
    {
        if (!homologations.Any()) return new List<PendingTest>();

        if (_config.WorkOrderMode == "FULL_PANEL")
            return homologations.Select(h => new PendingTest { LisTestId = h.LisHomologationId, TestCode = h.ParameterCode, TestName = h.LisParameterName }).ToList();

        var pendingTests = await _lisRepo.GetPendingTestsAsync(sampleId, _config.AnalyzerAlias, homologations);

        if (!pendingTests.Any() && _config.AutoProgramIfNoSample)
            return homologations.Select(h => new PendingTest { LisTestId = h.LisHomologationId, TestCode = h.ParameterCode, TestName = h.LisParameterName }).ToList();

        return pendingTests;
    }

    /// <summary>
    /// Trigger pairs answered at once with AA, with no storage or further processing; OUL matches
    /// here only for R23 and R24, so R22 goes on to result handling.
    /// </summary>
    private bool IsAutoAckMessage(string msgType, string triggerEvent)
    {
        if (msgType == "OUL" && (triggerEvent == "R24" || triggerEvent == "R23")) return true;
        if (msgType == "SSU" && triggerEvent == "U03") return true;
        if (msgType == "NMD" && triggerEvent == "N02") return true;
        if (msgType == "EAC" && triggerEvent == "U07") return true;
        if (msgType == "INU" && triggerEvent == "U05") return true;
        if (msgType == "ESU" && triggerEvent == "U01") return true;
        if (msgType == "TCU" && triggerEvent == "U10") return true;
        return false;
    }

    // ─── Helpers MSH ─────────────────────────────────────────────────────────

    private string GetMshMsgType(Hl7Message message)
    {
        // Type, trigger and structure are components 0, 1 and 2 of the MSH field at parser index
        // 8. A missing MSH gives empty strings, which match no route and fall to the unhandled
        // branch.
        var msh = message.GetSegment("MSH");
        return msh != null ? Hl7MessageParser.GetSubField(msh, 8, 0) : string.Empty;
    }

    private string GetMshTriggerEvent(Hl7Message message)
    {
        var msh = message.GetSegment("MSH");
        return msh != null ? Hl7MessageParser.GetSubField(msh, 8, 1) : string.Empty;
    }

    private string GetMshTriggerFull(Hl7Message message)
    {
        // Devuelve evento^estructura del MSH-9, ej. "R22^OUL_R22"
        var msh = message.GetSegment("MSH");
        if (msh == null) return string.Empty;
        string trigger = Hl7MessageParser.GetSubField(msh, 8, 1);
        string structure = Hl7MessageParser.GetSubField(msh, 8, 2);
        return trigger + "^" + structure;
    }

    private string GetMshMessageKey(Hl7Message message)
    {
        var msh = message.GetSegment("MSH");
        // The value at parser index 9 is echoed in the MSA of every reply; it is empty when MSH is
        // missing.
        return msh != null ? Hl7MessageParser.GetField(msh, 9) : string.Empty;
    }

    private string GetMshDate(Hl7Message message)
    {
        var msh = message.GetSegment("MSH");
        if (msh == null) return DateTime.Now.ToString("yyyyMMddHHmmss");
        // Only the two literal offsets -0500 and -0600 are removed. Any other offset stays, and
        // the OML then carries that text as its date.
        string date = Hl7MessageParser.GetField(msh, 6);
        // Normalizar: quitar timezone y caracteres extra
        return date.Replace("-0500", "").Replace("-0600", "").Trim();
    }

    /// <summary>
    /// The key is 12 timestamp digits, a dash and the first 8 hex digits of a new GUID, 21
    /// characters in all; the GUID part keeps keys made in the same second distinct.
    /// </summary>
    private static string GenerateMessageKey() =>
        DateTime.Now.ToString("yyMMddHHmmss") + "-" + Guid.NewGuid().ToString("N")[..8];
}
