/*
 * Carries the context of a failed LIS HTTP call so it can be shown in two ways. ToLogString writes
 * a multi-line technical dump for log files, and ToMonitorMessage writes a one-line summary chosen
 * by status code for the live log. The long constructor takes the full request and response
 * context. The short one fills in placeholders when no request details are known.
 */
using System.Text;

namespace PelreTo.LisLayer.Exceptions;

public class LISHttpException : LISConnectionException
{
    public int HttpStatusCode { get; }
    public string HttpMethod { get; }
    public string Url { get; }
    public string RequestBody { get; }
    public string ResponseBody { get; }
    public Dictionary<string, string> RequestHeaders { get; }
    public Dictionary<string, string> ResponseHeaders { get; }
    public string RequestId { get; }
    public int AttemptNumber { get; }

    public LISHttpException(
        string message,
        int httpStatusCode,
        string httpMethod,
        string url,
        string requestBody,
        string responseBody,
        Dictionary<string, string> requestHeaders,
        Dictionary<string, string> responseHeaders,
        string requestId,
        int attemptNumber,
        Exception? innerException = null)
        : base(message, innerException ?? new Exception())
    {
        HttpStatusCode = httpStatusCode;
        HttpMethod = httpMethod;
        Url = url;
        RequestBody = requestBody;
        ResponseBody = responseBody;
        RequestHeaders = requestHeaders;
        ResponseHeaders = responseHeaders;
        RequestId = requestId;
        AttemptNumber = attemptNumber;
    }

    public LISHttpException(string message, Exception? innerException = null)
        : base(message, innerException ?? new Exception())
    {
        // Status 0 falls through every case in ToMonitorMessage and is reported as "Connection
        // Error".
        HttpStatusCode = 0;
        HttpMethod = "UNKNOWN";
        Url = "UNKNOWN";
        RequestBody = "";
        ResponseBody = "";
        RequestHeaders = new Dictionary<string, string>();
        ResponseHeaders = new Dictionary<string, string>();
        RequestId = "";
        AttemptNumber = 0;
    }

    public override string ToLogString()
    {
        var sb = new StringBuilder();
        sb.AppendLine($"LIS HTTP Error: {Message}");
        sb.AppendLine($"HTTP Status: {HttpStatusCode}");
        sb.AppendLine($"Method: {HttpMethod}");
        sb.AppendLine($"URL: {Url}");
        sb.AppendLine($"Request ID: {RequestId}");
        sb.AppendLine($"Attempt: {AttemptNumber}");

        if (RequestHeaders.Count > 0)
        {
            sb.AppendLine("Request Headers:");
            foreach (var header in RequestHeaders)
            {
                // Only request headers named Authorization, in any letter case, are shown as
                // "***". Response headers below are written unchanged.
                var value = string.Equals(header.Key, "Authorization", StringComparison.OrdinalIgnoreCase) ? "***" : header.Value;
                sb.AppendLine($"  {header.Key}: {value}");
            }
        }

        if (!string.IsNullOrEmpty(RequestBody))
        {
            sb.AppendLine($"Request Body: {RequestBody}");
        }

        if (ResponseHeaders.Count > 0)
        {
            sb.AppendLine("Response Headers:");
            foreach (var header in ResponseHeaders)
            {
                sb.AppendLine($"  {header.Key}: {header.Value}");
            }
        }

        if (!string.IsNullOrEmpty(ResponseBody))
        {
            sb.AppendLine($"Response Body: {ResponseBody}");
        }

        // Because the constructors substitute a plain Exception, these two lines are written even
        // when the caller passed no cause.
        if (InnerException != null)
        {
            sb.AppendLine($"Inner Exception: {InnerException.Message}");
            sb.AppendLine($"Stack Trace: {InnerException.StackTrace}");
        }

        return sb.ToString();
    }

    public override string ToMonitorMessage()
    {
        // Known codes get a fixed text. Other codes map by range: 429 becomes "Client Error", 507
        // "Server Error", and 0 or anything under 400 "Connection Error".
        var errorType = HttpStatusCode switch
        {
            400 => "Bad Request - Invalid data sent to LIS",
            401 => "Unauthorized - Check LIS credentials",
            403 => "Forbidden - Access denied by LIS",
            404 => "Not Found - LIS endpoint not available",
            408 => "Timeout - LIS server not responding",
            500 => "LIS Server Error - Internal server issue",
            502 => "Bad Gateway - LIS server unreachable",
            503 => "Service Unavailable - LIS server down",
            504 => "Gateway Timeout - LIS server not responding",
            _ => HttpStatusCode >= 400 && HttpStatusCode < 500 ? "Client Error" :
                 HttpStatusCode >= 500 ? "Server Error" : "Connection Error"
        };

        // For example, status 503 on attempt 2 with message "x" gives "LIS Error: Service
        // Unavailable - LIS server down (Attempt 2) - x". Attempt 0 adds no suffix.
        var attemptInfo = AttemptNumber > 0 ? $" (Attempt {AttemptNumber})" : "";
        return $"LIS Error: {errorType}{attemptInfo} - {Message}";
    }
}
