namespace PelreTo.BackupLayer.Http;

/// <summary>Carries the HTTP status alongside the message.</summary>
public sealed class AzureBlobRestException : Exception
{
    public int Status { get; }
    /// <summary>
    /// Status holds the HTTP status code of the failed request.
    /// </summary>
    public AzureBlobRestException(int status, string message) : base(message) { Status = status; }
}
