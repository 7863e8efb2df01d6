/*
 * Root of the lab data structure setting; each of its tests, order and patient sections is
 * optional and may be null.
 */
using System.Text.Json.Serialization;

namespace PelreTo.LisLayer.Models.LabDataStructure;

public class LabDataStructure
{
    [JsonPropertyName("tests")]
    public Tests? Tests { get; set; }

    [JsonPropertyName("order")]
    public Order? Order { get; set; }

    [JsonPropertyName("patient")]
    public LabPatient? Patient { get; set; }
}
