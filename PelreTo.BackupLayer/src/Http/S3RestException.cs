using System.Net;

namespace PelreTo.BackupLayer.Http;

/// <summary>
/// S3 REST API exception with HTTP status code and error code.
/// </summary>
public sealed class S3RestException : Exception
{
    public HttpStatusCode StatusCode { get; }
    public string ErrorCode { get; }

    /// <summary>
    /// Keeps the HTTP status and the service's error code apart from the readable message.
    /// </summary>
    public S3RestException(HttpStatusCode statusCode, string code, string message)
        : base(message) { StatusCode = statusCode; ErrorCode = code; }
}
