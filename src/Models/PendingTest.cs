/*
 * Describes one test to program on an analyzer. When VitrosDriver builds one from a homologation,
 * SampleType stays at its enum default.
 */
using ZalneVo.Core.Enums;

namespace ZalneVo.Core.Models;

public class PendingTest
{
    public int          LisTestId  {
        get; set;
    }

    public string       TestCode   { get; set; } = string.Empty;
    public LisSampleType SampleType {
        get; set;
    }

    public string       TestName   { get; set; } = string.Empty;
}
