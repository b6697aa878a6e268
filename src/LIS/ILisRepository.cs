using ZalneVo.Core.Enums;
using ZalneVo.Core.Models;

namespace ZalneVo.Core.LIS;

/// <summary>
/// Reads and writes to the target LIS database.
/// </summary>
public interface ILisRepository
{
    /// <summary>
    /// Detects whether the barcode is a donation or patient.
    /// </summary>
    Task<LisSampleType> FindSampleAsync(string sampleId);

    /// <summary>
    /// Sends a result to LIS.
    /// </summary>
    Task<bool> SendResultAsync(LaboratoryResult result, int lisUserId);

    /// <summary>
    /// Checks if a result already exists in LIS to avoid duplicates.
    /// </summary>
    Task<bool> ResultExistsInLisAsync(LaboratoryResult result, int lisUserId);

    /// <summary>
    /// Gets tests pending for the sample, filtered by the homologated analyzer codes.
    /// </summary>
    Task<List<PendingTest>> GetPendingTestsAsync(
        string sampleId,
        string analyzerAlias,
        List<HomologationEntry> homologations);

    /// <summary>Gets patient info from LIS.</summary>
    Task<PatientInfo?> GetPatientInfoAsync(string sampleId);

    /// <summary>
    /// Gets the textual description of a LIS result using the provided LIS result ID.
    /// </summary>
    Task<string?> GetResultDescriptionAsync(int lisResultId);
}
