/*
 * Reads and writes a laboratory information system's SQL Server database. It classifies a sample
 * code as a donation or a patient sample, lists the sample's pending tests, fetches patient data
 * and result descriptions, and writes analyzer results into DONATION_TEST or SAMPLE_TEST. Each
 * public method opens its own connection from the stored connection string, and the private
 * helpers run on the connection they are handed. Where both tables are searched, DONATION is tried
 * first, so a code found in both is treated as a donation. Database errors are caught, logged and
 * turned into a neutral return value (NotFound, false, a possibly partial list, an unfilled
 * PatientInfo, or null) instead of being thrown.
 */
using ZalneVo.Core.Enums;
using ZalneVo.Core.Models;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;

namespace ZalneVo.Core.LIS;

public class LisRepository : ILisRepository
{
    private readonly ILogger<LisRepository> _logger;
    /// <summary>
    /// A fresh SqlConnection is opened from this string in each public call; no connection is kept
    /// between calls.
    /// </summary>
    private readonly string _connectionString;

    public LisRepository(ILogger<LisRepository> logger, string connectionString)
    {
        _logger = logger;
        _connectionString = connectionString;
    }

    /// <summary>
    /// Classifies a code by probing DONATION.COD_DONATION, then SAMPLE.COD_SAMPLE, and returns on
    /// the first hit; a code in neither table, or any database error, yields NotFound.
    /// </summary>
    public async Task<LisSampleType> FindSampleAsync(string sampleId)
    {
        try
        {
            using var conn = new SqlConnection(_connectionString);
            await conn.OpenAsync();

            using (var cmd = new SqlCommand("SELECT TOP 1 ID_DONATION FROM DONATION WHERE COD_DONATION = @muestra", conn))
            {
                cmd.Parameters.AddWithValue("@muestra", sampleId);
                var result = await cmd.ExecuteScalarAsync();
                // ExecuteScalar gives null when no row matches and DBNull when the matched column
                // is NULL, and both count as not found.
                if (result != null && result != DBNull.Value)
                    return LisSampleType.Donation;
            }

            using (var cmd = new SqlCommand("SELECT TOP 1 ID_SAMPLE FROM SAMPLE WHERE COD_SAMPLE = @muestra", conn))
            {
                cmd.Parameters.AddWithValue("@muestra", sampleId);
                var result = await cmd.ExecuteScalarAsync();
                if (result != null && result != DBNull.Value)
                    return LisSampleType.Patient;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error buscando muestra en LIS Muestra:{muestra}", sampleId);
        }
        return LisSampleType.NotFound;
    }

    /// <summary>
    /// Writes one result by resolving the code to a donation or sample id and passing it to the
    /// matching update helper on the same open connection. Returns true when the row was written or
    /// already held a result. Returns false when LisTestId is missing, the code is unknown, no open
    /// row matched, or an exception occurred.
    /// </summary>
    public async Task<bool> SendResultAsync(LaboratoryResult result, int lisUserId)
    {
        // Without LisTestId no test row can be targeted, so the result is refused before any
        // connection is opened.
        if (!result.LisTestId.HasValue)
        {
            _logger.LogWarning("Sin LisTestId para enviar al LIS Muestra:{muestra} Test:{test}",
                result.SampleId, result.TestCode);
            return false;
        }

        try
        {
            using var conn = new SqlConnection(_connectionString);
            await conn.OpenAsync();

            // The time of day comes from this machine's local clock and is stored as text in
            // TIM_RESULT, while DAT_RESULT receives the server's CURRENT_TIMESTAMP; for example,
            // 2:05:09 PM is written as "14:05:09".
            var timeNow = DateTime.Now.ToString("HH:mm:ss");
            var donationId = await GetDonationIdAsync(conn, result.SampleId);
            if (donationId.HasValue)
            {
                _logger.LogDebug("Muestra {muestra} encontrada como DONATION id:{id}", result.SampleId, donationId.Value);
                var ok = await UpdateDonationResultAsync(conn, result, donationId.Value, lisUserId, timeNow);
                _logger.LogInformation("UpdateDonation Muestra:{muestra} Test:{test} → {result}",
                    result.SampleId, result.LisTestId, ok ? "OK" : "Sin filas / ya existe");
                return ok;
            }

            // This lookup runs only when no DONATION row carries the code.
            var sampleId = await GetSampleIdAsync(conn, result.SampleId);
            if (sampleId.HasValue)
            {
                _logger.LogDebug("Muestra {muestra} encontrada como SAMPLE id:{id}", result.SampleId, sampleId.Value);
                var ok = await UpdateSampleResultAsync(conn, result, sampleId.Value, lisUserId, timeNow);
                _logger.LogInformation("UpdateSample Muestra:{muestra} Test:{test} → {result}",
                    result.SampleId, result.LisTestId, ok ? "OK" : "Sin filas / ya existe");
                return ok;
            }

            _logger.LogWarning("Muestra no encontrada en LIS (ni DONATION ni SAMPLE) Muestra:{muestra}", result.SampleId);
            return false;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error enviando resultado al LIS Muestra:{muestra} Test:{test}",
                result.SampleId, result.TestCode);
            return false;
        }
    }

