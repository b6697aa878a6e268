/*
 * Holds the single-character ASTM E1381 link controls for framing (STX, ETX), session start and
 * end (ENQ, EOT) and replies (ACK, NAK).
 */
namespace ZalneVo.Core.Configuration;

/// <summary>
/// Caracteres de control ASTM E1381.
/// </summary>
public static class ASTMConstants
{
    public const char STX = '\x02';
    public const char ETX = '\x03';
    public const char EOT = '\x04';
    public const char ENQ = '\x05';
    public const char ACK = '\x06';
    public const char NAK = '\x15';
    public const char CR = '\r';
    public const char LF = '\n';
}
