/*
 * Plain data holders that report the outcome of backup, restore and restore-test runs, plus
 * descriptive metadata for one stored backup file shown to callers.
 */
using PelreTo.DatabaseLayer;
using PelreTo.DatabaseLayer.Models;
using PelreTo.Enums.Logging;
using PelreTo.Models;
using Microsoft.Data.Sqlite;
using System;
using System.IO.Compression;
using System.Text.Json;
using Dapper;

namespace PelreTo.Services
{
    public class BackupResult
    {
        public bool Success { get; set; }
        public string ErrorMessage { get; set; } = string.Empty;
        public string BackupPath { get; set; } = string.Empty;
        /// <summary>
        /// Skipped and Reason are separate from Success and ErrorMessage, so a run can report that
        /// it did nothing without that counting as an error.
        /// </summary>
        public bool Skipped { get; set; }
        public string Reason { get; set; } = string.Empty;
        public long FileSize { get; set; }
        public DateTime CreatedDate { get; set; }
    }

    public class RestoreResult
    {
        public bool Success { get; set; }
        public string ErrorMessage { get; set; } = string.Empty;
        public string RestoredFromPath { get; set; } = string.Empty;
        public DateTime RestoredDate { get; set; }
        /// <summary>
        /// Unlike the other strings in these classes, this has no initializer, so it stays null
        /// until a caller sets it.
        /// </summary>
        public string PreRestoreBackupPath { get; set; }
    }

    public class RestoreTestResult
    {
        public bool Success { get; set; }
        public string Message { get; set; } = "";
        public string TestedFileName { get; set; } = "";
        public long DurationMs { get; set; }
    }

    public class BackupInfo
    {
        public string FilePath { get; set; } = string.Empty;
        public string FileName { get; set; } = string.Empty;
        public DateTime CreatedDate { get; set; }
        public long FileSize { get; set; }
        public bool IsValid { get; set; }
        /// <summary>
        /// Uses 1024-based units with one decimal: 900 gives "900 B", 1536 gives "1.5 KB", 2621440
        /// gives "2.5 MB"; anything of a megabyte or more stays in MB.
        /// </summary>
        public string FileSizeFormatted
        {
            get
            {
                if (FileSize < 1024) return $"{FileSize} B";
                if (FileSize < 1024 * 1024) return $"{FileSize / 1024.0:F1} KB";
                return $"{FileSize / 1024.0 / 1024.0:F1} MB";
            }
        }
        /// <summary>
        /// Defaults to Legacy, so entries built without setting a type are reported as Legacy.
        /// </summary>
        public BackupType BackupType { get; set; } = BackupType.Legacy;
        public string Note { get; set; } = string.Empty;
        public string Reason { get; set; } = string.Empty;
    }
}