    /// <summary>
    /// Verifica si el resultado ya existe en el LIS (idempotencia ante duplicados del analizador).
    /// </summary>
    public async Task<bool> ResultExistsInLisAsync(LaboratoryResult result, int lisUserId)
    {
        // With no LisTestId there is no test to look for, so the result is reported as not
        // existing.
        if (!result.LisTestId.HasValue) return false;
        try
        {
            using var conn = new SqlConnection(_connectionString);
            await conn.OpenAsync();

            // Both queries match the code on NUM_DONATION and NUM_SAMPLE, whereas the id lookups
            // use COD_DONATION and COD_SAMPLE. They count only test rows whose DES_RESULT is
            // non-empty, and a DONATION hit returns before SAMPLE is queried.
            using (var cmd1 = new SqlCommand("""
                SELECT COUNT(1)
                FROM DONATION_TEST dt
                INNER JOIN DONATION d ON d.ID_DONATION = dt.ID_DONATION
                WHERE d.NUM_DONATION  = @muestra
                  AND dt.ID_TEST      = @idTest
                  AND dt.DES_RESULT  IS NOT NULL
                  AND dt.DES_RESULT  <> ''
                """, conn))
            {
                cmd1.Parameters.AddWithValue("@muestra", result.SampleId);
                cmd1.Parameters.AddWithValue("@idTest", result.LisTestId.Value);
                // COUNT(1) returns a boxed int, so the cast holds; the ?? 0 covers a null scalar.
                var count = (int)(await cmd1.ExecuteScalarAsync() ?? 0);
                if (count > 0) return true;
            }

            using (var cmd2 = new SqlCommand("""
                SELECT COUNT(1)
                FROM SAMPLE_TEST st
                INNER JOIN SAMPLE s ON s.ID_SAMPLE = st.ID_SAMPLE
                WHERE s.NUM_SAMPLE   = @muestra
                  AND st.ID_TEST     = @idTest
                  AND st.DES_RESULT IS NOT NULL
                  AND st.DES_RESULT <> ''
                """, conn))
            {
                cmd2.Parameters.AddWithValue("@muestra", result.SampleId);
                cmd2.Parameters.AddWithValue("@idTest", result.LisTestId.Value);
                var count = (int)(await cmd2.ExecuteScalarAsync() ?? 0);
                return count > 0;
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "No se pudo verificar si resultado existe en LIS Muestra:{muestra}", result.SampleId);
            // Errors are logged as warnings and reported as false, the same answer as "no result
            // yet".
            return false;
        }
    }

