/*
 * Handles complete ASTM messages from a Vitros analyzer. ProcessMessageAsync first saves the raw
 * text to the middleware store and then classifies the message. Any query record makes it a query;
 * otherwise any result record makes it a patient or quality-control result, depending on the
 * sample id. Each result is homologated, saved and, for patients only, sent to the LIS, and the
 * reply list comes back empty. A query is answered with frames from VitrosOutboundBuilder, either
 * a work order or a no-pending reply.
 */
using System.Globalization;
using Microsoft.Extensions.Logging;
using ZalneVo.Core.Configuration;
using ZalneVo.Core.Enums;
using ZalneVo.Core.LIS;
using ZalneVo.Core.Models;
using ZalneVo.Core.Protocols.ASTM.Services;
using ZalneVo.Core.Repository;

namespace ZalneVo.Core.Protocols.ASTM.Drivers;

/// <summary>
/// Driver ASTM E1394 para analizadores Vitros.
/// </summary>
public class VitrosDriver : IAstmDriver
{
    private readonly ILogger<VitrosDriver>     _logger;
    private readonly IZalneVoRepository      _middlewareRepo;
    private readonly ILisRepository            _lisRepo;
    private readonly InterfaceConfig           _config;
    /// <summary>
    /// The LIS name is passed into every outbound build, and the user id is sent with each result
    /// to the LIS.
    /// </summary>
    private readonly string                    _lisName;
    private readonly int                       _lisUserId;

    /// <summary>
    /// Each driver instance owns one outbound frame builder and one resolver that splits suffixes
    /// from sample ids.
    /// </summary>
    private readonly VitrosOutboundBuilder _outboundBuilder = new();
    private readonly SuffixResolver        _suffixResolver  = new();

    /// <summary>
    /// This fixed name identifies the driver, while stored records and lookups use
    /// _config.AnalyzerType.
    /// </summary>
    public string AnalyzerType => "Vitros";

    public VitrosDriver(
        ILogger<VitrosDriver>  logger,
        IZalneVoRepository   middlewareRepo,
        ILisRepository         lisRepo,
        InterfaceConfig        config,
        string                 lisName,
        int                    lisUserId)
    {
        _logger = logger;
        _middlewareRepo  = middlewareRepo;
        _lisRepo = lisRepo;
        _config  = config;
        _lisName = lisName;
        _lisUserId = lisUserId;
    }

    public async Task<List<string>> ProcessMessageAsync(AstmMessage message)
    {
        // Replaces any alias the parser set with the configured one, so every later record carries
        // the same alias.
        message.AnalyzerAlias = _config.AnalyzerAlias;

        // The raw text is stored before classification, so messages of unknown type are kept as
        // well. RawFrames is used when it is not blank.
        await _middlewareRepo.SaveInboundMessageAsync(
            string.IsNullOrWhiteSpace(message.RawFrames) ? message.RawMessage : message.RawFrames,
            _config.AnalyzerAlias,
            _config.AnalyzerType);

        var msgType = ClassifyMessage(message);
        message.MessageType = msgType;

        _logger.LogInformation("Mensaje ASTM recibido Alias:{alias} Tipo:{tipo}",
            _config.AnalyzerAlias, msgType);

        // An Unknown message produces an empty reply list, and so does a result message.
        return msgType switch
        {
            AnalyzerMessageType.PatientResult => await ProcessResultAsync(message, false),
            AnalyzerMessageType.QualityControl => await ProcessResultAsync(message, true),
            AnalyzerMessageType.Query          => await ProcessQueryAsync(message),
            _                                  => new List<string>()
        };
    }

