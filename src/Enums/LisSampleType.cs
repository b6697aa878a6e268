namespace ZalneVo.Core.Enums;

/// <summary>Sample type detected in LIS — donation or patient</summary>
public enum LisSampleType
{
    /// <summary>
    /// NotFound means the barcode matched neither a donation nor a patient in the LIS.
    /// </summary>
    Donation,
    Patient,
    NotFound
}
