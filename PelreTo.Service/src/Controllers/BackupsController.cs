/*
 * Exposes backup operations over HTTP, passing each request to the backup facade and turning its
 * results into responses. Every action shares the BackupManager policy. Create and restore actions
 * return the facade's result object as the body, with status 500 when it reports failure. Download
 * and upload work with files in the folder reported by GetBackupFolder. An uploaded file is
 * written there under a timestamped name, restored from, and then deleted.
 */
using PelreTo.DTOs;
using PelreTo.Facades;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Authorization;

namespace PelreTo.Controllers
{
    /// <summary>
    /// Backup management endpoints.
    /// Requires BackupManager permission.
    /// </summary>
    [ApiController]
    [Route("api/backups")]
    [Authorize(Policy = "BackupManager")]
    public class BackupsController : ControllerBase
    {
        private readonly IBackupFacade _backup;

        public BackupsController(IBackupFacade backup)
        {
            _backup = backup;
        }

        /// <summary>
        /// Create a backup of the database
        /// </summary>
        [HttpPost]
        public ActionResult<Services.BackupResult> CreateBackup([FromBody] CreateBackupRequest? request)
        {
            // A missing body is allowed; the note then defaults to an empty string, and the backup
            // type is Manual.
            var result = _backup.CreateBackup(PelreTo.Models.BackupType.Manual, request?.Note ?? "");

            // On failure the same result object is still returned, so the client sees its details
            // alongside status 500.
            if (!result.Success)
                return StatusCode(500, result);

            return Ok(result);
        }

        /// <summary>
        /// Create a pre-migration backup
        /// </summary>
        [HttpPost("pre-migration")]
        public ActionResult<Services.BackupResult> CreatePreMigrationBackup()
        {
            var result = _backup.CreatePreMigrationBackup();

            if (!result.Success)
                return StatusCode(500, result);

            return Ok(result);
        }

        /// <summary>
        /// List all available backups
        /// </summary>
        [HttpGet]
        public ActionResult<List<Services.BackupInfo>> GetAvailableBackups()
        {
            // The list converts implicitly into a 200 response.
            return _backup.GetAvailableBackups();
        }

        /// <summary>
        /// Get the current backup folder path
        /// </summary>
        [HttpGet("folder")]
        public ActionResult<string> GetBackupFolder()
        {
            return Ok(_backup.GetBackupFolder());
        }

        /// <summary>
        /// Get backup settings and status
        /// </summary>
        [HttpGet("settings")]
        public ActionResult<object> GetBackupSettings()
        {
            // lastDailyBackupAt becomes null when the facade reports no daily backup.
            var lastDaily = _backup.GetLastDailyBackup();
            var now = DateTime.Now;
            // The next run is computed from local time and the configured daily time, so it
            // follows the server's clock and time zone.
            var nextDaily = Services.DailyBackupPolicy.NextRun(now, _backup.DailyBackupTime);
            return Ok(new
            {
                maxBackupsToKeep = _backup.MaxBackupsToKeep,
                enableCompression = _backup.EnableCompression,
                autoCleanup = _backup.AutoCleanup,
                createPreMigrationEnabled = _backup.CreatePreMigrationEnabled,
                dailyBackupEnabled = _backup.DailyBackupEnabled,
                dailyBackupTime = _backup.DailyBackupTime,
                pendingChanges = _backup.PendingChanges,
                lastDailyBackupAt = lastDaily?.CreatedDate,
                nextDailyBackupAt = nextDaily,
                restoreTestEnabled = _backup.RestoreTestEnabled,
                restoreTestDay = _backup.RestoreTestDay,
                lastRestoreTestAt = _backup.LastRestoreTestAt,
                lastRestoreTestMessage = _backup.LastRestoreTestMessage
            });
        }

