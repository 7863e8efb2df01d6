/*
 * One logged LIS exchange, marked by IsOut and Location, with optional HTTP details and barcode,
 * device and session tags. AttemptNumber defaults to 1 and Transport to "HTTP".
 */
namespace PelreTo.LisLayer.LisEventArgs;

public class LISLogMessageEventArgs : EventArgs
{
    public Location Location { get; set; }

    public bool IsOut { get; set; }
    /// <summary>
    /// Has no initializer, so it stays null until it is assigned.
    /// </summary>
    public string Data { get; set; }

    public int HttpStatusCode { get; set; }
    public string BarCode { get; set; } = "";
    public string DeviceName { get; set; } = "";
    public string SessionId { get; set; } = "";

    public string HttpMethod { get; set; } = "";
    public string Url { get; set; } = "";
    public string StatusText { get; set; } = "";
    public Dictionary<string, string> HttpHeaders { get; set; } = new Dictionary<string, string>();

    public string RequestId { get; set; } = "";
    public int AttemptNumber { get; set; } = 1;
    public string Transport { get; set; } = "HTTP";
}
