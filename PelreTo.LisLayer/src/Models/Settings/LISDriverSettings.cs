/*
 * Pairs a driver type with Connection, a JSON string. Each typed property re-parses Connection
 * with Newtonsoft on every read, so edits to the returned object never reach Connection. Malformed
 * JSON throws, and a JSON null yields a default object.
 */
using Newtonsoft.Json;
using System.Text.Json;

namespace PelreTo.LisLayer.Models.Settings;

public class LISDriverSettings
{
    public LISDriverType Type { get; set; }
    public string Connection { get; set; } = "";

    public HttpConnectionSettings HttpConnectionSettings => JsonConvert.DeserializeObject<HttpConnectionSettings>(Connection) ?? new HttpConnectionSettings();

    public SqlServerConnectionSettings SqlServerConnectionSettings => JsonConvert.DeserializeObject<SqlServerConnectionSettings>(Connection) ?? new SqlServerConnectionSettings();
}
