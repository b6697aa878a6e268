/*
 * Reports the outcome of checking one frame: validity, retransmission and sequence-error flags,
 * plus a text description.
 */
namespace ZalneVo.Core.Models;

public class AstmFrameProcessingResult
{
    public bool IsValid {
        get; set;
    }


    public bool IsRetransmission {
        get; set;
    }

    public bool InvalidSequence {
        get; set;
    }

    public string Description { get; set; } = string.Empty;
}
