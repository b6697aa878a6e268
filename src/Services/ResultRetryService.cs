/*
 * Retries delivery of middleware results that are still marked unsent, checking the LIS first so
 * that results already received are not sent again. Start runs a background loop that processes
 * one pass, waits for the interval, and repeats until Stop cancels the token. Each pass loads
 * today's pending homologated, non-QC, error-free rows and handles each one in turn. A row that is
 * already in the LIS, or that sends successfully, is marked sent, while a send that returns false
 * only raises its attempt count. Database and LIS errors are logged and swallowed at each step, so
 * a single failure never ends the loop.
 */
using ZalneVo.Core.LIS;
using ZalneVo.Core.Models;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;

namespace ZalneVo.Core.Services;

/// <summary>
/// Recupera resultados que quedaron en tra_resultados_middleware con
/// fla_enviado_lis = 0 por errores transitorios (BD no disponible, timeouts, etc.).
/// Se ejecuta cada N minutos revisando si los resultados ya llegaron al LIS
/// antes de reintentar, para evitar duplicados por errores de retorno.
/// </summary>
public class ResultRetryService
{
    private readonly ILogger<ResultRetryService> _logger;
    private readonly string _middlewareConnStr;
    private readonly string _lisConnStr;
    private readonly int    _lisUserId;
    private readonly TimeSpan _interval;
    /// <summary>
    /// Created by Start and cancelled by Stop; the token only interrupts the wait between passes,
    /// so a pass already under way finishes all of its rows first.
    /// </summary>
    private CancellationTokenSource? _cts;
    private Task? _runningTask;

    public ResultRetryService(
        ILogger<ResultRetryService> logger,
        string middlewareConnStr,
        string lisConnStr,
        int lisUserId,
        int intervalMinutes = 5)
    {
        _logger          = logger;
        _middlewareConnStr = middlewareConnStr;
        _lisConnStr      = lisConnStr;
        _lisUserId       = lisUserId;
        // With the default of 5 the loop waits five minutes between passes; a value of 0 makes the
        // passes run back to back.
        _interval        = TimeSpan.FromMinutes(intervalMinutes);
    }

    public void Start()
    {
        _cts         = new CancellationTokenSource();
        // Task.Run moves the loop onto the thread pool so that Start returns at once.
        _runningTask = Task.Run(() => RunAsync(_cts.Token));
        _logger.LogInformation("ResultRetryService iniciado - intervalo {min} minutos", _interval.TotalMinutes);
    }

    public void Stop()
    {
        _cts?.Cancel();
        _logger.LogInformation("ResultRetryService detenido");
    }

