/*
 * Device description whose JSON field names are fixed by attributes for both Newtonsoft and
 * System.Text.Json, so either serializer reads and writes the same snake_case names. OldID has no
 * attribute and uses its property name.
 */
using Newtonsoft.Json;
using System.Text.Json.Serialization;

namespace PelreTo.DatabaseLayer.Models;

public class ServerDevice
{
    [JsonProperty("device_id")]
    [JsonPropertyName("device_id")]
    public int ID { get; set; }

    [JsonProperty("name")]
    [JsonPropertyName("name")]
    public string Name { get; set; } = "";

    [JsonProperty("class")]
    [JsonPropertyName("class")]
    public string Class { get; set; } = "";

    [JsonProperty("minimum_version")]
    [JsonPropertyName("minimum_version")]
    public string Version { get; set; } = "";

    [JsonProperty("count")]
    [JsonPropertyName("count")]
    public int Count { get; set; }

    public int OldID { get; set; }
}
