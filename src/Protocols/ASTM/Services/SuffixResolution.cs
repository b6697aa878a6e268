namespace ZalneVo.Core.Protocols.ASTM.Services;

/// <summary>
/// Muestra base y sufijo detectado por SuffixResolver.
/// </summary>
public class SuffixResolution
{
    public string BaseSampleId { get; set; } = string.Empty;
    public string DetectedSuffix { get; set; } = string.Empty;
    public bool HasSuffix => !string.IsNullOrEmpty(DetectedSuffix);
}
