using ZalneVo.Core.Models;

namespace ZalneVo.Core.Protocols.HL7.Drivers;

/// <summary>
/// Driver-specific logic for an HL7 analyzer.
/// </summary>
public interface IHl7Driver
{
    /// <summary>
    /// Identifies which analyzer model this driver handles; work orders use patient data from the
    /// LIS.
    /// </summary>
    string AnalyzerType { get; }

    /// <summary>Processes an inbound HL7 message.</summary>
    Task<string> ProcessInboundAsync(Hl7Message message);

    /// <summary>
    /// Driver-specific behavior when sending a work order.
    /// </summary>
    Task SendWorkOrderAsync(string sampleId, List<PendingTest> tests, PatientInfo patient);
}
