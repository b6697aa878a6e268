using Microsoft.Extensions.Logging;
using ZalneVo.Core.Configuration;
using ZalneVo.Core.Enums;
using ZalneVo.Core.LIS;
using ZalneVo.Core.Models;
using ZalneVo.Core.Repository;
using ZalneVo.Core.Transport;
using ZalneVo.Core.Protocols.ASTM.Services;

namespace ZalneVo.Core.Protocols.ASTM.Drivers;

// ============================================================
// Abbott Architect c4000 c8000
// INTERFAZ BIDIRECCIONAL
//
// SALIDA analizador → middleware:
//   Resultados de pacientes
//   Resultados de control de calidad
//   Query de muestra (pide pendientes)
//
// ENTRADA middleware → analizador:
//   Respuesta a Query con pruebas pendientes
//   NUNCA envía resultados
//
// Flujo de trabajo asíncrono:
//   1. Analizador envía resultados en cualquier momento
//   2. Middleware guarda en BD y envía al LIS
//   3. Analizador envía Query cuando está listo para procesar
//   4. Middleware responde con WorkOrder (pruebas pendientes)
//   5. Si no hay pendientes: responde vacío
// ============================================================
public class ArchitectDriver : IAstmDriver
{
    private readonly ILogger<ArchitectDriver>   _logger;
    private readonly IZalneVoRepository        _middlewareRepo;
    private readonly ILisRepository             _lisRepo;
    private readonly InterfaceConfig            _config;
    private readonly ArchitectOutboundBuilder   _outboundBuilder = new();
    private readonly SuffixResolver             _suffixResolver  = new();
    private readonly string                     _lisName;
    private readonly int                        _lisUserId;

    public string AnalyzerType => "Architect";

    public ArchitectDriver(
        ILogger<ArchitectDriver>  logger,
        IZalneVoRepository       middlewareRepo,
        ILisRepository            lisRepo,
        InterfaceConfig           config,
        string                    lisName,
        int                       lisUserId)
    {
        _logger         = logger;
        _middlewareRepo = middlewareRepo;
        _lisRepo        = lisRepo;
        _config         = config;
        _lisName        = lisName;
        _lisUserId      = lisUserId;
    }

    /// <summary>
    /// The alias is set, and the raw message is saved, before classification. A message of unknown
    /// type is still stored even though it gets an empty reply.
    /// </summary>
    public async Task<List<string>> ProcessMessageAsync(AstmMessage message)
    {
        // Inyectar alias al mensaje
        message.AnalyzerAlias = _config.AnalyzerAlias;

        // Guardar mensaje crudo en BD
        await _middlewareRepo.SaveInboundMessageAsync(
            string.IsNullOrWhiteSpace(message.RawFrames) ? message.RawMessage : message.RawFrames,
            _config.AnalyzerAlias,
            _config.AnalyzerType);

        var messageType = ClassifyMessage(message);
        message.MessageType = messageType;

        _logger.LogInformation(
            "Mensaje ASTM recibido Alias:{alias} Tipo:{tipo}",
            _config.AnalyzerAlias,
            messageType);

        // Only a query produces outbound frames. Results and unknown messages return an empty
        // list.
        return messageType switch
        {
            AnalyzerMessageType.PatientResult   => await ProcessResultAsync(message, isQc: false),
            AnalyzerMessageType.QualityControl  => await ProcessResultAsync(message, isQc: true),
            AnalyzerMessageType.Query           => await ProcessQueryAsync(message),
            _                                   => new List<string>()
        };
    }

    // --------------------------------------------------------
    // CLASIFICAR MENSAJE
    // El sampleId completo debe contener QC, CTL o CTRL para ser control
    // --------------------------------------------------------
    private AnalyzerMessageType ClassifyMessage(AstmMessage message)
    {
        // Query — analizador pide pendientes
        if (message.Segments.Any(s => s.SegmentType == AstmSegmentType.Query))
            return AnalyzerMessageType.Query;

        // Result — verificar si es QC por el número de muestra
        if (message.Segments.Any(s => s.SegmentType == AstmSegmentType.Result))
        {
            // Control detection looks at the full sample id as read from the order segment, before
            // any suffix is stripped. A "QC", "CTL" or "CTRL" anywhere in it, even inside the
            // suffix, marks the whole message as control.
            var sampleId = ExtractSampleId(message);
            return IsQualityControl(sampleId)
                ? AnalyzerMessageType.QualityControl
                : AnalyzerMessageType.PatientResult;
        }

        return AnalyzerMessageType.Unknown;
    }

