/*
 * Reads and writes the SQL Server tables that map analyzer codes to LIS ids, log inbound traffic,
 * store results and hold the outbound queue. Each method opens its own connection from the stored
 * connection string, runs parameterized commands and disposes everything before returning, so no
 * connection state is shared between calls. Each method catches any exception, logs it and returns
 * a neutral value instead of throwing. That value is 0 for an inserted id, an empty or partial
 * list, or a partly filled HomologatedResult. Queue rows move from their insert status to
 * PROCESSED or ERROR through the mark methods, and only PENDING rows are loaded again.
 */
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using ZalneVo.Core.Models;

namespace ZalneVo.Core.Repository
{
    public class ZalneVoRepository : IZalneVoRepository
    {
        private readonly ILogger<ZalneVoRepository> _logger;
        /// <summary>
        /// The same string is used for every connection, and each method creates and disposes its
        /// own SqlConnection.
        /// </summary>
        private readonly string _connectionString;

        public ZalneVoRepository(
            ILogger<ZalneVoRepository> logger,
            string connectionString)
        {
            _logger = logger;
            _connectionString = connectionString;
        }

        /// <summary>
        /// Resolves an analyzer test code, and for non-quantitative tests also its result code, to
        /// LIS ids from conf_interfaces rows with a matching type and alias. Up to three queries
        /// run in order on one connection: the test lookup, a retry without suffix, and the result
        /// lookup. Example: with suffix "A", no suffixed row and a plain row giving id 12 with
        /// quantitative flag 0, the method ends with TestId 12 and then looks up resultCode.
        /// </summary>
        public async Task<HomologatedResult> HomologateAsync(
            string analyzerType,
            string analyzerAlias,
            string testCode,
            string resultCode,
            string suffix = "")
        {
            // The analyzer codes are copied in first, so the returned object carries them even
            // when nothing matches or the database call fails.
            var homologated = new HomologatedResult
            {
                AnalyzerTestCode = testCode,
                AnalyzerResult = resultCode
            };

            try
            {
                // This connection is disposed at the end of the try block, after all three lookups
                // have used it.
                using var conn = new SqlConnection(_connectionString);
                await conn.OpenAsync();

                // Query condicional según si hay sufijo o no
                string testQuery = string.IsNullOrEmpty(suffix)
                    ? @"SELECT TOP 1 val_homologacion_edelphyn, fla_val_cuantitativo
                        FROM conf_interfaces
                        WHERE fla_tipo_equipo = @tipo
                          AND val_alias        = @alias
                          AND val_parametro    = @codigo
                          AND fla_test_result  = 'test'
                          AND (fla_sufijo = 0 OR fla_sufijo IS NULL)"
                    : @"SELECT TOP 1 val_homologacion_edelphyn, fla_val_cuantitativo
                        FROM conf_interfaces
                        WHERE fla_tipo_equipo = @tipo
                          AND val_alias        = @alias
                          AND val_parametro    = @codigo
                          AND fla_test_result  = 'test'
                          AND fla_sufijo = 1
                          AND des_sufijo        = @sufijo";

                // Both query variants use @tipo, @alias and @codigo. @sufijo is added only when
                // the suffixed variant was chosen, using the same IsNullOrEmpty test that picked
                // the query.
                using var cmd = new SqlCommand(testQuery, conn);
                cmd.Parameters.AddWithValue("@tipo", analyzerType);
                cmd.Parameters.AddWithValue("@alias", analyzerAlias);
                cmd.Parameters.AddWithValue("@codigo", testCode);

                if (!string.IsNullOrEmpty(suffix))
                    cmd.Parameters.AddWithValue("@sufijo", suffix);

                using var reader = await cmd.ExecuteReaderAsync();
                // When several rows match, TOP 1 without ORDER BY takes whichever row SQL Server
                // returns first. A row whose id column is NULL leaves the test unhomologated, and
                // a NULL quantitative flag counts as false.
                if (await reader.ReadAsync())
                {
                    homologated.TestId = reader.IsDBNull(0) ? null : reader.GetInt32(0);
                    homologated.IsQuantitative = !reader.IsDBNull(1) && reader.GetBoolean(1);
                    homologated.IsTestHomologated = homologated.TestId.HasValue;
                }
                // Closed here so the next commands can run on the same connection.
                reader.Close();
                // Fallback: si con sufijo no hay match,
                // reintentamos sin sufijo.
                if (!homologated.IsTestHomologated && !string.IsNullOrEmpty(suffix))
                {
                    // Repeats the no-suffix lookup, so a suffixed code can fall back to its plain
                    // mapping. When a row is found, it also overwrites IsQuantitative, which
                    // decides the next step.
                    using var fallback = new SqlCommand(
                        @"
                        SELECT TOP 1 val_homologacion_edelphyn, fla_val_cuantitativo
                        FROM conf_interfaces
                        WHERE fla_tipo_equipo = @tipo
                          AND val_alias        = @alias
                          AND val_parametro    = @codigo
                          AND fla_test_result  = 'test'
                          AND (fla_sufijo = 0 OR fla_sufijo IS NULL)",
                        conn);
                    fallback.Parameters.AddWithValue("@tipo", analyzerType);
                    fallback.Parameters.AddWithValue("@alias", analyzerAlias);
                    fallback.Parameters.AddWithValue("@codigo", testCode);

                    using var reader2 = await fallback.ExecuteReaderAsync();
                    if (await reader2.ReadAsync())
                    {
                        homologated.TestId = reader2.IsDBNull(0) ? null : reader2.GetInt32(0);
                        homologated.IsQuantitative = !reader2.IsDBNull(1) && reader2.GetBoolean(1);
                        homologated.IsTestHomologated = homologated.TestId.HasValue;
                    }
                }
                // Si es cuantitativo o no hay código de resultado,
                // no consultamos la homologación del resultado.
                if (!homologated.IsQuantitative && !string.IsNullOrWhiteSpace(resultCode))
                {
                    // The result mapping is matched on val_parametro equal to the result code with
                    // fla_test_result 'result', independent of the test code. ExecuteScalar takes
                    // the first column of the first row, and a NULL there leaves the result
                    // unhomologated.
                    using var cmdResult = new SqlCommand(@"
                        SELECT TOP 1 val_homologacion_edelphyn
                        FROM conf_interfaces
                        WHERE fla_tipo_equipo = @tipo
                          AND val_alias        = @alias
                          AND val_parametro    = @codigo
                          AND fla_test_result  = 'result'", conn);

                    cmdResult.Parameters.AddWithValue("@tipo", analyzerType);
                    cmdResult.Parameters.AddWithValue("@alias", analyzerAlias);
                    cmdResult.Parameters.AddWithValue("@codigo", resultCode);

                    var resultId = await cmdResult.ExecuteScalarAsync();
                    if (resultId != null && resultId != DBNull.Value)
                    {
                        homologated.ResultId = Convert.ToInt32(resultId);
                        homologated.IsResultHomologated = true;
                    }
                }
                else if (homologated.IsQuantitative)
                {
                    // Quantitative values need no mapping, so the result counts as homologated
                    // even though ResultId stays unset.
                    homologated.IsResultHomologated = true;
                }

                // Only an unmapped test is warned about. A missing result mapping shows only in
                // IsResultHomologated.
                if (!homologated.IsTestHomologated)
                {
                    _logger.LogWarning(
                        "Test no homologado Tipo:{tipo} Alias:{alias} Codigo:{codigo}",
                        analyzerType, analyzerAlias, testCode);
                }
            }
            catch (Exception ex)
            {
                // On failure the partly filled object is returned as it stands, for example with
                // the test resolved but the result flag still false.
                _logger.LogError(ex,
                    "Error homologando Tipo:{tipo} Alias:{alias}",
                    analyzerType, analyzerAlias);
            }

            return homologated;
        }

        /// <summary>
        /// Loads every 'test' mapping row for one analyzer type and alias; the filter leaves out
        /// result rows.
        /// </summary>
        public async Task<List<HomologationEntry>> GetAnalyzerHomologationsAsync(
            string analyzerType,
            string analyzerAlias)
        {
            var entries = new List<HomologationEntry>();
            try
            {
                using var conn = new SqlConnection(_connectionString);
                await conn.OpenAsync();

                using var cmd = new SqlCommand(@"
                    SELECT id_conf, fla_tipo_equipo, nom_parametro, val_parametro,
                           fla_test_result, nom_parametro_edelphyn, val_homologacion_edelphyn,
                           val_alias, fla_val_cuantitativo, fla_sufijo, des_sufijo
                    FROM conf_interfaces
                    WHERE fla_tipo_equipo = @tipo
                      AND val_alias       = @alias
                      AND fla_test_result = 'test'", conn);

                cmd.Parameters.AddWithValue("@tipo", analyzerType);
                cmd.Parameters.AddWithValue("@alias", analyzerAlias);

                using var reader = await cmd.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                {
                    // Nullable columns map to "", 0 or false. id_conf and fla_tipo_equipo are read
                    // directly, so a NULL there makes the getter throw, and the catch then returns
                    // the rows read up to that point.
                    entries.Add(new HomologationEntry
                    {
                        IdConf = reader.GetInt32(0),
                        AnalyzerType = reader.GetString(1),
                        ParameterName = reader.IsDBNull(2) ? "" : reader.GetString(2),
                        ParameterCode = reader.IsDBNull(3) ? "" : reader.GetString(3),
                        FlagTestResult = reader.IsDBNull(4) ? "" : reader.GetString(4),
                        LisParameterName = reader.IsDBNull(5) ? "" : reader.GetString(5),
                        LisHomologationId = reader.IsDBNull(6) ? 0 : reader.GetInt32(6),
                        AnalyzerAlias = reader.IsDBNull(7) ? "" : reader.GetString(7),
                        IsQuantitative = !reader.IsDBNull(8) && reader.GetBoolean(8),
                        HasSuffix = !reader.IsDBNull(9) && reader.GetBoolean(9),
                        Suffix = reader.IsDBNull(10) ? "" : reader.GetString(10)
                    });
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex,
                    "Error cargando homologaciones Tipo:{tipo} Alias:{alias}",
                    analyzerType, analyzerAlias);
            }

            return entries;
        }

        /// <summary>
        /// Writes the raw inbound message to log_in_mensajeria with the database server's current
        /// time and status 0.
        /// </summary>
        public async Task SaveInboundMessageAsync(
            string rawMessage,
            string analyzerAlias,
            string analyzerType)
        {
            try
            {
                using var conn = new SqlConnection(_connectionString);
                await conn.OpenAsync();

                using var cmd = new SqlCommand(@"
                    INSERT INTO log_in_mensajeria (fecha_log, mensaje_raw, alias, estatus_msj)
                    VALUES (GETDATE(), @mensaje, @alias, 0)", conn);

                cmd.Parameters.AddWithValue("@mensaje", rawMessage);
                cmd.Parameters.AddWithValue("@alias", analyzerAlias);
                await cmd.ExecuteNonQueryAsync();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex,
                    "Error guardando log inbound Alias:{alias}", analyzerAlias);
            }
        }

        /// <summary>
        /// Inserts one result row and returns its new id from the OUTPUT clause, or 0 when the
        /// insert fails, so 0 tells the caller that nothing was stored.
        /// </summary>
        public async Task<long> SaveResultAsync(LaboratoryResult result)
        {
            try
            {
                using var conn = new SqlConnection(_connectionString);
                await conn.OpenAsync();

                // The sent flag, the error flag and the attempt counter always start at 0, and
                // both timestamps take the server's GETDATE().
                using var cmd = new SqlCommand(@"
                    INSERT INTO dbo.tra_resultados_middleware
                    (
                        tipo_analizador, alias_analizador, muestra,
                        codigo_prueba_analizador, codigo_resultado_analizador,
                        id_prueba_lis, id_resultado_lis,
                        tipo_mensaje, fla_qc, fla_homologado,
                        fla_enviado_lis, fla_error,
                        raw_resultado, fec_resultado, fec_creacion, num_intentos
                    )
                    OUTPUT INSERTED.id_resultado_middleware
                    VALUES
                    (
                        @tipo_analizador, @alias, @muestra,
                        @codigo_prueba, @codigo_resultado,
                        @id_prueba_lis, @id_resultado_lis,
                        @tipo_mensaje, @fla_qc, @fla_homologado,
                        0, 0,
                        @raw, GETDATE(), GETDATE(), 0
                    )", conn);


                cmd.Parameters.AddWithValue("@tipo_analizador", result.AnalyzerType);
                cmd.Parameters.AddWithValue("@alias", result.AnalyzerAlias);
                cmd.Parameters.AddWithValue("@muestra", result.SampleId);
                cmd.Parameters.AddWithValue("@codigo_prueba", result.TestCode);
                cmd.Parameters.AddWithValue("@codigo_resultado", result.ResultValue);
                // ADO.NET treats a null parameter value as not supplied, so an unresolved LIS id
                // is passed as DBNull and stored as SQL NULL.
                cmd.Parameters.AddWithValue("@id_prueba_lis", result.LisTestId ?? (object)DBNull.Value);
                cmd.Parameters.AddWithValue("@id_resultado_lis", result.LisResultId ?? (object)DBNull.Value);
                // The message type text comes from the QC flag, so tipo_mensaje and fla_qc agree
                // for every row written here.
                cmd.Parameters.AddWithValue("@tipo_mensaje", result.IsQualityControl ? "QC" : "PATIENT_RESULT");
                cmd.Parameters.AddWithValue("@fla_qc", result.IsQualityControl);
                // A row counts as homologated only when both the test and the result were mapped.
                cmd.Parameters.AddWithValue("@fla_homologado", result.IsTestHomologated && result.IsResultHomologated);
                cmd.Parameters.AddWithValue("@raw", result.RawLine);

                var id = await cmd.ExecuteScalarAsync();
                return id != null ? Convert.ToInt64(id) : 0;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex,
                    "Error guardando resultado middleware Muestra:{muestra}", result.SampleId);
                return 0;
            }
        }

        /// <summary>
        /// Adds an outbound queue row with the caller's status, marked as not sent and with zero
        /// retries, and returns its id or 0 on failure. LoadPendingQueueAsync later picks up only
        /// the rows inserted with status PENDING.
        /// </summary>
        public async Task<long> SaveQueueItemAsync(OutboundQueueItem item)
        {
            try
            {
                using var conn = new SqlConnection(_connectionString);
                await conn.OpenAsync();

                using var cmd = new SqlCommand(@"
                    INSERT INTO dbo.astm_outbound_queue
                    (
                        analyzer_type, analyzer_alias, sample_id,
                        test_code, testid_lis, raw_frame,
                        sended_to_analyzer, estatus_queue,
                        fec_creacion, retry_count
                    )
                    OUTPUT INSERTED.id_queue
                    VALUES
                    (
                        @tipo, @alias, @muestra,
                        @test_code, @testid_lis, @raw_frame,
                        0, @estatus,
                        GETDATE(), 0
                    )", conn);

                cmd.Parameters.AddWithValue("@tipo", item.AnalyzerType);
                cmd.Parameters.AddWithValue("@alias", item.AnalyzerAlias);
                cmd.Parameters.AddWithValue("@muestra", item.SampleId);
                cmd.Parameters.AddWithValue("@test_code", item.TestCode);
                cmd.Parameters.AddWithValue("@testid_lis", item.LisTestId);
                cmd.Parameters.AddWithValue("@raw_frame", item.RawFrame);
                cmd.Parameters.AddWithValue("@estatus", item.QueueStatus);

                var id = await cmd.ExecuteScalarAsync();
                return id != null ? Convert.ToInt64(id) : 0;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex,
                    "Error guardando queue item Alias:{alias}", item.AnalyzerAlias);
                return 0;
            }
        }

        /// <summary>
        /// Marks a queue row PROCESSED and sent and stamps the processing time. An unknown id
        /// updates no row and raises no error.
        /// </summary>
        public async Task MarkQueueItemSentAsync(long idQueue)
        {
            try
            {
                using var conn = new SqlConnection(_connectionString);
                await conn.OpenAsync();

                using var cmd = new SqlCommand(@"
                    UPDATE dbo.astm_outbound_queue
                    SET estatus_queue = 'PROCESSED', sended_to_analyzer = 1, fec_procesado = GETDATE()
                    WHERE id_queue = @id", conn);

                cmd.Parameters.AddWithValue("@id", idQueue);
                await cmd.ExecuteNonQueryAsync();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex,
                    "Error marcando queue procesado Id:{id}", idQueue);
            }
        }

        /// <summary>
        /// Sets status ERROR, stores the message and increments retry_count in one statement, so
        /// the count grows by one per call. LoadPendingQueueAsync selects only PENDING rows, so an
        /// item marked here is not reloaded by that method.
        /// </summary>
        public async Task MarkQueueItemErrorAsync(long idQueue, string errorMessage)
        {
            try
            {
                using var conn = new SqlConnection(_connectionString);
                await conn.OpenAsync();

                using var cmd = new SqlCommand(@"
                    UPDATE dbo.astm_outbound_queue
                    SET estatus_queue     = 'ERROR',
                        error_message     = @error,
                        fec_ultimo_intento = GETDATE(),
                        retry_count       = retry_count + 1
                    WHERE id_queue = @id", conn);

                cmd.Parameters.AddWithValue("@id", idQueue);
                cmd.Parameters.AddWithValue("@error", errorMessage);
                await cmd.ExecuteNonQueryAsync();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex,
                    "Error actualizando error en queue Id:{id}", idQueue);
            }
        }

        /// <summary>
        /// Flags a stored result as delivered to the LIS with the current server time. Failures are
        /// only logged, so the caller cannot tell whether the flag was set.
        /// </summary>
        public async Task MarkResultSentAsync(long idResult)
        {
            try
            {
                using var conn = new SqlConnection(_connectionString);
                await conn.OpenAsync();

                using var cmd = new SqlCommand(@"UPDATE tra_resultados_middleware
SET fla_enviado_lis = 1,
    fec_envio_lis   = GETDATE()
WHERE id_resultado  = @id", conn);

                cmd.Parameters.AddWithValue("@id", idResult);
                await cmd.ExecuteNonQueryAsync();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex,
                    "Error marcando resultado como enviado id:{id}", idResult);
            }
        }

        /// <summary>
        /// Clears the homologated and sent flags of one result row and sets num_intentos to 99.
        /// </summary>
        public async Task MarkResultNotHomologatedAsync(long idResult)
        {
            try
            {
                using var conn = new SqlConnection(_connectionString);
                await conn.OpenAsync();

                using var cmd = new SqlCommand(@"UPDATE tra_resultados_middleware
SET fla_homologado  = 0,
    fla_enviado_lis = 0,
    num_intentos    = 99
WHERE id_resultado  = @id", conn);

                cmd.Parameters.AddWithValue("@id", idResult);
                await cmd.ExecuteNonQueryAsync();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex,
                    "Error marcando resultado sin homologación id:{id}", idResult);
            }
        }

        /// <summary>
        /// Returns the PENDING queue rows for one alias, oldest fec_creacion first, so items come
        /// back in the order they were queued.
        /// </summary>
        public async Task<List<OutboundQueueItem>> LoadPendingQueueAsync(
            string analyzerAlias)
        {
            var items = new List<OutboundQueueItem>();
            try
            {
                using var conn = new SqlConnection(_connectionString);
                await conn.OpenAsync();

                using var cmd = new SqlCommand(@"
                    SELECT id_queue, analyzer_type, analyzer_alias,
                           sample_id, test_code, testid_lis, raw_frame,
                           estatus_queue, retry_count
                    FROM dbo.astm_outbound_queue
                    WHERE estatus_queue = 'PENDING'
                      AND analyzer_alias = @alias
                    ORDER BY fec_creacion", conn);

                cmd.Parameters.AddWithValue("@alias", analyzerAlias);

                using var reader = await cmd.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                {
                    // id_queue is read as a 64-bit value, matching the long ids that
                    // SaveQueueItemAsync returns, while testid_lis and retry_count are read as
                    // 32-bit values.
                    items.Add(new OutboundQueueItem
                    {
                        IdQueue = reader.GetInt64(0),
                        AnalyzerType = reader.IsDBNull(1) ? "" : reader.GetString(1),
                        AnalyzerAlias = reader.IsDBNull(2) ? "" : reader.GetString(2),
                        SampleId = reader.IsDBNull(3) ? "" : reader.GetString(3),
                        TestCode = reader.IsDBNull(4) ? "" : reader.GetString(4),
                        LisTestId = reader.IsDBNull(5) ? 0 : reader.GetInt32(5),
                        RawFrame = reader.IsDBNull(6) ? "" : reader.GetString(6),
                        QueueStatus = reader.IsDBNull(7) ? "" : reader.GetString(7),
                        RetryCount = reader.IsDBNull(8) ? 0 : reader.GetInt32(8)
                    });
                }
            }
            catch (Exception ex)
            {
                // On error the list holds whatever rows were read before the failure, possibly
                // none.
                _logger.LogError(ex,
                    "Error cargando queue pendiente Alias:{alias}", analyzerAlias);
            }

            return items;
        }
    }
}
