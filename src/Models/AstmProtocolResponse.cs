/*
 * Pairs a response kind with the single control character to send back and a description.
 */
using ZalneVo.Core.Enums;

namespace ZalneVo.Core.Models;

public class AstmProtocolResponse
{
    public AstmResponseType ResponseType {
        get; set;
    }

    public char ControlCharacter {
        get; set;
    }

    public string Description { get; set; } = string.Empty;
}
