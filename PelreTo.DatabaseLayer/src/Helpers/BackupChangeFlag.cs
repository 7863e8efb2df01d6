using System;
using System.Linq;
using System.Threading;
using Dapper;
using PelreTo.DatabaseLayer.Models;
using Microsoft.Data.Sqlite;

namespace PelreTo.DatabaseLayer.Helpers
{
    /// <summary>
    /// Tracks whether the data database has been modified since the last successful backup.
    ///
    /// Every SQL statement executed through <see cref="ChangeTrackingSqliteConnection"/>
    /// / <see cref="ChangeTrackingSqliteCommand"/> that parses to INSERT / UPDATE / DELETE / REPLACE
    /// arms the flag on first touch. SELECT / PRAGMA / DDL / schema introspection never arms it.
    ///
    /// Usage contract:
    ///  - Call NotifyRowChanged() after any successful write that goes through this flag's connection type.
    ///  - Call Reset() after a successful backup archive; until then IsArmed stays true.
    ///  - Wrap backup-infra writes (copying the DB to the backup folder, updating the last-backup-info
    ///    settings row) inside SuppressWrites() so the flag is not re-armed by those writes.
    ///  - The pending-backup state survives restarts: NotifyRowChanged flushes it to the `settings`
    ///    table (setting_name = "BackupPendingChanges") on a background thread, and IsArmed reads it
    ///    back, so a previously unbacked-up change still triggers a backup after a restart.
    /// </summary>
    public static class BackupChangeFlag
    {
        private const string SettingName = "BackupPendingChanges";

        // True once a change has been observed this session; avoids a DB read on every poll cycle.
        private static volatile bool _armed;

        // Exactly one background flush at a time, so concurrent writes don't each hit the settings table.
        private static int _flushScheduled;

        // Ambient suppression for backup-infra writes. Scoped via an IDisposable returned by
        // SuppressWrites(); AsyncLocal keeps this async-aware.
        private static readonly AsyncLocal<bool> Suppression = new AsyncLocal<bool>();

        /// <summary>
        /// Falls back to the settings table whenever the in-memory flag is clear, so a change from
        /// before a restart still counts; each such read opens a connection.
        /// </summary>
        public static bool IsArmed => _armed || ReadPersisted();

        /// <summary>
        /// Arms the in-memory flag and persists it so the pending-backup state survives a restart.
        /// Called from ChangeTrackingSqliteCommand for every mutation on the data database. The settings
        /// write happens on a background thread.
        /// </summary>
        public static void NotifyRowChanged()
        {
            // Once armed, later writes skip everything, so the settings row is written at most
            // once per arming.
            if (Suppression.Value || _armed) return;

            _armed = true;

            // Only the caller that moves the slot from 0 to 1 queues a flush. Others return at
            // once, since _armed is already set.
            if (Interlocked.CompareExchange(ref _flushScheduled, 1, 0) == 0)
            {
                ThreadPool.QueueUserWorkItem(_ => Flush());
            }
        }

        /// <summary>Clears the flag and persisted state. Call after a backup archive has been created with no other writes in flight.</summary>
        public static void Reset()
        {
            // Memory is cleared before the row, so IsArmed can read the stale "1" until Persist
            // finishes.
            _armed = false;
            Persist("0");
        }

        /// <summary>
        /// Use around internal backup-infra writes (copy DB to backup folder, update last-backup-info
        /// settings row) so they don't re-arm the flag.
        /// </summary>
        public static IDisposable SuppressWrites()
        {
            // Set in this synchronous method, so the value applies to the caller's context and to
            // async work it starts afterwards.
            Suppression.Value = true;
            return new SuppressionScope();
        }

        private static void Flush()
        {
            try
            {
                // Runs on a thread-pool thread; the caller never waits for it or sees its
                // exceptions.
                Persist("1");
            }
            catch
            {
                // Persisting failed; disarm so the next change tries again.
                _armed = false;
            }
            finally
            {
                // Frees the slot in every outcome; otherwise no later flush could ever be queued.
                Interlocked.Exchange(ref _flushScheduled, 0);
            }
        }

        private static bool ReadPersisted()
        {
            Setting setting = Setting.GetSettingsByName(SettingName);
            // Only the exact text "1" means pending. Reset writes "0".
            return setting.Value == "1";
        }

        private static void Persist(string value)
        {
            // Suppression plus a plain SqliteConnection (not the tracking type) keep this settings
            // write from re-arming the flag it records.
            using (Suppress())
            using (SqliteConnection connection = new SqliteConnection("Data Source=" + Database.GetDatabaseFileName() + "; Foreign Keys=True;Pooling=False;"))
            {
                connection.Open();
                // Update-then-insert upsert.
                int updated = connection.Execute(
                    "UPDATE [settings] SET setting_value = @Value WHERE setting_name = @Name",
                    new { Value = value, Name = SettingName });

                // No row was updated, so the setting does not exist yet; insert it.
                if (updated == 0)
                {
                    connection.Execute(
                        "INSERT INTO [settings] (setting_name, setting_value) VALUES (@Name, @Value)",
                        new { Value = value, Name = SettingName });
                }
            }
        }

        private static IDisposable Suppress()
        {
            Suppression.Value = true;
            return new SuppressionScope();
        }

        private sealed class SuppressionScope : IDisposable
        {
            public void Dispose()
            {
                // Clears the flag rather than restoring an earlier value, so an inner scope's end
                // also ends an outer one.
                Suppression.Value = false;
            }
        }
    }
}