    /// <summary>
    /// Fills the DONATION_TEST row for this donation and test only while it has neither ID_RESULT
    /// nor DES_RESULT, so a repeated delivery updates nothing. After a zero-row update it checks
    /// whether the test already has a result and reports that case as success.
    /// </summary>
    private async Task<bool> UpdateDonationResultAsync(SqlConnection conn, LaboratoryResult result, int idDonation, int lisUserId, string timeNow)
    {
        int rows;
        // Quantitative results store only the value text, while qualitative results also store
        // ID_RESULT and the description looked up from RESULT.
        if (result.IsQuantitative)
        {
            // Prueba cuantitativa: el valor es numérico directo, escribir en DES_RESULT
            using var cmd = new SqlCommand("""
                    UPDATE DONATION_TEST SET
                        ID_USR     = @usr,
                        DES_RESULT = @desResult,
                        DAT_RESULT = CURRENT_TIMESTAMP,
                        TIM_RESULT = @time
                    WHERE ID_DONATION = @idDonation
                      AND ID_RESULT   IS NULL
                      AND DES_RESULT  IS NULL
                      AND ID_TEST     = @idTest
                """, conn);
            cmd.Parameters.AddWithValue("@usr", lisUserId);
            // NumericValue is formatted with the current culture, so 12.5 becomes "12,5" under a
            // culture that uses a decimal comma; when NumericValue is null the raw ResultValue
            // text is written.
            cmd.Parameters.AddWithValue("@desResult", result.NumericValue?.ToString() ?? result.ResultValue);
            cmd.Parameters.AddWithValue("@time", timeNow);
            cmd.Parameters.AddWithValue("@idDonation", idDonation);
            cmd.Parameters.AddWithValue("@idTest", result.LisTestId!.Value);
            rows = await cmd.ExecuteNonQueryAsync();
        }
        else
        {
            // Prueba cualitativa: guardar ID_RESULT y escribir la descripción del resultado
            var desResult = await GetResultDescriptionAsync(conn, result.LisResultId ?? 0);
            // The description above was looked up with LisResultId, or with 0 when it is missing;
            // the private lookup returns an empty string for an id with no RESULT row.
            using var cmd = new SqlCommand("""
                    UPDATE DONATION_TEST SET
                        ID_RESULT  = @idResult,
                        ID_USR     = @usr,
                        DES_RESULT = @desResult,
                        DAT_RESULT = CURRENT_TIMESTAMP,
                        TIM_RESULT = @time
                    WHERE ID_DONATION = @idDonation
                      AND ID_RESULT   IS NULL
                      AND DES_RESULT  IS NULL
                      AND ID_TEST     = @idTest
                """, conn);
            // ID_RESULT, and DES_RESULT when the id has no description, are written as SQL NULL
            // when there is no result id, so the row stays open to a later UPDATE.
            cmd.Parameters.AddWithValue("@idResult", result.LisResultId.HasValue ? result.LisResultId.Value : DBNull.Value);
            cmd.Parameters.AddWithValue("@usr", lisUserId);
            cmd.Parameters.AddWithValue("@desResult", string.IsNullOrEmpty(desResult) ? DBNull.Value : desResult);
            cmd.Parameters.AddWithValue("@time", timeNow);
            cmd.Parameters.AddWithValue("@idDonation", idDonation);
            cmd.Parameters.AddWithValue("@idTest", result.LisTestId!.Value);
            rows = await cmd.ExecuteNonQueryAsync();
        }

        // Zero rows means the row was already filled, the donation has no row for this test, or
        // the ids did not match; the query below separates the first case from the others.
        if (rows > 0) return true;

        // 0 filas: puede ser resultado duplicado — verificar si ya existe
        using var checkCmd = new SqlCommand("""
                SELECT COUNT(1) FROM DONATION_TEST dt
                INNER JOIN DONATION d ON d.ID_DONATION = dt.ID_DONATION
                WHERE d.NUM_DONATION = @muestra
                  AND dt.ID_TEST     = @idTest
                  AND dt.DES_RESULT IS NOT NULL
                  AND dt.DES_RESULT  <> ''
                """, conn);
        // This check finds the donation through NUM_DONATION from the sample code, not through the
        // idDonation used by the UPDATE.
        checkCmd.Parameters.AddWithValue("@muestra", result.SampleId);
        checkCmd.Parameters.AddWithValue("@idTest", result.LisTestId!.Value);
        var alreadyExists = (int)(await checkCmd.ExecuteScalarAsync() ?? 0) > 0;
        if (alreadyExists)
        {
            _logger.LogInformation("Resultado ya existe en LIS (DONATION) Muestra:{m} Test:{t} — marcando como enviado",
                result.SampleId, result.LisTestId);
            return true; // Contar como enviado para no loopear en el queue
        }

        // Reached when no open row matched and the test holds no non-empty result, for example
        // when the donation has no row for this ID_TEST.
        _logger.LogWarning("UPDATE sin filas afectadas (DONATION) Muestra:{m} Test:{t}", result.SampleId, result.LisTestId);
        return false;
    }
    /// <summary>
    /// Follows the same flow as the donation helper against SAMPLE_TEST and SAMPLE, with
    /// differences in the qualitative branch.
    /// </summary>
    private async Task<bool> UpdateSampleResultAsync(SqlConnection conn, LaboratoryResult result, int idSample, int lisUserId, string timeNow)
    {
        int rows;
        if (result.IsQuantitative)
        {
            // Prueba cuantitativa: el valor es numérico directo, escribir en DES_RESULT
            using var cmd = new SqlCommand("""
                    UPDATE SAMPLE_TEST SET
                        ID_USR     = @usr,
                        DES_RESULT = @desResult,
                        DAT_RESULT = CURRENT_TIMESTAMP,
                        TIM_RESULT = @time
                    WHERE ID_SAMPLE  = @idSample
                      AND ID_RESULT  IS NULL
                      AND DES_RESULT IS NULL
                      AND ID_TEST    = @idTest
                """, conn);
            cmd.Parameters.AddWithValue("@usr", lisUserId);
            cmd.Parameters.AddWithValue("@desResult", result.NumericValue?.ToString() ?? result.ResultValue);
            cmd.Parameters.AddWithValue("@time", timeNow);
            cmd.Parameters.AddWithValue("@idSample", idSample);
            cmd.Parameters.AddWithValue("@idTest", result.LisTestId!.Value);
            rows = await cmd.ExecuteNonQueryAsync();
        }
        else
        {
            // Prueba cualitativa: guardar ID_RESULT y escribir la descripción del resultado
            var desResult = await GetResultDescriptionAsync(conn, result.LisResultId ?? 0);
            // This qualitative filter requires only ID_RESULT IS NULL, so a row whose DES_RESULT
            // is already set can still be updated. desResult is passed as returned, so an id with
            // no RESULT row writes an empty string here rather than NULL.
            using var cmd = new SqlCommand("""
                    UPDATE SAMPLE_TEST SET
                        ID_RESULT  = @idResult,
                        ID_USR     = @usr,
                        DES_RESULT = @desResult,
                        DAT_RESULT = CURRENT_TIMESTAMP,
                        TIM_RESULT = @time
                    WHERE ID_SAMPLE = @idSample
                      AND ID_RESULT IS NULL
                      AND ID_TEST   = @idTest
                """, conn);
            cmd.Parameters.AddWithValue("@idResult", result.LisResultId.HasValue ? result.LisResultId.Value : DBNull.Value);
            cmd.Parameters.AddWithValue("@usr", lisUserId);
            cmd.Parameters.AddWithValue("@desResult", desResult);
            cmd.Parameters.AddWithValue("@time", timeNow);
            cmd.Parameters.AddWithValue("@idSample", idSample);
            cmd.Parameters.AddWithValue("@idTest", result.LisTestId!.Value);
            rows = await cmd.ExecuteNonQueryAsync();
        }

        if (rows > 0) return true;

        // 0 filas: puede ser resultado duplicado — verificar si ya existe
        using var checkCmd = new SqlCommand("""
                SELECT COUNT(1) FROM SAMPLE_TEST st
                INNER JOIN SAMPLE s ON s.ID_SAMPLE = st.ID_SAMPLE
                WHERE s.NUM_SAMPLE  = @muestra
                  AND st.ID_TEST    = @idTest
                  AND st.DES_RESULT IS NOT NULL
                  AND st.DES_RESULT <> ''
                """, conn);
        checkCmd.Parameters.AddWithValue("@muestra", result.SampleId);
        checkCmd.Parameters.AddWithValue("@idTest", result.LisTestId!.Value);
        // A row holding an empty DES_RESULT from an earlier qualitative write does not count as
        // existing, because the check requires non-empty text.
        var alreadyExists = (int)(await checkCmd.ExecuteScalarAsync() ?? 0) > 0;
        if (alreadyExists)
        {
            _logger.LogInformation("Resultado ya existe en LIS (SAMPLE) Muestra:{m} Test:{t} — marcando como enviado", 
                result.SampleId, result.LisTestId);
            return true;
        }

        _logger.LogWarning("UPDATE sin filas afectadas (SAMPLE) Muestra:{m} Test:{t}", result.SampleId, result.LisTestId);
        return false;
    }