    /// <summary>
    /// A query takes precedence: a message holding both Query and Result segments is handled as a
    /// query. A message with neither is Unknown.
    /// </summary>
    private AnalyzerMessageType ClassifyMessage(AstmMessage message)
    {
        if (message.Segments.Any(s => s.SegmentType == AstmSegmentType.Query))
            return AnalyzerMessageType.Query;

        if (message.Segments.Any(s => s.SegmentType == AstmSegmentType.Result))
        {
            // The QC test runs on the raw order id before any suffix is removed. For example,
            // 'QC01' gives QualityControl and '12345' gives PatientResult.
            var sampleId = ExtractSampleId(message);
            return IsQualityControl(sampleId) ? AnalyzerMessageType.QualityControl
                                              : AnalyzerMessageType.PatientResult;
        }

        return AnalyzerMessageType.Unknown;
    }

    /// <summary>
    /// Loads the homologations and resolves the suffix once per message, so every result record
    /// shares the same base sample id. Each result record is then handled together with the Comment
    /// segment that directly follows it.
    /// </summary>
    private async Task<List<string>> ProcessResultAsync(AstmMessage message, bool isQc)
    {
        var rawSampleId   = ExtractSampleId(message);
        var homologations = await _middlewareRepo.GetAnalyzerHomologationsAsync(
                                _config.AnalyzerType, _config.AnalyzerAlias);
        // Splits a suffix from the raw id using the configured homologations. BaseSampleId is the
        // id that gets saved and sent to the LIS.
        var suffixResolution = _suffixResolver.Resolve(rawSampleId, homologations);
        var sampleId         = suffixResolution.BaseSampleId;

        if (suffixResolution.HasSuffix)
            _logger.LogInformation("Sufijo detectado Alias:{alias} Base:{base} Sufijo:{suf}",
                _config.AnalyzerAlias, sampleId, suffixResolution.DetectedSuffix);

        _logger.LogInformation("Procesando resultados Vitros Alias:{alias} Muestra:{muestra}",
            _config.AnalyzerAlias, sampleId);

        var segments = message.Segments;
        for (int i = 0; i < segments.Count; i++)
        {
            if (segments[i].SegmentType != AstmSegmentType.Result)
                continue;

            var resultSegment  = segments[i];
            AstmSegment? commentSegment = null;

            // Only the next segment is checked. In R, C, R the first result gets the comment and
            // the second result gets none.
            if (i + 1 < segments.Count && segments[i + 1].SegmentType == AstmSegmentType.Comment)
                commentSegment = segments[i + 1];

            await ProcessSingleResultAsync(
                message, resultSegment, commentSegment, sampleId, isQc, suffixResolution);
        }

        return new List<string>();
    }

