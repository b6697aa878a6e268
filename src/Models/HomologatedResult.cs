/*
 * Holds the outcome of mapping an analyzer test code and result to LIS ids. Both ids are nullable
 * and start as null. VitrosDriver copies these values into LaboratoryResult.
 */
namespace ZalneVo.Core.Models;

public class HomologatedResult
{
    public string  AnalyzerTestCode  { get; set; } = string.Empty;
    public string  AnalyzerResult    { get; set; } = string.Empty;
    public int?    TestId            { get; set; }
    public int?    ResultId          { get; set; }
    public bool    IsTestHomologated { get; set; }
    public bool    IsResultHomologated { get; set; }
    public bool    IsQuantitative    { get; set; }
}
