/*
 * Holds a license's validity and dates, and derives the days remaining and a Spanish status text
 * from them.
 */
namespace ZalneVo.Core.Health;

public class LicenseStatus
{
    public bool IsValid { get; set; }
    public string LicenseKey { get; set; } = string.Empty;
    public DateTime ExpiresAt { get; set; }
    public DateTime RenewedAt { get; set; }
    /// <summary>
    /// Whole days from today to the expiry date by local calendar date, never below 0, and 0
    /// whenever the license is invalid.
    /// </summary>
    public int DaysRemaining => IsValid ? Math.Max(0, (ExpiresAt.Date - DateTime.Today).Days) : 0;
    public string StatusDescription
    {
        get
        {
            if (!IsValid) return "Licencia vencida o inválida";
            if (DaysRemaining > 30) return "Vigente";
            return $"Vigente - vence en {DaysRemaining} días";
        }
    }
}
