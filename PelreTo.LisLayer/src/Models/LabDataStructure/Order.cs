/*
 * Order section of the lab data structure. Columns holds one string for each LisOrder field, next
 * to a UseStructure flag. Name and the column properties carry no JSON name attribute, so
 * serializers use the C# names.
 */
using System.Text.Json.Serialization;

namespace PelreTo.LisLayer.Models.LabDataStructure;

public class Order
{
    public string? Name { get; set; }

    [JsonPropertyName("columns")]
    public OrderColumns? Columns { get; set; }

    [JsonPropertyName("useStructure")]
    public bool UseStructure { get; set; }
}

public class OrderColumns
{
    public string? SampleNumber { get; set; }

    public string? DeviceName { get; set; }

    public string? Patient { get; set; }

    public string? TransactionDate { get; set; }

    public string? SampleType { get; set; }

    public string? Priority { get; set; }

    public string? Tests { get; set; }
}
