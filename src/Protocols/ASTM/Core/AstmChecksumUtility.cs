using ZalneVo.Core.Configuration;

namespace ZalneVo.Core.Protocols.ASTM.Core;

/// <summary>
/// Utilidades para calcular y verificar checksum ASTM E1381/E1394.
///
/// Algoritmo:
///   checksum = (sum_bytes(frameContent) + 3 + 13) mod 256
///   resultado como 2 hex mayúsculas
/// </summary>
public static class AstmChecksumUtility
{
    /// <summary>
    /// Calcula el checksum ASTM para el contenido del frame.
    /// </summary>
    /// <param name="frameContent">Contenido del frame.</param>
    /// <returns>Checksum como 2 caracteres hexadecimales mayúsculas</returns>
    public static string Calculate(string frameContent)
    {
        // Sums UTF-16 char codes, not encoded bytes. Content "A" gives 65 + 16 = 81, returned as
        // "51".
        int sum = 0;
        foreach (char c in frameContent) sum += c;
        sum += ASTMConstants.ETX;
        sum += ASTMConstants.CR;
        sum %= 256;
        return sum.ToString("X2");
    }

    /// <summary>
    /// The hex case of the received checksum does not matter.
    /// </summary>
    public static bool Verify(string frameContent, string receivedChecksum)
        => string.Equals(
            Calculate(frameContent),
            receivedChecksum,
            StringComparison.OrdinalIgnoreCase);
}
