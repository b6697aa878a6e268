/*
 * Holds one configured mapping from an analyzer parameter to an LIS test, for a given analyzer
 * type and alias. VitrosDriver turns each entry into a PendingTest, using LisHomologationId as the
 * LIS test id, ParameterCode as the test code and LisParameterName as the name.
 */
namespace ZalneVo.Core.Models;

public class HomologationEntry
{
    public int    IdConf              {
        get; set;
    }

    public int    LisHomologationId   {
        get; set;
    }

    public bool   IsQuantitative     {
        get; set;
    }

    public bool   HasSuffix          {
        get; set;
    }

    public string AnalyzerType      { get; set; } = string.Empty;
    public string ParameterName     { get; set; } = string.Empty;
    public string ParameterCode     { get; set; } = string.Empty;
    public string FlagTestResult    { get; set; } = string.Empty;
    public string LisParameterName  { get; set; } = string.Empty;
    public string AnalyzerAlias     { get; set; } = string.Empty;
    public string Suffix            { get; set; } = string.Empty;
}
