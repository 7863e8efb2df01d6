/*
 * Adapts the SQL Server integration to the ILisDriver contract. The constructor creates the
 * data-access object, picks the database service from the configured driver type and subscribes to
 * its events. It then forwards raw SQL traffic, internal errors and automatic orders through its
 * own events. The public methods pass sample numbers, tests and results straight to that service.
 * Building an instance also starts that service's background queue monitor, whose first poll waits
 * for the configured delay.
 */
using PelreTo.LisLayer;
using PelreTo.LisLayer.Exceptions;
using PelreTo.LisLayer.LisEventArgs;
using PelreTo.LisLayer.Models;
using PelreTo.LisLayer.Models.LabDataStructure;
using PelreTo.LisLayer.Models.Settings;
using PelreTo.LisSqlServerDriver.DataAccess;
using PelreTo.LisSqlServerDriver.Services;

namespace PelreTo.LisSqlServerDriver
{
    public class LISSqlServerDriverService : ILisDriver
    {
        private readonly SqlDataAccess db;

        private readonly IDatabaseService dbService;

        private readonly int delay;

        private readonly SqlServerConnectionSettings connectionSettings;
        private readonly LabDataStructure labDataStructure;


        public event EventHandler<LISLogMessageEventArgs>? OnLISDriverLogMessage;

        public event EventHandler<LISAutomaticOrderMessageEventArgs>? OnLISDriverOrderMessage;

        public event EventHandler<LISInternalErrorEventArgs>? OnLISInternalError;

        public LISSqlServerDriverService(SqlServerConnectionSettings connectionSettings, LabDataStructure labDataStructure)
        {
            db = new SqlDataAccess(connectionSettings);
            db.OnRawSqlTraffic += Db_OnRawSqlTraffic;

            // Delay is configured in seconds and converted to milliseconds, so 5 becomes 5000. It
            // is both the wait before the first poll and the pause between polls.
            delay = (connectionSettings.Delay) * 1000;

            dbService = GetDatabaseService(db, connectionSettings.SQLDriverType, delay);

            dbService.OnInternalError += DbService_OnInternalError;
            dbService.OnOrderMessage += DbService_OnOrderMessage;

            this.connectionSettings = connectionSettings;
            this.labDataStructure = labDataStructure;
        }

        private void Db_OnRawSqlTraffic(object? sender, LISLogMessageEventArgs e)
        {
            OnLISDriverLogMessage?.Invoke(this, e);
        }

        /// <summary>
        /// Unlike the other two forwarders, this one keeps the original sender, which the monitor
        /// passes as null.
        /// </summary>
        private void DbService_OnOrderMessage(object? sender, LISAutomaticOrderMessageEventArgs e)
        {
            OnLISDriverOrderMessage?.Invoke(sender, e);
        }


        private void DbService_OnInternalError(object? sender, LISInternalErrorEventArgs e)
        {
            OnLISInternalError?.Invoke(this, e);
        }

        /// <summary>
        /// Only DigitalSoftInfinity is supported. Any other type throws LISSqlException, so the
        /// driver's constructor fails.
        /// </summary>
        protected static IDatabaseService GetDatabaseService(SqlDataAccess db, SQLServerDriverType type, int delay)
        {
            if (type == SQLServerDriverType.DigitalSoftInfinity)
            {
                return new DigitalSoftInfinityDatabaseService(db, delay);
            }
            throw new LISSqlException("Can't find SQL driver", null);
        }

        /// <summary>
        /// Only the sample number reaches the service. A sample absent from visitMaster surfaces as
        /// a LISSqlException rather than a null order.
        /// </summary>
        public async Task<LisOrder?> GetOrderBySampleNumberAsync(string SampleNumber, bool allTests, string deviceName = "", string sessionId = "", TimeSpan? requestTimeout = null)
        {
            var order = await dbService.GetOrderDataAsync(SampleNumber);

            return order;

        }

        public async Task SetOrderAsProcessedAsync(string SampleNumber, IEnumerable<string>? tests = null, string deviceName = "", string sessionId = "", TimeSpan? requestTimeout = null)
        {
            await dbService.SetOrderProcessed(SampleNumber, tests);
        }

        /// <summary>
        /// Results are written as one UPDATE at a time in list order. If one throws, the rest of
        /// the list is not saved.
        /// </summary>
        public async Task SaveResultsAsync(List<LisResult> results, string deviceName = "", string sessionId = "", TimeSpan? requestTimeout = null)
        {
            foreach (var result in results)
            {
                await dbService.SaveResultsAsync(result.Result, result.TestCode, result.SampleNumber);
            }
        }
        /// <summary>
        /// A null list from the service becomes an empty list.
        /// </summary>
        public async Task<List<LisTestData>> GetAllTestsAsync()
        {
            return await dbService.GetAllTestsAsync() ?? [];
        }

        public async Task<List<LisTestData>> GetTestsByFilterAsync(TestWhere where)
        {
            return await dbService.GetAllTestsAsync(where) ?? [];
        }
    }
}
