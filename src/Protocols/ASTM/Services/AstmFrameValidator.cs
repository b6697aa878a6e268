using ZalneVo.Core.Configuration;
using ZalneVo.Core.Models;
using ZalneVo.Core.Protocols.ASTM.Core;
using Microsoft.Extensions.Logging;

namespace ZalneVo.Core.Protocols.ASTM.Services;

/// <summary>
/// Valida frames ASTM: verifica checksum, extrae número de secuencia y texto del frame.
/// Formato de frame: STX + [seq][texto] + ETX + [chk0][chk1]
/// </summary>
public class AstmFrameValidator
{
    private readonly ILogger<AstmFrameValidator> _logger;

    public AstmFrameValidator(ILoggerFactory loggerFactory)
    {
        _logger = loggerFactory.CreateLogger<AstmFrameValidator>();
    }

    /// <summary>
    /// Valida un frame ASTM crudo.
    /// El frame crudo es: STX + [contenido] + ETX + [checksum 2 chars]
    /// El contenido es: [secuencia 1 char][texto del frame]
    /// </summary>
    public AstmFrame Validate(string rawFrame)
    {
        var frame = new AstmFrame { RawFrame = rawFrame };

        try
        {
            // Buscar posiciones de control
            int posStx = rawFrame.IndexOf(ASTMConstants.STX);
            int posEtx = rawFrame.IndexOf(ASTMConstants.ETX);

            // Without both markers, with ETX before STX, the frame is returned invalid before any
            // substring is taken.
            if (posStx < 0 || posEtx < 0 || posEtx <= posStx)
            {
                frame.IsValid = false;
                return frame;
            }

            // Extraer número de secuencia (1 char después de STX)
            frame.Sequence = rawFrame.Substring(posStx + 1, 1);

            // Texto del frame (entre secuencia y ETX)
            frame.FrameText = rawFrame.Substring(posStx + 2, posEtx - posStx - 2);

            // Extraer checksum (2 chars después de ETX)
            if (rawFrame.Length >= posEtx + 3)
                frame.Checksum = rawFrame.Substring(posEtx + 1, 2);

            // Quitar CR final del frameText si existe
            frame.FrameText = frame.FrameText.TrimEnd('\r');

            // Verificar checksum: secuencia + frameText (sin CR final)
            var textForChecksum = frame.FrameText.TrimEnd('\r');
            var contentForChecksum = frame.Sequence + textForChecksum;
            frame.IsValid = AstmChecksumUtility.Verify(contentForChecksum, frame.Checksum);

            if (!frame.IsValid)
            {
                _logger.LogWarning(
                    "Checksum ASTM inválido. Calculado:{calc} Recibido:{recv}",
                    AstmChecksumUtility.Calculate(contentForChecksum), frame.Checksum);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error validando frame ASTM");
            frame.IsValid = false;
        }

        return frame;
    }
}
