/*
 * Turns a DestinationConfig into an IBackupDestination by matching its Type string against six
 * type constants, and wraps the result in EncryptedDestination when the config asks for it. It
 * also reports which setting keys of each type hold secrets, and whether a type string is
 * recognised. Create, SecretKeysFor and IsKnownType each switch on the same constants, so a new
 * type needs an entry in all three.
 */
using System;
using PelreTo.BackupLayer.Drivers;
using PelreTo.BackupLayer.Security;

namespace PelreTo.BackupLayer;

/// <summary>Creates destination instances from config. Add new destination types here.</summary>
public static class DestinationRegistry
{
    /// <summary>
    /// Matching against these constants is ordinal and case-sensitive, so a Type of "folder" is not
    /// recognised.
    /// </summary>
    public const string FolderType = "Folder";
    public const string SftpType = "Sftp";
    public const string S3Type = "S3";
    public const string WebDavType = "WebDav";
    public const string AzureBlobType = "AzureBlob";
    public const string GoogleDriveType = "GoogleDrive";

    /// <summary>
    /// The sub-folder under every destination's root where this installation
    /// publishes its backups, addressed by machine name.
    /// </summary>
    public static string RemotePrefix => "PelreTo/" + System.Environment.MachineName + "/";

    public static IBackupDestination Create(DestinationConfig config)
    {
        // An unknown type throws InvalidOperationException instead of returning null, so a caller
        // gets either a destination or an exception.
        IBackupDestination dest = config.Type switch
        {
            FolderType => new FolderDestination(config),
            SftpType => new SftpDestination(config),
            S3Type => new S3Destination(config),
            WebDavType => new WebDavDestination(config),
            AzureBlobType => new AzureBlobDestination(config),
            GoogleDriveType => new GoogleDriveDestination(config),
            _ => throw new InvalidOperationException($"Unknown destination type: {config.Type}"),
        };

        var encryptionPassword = config.Get("EncryptionPassword");
        // Wrapping needs both conditions: Encrypt equal to "true" in any letter case, and a
        // non-empty EncryptionPassword. If Encrypt is set but there is no password, the unwrapped
        // destination is returned.
        if (string.Equals(config.Get("Encrypt"), "true", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrEmpty(encryptionPassword))
            dest = new EncryptedDestination(dest, encryptionPassword);

        return dest;
    }

    /// <summary>
    /// Unknown types yield an empty array, and the settings store still appends EncryptionPassword
    /// to this list.
    /// </summary>
    public static string[] SecretKeysFor(string type) => type switch
    {
        FolderType => new[] { "Password" },
        SftpType => new[] { "Password", "KeyPassphrase" },
        S3Type => new[] { "SecretKey" },
        WebDavType => new[] { "Password" },
        AzureBlobType => new[] { "AccountKey", "ConnectionString" },
        GoogleDriveType => new[] { "ClientSecret", "RefreshToken", "AccessToken" },
        _ => Array.Empty<string>(),
    };

    public static bool IsKnownType(string type) => type is FolderType or SftpType or S3Type
        or WebDavType or AzureBlobType or GoogleDriveType;
}
