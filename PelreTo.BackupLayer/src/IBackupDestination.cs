/*
 * Plain data carriers exchanged with destination drivers: one remote listing entry, the outcome of
 * a connection test with its protection level, and the outcome of one send.
 */
namespace PelreTo.BackupLayer;

/// <summary>One artifact on a remote destination.</summary>
public sealed class DestinationFileInfo
{
    public string FileName { get; set; } = "";
    public long Size { get; set; }
    public DateTime? LastModified { get; set; }
}

public sealed class DestinationTestResult
{
    public bool Success { get; set; }
    public string Message { get; set; } = "";
    public string Info { get; set; } = "";
    public string Target { get; set; } = "";
    public ProtectionLevel Protection { get; set; }
}

public sealed class DestinationSendResult
{
    public bool Success { get; set; }
    public string Message { get; set; } = "";
}