    /// <summary>
    /// Each record has its own try block, so a failure is logged and the caller's loop moves on to
    /// the next record.
    /// </summary>
    private async Task ProcessSingleResultAsync(
        AstmMessage         message,
        AstmSegment         resultSegment,
        AstmSegment?        commentSegment,
        string              sampleId,
        bool                isQc,
        SuffixResolution?   suffixResolution = null)
    {
        try
        {
            // Field 2 holds the composite test id and field 3 the value. GetField returns an empty
            // string for a short record instead of throwing.
            var rawTestField   = GetField(resultSegment, 2);
            var testCode       = ExtractVitrosTestCode(rawTestField);
            var rawResultValue = GetField(resultSegment, 3);
            // Null unless the value is a plain invariant-culture number. For example, '5.2' gives
            // 5.2 and '<0.5' gives null.
            var numericValue   = TryParseDecimal(rawResultValue);
            // Field 3 of the following comment record holds the qualitative text. Without a
            // comment it is empty, and the raw value becomes the homologation key.
            var qualitativeValue = commentSegment != null ? GetField(commentSegment, 3) : string.Empty;

            // La clave de homologación es el valor literal del comentario
            // (resultado cualitativo, ej: "1/20 +++") cuando existe; si no,
            // el valor crudo del resultado.
            var resultCodeForHomologation = string.IsNullOrWhiteSpace(qualitativeValue)
                ? rawResultValue
                : qualitativeValue;

            _logger.LogInformation(
                "Resultado Vitros Muestra:{muestra} Test:{test} Cuantitativo:{num} Cualitativo:{qual}",
                sampleId, testCode, rawResultValue, qualitativeValue);

            // The detected suffix, or an empty string when there is none, is part of the
            // homologation lookup.
            var homologated = await _middlewareRepo.HomologateAsync(
                _config.AnalyzerType, _config.AnalyzerAlias, testCode, resultCodeForHomologation,
                suffixResolution?.DetectedSuffix ?? string.Empty);

            // RawLine holds the whole message text, so every result taken from one message stores
            // the same text.
            var labResult = new LaboratoryResult
            {
                AnalyzerType        = _config.AnalyzerType,
                AnalyzerAlias       = _config.AnalyzerAlias,
                SampleId            = sampleId,
                TestCode            = testCode,
                ResultValue         = resultCodeForHomologation,
                NumericValue        = numericValue,
                QualitativeValue    = qualitativeValue,
                LisTestId           = homologated.TestId,
                LisResultId         = homologated.ResultId,
                IsTestHomologated   = homologated.IsTestHomologated,
                IsResultHomologated = homologated.IsResultHomologated,
                IsQuantitative      = homologated.IsQuantitative,
                IsQualityControl    = isQc,
                RawLine             = string.IsNullOrWhiteSpace(message.RawFrames)
                                        ? message.RawMessage : message.RawFrames,
            };

            if (homologated.IsQuantitative)
                labResult.NumericValue = labResult.NumericValue ?? TryParseDecimal(rawResultValue);

            // The result is saved whether or not it is homologated. The returned id is used for
            // the later status marks.
            var idResult = await _middlewareRepo.SaveResultAsync(labResult);

            // An unmapped test stops here: it stays stored, is flagged as not homologated and is
            // never sent to the LIS.
            if (!homologated.IsTestHomologated)
            {
                await _middlewareRepo.MarkResultNotHomologatedAsync(idResult);
                _logger.LogWarning("Prueba sin homologación Test:{test} — no se enviará al LIS", testCode);
                return;
            }

            // Quality-control results are saved and homologated but are not sent to the LIS.
            if (!isQc)
            {
                var sent = await _lisRepo.SendResultAsync(labResult, _lisUserId);
                // When sending fails, the result does not get the sent mark, which keeps it apart
                // from delivered results.
                if (sent)
                {
                    await _middlewareRepo.MarkResultSentAsync(idResult);
                    _logger.LogInformation("Resultado enviado al LIS Muestra:{muestra} Test:{test}",
                        sampleId, testCode);
                }
                else
                {
                    _logger.LogWarning("No se pudo enviar al LIS (reintentará) Muestra:{muestra} Test:{test}",
                        sampleId, testCode);
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error procesando resultado Vitros Muestra:{muestra}", sampleId);
        }
    }

    /// <summary>
    /// Chooses which tests to program for the queried sample. With no homologations it replies
    /// no-pending. FULL_PANEL mode sends every homologated parameter without asking the LIS.
    /// Otherwise it uses the LIS pending tests; when there are none, it falls back to all
    /// homologated parameters if AutoProgramIfNoSample is set, or to a no-pending reply if it is
    /// not.
    /// </summary>
    private async Task<List<string>> ProcessQueryAsync(AstmMessage message)
    {
        var sampleId = ExtractSampleIdFromQuery(message);
        _logger.LogInformation("Query Vitros Alias:{alias} Muestra:{muestra}",
            _config.AnalyzerAlias, sampleId);

        var homologations = await _middlewareRepo.GetAnalyzerHomologationsAsync(
                                _config.AnalyzerType, _config.AnalyzerAlias);

        if (!homologations.Any())
        {
            return _outboundBuilder.BuildNoPending(_config.AnalyzerNameInFrame, _lisName);
        }

        List<PendingTest> tests;

        // FULL_PANEL: no consultar BD, enviar siempre todos los parámetros configurados
        if (_config.WorkOrderMode == "FULL_PANEL")
        {
            // This branch is taken only on an exact, case-sensitive WorkOrderMode match.
            // LisHomologationId fills LisTestId and SampleType stays at its enum default.
            tests = homologations.Select(h => new PendingTest
            {
                LisTestId = h.LisHomologationId,
                TestCode  = h.ParameterCode,
                TestName  = h.LisParameterName
            }).ToList();
        }
        else
        {
            tests = await _lisRepo.GetPendingTestsAsync(sampleId, _config.AnalyzerAlias, homologations);

            if (!tests.Any())
            {
                if (_config.AutoProgramIfNoSample)
                {
                    tests = homologations.Select(h => new PendingTest
                    {
                        LisTestId = h.LisHomologationId,
                        TestCode  = h.ParameterCode,
                        TestName  = h.LisParameterName
                    }).ToList();
                }
                else
                {
                    _logger.LogInformation("Sin pruebas pendientes Vitros Muestra:{muestra}", sampleId);
                    return _outboundBuilder.BuildNoPending(_config.AnalyzerNameInFrame, _lisName);
                }
            }
        }

        _logger.LogInformation("Enviando {count} pruebas al analizador Vitros Muestra:{muestra}",
            tests.Count, sampleId);

        // The frames built here become the return value of ProcessMessageAsync.
        return _outboundBuilder.BuildWorkOrder(sampleId, tests, _config, _lisName);
    }

    /// <summary>
    /// Takes field 2 of the first order record up to its first '^' and trims it, so 'S123^1^' gives
    /// 'S123'. Without an order record the id is empty, which counts as a patient result.
    /// </summary>
    private string ExtractSampleId(AstmMessage message)
    {
        var orderSeg = message.Segments.FirstOrDefault(s => s.SegmentType == AstmSegmentType.Order);
        if (orderSeg == null) return string.Empty;

        return GetField(orderSeg, 2).Split('^')[0].Trim();
    }

    /// <summary>
    /// Removes every '^' instead of splitting on it, so '^S123' gives 'S123' and 'S1^2' gives
    /// 'S12'.
    /// </summary>
    private string ExtractSampleIdFromQuery(AstmMessage message)
    {
        var querySeg = message.Segments.FirstOrDefault(s => s.SegmentType == AstmSegmentType.Query);
        if (querySeg == null) return string.Empty;
        return GetField(querySeg, 2).Replace("^", "").Trim();
    }

    /// <summary>
    /// Uses the fourth '^' component when the field has more than three, and the whole field
    /// otherwise. It then takes the text after the first '+' if there is one. For example, '^^^07N'
    /// gives '07N' and 'A+B+C' gives 'B'.
    /// </summary>
    private string ExtractVitrosTestCode(string rawTestField)
    {
        if (string.IsNullOrWhiteSpace(rawTestField)) return string.Empty;

        var parts   = rawTestField.Split('^');
        var lastPart = parts.Length > 3 ? parts[3] : rawTestField;

        var subParts = lastPart.Split('+');
        if (subParts.Length >= 2)
            return subParts[1].Trim();   // "GLU+07N" → "07N"

        return lastPart.Trim();
    }

    /// <summary>
    /// Matches substrings without regard to case, so any id containing QC, CTL or CTRL anywhere
    /// counts. For example, 'aqc7' is true and an empty id is false.
    /// </summary>
    private bool IsQualityControl(string sampleId)
    {
        var upper = sampleId.ToUpperInvariant();
        return upper.Contains("QC") || upper.Contains("CTL") || upper.Contains("CTRL");
    }

    /// <summary>
    /// Both an index past the end and a null entry give an empty string.
    /// </summary>
    private static string GetField(AstmSegment segment, int index)
        => segment.Fields.Count > index ? segment.Fields[index] ?? string.Empty : string.Empty;

    /// <summary>
    /// Accepts a sign, '.' as the decimal mark and ',' as the thousands separator, so '1,234.5'
    /// gives 1234.5. Any other text, including an empty string, gives null.
    /// </summary>
    private static decimal? TryParseDecimal(string value)
        => decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out var d) ? d : null;
}
