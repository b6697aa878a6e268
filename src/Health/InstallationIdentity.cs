/*
 * Holds the descriptive data of one installation (center, client, country, LIS name and version,
 * install time), with every string property defaulting to empty.
 */
namespace ZalneVo.Core.Health;

public class InstallationIdentity
{
    public string InstallationId { get; set; } = string.Empty;
    public string CenterName { get; set; } = string.Empty;
    public string ClientName { get; set; } = string.Empty;
    public string Country { get; set; } = string.Empty;
    public string LisName { get; set; } = string.Empty;
    public string LisVersion { get; set; } = string.Empty;
    public DateTime InstalledAt { get; set; }
}
