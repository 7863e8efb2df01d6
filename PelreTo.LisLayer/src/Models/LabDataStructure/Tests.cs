/*
 * Tests section. When UseStructure is true, TestWhere.BuildRequestStructure uses the Name and Code
 * column strings as JSON keys; when it is false, it uses the fixed keys "Name" and "Code". The ID
 * and Type columns are not read there.
 */
using System.Text.Json.Serialization;

namespace PelreTo.LisLayer.Models.LabDataStructure;

public class Tests
{
    [JsonPropertyName("name")]
    public string? Name { get; set; }

    [JsonPropertyName("columns")]
    public TestsColumns? Columns { get; set; }

    [JsonPropertyName("useStructure")]
    public bool UseStructure { get; set; }
}

public class TestsColumns
{
    [JsonPropertyName("ID")]
    public string? Id { get; set; }

    [JsonPropertyName("name")]
    public string? Name { get; set; }

    [JsonPropertyName("code")]
    public string? Code { get; set; }

    [JsonPropertyName("type")]
    public string? Type { get; set; }
}
