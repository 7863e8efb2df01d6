/*
 * Every execution path of this command runs the base SQLite call first and, only if that returns
 * without throwing, checks the command text with IsMutation and arms BackupChangeFlag. The
 * synchronous overrides check right after the base call, while the async overrides pass the base
 * task through NotifyAfterAsync so the check waits for completion. A failed or cancelled execution
 * therefore never arms the flag.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;

namespace PelreTo.DatabaseLayer.Helpers
{
    /// <summary>
    /// SqliteCommand subclass that calls BackupChangeFlag.NotifyRowChanged() after a successful
    /// execution when the command text parses to INSERT / UPDATE / DELETE / REPLACE. SELECT /
    /// PRAGMA / DDL / schema introspection never arms the flag.
    ///
    /// Overrides the common execution entry points: ExecuteNonQuery, ExecuteScalar, ExecuteReader
    /// and their async variants. The check is deliberately conservative: a no-op statement
    /// (e.g. UPDATE WHERE matching zero rows) arming spuriously is harmless, whereas missing a
    /// real mutation is not.
    /// </summary>
    internal sealed class ChangeTrackingSqliteCommand : SqliteCommand
    {
        private static bool IsMutation(string? text)
        {
            if (string.IsNullOrEmpty(text))
                return false;

            ReadOnlySpan<char> span = text.AsSpan().TrimStart();

            // Strip leading SQL comments -- multi-line SQL often opens with `-- ...` blocks.
            while (span.Length > 0 &&
                   ((span[0] == '-' && span.StartsWith("--")) ||
                    (span.StartsWith("/*"))))
            {
                if (span.StartsWith("--"))
                {
                    int newline = span.IndexOf('\n');
                    // A line comment with no newline after it means the rest of the text is
                    // comment, so there is no statement left to classify.
                    if (newline < 0) return false;
                    span = span.Slice(newline + 1).TrimStart();
                }
                else
                {
                    int end = span.IndexOf("*/".AsSpan(), StringComparison.Ordinal);
                    // An unclosed block comment likewise leaves nothing after it, so the text
                    // counts as no mutation.
                    if (end < 0) return false;
                    // Skips the two closing characters so the next check starts on the text after
                    // the comment.
                    span = span.Slice(end + 2).TrimStart();
                }
            }

            return span.StartsWith("INSERT", StringComparison.OrdinalIgnoreCase) ||
                   span.StartsWith("UPDATE", StringComparison.OrdinalIgnoreCase) ||
                   span.StartsWith("DELETE", StringComparison.OrdinalIgnoreCase) ||
                   span.StartsWith("REPLACE", StringComparison.OrdinalIgnoreCase);
        }

        private void NotifyIfMutation()
        {
            if (IsMutation(CommandText))
            {
                BackupChangeFlag.NotifyRowChanged();
            }
        }

        public override int ExecuteNonQuery()
        {
            int result = base.ExecuteNonQuery();
            NotifyIfMutation();
            return result;
        }

        public override object? ExecuteScalar()
        {
            object? result = base.ExecuteScalar();
            NotifyIfMutation();
            return result;
        }

        public override SqliteDataReader ExecuteReader()
        {
            // The flag is armed as soon as the reader is returned, before any rows are read from
            // it.
            SqliteDataReader reader = base.ExecuteReader();
            NotifyIfMutation();
            return reader;
        }

        public override SqliteDataReader ExecuteReader(CommandBehavior behavior)
        {
            SqliteDataReader reader = base.ExecuteReader(behavior);
            NotifyIfMutation();
            return reader;
        }

        public override Task<int> ExecuteNonQueryAsync(CancellationToken cancellationToken)
        {
            Task<int> task = base.ExecuteNonQueryAsync(cancellationToken);
            return NotifyAfterAsync(task);
        }

        public override Task<object?> ExecuteScalarAsync(CancellationToken cancellationToken)
        {
            Task<object?> task = base.ExecuteScalarAsync(cancellationToken);
            return NotifyAfterAsync(task);
        }

        public override Task<SqliteDataReader> ExecuteReaderAsync(CancellationToken cancellationToken)
        {
            Task<SqliteDataReader> task = base.ExecuteReaderAsync(cancellationToken);
            return NotifyAfterAsync(task);
        }

        public override Task<SqliteDataReader> ExecuteReaderAsync(CommandBehavior behavior, CancellationToken cancellationToken)
        {
            Task<SqliteDataReader> task = base.ExecuteReaderAsync(behavior, cancellationToken);
            return NotifyAfterAsync(task);
        }

        private async Task<T> NotifyAfterAsync<T>(Task<T> task)
        {
            // Awaiting rethrows a fault or cancellation from the base call, which skips the
            // notification; ConfigureAwait(false) lets the continuation run without the caller's
            // synchronization context.
            T result = await task.ConfigureAwait(false);
            NotifyIfMutation();
            return result;
        }
    }
}
