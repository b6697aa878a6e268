using ZalneVo.Core.Models;

namespace ZalneVo.Core.Protocols.ASTM.Drivers;

/// <summary>
/// Driver-specific logic for an ASTM analyzer: handles inbound messages and response strategy.
/// </summary>
public interface IAstmDriver
{
    /// <summary>
    /// Identifies which analyzer model this driver handles.
    /// </summary>
    string AnalyzerType { get; }

    /// <summary>
    /// Processes a complete inbound ASTM message.
    /// Returns the frames to send in response.
    /// </summary>
    Task<List<string>> ProcessMessageAsync(AstmMessage message);
}
