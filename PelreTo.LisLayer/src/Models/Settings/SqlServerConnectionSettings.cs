/*
 * SQL Server LIS connection details, stored as JSON in LISDriverSettings.Connection; Delay
 * defaults to 10.
 */
using Newtonsoft.Json;

namespace PelreTo.LisLayer.Models.Settings;

public class SqlServerConnectionSettings
{
    public SQLServerDriverType SQLDriverType { get; set; }
    public string UserName { get; set; } = "";
    public string Password { get; set; } = "";
    public string Database { get; set; } = "";
    public string Server { get; set; } = "";
    public int Delay { get; set; } = 10;
}
