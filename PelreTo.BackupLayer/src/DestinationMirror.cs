using System;
using System.Collections.Generic;
using System.Linq;

namespace PelreTo.BackupLayer;

/// <summary>
/// Pairs local files against what a destination actually holds. Pure logic — it takes a
/// destination's own name for files and returns the remote names with no local match.
/// </summary>
public static class DestinationMirror
{
    /// <summary>
    /// File names present at a destination that are not among the local files. These are
    /// deletion candidates. Destinations that manage their own deletion stay untouched
    /// entirely: the return set is empty for them regardless of what the remote holds.
    /// </summary>
    public static List<string> SelectRemoteDeletions(
        IEnumerable<string> localFileNames, IEnumerable<DestinationFileInfo> remoteFiles, bool managedExternally)
    {
        // Checked first so externally managed destinations never get deletion candidates, even
        // when nothing matches locally.
        if (managedExternally) return new List<string>();

        // Names compare case-insensitively, so remote "A.zip" counts as matching local "a.zip" and
        // is kept.
        var local = localFileNames.ToHashSet(StringComparer.OrdinalIgnoreCase);
        return remoteFiles.Select(f => f.FileName).Where(remote => !local.Contains(remote)).ToList();
    }
}