    // --------------------------------------------------------
    // PROCESAR RESULTADO (PACIENTE O CONTROL)
    // --------------------------------------------------------
    private async Task<List<string>> ProcessResultAsync(
        AstmMessage message,
        bool isQc)
    {
        // Every result segment in the message is filed under this one sample id, taken from the
        // first order segment.
        var rawSampleId = ExtractSampleId(message);

        var allHomologations = await _middlewareRepo.GetAnalyzerHomologationsAsync(
            _config.AnalyzerType,
            _config.AnalyzerAlias);

        // Suffix detection uses every homologation of the instance, not only the ones for this
        // test.
        var suffixResolution = _suffixResolver.Resolve(rawSampleId, allHomologations);
        var sampleId         = suffixResolution.BaseSampleId;

        // From here on the base id is used for storage, logging and sending to the LIS. The
        // detected suffix only steers homologation.
        if (suffixResolution.HasSuffix)
        {
            _logger.LogInformation(
                "Sufijo detectado Alias:{alias} Base:{base} Sufijo:{suf}",
                _config.AnalyzerAlias,
                sampleId,
                suffixResolution.DetectedSuffix);
        }

        _logger.LogInformation(
            "Procesando resultados Architect Alias:{alias} Muestra:{muestra}",
            _config.AnalyzerAlias,
            sampleId);

        foreach (var result in message.Segments
            .Where(s => s.SegmentType == AstmSegmentType.Result))
        {
            var testField = GetField(result, 2);
            var testCode = ExtractArchitectTestCode(testField);

            // A test code with no homologation counts as quantitative. The first match ignoring
            // case decides; later duplicate entries are never consulted.
            var isQuantitative = allHomologations
                .FirstOrDefault(h => string.Equals(h.ParameterCode, testCode, StringComparison.OrdinalIgnoreCase))
                ?.IsQuantitative ?? true;

            // Segments with a classification letter that does not suit this test are skipped
            // entirely. They are neither stored nor forwarded.
            if (!IsArchitectProcessableResult(result, isQuantitative))
                continue;

            // Each segment is processed on its own, and it catches its own errors. One failing
            // result does not stop the rest of the message.
            await ProcessSingleResultAsync(message, result, sampleId, isQc, suffixResolution);
        }

        // Solo ACK — no envía nada adicional de vuelta
        return new List<string>();
    }

    /// <summary>
    /// Suffix resolution is optional. When it is absent, homologation receives an empty suffix.
    /// </summary>
    private async Task ProcessSingleResultAsync(
        AstmMessage message,
        AstmSegment resultSegment,
        string sampleId,
        bool isQc,
        SuffixResolution? suffixResolution = null)
    {
        try
        {
            var testField   = GetField(resultSegment, 2);
            var testCode    = ExtractArchitectTestCode(testField);
            var rawResultValue = GetField(resultSegment, 3);
            // The numeric value is parsed with the invariant culture. Text that does not parse
            // leaves it null, and it is kept only for quantitative tests.
            var numericValue   = TryParseDecimal(rawResultValue);

            _logger.LogInformation(
                "Resultado Architect Muestra:{muestra} Test:{test} Resultado:{result}",
                sampleId,
                testCode,
                rawResultValue);

            // Homologar
            var homologated = await _middlewareRepo.HomologateAsync(
                analyzerType:  _config.AnalyzerType,
                analyzerAlias: _config.AnalyzerAlias,
                testCode:      testCode,
                resultCode:    rawResultValue,
                suffix:        suffixResolution?.DetectedSuffix ?? "");

            // Guardar en BD middleware
            var labResult = new LaboratoryResult
            {
                AnalyzerType        = _config.AnalyzerType,
                AnalyzerAlias       = _config.AnalyzerAlias,
                SampleId            = sampleId,
                TestCode            = testCode,
                ResultValue         = rawResultValue,
                NumericValue        = homologated.IsQuantitative ? numericValue : null,
                QualitativeValue    = !homologated.IsQuantitative ? rawResultValue : string.Empty,
                LisTestId           = homologated.TestId,
                LisResultId         = homologated.ResultId,
                IsTestHomologated   = homologated.IsTestHomologated,
                IsResultHomologated = homologated.IsResultHomologated,
                IsQuantitative      = homologated.IsQuantitative,
                IsQualityControl    = isQc,
                RawLine             = string.IsNullOrWhiteSpace(message.RawFrames)
                    ? message.RawMessage
                    : message.RawFrames
            };

            // The result is saved before any homologation check or send. Every processed result
            // therefore exists in the middleware database whatever happens after this point.
            var idResult = await _middlewareRepo.SaveResultAsync(labResult);

            // Si la prueba no tiene homologación: guardar en middleware pero no enviar al LIS
            if (!homologated.IsTestHomologated)
            {
                // Unmapped tests are flagged so they can be told apart later, and they never reach
                // the LIS.
                await _middlewareRepo.MarkResultNotHomologatedAsync(idResult);

                _logger.LogWarning(
                    "Prueba sin homologación Test:{test} — no se enviará al LIS",
                    testCode);

                return;
            }

            // Enviar al LIS (solo resultados de pacientes)
            if (!isQc)
            {
                // Control results are stored but never sent. A false return leaves the record
                // unmarked, which is what the retry message relies on.
                var sent = await _lisRepo.SendResultAsync(labResult, _lisUserId);

                if (sent)
                {
                    await _middlewareRepo.MarkResultSentAsync(idResult);

                    _logger.LogInformation(
                        "Resultado enviado al LIS Muestra:{muestra} Test:{test}",
                        sampleId,
                        testCode);
                }
                else
                {
                    _logger.LogWarning(
                        "No se pudo enviar al LIS (reintentará) Muestra:{muestra} Test:{test}",
                        sampleId,
                        testCode);
                }
            }
        }
        catch (Exception ex)
        {
            // Errors are logged and swallowed, so the caller still returns its empty reply for the
            // message.
            _logger.LogError(ex,
                "Error procesando resultado Architect Muestra:{muestra}",
                sampleId);
        }
    }

