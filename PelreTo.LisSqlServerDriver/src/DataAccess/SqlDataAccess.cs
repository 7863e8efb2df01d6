/*
 * Wraps Dapper calls against SQL Server and reports every statement as log traffic. Each public
 * call builds a fresh connection from the stored settings and raises an outgoing event with the
 * SQL and its JSON-serialized parameters. It then runs the query or command and raises an incoming
 * event with the serialized result or the affected-row count. Any failure raises an error event
 * and is rethrown as a LISSqlException carrying the query, server and database. The only state
 * shared between calls is the four settings strings and the single event.
 */
using System.Data;
using System.Data.SqlClient;
using System.Text.Json;
using Dapper;
using PelreTo.LisLayer.Exceptions;
using PelreTo.LisLayer.LisEventArgs;
using PelreTo.LisLayer.Models.Settings;

namespace PelreTo.LisSqlServerDriver.DataAccess
{
    public class SqlDataAccess
    {
        private readonly string user;
        private readonly string password;
        private readonly string database;
        private readonly string server;

        /// <summary>
        /// Copies the four settings once, so later changes to the settings object don't reach
        /// connections built afterwards.
        /// </summary>
        public SqlDataAccess(SqlServerConnectionSettings settings)
        {
            user = settings.UserName;
            password = settings.Password;
            database = settings.Database;
            server = settings.Server;
        }
        /// <summary>
        /// Returns a new, closed connection on each call, and the caller owns and disposes it.
        /// Dapper opens a closed connection itself for the duration of each query.
        /// </summary>
        public SqlConnection GetSqlConnection()
        {
            var builder = new SqlConnectionStringBuilder()
            {
                UserID = user,
                Password = password,
                InitialCatalog = database,
                DataSource = server,
                MultipleActiveResultSets = true
            };
            
            SqlConnection con = new SqlConnection()
            {
                ConnectionString = builder.ConnectionString,
            };

            return con;
        }

        /// <summary>
        /// Materializes all rows with ToList so the count can be logged and the rows serialized
        /// once. Callers receive that List, so casting the result back to List&lt;T&gt; succeeds.
        /// An empty result gives an empty list and a log entry with count 0.
        /// </summary>
        public async Task<IEnumerable<T>> GetData<T, P>(string query, P parameters)
        {
            RaiseOut("QUERY", query, parameters);
            try
            {
                using IDbConnection connection = GetSqlConnection();
                var result = (await connection.QueryAsync<T>(query, parameters)).ToList();
                RaiseIn("QUERY", SerializeResult(result), result.Count);
                return result;
            }
            catch (SqlException ex)
            {
                RaiseError("QUERY", query, ex.Message);
                // SQL Server errors and any other failure get the same handling and differ only in
                // the message prefix. The original exception is kept as the inner exception.
                throw new LISSqlException("SQL query failed: " + ex.Message, query, server, database, ex);
            }
            catch (Exception ex)
            {
                RaiseError("QUERY", query, ex.Message);
                throw new LISSqlException("Database error: " + ex.Message, query, server, database, ex);
            }
        }

        /// <summary>
        /// QuerySingleAsync throws unless exactly one row comes back, so a missing or duplicated
        /// key ends up as a LISSqlException with the "Database error" prefix rather than a default
        /// value.
        /// </summary>
        public async Task<T> GetItemData<T, P>(string query, P parameters)
        {
            RaiseOut("QUERY", query, parameters);
            try
            {
                using IDbConnection connection = GetSqlConnection();
                var result = await connection.QuerySingleAsync<T>(query, parameters);
                RaiseIn("QUERY", Serialize(result));
                return result;
            }
            catch (SqlException ex)
            {
                RaiseError("QUERY", query, ex.Message);
                throw new LISSqlException("SQL query failed: " + ex.Message, query, server, database, ex);
            }
            catch (Exception ex)
            {
                RaiseError("QUERY", query, ex.Message);
                throw new LISSqlException("Database error: " + ex.Message, query, server, database, ex);
            }
        }

        /// <summary>
        /// Runs a non-query and only logs the affected-row count, so an UPDATE or DELETE that
        /// matches no rows completes without error and logs RowsAffected: 0.
        /// </summary>
        public async Task SaveData<T>(string query, T parameters)
        {
            RaiseOut("COMMAND", query, parameters);
            try
            {
                using IDbConnection connection = GetSqlConnection();
                var affected = await connection.ExecuteAsync(query, parameters);
                RaiseIn("COMMAND", $"RowsAffected: {affected}");
            }
            catch (SqlException ex)
            {
                RaiseError("COMMAND", query, ex.Message);
                throw new LISSqlException("SQL command failed: " + ex.Message, query, server, database, ex);
            }
            catch (Exception ex)
            {
                RaiseError("COMMAND", query, ex.Message);
                throw new LISSqlException("Database error: " + ex.Message, query, server, database, ex);
            }
        }

        /// <summary>
        /// Receives outgoing, incoming and error records for every call. With no subscriber, the
        /// Raise helpers do nothing.
        /// </summary>
        public event EventHandler<LISLogMessageEventArgs> OnRawSqlTraffic;

        private void RaiseOut(string operation, string query, object parameters)
        {
            OnRawSqlTraffic?.Invoke(this, new LISLogMessageEventArgs
            {
                Data = query + "\n-- parameters: " + Serialize(parameters),
                IsOut = true,
                Transport = "SQL", HttpMethod = operation, Url = $"Server={server};Database={database}"
            });
        }

        /// <summary>
        /// The row count travels in HttpStatusCode. A list query returning 3 rows logs 3, while
        /// single-item queries and commands leave it null and log 0.
        /// </summary>
        private void RaiseIn(string operation, string data, int? rowCount = null)
        {
            OnRawSqlTraffic?.Invoke(this, new LISLogMessageEventArgs
            {
                Data = data,
                IsOut = false,
                Transport = "SQL",
                HttpMethod = operation,
                Url = $"Server={server};Database={database}",
                HttpStatusCode = rowCount ?? 0
            });
        }

        /// <summary>
        /// Logged as incoming, with the error message first and the failing SQL on the next line.
        /// The parameters are not repeated here.
        /// </summary>
        private void RaiseError(string operation, string query, string errorMessage)
        {
            OnRawSqlTraffic?.Invoke(this, new LISLogMessageEventArgs
            {
                Data = $"SQL ERROR: {errorMessage}\n{query}",
                IsOut = false,
                Transport = "SQL",
                HttpMethod = operation,
                Url = $"Server={server};Database={database}"
            });
        }

        /// <summary>
        /// Null gives an empty string, and if JSON serialization throws it falls back to ToString,
        /// so logging never breaks the database call.
        /// </summary>
        private static string Serialize(object value)
        {
            if (value == null) return "";
            try { return JsonSerializer.Serialize(value); }
            catch { return value.ToString() ?? ""; }
        }

        /// <summary>
        /// Serializes the whole row list as one JSON array and falls back to ToString if that
        /// throws.
        /// </summary>
        private static string SerializeResult<T>(IEnumerable<T> rows)
        {
            try { return JsonSerializer.Serialize(rows); }
            catch { return rows.ToString() ?? ""; }
        }
    }
}
