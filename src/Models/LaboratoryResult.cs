/*
 * Holds one test result ready to be stored and sent to the LIS. VitrosDriver sets ResultValue to
 * the comment text when there is one, and to the raw value otherwise. NumericValue is the
 * invariant-culture parse of the raw value, or null. The LIS ids and flags come from
 * HomologatedResult, and RawLine keeps the whole received message rather than the single record.
 */
namespace ZalneVo.Core.Models;

public class LaboratoryResult
{
    public string AnalyzerType        { get; set; } = string.Empty;
    public string AnalyzerAlias       { get; set; } = string.Empty;
    public string SampleId            { get; set; } = string.Empty;
    public string PatientId           { get; set; } = string.Empty;
    public string PatientName         { get; set; } = string.Empty;
    public string TestCode            { get; set; } = string.Empty;
    public string ResultValue         { get; set; } = string.Empty;
    public decimal? NumericValue      { get; set; }
    public string QualitativeValue    { get; set; } = string.Empty;
    public int? LisTestId             { get; set; }
    public int? LisResultId           { get; set; }
    public bool IsTestHomologated     { get; set; }
    public bool IsResultHomologated   { get; set; }
    public bool IsQualityControl      { get; set; }
    public bool IsQuantitative        { get; set; }
    public string RawLine             { get; set; } = string.Empty;
}
