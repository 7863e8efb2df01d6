using System.Data.Common;
using Microsoft.Data.Sqlite;

namespace PelreTo.DatabaseLayer.Helpers
{
    /// <summary>
    /// SqliteConnection subclass that makes every command created on this connection notify
    /// BackupChangeFlag on a mutation. Used for the data database (Database.GetSqLiteConnection);
    /// the logs database uses a plain SqliteConnection (LogDatabase.GetSqLiteConnection) so that
    /// log writes never arm the data-backup flag.
    ///
    /// Overrides CreateCommand() so Dapper and other callers pick it up automatically.
    /// </summary>
    internal sealed class ChangeTrackingSqliteConnection : SqliteConnection
    {
        public ChangeTrackingSqliteConnection(string connectionString) : base(connectionString)
        {
        }

        public override SqliteCommand CreateCommand()
        {
            // As the base CreateCommand: the command joins the connection's open transaction, or
            // its commit and rollback (which run commands of their own) and Dapper calls inside it fail.
            ChangeTrackingSqliteCommand command = new ChangeTrackingSqliteCommand();
            command.Connection = this;
            command.CommandTimeout = DefaultTimeout;
            command.Transaction = Transaction;
            return command;
        }
    }
}
