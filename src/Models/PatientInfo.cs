/*
 * Holds patient demographics. BirthDate and Gender have fixed non-empty defaults that apply when
 * callers leave them unset.
 */
namespace ZalneVo.Core.Models;

public class PatientInfo
{
    public string  DocumentId  { get; set; } = string.Empty;
    public string  FirstName   { get; set; } = string.Empty;
    public string  LastName    { get; set; } = string.Empty;
    public string  BirthDate   { get; set; } = "19800101";
    public string  Gender      { get; set; } = "U";
}
