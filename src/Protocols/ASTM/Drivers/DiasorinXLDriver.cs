/*
 * Stores each incoming ASTM message from a Diasorin XL analyzer, classifies it as a query, a
 * patient result or a quality-control result, and routes it to the matching handler. Result
 * messages have their sample number resolved against the analyzer's homologations. Each R segment
 * is then homologated, saved in the middleware repository and, for patients only, sent to the LIS.
 * Queries produce either a work order or a no-pending reply through the outbound builder. QC
 * messages also feed the optional Unity QC service. All handlers share the injected configuration,
 * the repositories and the single builder and resolver instances held by the driver.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using ZalneVo.Core.Enums;
using ZalneVo.Core.Interfaces;
using ZalneVo.Core.LIS;
using ZalneVo.Core.Models;
using ZalneVo.Core.Protocols.ASTM.Services;
using ZalneVo.Core.Repository;
using ZalneVo.Core.Configuration;
using ZalneVo.Core.Services.Unity;

namespace ZalneVo.Core.Protocols.ASTM.Drivers
{
    /// <summary>
    /// Driver ASTM para Diasorin XL.
    ///
    /// Clasifica los mensajes recibidos (query, resultados de paciente o QC),
    /// resuelve los sufijos del número de muestra (SAMPLE_ID^X) y envía los
    /// resultados homologados al LIS.
    /// </summary>
    public class DiasorinXLDriver : IAstmDriver
    {
        private readonly ILogger<DiasorinXLDriver> _logger;
        /// <summary>
        /// Optional dependency; when it is null, or reports IsEnabled other than true, QC messages
        /// skip Unity QC record extraction entirely.
        /// </summary>
        private readonly UnityQcService? _unityQc;
        private readonly IZalneVoRepository _middlewareRepo;
        private readonly ILisRepository _lisRepo;
        private readonly InterfaceConfig _config;
        /// <summary>
        /// Passed to the outbound builder so reply frames carry the LIS name.
        /// </summary>
        private readonly string _lisName;
        /// <summary>
        /// User id handed to the LIS repository with every result sent.
        /// </summary>
        private readonly int _lisUserId;

        public string AnalyzerType => "DiasorinXL";

        /// <summary>
        /// Both helpers are created per driver instance rather than injected, and are reused for
        /// every message this driver handles.
        /// </summary>
        private readonly DiasorinXLOutboundBuilder _outboundBuilder = new();
        private readonly SuffixResolver _suffixResolver = new();

        public DiasorinXLDriver(
            ILogger<DiasorinXLDriver> logger,
            IZalneVoRepository middlewareRepo,
            ILisRepository lisRepo,
            InterfaceConfig config,
            string lisName,
            int lisUserId,
            UnityQcService? unityQc = null)
        {
            _logger = logger;
            _middlewareRepo = middlewareRepo;
            _lisRepo = lisRepo;
            _config = config;
            _lisName = lisName;
            _lisUserId = lisUserId;
            _unityQc = unityQc;
        }

        public async Task<List<string>> ProcessMessageAsync(AstmMessage message)
        {
            // The alias is stamped and the raw text saved before classification, so even messages
            // that end up Unknown are stored.
            message.AnalyzerAlias = _config.AnalyzerAlias;

            // RawFrames is preferred when it has any non-whitespace content; otherwise RawMessage
            // is stored. The same rule fills RawLine on each saved result.
            var rawStored = !string.IsNullOrWhiteSpace(message.RawFrames)
                ? message.RawFrames
                : message.RawMessage;
            await _middlewareRepo.SaveInboundMessageAsync(rawStored,
                _config.AnalyzerAlias, _config.AnalyzerType);

            var messageType = ClassifyMessage(message);

            // The classified type is written back onto the message for later consumers.
            message.MessageType = messageType;

            _logger.LogInformation("Mensaje ASTM recibido Alias:{alias} Tipo:{tipo}",
                _config.AnalyzerAlias, messageType);

            // Unknown messages get an empty reply list, so nothing is sent back to the analyzer;
            // result and QC handlers also return empty lists.
            return messageType switch
            {
                AnalyzerMessageType.PatientResult => await ProcessResultAsync(message),
                AnalyzerMessageType.QualityControl => await ProcessQcAsync(message),
                AnalyzerMessageType.Query => await ProcessQueryAsync(message),
                _ => new List<string>()
            };
        }

        /// <summary>
        /// Clasificación de mensaje XL.
        ///
        /// Orden de evaluación:
        ///   1. Si contiene Query → Query (siempre prioritario)
        ///   2. Si contiene Result:
        ///      a. Si el sampleId parece ser un QC (QC, CTL, CTRL) → QualityControl
        ///      b. Si no → PatientResult
        /// </summary>
        private AnalyzerMessageType ClassifyMessage(AstmMessage message)
        {
            // Queries are checked first, so a message carrying both Q and R segments is treated as
            // a query and its results are not processed.
            if (message.Segments.Any(s => s.SegmentType == AstmSegmentType.Query))
                return AnalyzerMessageType.Query;

            if (message.Segments.Any(s => s.SegmentType == AstmSegmentType.Result))
            {
                // With no O segment the sample id is empty, IsQualityControl returns false and the
                // message counts as a patient result.
                var sampleId = ExtractSampleId(message);

                var isQc = IsQualityControl(sampleId);

                return isQc
                    ? AnalyzerMessageType.QualityControl
                    : AnalyzerMessageType.PatientResult;
            }

            return AnalyzerMessageType.Unknown;
        }

        // =====================================================================
        // PROCESAMIENTO DE RESULTADOS
        // =====================================================================

        private async Task<List<string>> ProcessResultAsync(AstmMessage message)
        {
            // The whole sample field goes to the resolver, so a suffix sent as a component
            // ('1000014435^D') is detected; the base is the first component of what remains.
            var orderSeg = message.Segments.FirstOrDefault(s => s.SegmentType == AstmSegmentType.Order);
            // The whole raw field is kept, components included, only trimmed of surrounding
            // whitespace; no O segment gives an empty string.
            var rawSampleId = orderSeg != null ? GetField(orderSeg, 2).Trim() : string.Empty;

            // Obtenemos las homologaciones antes de resolver el sufijo para poder verificar
            // si el SKU existe como tal (ej: '1000014435^D' es una muestra válida, no una dilución)
            var homologations = await _middlewareRepo.GetAnalyzerHomologationsAsync(
                _config.AnalyzerType, _config.AnalyzerAlias);

            var suffixResolution = _suffixResolver.Resolve(rawSampleId, homologations);
            // Only the text before the first caret survives, so a resolved base of '1000014435^D'
            // becomes '1000014435' for logging, saving and sending.
            var baseSampleId = suffixResolution.BaseSampleId.Split('^')[0];

            if (suffixResolution.HasSuffix)
            {
                _logger.LogInformation(
                    "Sufijo detectado Alias:{alias} Muestra:{raw} Base:{base} Sufijo:{suf}",
                    _config.AnalyzerAlias, rawSampleId, baseSampleId, suffixResolution.DetectedSuffix);
            }

            _logger.LogInformation("Procesando resultados XL Alias:{alias} Muestra:{muestra}",
                _config.AnalyzerAlias, baseSampleId);

            // Segments are handled one at a time; ProcessSingleResultAsync catches its own errors,
            // so a failing segment does not stop the rest.
            var resultSegments = message.Segments
                .Where(s => s.SegmentType == AstmSegmentType.Result);

            foreach (var seg in resultSegments)
            {
                await ProcessSingleResultAsync(message, seg, baseSampleId,
                    suffixResolution, isQc: false);
            }

            return new List<string>();
        }

        private async Task<List<string>> ProcessQcAsync(AstmMessage message)
        {
            // QC uses the first component of the sample field and no suffix resolution; the
            // resolution passed on only sets BaseSampleId, leaving its other properties at their
            // defaults.
            var sampleId = ExtractSampleId(message);

            _logger.LogInformation(
                "Procesando QC ASTM XL Alias:{alias} Muestra:{muestra}",
                _config.AnalyzerAlias, sampleId);

            var resultSegments = message.Segments
                .Where(s => s.SegmentType == AstmSegmentType.Result);

            foreach (var seg in resultSegments)
            {
                await ProcessSingleResultAsync(message, seg, sampleId,
                    new SuffixResolution { BaseSampleId = sampleId }, isQc: true);
            }

            // Runs after every QC segment has been saved, and only when the service exists and is
            // enabled.
            if (_unityQc?.IsEnabled == true) ExtractUnityQcDiasorin(message, sampleId);

            return new List<string>();
        }

        private async Task ProcessSingleResultAsync(
            AstmMessage message,
            AstmSegment resultSegment,
            string baseSampleId,
            SuffixResolution suffixResolution,
            bool isQc)
        {
            try
            {
                // Field 2 of the R segment holds the test identifier, possibly with components,
                // and field 3 the raw result text.
                var rawTestCode = GetField(resultSegment, 2);
                var testCode = ExtractTestCodeFromField(rawTestCode);
                var resultValue = GetField(resultSegment, 3);

                _logger.LogInformation("Resultado XL Muestra:{muestra} Test:{test} Resultado:{result}",
                    baseSampleId, testCode, resultValue);

                // The detected suffix is passed along with the test code and value, so
                // homologation can depend on the suffix the sample carried.
                var homologated = await _middlewareRepo.HomologateAsync(
                    _config.AnalyzerType, _config.AnalyzerAlias,
                    testCode, resultValue, suffixResolution.DetectedSuffix);

                var labResult = new LaboratoryResult
                {
                    AnalyzerType = _config.AnalyzerType,
                    AnalyzerAlias = _config.AnalyzerAlias,
                    SampleId = baseSampleId,
                    TestCode = testCode,
                    ResultValue = resultValue,
                    LisTestId = homologated.TestId,
                    LisResultId = homologated.ResultId,
                    IsTestHomologated = homologated.IsTestHomologated,
                    IsResultHomologated = homologated.IsResultHomologated,
                    IsQuantitative = homologated.IsQuantitative,
                    IsQualityControl = isQc,
                    RawLine = !string.IsNullOrWhiteSpace(message.RawFrames)
                                    ? message.RawFrames
                                    : message.RawMessage
                };

                // NumericValue is set only for quantitative tests whose text parses.
                // Values like "<0.5" leave it null.
                if (homologated.IsQuantitative && decimal.TryParse(resultValue, System.Globalization.NumberStyles.Number,
                        System.Globalization.CultureInfo.InvariantCulture, out var numVal))
                    labResult.NumericValue = numVal;

                // The result is saved before the homologation check, so unhomologated results are
                // still stored and get an id to mark.
                var idResult = await _middlewareRepo.SaveResultAsync(labResult);

                // Results whose test has no homologation are marked and go no further, whether
                // patient or QC.
                if (!homologated.IsTestHomologated)
                {
                    await _middlewareRepo.MarkResultNotHomologatedAsync(idResult);
                    _logger.LogWarning(
                        "Prueba sin homologación Test:{test} — no se enviará al LIS", testCode);
                    return;
                }

                // QC results are only stored, never sent to the LIS.
                if (!isQc)
                {
                    var ok = await _lisRepo.SendResultAsync(labResult, _lisUserId);
                    if (ok)
                    {
                        await _middlewareRepo.MarkResultSentAsync(idResult);
                        _logger.LogInformation("Resultado enviado al LIS Muestra:{muestra} Test:{test}",
                            baseSampleId, testCode);
                    }
                    else
                    {
                        // A failed send only logs a warning; the result is simply not marked as
                        // sent.
                        _logger.LogWarning(
                            "No se pudo enviar al LIS (reintentará) Muestra:{muestra} Test:{test}",
                            baseSampleId, testCode);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception is logged and swallowed, so the caller's loop continues with the
                // next R segment.
                _logger.LogError(ex, "Error procesando resultado XL Muestra:{muestra}", baseSampleId);
            }
        }

        // =====================================================================
        // PROCESAMIENTO DE QUERY
        // =====================================================================

        private async Task<List<string>> ProcessQueryAsync(AstmMessage message)
        {
            // Outer carets are stripped but inner components are kept for suffix resolution and
            // echoing.
            var rawSampleId = ExtractSampleIdFromQuery(message);

            _logger.LogInformation("Query ASTM XL Alias:{alias} Muestra:{muestra}",
                _config.AnalyzerAlias, rawSampleId);

            var homologations = await _middlewareRepo.GetAnalyzerHomologationsAsync(
                _config.AnalyzerType, _config.AnalyzerAlias);

            // With no homologations configured, the analyzer gets a no-pending reply whatever the
            // work-order mode.
            if (!homologations.Any())
            {
                _logger.LogWarning("Sin homologaciones configuradas Alias:{alias}", _config.AnalyzerAlias);
                return _outboundBuilder.BuildNoPending(_config.AnalyzerNameInFrame, _lisName);
            }

            // Resolvemos el sufijo pasando las homologaciones — si el SKU completo existe
            // como sampleID (ej: '1000014435^D'), no dividimos el sufijo.
            var suffixResolution = _suffixResolver.Resolve(rawSampleId, homologations);
            // Same first-component rule as for results: the LIS lookups use the bare sample
            // number.
            var baseSampleId = suffixResolution.BaseSampleId.Split('^')[0];

            // The suffix-filtered list drives both modes below, so a suffixed query can only
            // program tests allowed for that suffix.
            var filteredHomologations = _suffixResolver.FilterBySuffix(
                homologations, suffixResolution);

            // Determinamos las pruebas según el WorkOrderMode
            List<PendingTest> testsToSend;

            // Exact, case-sensitive comparison; any other value, including null, takes the
            // pending-tests path.
            if (_config.WorkOrderMode == "FULL_PANEL")
            {
                // Every filtered homologation becomes a test, with its LisHomologationId used as
                // the LIS test id.
                testsToSend = filteredHomologations
                    .Select(h => new PendingTest { LisTestId = h.LisHomologationId, TestCode = h.ParameterCode, TestName = h.LisParameterName })
                    .ToList();
            }
            else
            {
                // Pending tests are asked of the LIS by base sample number and alias, limited to
                // the filtered homologations.
                testsToSend = await _lisRepo.GetPendingTestsAsync(
                    baseSampleId, _config.AnalyzerAlias, filteredHomologations);

                if (!testsToSend.Any())
                {
                    // When enabled, a sample the LIS has no pending tests for is programmed with
                    // the whole filtered panel instead of being refused.
                    if (_config.AutoProgramIfNoSample)
                    {
                        testsToSend = filteredHomologations
                            .Select(h => new PendingTest { LisTestId = h.LisHomologationId, TestCode = h.ParameterCode, TestName = h.LisParameterName })
                            .ToList();
                    }
                    else
                    {
                        _logger.LogInformation("Sin pruebas pendientes Muestra:{muestra}", baseSampleId);
                        return _outboundBuilder.BuildNoPending(_config.AnalyzerNameInFrame, _lisName);
                    }
                }
            }

            PatientInfo patientInfo;
            // Patient data is fetched only when configured; otherwise an empty PatientInfo is
            // passed and the builder is told not to use it.
            if (_config.UsePatientData)
            {
                patientInfo = await _lisRepo.GetPatientInfoAsync(baseSampleId);
            }
            else
            {
                patientInfo = new PatientInfo();
            }

            _logger.LogInformation("Enviando {count} pruebas al analizador Muestra:{muestra}",
                testsToSend.Count, baseSampleId);
            // The work order echoes rawSampleId, not the base, so the analyzer receives its own
            // identifier, suffix included.
            return _outboundBuilder.BuildWorkOrder(rawSampleId, testsToSend, patientInfo, _config, _lisName, _config.UsePatientData);
        }

        // =====================================================================
        // EXTRACCIÓN DE DATOS ASTM
        // =====================================================================

        /// <summary>
        /// Extrae el número de muestra del segmento O de un RESULTS message.
        ///
        /// Devuelve siempre el primer componente del campo:
        ///   O|1|SID12345^c → devuelve "SID12345"
        /// </summary>
        private string ExtractSampleId(AstmMessage message)
        {
            // Only the first O segment is consulted; later O segments in the same message are
            // ignored.
            var orderSeg = message.Segments.FirstOrDefault(s => s.SegmentType == AstmSegmentType.Order);

            if (orderSeg == null) return string.Empty;

            var raw = GetField(orderSeg, 2);
            if (string.IsNullOrWhiteSpace(raw)) return string.Empty;

            // El XL puede enviar múltiples componentes: SAMPLE_ID^suffix o SAMPLE_ID^sub1^^^sub2
            // El sampleId real es siempre el primer componente
            return raw.Split('^')[0].Trim();
        }

        private string ExtractSampleIdFromQuery(AstmMessage message)
        {
            var querySeg = message.Segments.FirstOrDefault(s => s.SegmentType == AstmSegmentType.Query);
            if (querySeg == null) return string.Empty;
            // Only the empty leading and trailing components are dropped. For example,
            // "^1000014435^D" becomes "1000014435^D", which gets suffix resolution and is echoed
            // back in the work order as the analyzer sent it.
            return GetField(querySeg, 2).Trim().Trim('^');
        }

        /// <summary>
        /// Extrae el código de prueba desde el campo raw de un segmento Result.
        ///
        /// - Caso 1: "0^0^0^17-b^^^^" → parts[3] = "17-b"
        /// - Caso 2: "17-b"          → se devuelve el mismo "17-b"
        /// </summary>
        private string ExtractTestCodeFromField(string rawTestCode)
        {
            if (string.IsNullOrWhiteSpace(rawTestCode))
                return string.Empty;

            // For example '17-b^X' has two parts and returns '17-b', while '0^0^0^' has four parts
            // and returns an empty fourth part; the returned part is not trimmed.
            var parts = rawTestCode.Split('^');

            // Formato completo con campos extra → buscamos el campo 4 (índice 3)
            if (parts.Length > 3)
            {
                return parts[3];
            }

            // Ya viene limpio → devolvemos el valor original
            return parts.Length > 0 ? parts[0] : string.Empty;
        }

        // =====================================================================
        // UNITY QC — XL
        // =====================================================================

        private void ExtractUnityQcDiasorin(AstmMessage message, string sampleId)
        {
            try
            {
                // The lot number is the whole O field 2, components included, while sampleId is
                // only its first component.
                var loteNumber = string.Empty;
                var orderSeg = message.Segments.FirstOrDefault(s => s.SegmentType == AstmSegmentType.Order);
                if (orderSeg != null) loteNumber = GetField(orderSeg, 2);

                var analyzer = string.Empty;
                var headerSeg = message.Segments.FirstOrDefault(s => s.SegmentType == AstmSegmentType.Header);
                if (headerSeg != null)
                    analyzer = GetField(headerSeg, 4).Split('^')[0];

                foreach (var rs in message.Segments.Where(s => s.SegmentType == AstmSegmentType.Result))
                {
                    // Test code follows the same rule as ExtractTestCodeFromField, and the fifth
                    // component, when present, supplies the test name.
                    var raw = GetField(rs, 2).Split('^');
                    var testCode = raw.Length > 3 ? raw[3] : raw[0];
                    var testName = raw.Length > 4 ? raw[4] : string.Empty;
                    var quant = GetField(rs, 3);
                    // Field 12 of the R segment is read as the completion timestamp.
                    var completedAt = GetField(rs, 12);

                    // The current local time is kept whenever the timestamp is missing or fails to
                    // parse.
                    var date = DateTime.Now;
                    if (!string.IsNullOrWhiteSpace(completedAt))
                    {
                        // Fourteen or more characters are cut to 14 and read as date and time; 8
                        // to 13 characters are cut to 8 and read as a date only; shorter values
                        // cannot match yyyyMMdd and fall back to the current time.
                        var fmt = completedAt.Length >= 14 ? "yyyyMMddHHmmss" : "yyyyMMdd";
                        var raw14 = completedAt.Length >= 14 ? completedAt[..14]
                            : completedAt.Length >= 8 ? completedAt[..8] : completedAt;
                        if (DateTime.TryParseExact(raw14, fmt,
                            System.Globalization.CultureInfo.InvariantCulture,
                            System.Globalization.DateTimeStyles.None, out var parsed))
                            date = parsed;
                    }

                    // RatioSCO is always empty for this analyzer; one record is added per R
                    // segment.
                    _unityQc?.AddQcRecord(new UnityQcRecord
                    {
                        FechaResultado = date,
                        Equipo = analyzer,
                        NumeroLote = loteNumber,
                        NumeroMuestra = sampleId,
                        CodigoTest = testCode,
                        NombreTest = testName,
                        ResultadoCuantitativo = quant,
                        RatioSCO = string.Empty,
                        AnalyzerType = _config.AnalyzerType
                    });
                }
            }
            catch (Exception ex)
            {
                // Extraction errors are only logged as warnings, so ProcessQcAsync still returns
                // normally after the results were saved.
                _logger.LogWarning(ex, "Unity QC: error extrayendo datos DiasorinXL Muestra:{m}", sampleId);
            }
        }

        // =====================================================================
        // HELPERS
        // =====================================================================

        private bool IsQualityControl(string sampleId)
        {
            // The match is a case-insensitive substring test, so any id containing QC, CTL or CTRL
            // anywhere, such as 'AQC5', is treated as a control; callers pass ExtractSampleId
            // output, which is never null.
            var u = sampleId.ToUpperInvariant();
            return u.Contains("QC") || u.Contains("CTL") || u.Contains("CTRL");
        }

        private static string GetField(AstmSegment segment, int index)
        {
            // An out-of-range index or a null field both give an empty string, letting callers
            // Split and Trim without null checks.
            if (segment.Fields.Count <= index) return string.Empty;
            return segment.Fields[index] ?? string.Empty;
        }
    }
}
