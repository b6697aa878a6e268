/*
 * Checks per-analyzer license files stored as JSON in a licenses folder beside the application.
 * Each file holds alias, type, expiry and renewal dates, and a lowercase hex HMAC-SHA256 that ties
 * installation id, alias, type and expiry date together. GetStatus recomputes that hash, and only
 * a match makes a license valid. After expiry a grace period of GraceDays follows before the
 * license counts as fully expired. CheckInterface turns the status into a LicenseCheckResult and
 * logs each case, while ImportLicense and CreateDevelopmentLicense write files under the name that
 * GetLicensePath derives from alias and type.
 */
using Microsoft.Extensions.Logging;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ZalneVo.Core.Health;

public class InterfaceLicenseStatus
{
    public bool IsValid { get; set; }
    public bool IsExpired { get; set; }
    public bool IsInGrace { get; set; }
    public int GraceDaysRemaining { get; set; }
    public DateTime ExpiresAt { get; set; }
    public DateTime RenewedAt { get; set; }
    public string AnalyzerAlias { get; set; } = string.Empty;
    public string AnalyzerType { get; set; } = string.Empty;
    /// <summary>
    /// For example, ExpiresAt ten days after today gives 10. An expired license, including one in
    /// grace, gives 0.
    /// </summary>
    public int DaysRemaining => IsValid && !IsExpired
        ? Math.Max(0, (ExpiresAt - DateTime.Today).Days)
        : 0;

    /// <summary>
    /// Grace is tested before expiry because a license in grace also has IsExpired set.
    /// </summary>
    public string StatusDescription => !IsValid ? "Licencia inválida o no encontrada"
        : IsInGrace ? $"Vencida — período de gracia: {GraceDaysRemaining} días restantes"
        : IsExpired ? "Licencia vencida — gracia agotada"
        : DaysRemaining <= 30 ? $"Vigente — vence en {DaysRemaining} días"
        : "Vigente";
}

public class LicenseService : ILicenseService
{
    private readonly ILogger<LicenseService> _logger;
    private readonly string _licensesFolder;
    private const int GraceDays = 5;
    private const string SecretKey = "YOUR_LICENSE_SECRET_KEY";