    // --------------------------------------------------------
    // PROCESAR QUERY — enviar pruebas pendientes al analizador
    // --------------------------------------------------------
    private async Task<List<string>> ProcessQueryAsync(AstmMessage message)
    {
        // The query id keeps its "^" separators removed rather than split. "12^345" becomes
        // "12345". Unlike result processing, no suffix is stripped here.
        var sampleId = ExtractSampleIdFromQuery(message);

        _logger.LogInformation(
            "Query Architect Alias:{alias} Muestra:{muestra}",
            _config.AnalyzerAlias,
            sampleId);

        var homologations = await _middlewareRepo.GetAnalyzerHomologationsAsync(_config.AnalyzerType, _config.AnalyzerAlias);

        // Sin homologaciones: responder vacío
        if (!homologations.Any())
            return _outboundBuilder.BuildNoPending(_config.AnalyzerNameInFrame, _lisName);

        List<PendingTest> testsToSend;

        // The mode is compared by exact, case-sensitive string. Any other value, including a null
        // one, takes the QUERY_MATCH path.
        if (_config.WorkOrderMode == "FULL_PANEL")
        {
            // Modo FULL_PANEL: enviar siempre todas las pruebas homologadas
            testsToSend = homologations.Select(h => new PendingTest
            {
                LisTestId  = h.LisHomologationId,
                TestCode   = h.ParameterCode,
                TestName   = h.LisParameterName
            }).ToList();
        }
        else
        {
            // Modo QUERY_MATCH: filtrar por las pruebas configuradas para la muestra en el LIS
            testsToSend = await _lisRepo.GetPendingTestsAsync(
                sampleId,
                _config.AnalyzerAlias,
                homologations);

            if (!testsToSend.Any())
            {
                // Si no hay pruebas configuradas y AutoProgramIfNoSample está activado, enviar todo el panel
                if (_config.AutoProgramIfNoSample)
                {
                    // The full panel sent here is the same list that FULL_PANEL mode builds.
                    testsToSend = homologations.Select(h => new PendingTest
                    {
                        LisTestId  = h.LisHomologationId,
                        TestCode   = h.ParameterCode,
                        TestName   = h.LisParameterName
                    }).ToList();
                }
                else
                {
                    _logger.LogInformation(
                        "Sin pruebas pendientes Architect Muestra:{muestra}",
                        sampleId);

                    return _outboundBuilder.BuildNoPending(_config.AnalyzerNameInFrame, _lisName);
                }
            }
        }

        // Datos del paciente desde la BD del LIS
        var patientInfo = new PatientInfo();
        // When patient data is off, an empty PatientInfo is passed on rather than null.
        if (_config.UsePatientData)
            patientInfo = await _lisRepo.GetPatientInfoAsync(sampleId);

        _logger.LogInformation(
            "Enviando {count} pruebas al analizador Architect Muestra:{muestra}",
            testsToSend.Count, sampleId);

        // Construir mensaje WorkOrder
        return _outboundBuilder.BuildWorkOrder(
            sampleId,
            testsToSend,
            patientInfo,
            _config,
            _lisName,
            _config.UsePatientData);
    }