    private async Task RunAsync(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            try
            {
                // The pass runs before the first wait, so the first retry happens as soon as Start
                // is called.
                await ProcessPendingResultsAsync();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error en ciclo de reintento de resultados");
            }

            // Cancelling during the wait throws TaskCanceledException, which ends the loop;
            // cancelling during a pass is only noticed at the while check.
            try { await Task.Delay(_interval, token); }
            catch (TaskCanceledException) { break; }
        }
    }

    private async Task ProcessPendingResultsAsync()
    {
        var pending = await LoadPendingResultsAsync();
        // LoadPendingResultsAsync returns an empty list when the query fails, so a failed load
        // just skips this pass.
        if (!pending.Any()) return;

        _logger.LogInformation("ResultRetry: {count} resultados pendientes encontrados", pending.Count);

        // One repository is built per pass, with a null logger, so its own messages are not
        // written.
        var lisRepo = new LisRepository(
            Microsoft.Extensions.Logging.Abstractions.NullLogger<LisRepository>.Instance,
            _lisConnStr);

        foreach (var result in pending)
        {
            try
            {
                // Verificar si ya llegó al LIS antes de reenviar
                // Esto evita duplicados cuando el error fue solo de retorno
                if (await lisRepo.ResultExistsInLisAsync(result, _lisUserId))
                {
                    await MarkResultSentAsync(result.SampleId, result.LisTestId.GetValueOrDefault(), result.AnalyzerAlias);
                    _logger.LogInformation(
                        "ResultRetry: resultado ya existe en LIS, marcado como enviado Muestra:{muestra} Test:{test}",
                        result.SampleId, result.LisTestId);
                    // The existence check already recorded this row as sent, so it must not be
                    // sent again.
                    continue;
                }

                // Reintentar envío al LIS
                var sent = await lisRepo.SendResultAsync(result, _lisUserId);
                // A false return counts as a failed attempt; an exception goes to the catch below
                // instead and leaves the attempt count unchanged.
                if (sent)
                {
                    await MarkResultSentAsync(result.SampleId, result.LisTestId.GetValueOrDefault(), result.AnalyzerAlias);
                    _logger.LogInformation(
                        "ResultRetry: enviado al LIS Muestra:{muestra} Test:{test}",
                        result.SampleId, result.LisTestId);
                }
                else
                {
                    // Incrementar contador de intentos
                    await IncrementRetryCountAsync(result.SampleId, result.LisTestId.GetValueOrDefault(), result.AnalyzerAlias);
                    _logger.LogWarning(
                        "ResultRetry: sigue sin poder enviarse Muestra:{muestra} Test:{test}",
                        result.SampleId, result.LisTestId);
                }
            }
            catch (Exception ex)
            {
                // A failing row is logged and the loop moves on to the next pending row.
                _logger.LogError(ex, "ResultRetry: error procesando Muestra:{muestra}", result.SampleId);
            }
        }
    }

    private async Task<List<LaboratoryResult>> LoadPendingResultsAsync()
    {
        var results = new List<LaboratoryResult>();

        try
        {
            await using var conn = new SqlConnection(_middlewareConnStr);
            await conn.OpenAsync();

            // Only rows created today with fewer than 20 attempts are returned, so rows from
            // earlier days or rows that reached the cap are no longer retried. Rows come back
            // oldest first.
            await using var cmd = new SqlCommand(@"
                    SELECT
                        id_resultado_middleware,
                        tipo_analizador,
                        alias_analizador,
                        muestra,
                        id_prueba_lis,
                        id_resultado_lis,
                        fla_val_cuantitativo = CAST(0 AS BIT),
                        codigo_resultado_analizador,
                        raw_resultado,
                        num_intentos
                    FROM dbo.tra_resultados_middleware
                    WHERE fla_enviado_lis = 0
                      AND fla_error       = 0
                      AND fla_qc          = 0
                      AND fla_homologado  = 1
                      AND CAST(fec_creacion AS DATE) = CAST(GETDATE() AS DATE)
                      AND num_intentos    < 20
                    ORDER BY fec_creacion", conn);

            await using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                // Both homologation flags are set to true because the WHERE clause only returns
                // rows with fla_homologado = 1. NULL text columns become empty strings and NULL
                // ids become null.
                results.Add(new LaboratoryResult
                {
                    AnalyzerType       = reader.IsDBNull(1) ? "" : reader.GetString(1),
                    AnalyzerAlias      = reader.IsDBNull(2) ? "" : reader.GetString(2),
                    SampleId           = reader.IsDBNull(3) ? "" : reader.GetString(3),
                    LisTestId          = reader.IsDBNull(4) ? null : reader.GetInt32(4),
                    LisResultId        = reader.IsDBNull(5) ? null : reader.GetInt32(5),
                    IsQuantitative     = !reader.IsDBNull(6) && reader.GetBoolean(6),
                    ResultValue        = reader.IsDBNull(7) ? "" : reader.GetString(7),
                    RawLine            = reader.IsDBNull(8) ? "" : reader.GetString(8),
                    IsTestHomologated  = true,
                    IsResultHomologated = true,
                });
            }
        }
        catch (Exception ex)
        {
            // Rows read before the error are kept, so a failure in the middle of reading returns a
            // partial list.
            _logger.LogError(ex, "Error cargando resultados pendientes para reintento");
        }

        return results;
    }

    /// <summary>
    /// The row is matched by sample, LIS test and analyzer alias, and only while it is still
    /// unsent, so a repeated call changes nothing. Marking a row sent also counts as one attempt.
    /// If the update fails, the row stays unsent and the next pass finds it in the LIS and marks it
    /// then.
    /// </summary>
    private async Task MarkResultSentAsync(string sampleId, int lisTestId, string alias)
    {
        try
        {
            await using var conn = new SqlConnection(_middlewareConnStr);
            await conn.OpenAsync();
            await using var cmd = new SqlCommand(@"
                    UPDATE dbo.tra_resultados_middleware
                    SET fla_enviado_lis     = 1,
                        fec_envio_lis       = GETDATE(),
                        fec_ultimo_intento  = GETDATE(),
                        num_intentos        = num_intentos + 1
                    WHERE muestra           = @muestra
                      AND id_prueba_lis     = @idTest
                      AND alias_analizador  = @alias
                      AND fla_enviado_lis   = 0", conn);
            cmd.Parameters.AddWithValue("@muestra",  sampleId);
            cmd.Parameters.AddWithValue("@idTest",   lisTestId);
            cmd.Parameters.AddWithValue("@alias",    alias);
            await cmd.ExecuteNonQueryAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error marcando resultado enviado Muestra:{muestra}", sampleId);
        }
    }

    /// <summary>
    /// This uses the same key as MarkResultSentAsync but only updates the attempt time and count.
    /// For example, a row at 19 attempts that fails again reaches 20 and is left out of the next
    /// LoadPendingResultsAsync.
    /// </summary>
    private async Task IncrementRetryCountAsync(string sampleId, int lisTestId, string alias)
    {
        try
        {
            await using var conn = new SqlConnection(_middlewareConnStr);
            await conn.OpenAsync();
            await using var cmd = new SqlCommand(@"
                    UPDATE dbo.tra_resultados_middleware
                    SET fec_ultimo_intento = GETDATE(),
                        num_intentos       = num_intentos + 1
                    WHERE muestra          = @muestra
                      AND id_prueba_lis    = @idTest
                      AND alias_analizador = @alias
                      AND fla_enviado_lis  = 0", conn);
            cmd.Parameters.AddWithValue("@muestra", sampleId);
            cmd.Parameters.AddWithValue("@idTest",  lisTestId);
            cmd.Parameters.AddWithValue("@alias",   alias);
            await cmd.ExecuteNonQueryAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error incrementando retry count Muestra:{muestra}", sampleId);
        }
    }
}