        /// <summary>
        /// Download a specific backup file
        /// </summary>
        [HttpGet("{fileName}/download")]
        public IActionResult DownloadBackup(string fileName)
        {
            var folder = _backup.GetBackupFolder();
            // fileName comes from the route and is combined with the folder before the checks
            // below run.
            var fullPath = Path.Combine(folder, fileName);

            if (!System.IO.File.Exists(fullPath))
                return NotFound(new { success = false, error = $"Backup '{fileName}' not found." });

            // Validate that we're only serving files within the backup folder (prevent path traversal)
            if (!fileName.StartsWith("PelreTo_Backup_", StringComparison.OrdinalIgnoreCase) || Path.GetFileName(fileName) != fileName)
                return BadRequest(new { success = false, error = "Invalid backup file name." });

            // Names reaching this line start with PelreTo_Backup_ and contain no directory part,
            // since Path.GetFileName left them unchanged. .zip files are served as application/zip
            // and any other extension as a generic binary stream.
            var ext = fileName.EndsWith(".zip", StringComparison.OrdinalIgnoreCase) ? "application/zip" : "application/octet-stream";
            // FileShare.Read lets other readers open the file at the same time. The returned file
            // result disposes the stream after the response is written.
            var stream = new FileStream(fullPath, FileMode.Open, FileAccess.Read, FileShare.Read);
            return File(stream, ext, fileName);
        }

        /// <summary>
        /// Restore from a backup file by path
        /// </summary>
        [HttpPost("restore")]
        public ActionResult<Services.RestoreResult> RestoreFromBackup([FromBody] RestoreBackupRequest request)
        {
            // The path is passed on exactly as given in the request body, and the facade's result
            // decides the status code.
            var result = _backup.RestoreFromBackup(request.FilePath);

            if (!result.Success)
                return StatusCode(500, result);

            return Ok(result);
        }

        /// <summary>
        /// Delete a specific backup file from the backup folder
        /// </summary>
        [HttpDelete("{fileName}")]
        public IActionResult DeleteBackup(string fileName)
        {
            // A false return from the facade is reported as not found.
            if (!_backup.DeleteBackup(fileName))
                return NotFound(new { success = false, error = $"Backup '{fileName}' not found." });

            return Ok(new { success = true, message = $"Backup '{fileName}' deleted." });
        }

        /// <summary>
        /// Upload a backup file and restore the database from it
        /// </summary>
        [HttpPost("restore-upload")]
        public async Task<ActionResult<Services.RestoreResult>> RestoreFromUpload(IFormFile file)
        {
            if (file == null || file.Length == 0)
                return BadRequest(new { success = false, error = "No file uploaded." });

            // The upload is saved under upload_ plus a local timestamp plus only the file-name
            // part of the client's name, so any directory in the supplied name is dropped.
            var tempPath = Path.Combine(_backup.GetBackupFolder(),
                $"upload_{DateTime.Now:yyyy-MM-dd_HH-mm-ss}_{Path.GetFileName(file.FileName)}");

            try
            {
                // The using block closes the file before the restore reads it.
                using (var stream = new FileStream(tempPath, FileMode.Create))
                {
                    await file.CopyToAsync(stream);
                }

                var result = _backup.RestoreFromBackup(tempPath);

                // Clean up temp upload file
                try { if (System.IO.File.Exists(tempPath)) System.IO.File.Delete(tempPath); } catch { }

                // By this point the temp file has been removed whether or not the restore
                // succeeded. Deletion errors are swallowed so they cannot replace the restore
                // result.
                if (!result.Success)
                    return StatusCode(500, result);

                return Ok(result);
            }
            catch (Exception ex)
            {
                // The exception path also removes the file if it exists, then reports the
                // exception message with status 500.
                try { if (System.IO.File.Exists(tempPath)) System.IO.File.Delete(tempPath); } catch { }
                return StatusCode(500, new { success = false, error = $"Upload restore failed: {ex.Message}" });
            }
        }

        /// <summary>
        /// Manually clean up old backups
        /// </summary>
        [HttpDelete("cleanup")]
        public IActionResult CleanupOldBackups()
        {
            // The facade decides which backups are removed; this action reports success once the
            // call returns.
            _backup.CleanupOldBackups();
            return Ok(new { success = true, message = "Old backups cleaned up." });
        }
    }
}
