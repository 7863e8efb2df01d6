using PelreTo.Models;

namespace PelreTo.Services;

/// <summary>
/// Maps backup types to the short code in backup file names and back, and reads the reason
/// tokens of older backup files.
/// </summary>
public static class BackupTypeResolver
{
    public sealed record ResolvedBackup(BackupType Type, string Note);

    private static readonly Dictionary<BackupType, string> Codes = new()
    {
        [BackupType.Manual] = "MAN",
        [BackupType.Migration] = "MIG",
        [BackupType.Restore] = "RST",
        [BackupType.LicenseUpdate] = "LIC",
        [BackupType.Daily] = "DAY",
        [BackupType.Legacy] = "LEG"
    };

    /// <summary>Code used as the {X} token of a backup file name (no underscores).</summary>
    public static string ToCode(BackupType type) => Codes.TryGetValue(type, out var code) ? code : Codes[BackupType.Legacy];

    /// <summary>
    /// Accepts a code or an enum name (the .meta sidecar stores the name), ignoring case; anything
    /// else is Legacy.
    /// </summary>
    public static BackupType ParseCode(string code)
    {
        if (string.IsNullOrWhiteSpace(code)) return BackupType.Legacy;
        code = code.Trim();
        foreach (var (type, c) in Codes)
            if (c.Equals(code, StringComparison.OrdinalIgnoreCase)) return type;
        return Enum.TryParse<BackupType>(code, true, out var parsed) && Enum.IsDefined(parsed) ? parsed : BackupType.Legacy;
    }

    /// <summary>
    /// Reason text of older file names ("Before Update", "Manual", ...). Unknown text stays as the
    /// note of a Legacy backup.
    /// </summary>
    public static ResolvedBackup ResolveLegacyReason(string reason)
    {
        var r = (reason ?? "").Trim();
        var lower = r.ToLowerInvariant();
        if (lower.Length == 0 || lower == "unknown") return new ResolvedBackup(BackupType.Legacy, "");
        if (lower.Contains("update") || lower.Contains("migration")) return new ResolvedBackup(BackupType.Migration, r);
        if (lower.Contains("restore")) return new ResolvedBackup(BackupType.Restore, r);
        if (lower.Contains("licen")) return new ResolvedBackup(BackupType.LicenseUpdate, r);
        if (lower.Contains("daily") || lower.Contains("auto")) return new ResolvedBackup(BackupType.Daily, r);
        if (lower.Contains("manual")) return new ResolvedBackup(BackupType.Manual, r);
        return new ResolvedBackup(BackupType.Legacy, r);
    }
}
