/*
 * Unit tests for three ASTM helpers that need no I/O: the frame validator, the outbound frame
 * builder and the sample-suffix resolver. Frames built by SerialAnalyzer.BuildFrame serve as the
 * expected wire form.
 */
using ZalneVo.Core.Models;
using ZalneVo.Core.Protocols.ASTM.Services;
using ZalneVo.Stubs.Analyzer;

namespace ZalneVo.Core.Tests;

public class AstmRulesTests
{
    private readonly AstmFrameValidator _validator = new(new TestLog());

    [Fact]
    public void FrameValidator_GoodFrame_BadChecksum_NoEtx()
    {
        var good = _validator.Validate(SerialAnalyzer.BuildFrame(3, "R|1|^^^TSH|1.5"));
        Assert.True(good.IsValid);
        Assert.Equal("3", good.Sequence);
        Assert.Equal("R|1|^^^TSH|1.5", good.FrameText);

        var frame = SerialAnalyzer.BuildFrame(3, "R|1|^^^TSH|1.5");
        // Editing the text after the checksum was computed leaves a mismatched checksum. The
        // second case has STX, a sequence digit, text and CR, but no ETX.
        Assert.False(_validator.Validate(frame.Replace("1.5", "1.6")).IsValid);
        Assert.False(_validator.Validate("\x023R|1\r").IsValid);
    }

    [Fact]
    public void OutboundFrameBuilder_NumbersOneToSevenThenZero_WithDeviceChecksum()
    {
        var lines = Enumerable.Range(1, 9).Select(i => $"C|{i}").ToList();
        // The blank first line yields no frame, so nine lines give nine frames numbered (i + 1) %
        // 8: 1 to 7, then 0, then 1, read from the character after STX.
        var frames = new AstmOutboundFrameBuilder().BuildFrames(lines.Prepend("  ").ToList());

        Assert.Equal("123456701", string.Concat(frames.Select(f => f[1])));
        Assert.Equal(lines.Select((l, i) => SerialAnalyzer.BuildFrame((i + 1) % 8, l)), frames);
    }

    [Fact]
    public void SuffixResolver_LongestSuffixFirst_IgnoresCase_FallsBack()
    {
        var entries = new List<HomologationEntry>
        {
            new() { ParameterCode = "GLU" },
            new() { ParameterCode = "HB", HasSuffix = true, Suffix = "O" },
            new() { ParameterCode = "TSH", HasSuffix = true, Suffix = "SUERO" },
            new() { ParameterCode = "X", HasSuffix = true, Suffix = "EDTA" }
        };
        var resolver = new SuffixResolver();

        // "O" also ends "12345SUERO", so trying the longest suffix first is what yields SUERO and
        // base id 12345 instead of "12345SUER".
        var longest = resolver.Resolve("12345SUERO", entries);
        Assert.Equal(("12345", "SUERO"), (longest.BaseSampleId, longest.DetectedSuffix));
        var anyCase = resolver.Resolve("777edta", entries);
        Assert.Equal(("777", "EDTA"), (anyCase.BaseSampleId, anyCase.DetectedSuffix));
        var none = resolver.Resolve("12345", entries);
        Assert.False(none.HasSuffix);
        Assert.Equal("12345", none.BaseSampleId);

        Assert.Equal(new[] { "TSH" }, resolver.FilterBySuffix(entries, longest).Select(e => e.ParameterCode));
        Assert.Equal(new[] { "GLU" }, resolver.FilterBySuffix(entries, none).Select(e => e.ParameterCode));
        var withoutTests = new SuffixResolution { BaseSampleId = "1", DetectedSuffix = "URG" };
        // URG matches no entry's suffix, so filtering falls back to the unsuffixed entries, the
        // same as for a sample with no suffix.
        Assert.Equal(new[] { "GLU" }, resolver.FilterBySuffix(entries, withoutTests).Select(e => e.ParameterCode));
    }
}
