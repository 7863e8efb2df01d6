using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PelreTo.Extensions;

/// <summary>
/// One DateTime format on the wire for the web UI: written as local time "yyyy-MM-ddTHH:mm:ss",
/// read from any ISO 8601 form. System.Text.Json applies it to DateTime? too.
/// </summary>
public class DateTimeJsonConverter : JsonConverter<DateTime>
{
    private const string Format = "yyyy-MM-ddTHH:mm:ss";

    public override DateTime Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        => DateTime.Parse(reader.GetString()!, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeLocal).ToLocalTime();

    public override void Write(Utf8JsonWriter writer, DateTime value, JsonSerializerOptions options)
        => writer.WriteStringValue((value.Kind == DateTimeKind.Utc ? value.ToLocalTime() : value).ToString(Format, CultureInfo.InvariantCulture));
}