    // --------------------------------------------------------
    // HELPERS — extracción de campos del protocolo Architect
    // --------------------------------------------------------
    private string ExtractSampleId(AstmMessage message)
    {
        var order = message.Segments.FirstOrDefault(s => s.SegmentType == AstmSegmentType.Order);
        if (order != null)
            return GetField(order, 2).Split('^')[0].Trim();
        return string.Empty;
    }

    private string ExtractSampleIdFromQuery(AstmMessage message)
    {
        var query = message.Segments.FirstOrDefault(s => s.SegmentType == AstmSegmentType.Query);
        if (query != null)
        {
            // Campo 2: se eliminan los separadores ^
            return GetField(query, 2).Replace("^", "").Trim();
        }
        return string.Empty;
    }
    
    private bool IsArchitectProcessableResult(AstmSegment segment, bool isQuantitative)
    {
        // Índice 2: R/TESTCODE^MODO^GRUPO^CODIGO^^^^LETRA
        //      7: letra de clasificación (F = Final, I = Inicial, P = Preliminar)
        var testField = GetField(segment, 2);
        // A missing test field, or one with no eighth component, is treated as having no
        // classification and is processed.
        if (string.IsNullOrWhiteSpace(testField)) return true;

        var parts = testField.Split('^');
        if (parts.Length <= 7) return true;

        // The classification letter is read from the eighth caret component, index 7. A blank
        // letter is processed, and an unknown letter is dropped.
        var classification = parts[7].Trim().ToUpperInvariant();

        return classification switch
        {
            // "F" = Final → solo cuantitativas
            "F" => isQuantitative,
            // "I" = Inicial → preliminar no diferencial: solo cualitativas
            "I" => !isQuantitative,
            // "P" = Preliminar → examen básico en proceso: NO enviar ni cuantitativas ni cualitativas
            "P" => false,
            // Sin clasificación → procesar normalmente
            ""  => true,
            // Clasificación desconocida → no procesar
            _   => false,
        };
    }

    // Formato del campo test Architect: R^1.0^^0001-TROPONINE_I
    // El código lo extraemos del índice 3
    private string ExtractArchitectTestCode(string rawTestField)
    {
        // Formato: R^1.0^^0001-TROPONINE_I o R^1.0^^0004-TROPONINE_I
        if (string.IsNullOrWhiteSpace(rawTestField))
            return string.Empty;

        // When there are fewer than four components, the first one is used as the code. "ABC"
        // gives "ABC", and "R^1.0" gives "R".
        var parts = rawTestField.Split('^');
        // Architect: R ^ 1.0 ^ ^ 0001-TROPONINE_I
        //            0   1   2  3
        if (parts.Length > 3)
            return parts[3].Trim(); // "0001-TROPONINE_I" → homologación busca por este código

        return parts.Length > 0 ? parts[0].Trim() : string.Empty;
    }

    /// <summary>
    /// The check is a case-insensitive substring test, so an ordinary id that happens to contain
    /// "qc" or "ctl" is classed as control.
    /// </summary>
    private bool IsQualityControl(string sampleId) =>
        sampleId.ToUpperInvariant().Contains("QC")   ||
        sampleId.ToUpperInvariant().Contains("CTL")  ||
        sampleId.ToUpperInvariant().Contains("CTRL");

    /// <summary>
    /// A field index beyond the segment, or a null field, yields an empty string, so callers never
    /// have to handle null.
    /// </summary>
    private static string GetField(AstmSegment segment, int index) =>
        segment.Fields.Count > index ? segment.Fields[index] ?? string.Empty : string.Empty;

    private static decimal? TryParseDecimal(string value) =>
        decimal.TryParse(value, System.Globalization.NumberStyles.Number,
            System.Globalization.CultureInfo.InvariantCulture, out var result) ? result : null;
}