    public LicenseService(ILogger<LicenseService> logger)
    {
        _logger = logger;
        _licensesFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "licenses");
        if (!Directory.Exists(_licensesFolder)) Directory.CreateDirectory(_licensesFolder);
    }

    public LicenseCheckResult CheckInterface(string installationId, string analyzerAlias, string analyzerType)
    {
        var status = GetStatus(installationId, analyzerAlias, analyzerType);

        // The checks run in the same order as StatusDescription: invalid, then grace, then
        // expired. Grace must come first since it also sets IsExpired.
        if (!status.IsValid)
        {
            _logger.LogError("Licencia inválida o no encontrada para Alias:{alias} Tipo:{tipo}",
                analyzerAlias, analyzerType);
            return LicenseCheckResult.Invalid;
        }

        if (status.IsInGrace)
        {
            _logger.LogWarning("Licencia vencida en período de gracia Alias:{alias} Tipo:{tipo} — {days} días restantes",
                analyzerAlias, analyzerType, status.GraceDaysRemaining);
            return LicenseCheckResult.ExpiredInGrace;
        }

        if (status.IsExpired)
        {
            _logger.LogError("Período de gracia agotado Alias:{alias} Tipo:{tipo} — interfaz bloqueada",
                analyzerAlias, analyzerType);
            return LicenseCheckResult.ExpiredGraceOver;
        }

        // Fewer than 31 days left only adds a warning; the result is still Valid.
        if (status.DaysRemaining <= 30)
            _logger.LogWarning("Licencia próxima a vencer Alias:{alias} Tipo:{tipo} — {days} días",
                analyzerAlias, analyzerType, status.DaysRemaining);

        return LicenseCheckResult.Valid;
    }

    /// <summary>
    /// A missing file, null JSON, unreadable content or a wrong hash all return IsValid false. Read
    /// and parse exceptions are logged and do not propagate.
    /// </summary>
    public InterfaceLicenseStatus GetStatus(string installationId, string analyzerAlias, string analyzerType)
    {
        var status = new InterfaceLicenseStatus { AnalyzerAlias = analyzerAlias, AnalyzerType = analyzerType };
        var licensePath = GetLicensePath(analyzerAlias, analyzerType);

        if (!File.Exists(licensePath)) return status;

        try
        {
            var json = File.ReadAllText(licensePath);
            var file = JsonSerializer.Deserialize<LicenseFile>(json);
            if (file == null) return status;

            // Verify hash
            var expectedHash = ComputeHash(installationId, analyzerAlias, analyzerType, file.ExpiresAt.ToString("yyyyMMdd"));
            if (!string.Equals(expectedHash, file.LicenseHash, StringComparison.OrdinalIgnoreCase))
            {
                _logger.LogWarning("Hash de licencia inválido Alias:{alias}", analyzerAlias);
                return status;
            }

            status.IsValid = true;
            status.ExpiresAt = file.ExpiresAt;
            status.RenewedAt = file.RenewedAt;

            // Worked example with GraceDays 5 and expiry on the 1st. On the 1st daysOver is 0 and
            // the license is valid. On the 3rd it is 2, in grace with 3 days left. On the 6th it
            // is 5, in grace with 0 left. On the 7th it is 6, and the license counts as expired.
            var daysOver = (DateTime.Today - file.ExpiresAt.Date).Days;
            if (daysOver > GraceDays)
            {
                status.IsExpired = true;
                status.IsInGrace = false;
            }
            else if (daysOver > 0)
            {
                status.IsExpired = true;
                status.IsInGrace = true;
                status.GraceDaysRemaining = GraceDays - daysOver;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error leyendo licencia Alias:{alias}", analyzerAlias);
        }

        return status;
    }

    /// <summary>
    /// Each readable .lic file is re-checked through GetStatus using the alias and type inside it.
    /// Files that fail to read or parse are skipped without logging.
    /// </summary>
    public List<InterfaceLicenseStatus> GetAllStatuses(string installationId)
    {
        var statuses = new List<InterfaceLicenseStatus>();
        if (!Directory.Exists(_licensesFolder)) return statuses;

        foreach (var file in Directory.GetFiles(_licensesFolder, "*.lic"))
        {
            try
            {
                var json = File.ReadAllText(file);
                var f = JsonSerializer.Deserialize<LicenseFile>(json);
                if (f == null) continue;
                var status = GetStatus(installationId, f.AnalyzerAlias, f.AnalyzerType);
                statuses.Add(status);
            }
            catch { }
        }

        return statuses;
    }

    public (bool Success, string Message) ImportLicense(string licenseFileContent)
    {
        try
        {
            // No hash check happens here. The content is written as-is over any existing file, and
            // validity is decided later by GetStatus against the installation id.
            var file = JsonSerializer.Deserialize<LicenseFile>(licenseFileContent);
            if (file == null) return (false, "Archivo de licencia inválido");
            if (string.IsNullOrWhiteSpace(file.AnalyzerAlias) || string.IsNullOrWhiteSpace(file.AnalyzerType))
                return (false, "Licencia sin alias o tipo de analizador");

            var licensePath = GetLicensePath(file.AnalyzerAlias, file.AnalyzerType);
            File.WriteAllText(licensePath, licenseFileContent);

            _logger.LogInformation("Licencia importada Alias:{alias} Tipo:{tipo} Vence:{date}",
                file.AnalyzerAlias, file.AnalyzerType, file.ExpiresAt.ToString("yyyy-MM-dd"));

            return (true, $"Licencia importada correctamente para {file.AnalyzerAlias} ({file.AnalyzerType}). Vence: {file.ExpiresAt:yyyy-MM-dd}");
        }
        catch (Exception ex)
        {
            return (false, "Error importando licencia: " + ex.Message);
        }
    }

    public void CreateDevelopmentLicense(string installationId, string analyzerAlias, string analyzerType, int daysValid = 365)
    {
        // Signs the new expiry date with the given installation id, so GetStatus accepts the file
        // only for that same id.
        var licFile = new LicenseFile
        {
            AnalyzerAlias = analyzerAlias,
            AnalyzerType = analyzerType,
            ExpiresAt = DateTime.Today.AddDays(daysValid),
            RenewedAt = DateTime.Today,
            LicenseHash = ComputeHash(installationId, analyzerAlias, analyzerType, DateTime.Today.AddDays(daysValid).ToString("yyyyMMdd"))
        };
        var licensePath = GetLicensePath(analyzerAlias, analyzerType);
        var json = JsonSerializer.Serialize(licFile, new JsonSerializerOptions { WriteIndented = true });
        File.WriteAllText(licensePath, json);
        _logger.LogInformation("Licencia de desarrollo creada Alias:{alias} Tipo:{tipo} Vence:{date}",
            analyzerAlias, analyzerType, licFile.ExpiresAt.ToString("yyyy-MM-dd"));
    }

    private string GetLicensePath(string alias, string type)
    {
        // Spaces and slashes become underscores. For example, alias "Hema 1" and type "XN/1000"
        // map to Hema_1_XN_1000.lic.
        var safe = (alias + "_" + type).Replace(" ", "_").Replace("/", "_").Replace("\\", "_");
        return Path.Combine(_licensesFolder, safe + ".lic");
    }

    private static string ComputeHash(string installationId, string alias, string type, string expiresDateStr)
    {
        // The parts are joined with "|" before hashing. The result is 32 bytes written as 64
        // lowercase hex characters.
        var raw = $"{installationId}|{alias}|{type}|{expiresDateStr}|{SecretKey}";
        using var sha = new HMACSHA256(Encoding.UTF8.GetBytes(SecretKey));
        var bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(raw));
        return BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();
    }

    /// <summary>
    /// With default serializer options, JSON keys must match these property names case-sensitively,
    /// or the values stay at their defaults.
    /// </summary>
    private class LicenseFile
    {
        public string AnalyzerAlias { get; set; } = string.Empty;
        public string AnalyzerType { get; set; } = string.Empty;
        public DateTime ExpiresAt { get; set; }
        public DateTime RenewedAt { get; set; }
        public string LicenseHash { get; set; } = string.Empty;
    }
}
