/*
 * Patient section of the lab data structure: a name plus one column string per patient field. The
 * attributes set names for System.Text.Json only; Newtonsoft, which LISSettingsService uses to
 * read this setting, ignores them and matches property names without regard to case.
 */
using System.Text.Json.Serialization;

namespace PelreTo.LisLayer.Models.LabDataStructure;

public class LabPatient
{
    [JsonPropertyName("name")]
    public string? Name { get; set; }

    [JsonPropertyName("columns")]
    public PatientColumns? Columns { get; set; }
}

public class PatientColumns
{
    [JsonPropertyName("ID")]
    public string? Id { get; set; }

    [JsonPropertyName("name")]
    public string? Name { get; set; }

    [JsonPropertyName("Sex")]
    public string? Sex { get; set; }

    [JsonPropertyName("DateOfBirth")]
    public string? DateOfBirth { get; set; }

    [JsonPropertyName("Age")]
    public string? Age { get; set; }

    [JsonPropertyName("AgeUnit")]
    public string? AgeUnit { get; set; }
}