    /// <summary>
    /// Lists tests still awaiting a result for a sample, limited to LIS test ids in the
    /// homologation list and to samples dated today or later by the local clock. Each ID_TEST that
    /// is read is mapped back to the first homologation with that LisHomologationId, which supplies
    /// the test code and name.
    /// </summary>
    public async Task<List<PendingTest>> GetPendingTestsAsync(
        string sampleId,
        string? analyzerAlias,
        List<HomologationEntry> homologations)
    {
        var pendingTests = new List<PendingTest>();
        // An empty homologation list returns at once, which also keeps the IN clause below from
        // being empty.
        if (!homologations.Any()) return pendingTests;

        // The homologation ids are joined into a comma list for the IN clause; for example, ids 12
        // and 40 give "12,40".
        var idsIn = string.Join(",", homologations.Select(h => h.LisHomologationId));
        // This date cutoff is spliced into the SQL as 'yyyy-MM-dd 00:00:00', so a sample dated
        // yesterday evening is excluded.
        var today = DateTime.Today.ToString("yyyy-MM-dd");

        try
        {
            using var conn = new SqlConnection(_connectionString);
            await conn.OpenAsync();

            var donationId = await GetDonationIdAsync(conn, sampleId);
            if (donationId.HasValue)
            {
                // A test is pending while ID_RESULT IS NULL; DISTINCT collapses repeated rows for
                // the same test.
                var sql = $"""
                    SELECT DISTINCT dt.ID_TEST
                    FROM DONATION_TEST dt
                    JOIN DONATION d ON d.ID_DONATION = dt.ID_DONATION
                    WHERE dt.ID_RESULT IS NULL
                      AND d.DAT_DONATION >= '{today} 00:00:00'
                      AND dt.ID_TEST IN ({idsIn})
                      AND d.COD_DONATION = @muestra
                    """;
                using var cmd = new SqlCommand(sql, conn);
                cmd.Parameters.AddWithValue("@muestra", sampleId);
                using var reader = await cmd.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                {
                    var lisTestId = reader.GetInt32(0);
                    var hom = homologations.FirstOrDefault(h => h.LisHomologationId == lisTestId);
                    // Ids with no matching homologation are skipped.
                    if (hom != null)
                        pendingTests.Add(new PendingTest
                        {
                            LisTestId = lisTestId,
                            TestCode = hom.ParameterCode,
                            TestName = hom.LisParameterName,
                            SampleType = LisSampleType.Donation
                        });
                }
                // A donation hit returns here, so the SAMPLE query runs only for codes absent from
                // DONATION.
                return pendingTests;
            }

            var sampleIdNum = await GetSampleIdAsync(conn, sampleId);
            if (sampleIdNum.HasValue)
            {
                var sql = $"""
                    SELECT DISTINCT st.ID_TEST
                    FROM SAMPLE_TEST st
                    JOIN SAMPLE s ON s.ID_SAMPLE = st.ID_SAMPLE
                    WHERE st.ID_RESULT IS NULL
                      AND s.DAT_SAMPLE >= '{today} 00:00:00'
                      AND st.ID_TEST IN ({idsIn})
                      AND s.COD_SAMPLE = @muestra
                    """;
                using var cmd = new SqlCommand(sql, conn);
                cmd.Parameters.AddWithValue("@muestra", sampleId);
                using var reader = await cmd.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                {
                    var lisTestId = reader.GetInt32(0);
                    var hom = homologations.FirstOrDefault(h => h.LisHomologationId == lisTestId);
                    if (hom != null)
                        pendingTests.Add(new PendingTest
                        {
                            LisTestId = lisTestId,
                            TestCode = hom.ParameterCode,
                            TestName = hom.LisParameterName,
                            SampleType = LisSampleType.Patient
                        });
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error obteniendo pruebas pendientes LIS Muestra:{muestra}", sampleId);
        }
        // After an exception, the list may still hold tests read before the failure.
        return pendingTests;
    }

    /// <summary>
    /// Reads the name, surname and civil id for a donation code from PERSON through DONATION. Only
    /// DONATION is joined, so codes found only in SAMPLE, unknown codes and errors all return the
    /// new, unfilled PatientInfo.
    /// </summary>
    public async Task<PatientInfo> GetPatientInfoAsync(string sampleId)
    {
        var patient = new PatientInfo();
        try
        {
            using var conn = new SqlConnection(_connectionString);
            await conn.OpenAsync();

            // ISNULL maps NULL columns to '' so GetString never meets DBNull. The WHERE on
            // d.COD_DONATION drops PERSON rows that have no donation, and only the first row
            // returned is read.
            using var cmd = new SqlCommand("""
                    SELECT ISNULL(p.DES_NAME,'')    AS nombre,
                           ISNULL(p.DES_SURNAME,'') AS apellido,
                           ISNULL(p.COD_CIVILID,'') AS documento
                    FROM PERSON p
                    LEFT JOIN DONATION d ON d.ID_PERSON = p.ID_PERSON
                    WHERE d.COD_DONATION = @muestra
                    """, conn);
            cmd.Parameters.AddWithValue("@muestra", sampleId);
            using var reader = await cmd.ExecuteReaderAsync();
            if (await reader.ReadAsync())
            {
                patient.FirstName = reader.GetString(0);
                patient.LastName = reader.GetString(1);
                patient.DocumentId = reader.GetString(2);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error obteniendo datos paciente Muestra:{muestra}", sampleId);
        }
        return patient;
    }

    /// <summary>
    /// Opens its own connection and delegates to the private overload. Null signals a database
    /// error, while an empty string means the id has no RESULT row or a NULL description.
    /// </summary>
    public async Task<string?> GetResultDescriptionAsync(int lisResultId)
    {
        try
        {
            using var conn = new SqlConnection(_connectionString);
            await conn.OpenAsync();
            return await GetResultDescriptionAsync(conn, lisResultId);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error obteniendo descripción resultado Id:{id}", lisResultId);
            return null;
        }
    }

    /// <summary>
    /// Returns the first ID_DONATION for the code, or null if there is none. TOP 1 has no ORDER BY,
    /// so when a code is duplicated the server chooses which id comes back. Convert.ToInt32 accepts
    /// any numeric column type.
    /// </summary>
    private static async Task<int?> GetDonationIdAsync(SqlConnection conn, string sampleId)
    {
        using var cmd = new SqlCommand("SELECT TOP 1 ID_DONATION FROM DONATION WHERE COD_DONATION = @muestra", conn);
        cmd.Parameters.AddWithValue("@muestra", sampleId);
        var result = await cmd.ExecuteScalarAsync();
        return result == null || result == DBNull.Value ? null : Convert.ToInt32(result);
    }

    /// <summary>
    /// Same lookup as GetDonationIdAsync, run against SAMPLE.COD_SAMPLE.
    /// </summary>
    private static async Task<int?> GetSampleIdAsync(SqlConnection conn, string sampleId)
    {
        using var cmd = new SqlCommand("SELECT TOP 1 ID_SAMPLE FROM SAMPLE WHERE COD_SAMPLE = @muestra", conn);
        cmd.Parameters.AddWithValue("@muestra", sampleId);
        var result = await cmd.ExecuteScalarAsync();
        return result == null || result == DBNull.Value ? null : Convert.ToInt32(result);
    }

    /// <summary>
    /// Runs on the caller's open connection and does not catch errors. No row, or a NULL
    /// DES_RESULT, yields an empty string rather than null.
    /// </summary>
    private static async Task<string?> GetResultDescriptionAsync(SqlConnection conn, int lisResultId)
    {
        using var cmd = new SqlCommand("SELECT DES_RESULT FROM RESULT WHERE ID_RESULT = @id", conn);
        cmd.Parameters.AddWithValue("@id", lisResultId);
        var result = await cmd.ExecuteScalarAsync();
        return result != null && result != DBNull.Value ? result.ToString() : string.Empty;
    }
}
