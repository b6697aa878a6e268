/*
 * Names four ASTM link control signals: ACK, NAK, EOT and ENQ.
 */
namespace ZalneVo.Core.Enums;

public enum AstmResponseType
{
    Ack,
    Nak,
    Eot,
    Enq
}
