/*
 * Implements the database service for a SQL schema built around visitMaster, visitDetails,
 * testCodes and a Queue table. Construction starts a background loop that, after the configured
 * delay, repeatedly reads Queue and builds each queued sample's order from visitMaster and
 * visitDetails. It raises each order as an automatic order and then deletes the queue row. The
 * other methods serve the driver directly: looking up orders, writing results into visitDetails,
 * marking a visit's status and listing test codes. All SQL goes through the shared SqlDataAccess,
 * so every statement is logged and failures arrive as LISSqlException.
 */
using Dapper;
using PelreTo.LisLayer.LisEventArgs;
using PelreTo.LisLayer.Models;
using PelreTo.LisLayer.Models.LIS;
using PelreTo.LisSqlServerDriver.DataAccess;
using PelreTo.LisSqlServerDriver.Models;
using PelreTo.LisSqlServerDriver.Models.DigitalSoftInfinity;

namespace PelreTo.LisSqlServerDriver.Services
{
    public class DigitalSoftInfinityDatabaseService : IDatabaseService
    {
        private readonly SqlDataAccess db;

        private readonly int delay;

        public event EventHandler<LISInternalErrorEventArgs>? OnInternalError;

        public event EventHandler<LISAutomaticOrderMessageEventArgs>? OnOrderMessage;

        /// <summary>
        /// The monitor task is started and not awaited, so errors inside its loop surface only
        /// through OnInternalError.
        /// </summary>
        public DigitalSoftInfinityDatabaseService(SqlDataAccess db, int delay)
        {
            Task.Run(async () =>
            {
                // wait for the configured delay to allow the driver to get ready
                await Task.Delay(delay);

                // start the monitor loop
                await MonitorAsync();

                // do not wait for observer to finish
            });

            this.db = db;
            this.delay = delay;
        }

        public async Task SaveResultsAsync(string result, string testCode, string SampleNumber)
        {
            // Matches a row by sample and test code. If none matches, nothing is written and no
            // error is raised.
            var sql = "UPDATE visitDetails SET result=@result WHERE vism_seq = @SampleNumber AND Sub_seq=@testCode";
            var p = new
            {
                testCode = testCode,
                result = result,
                SampleNumber = SampleNumber
            };
            await db.SaveData(sql, p);
        }

        public async Task<IEnumerable<Queue>> GetAllQueueAsync()
        {
            var query = @"SELECT vism_seq As SampleNumber From Queue";

            return await db.GetData<Queue, dynamic>(query, new { });
        }

        /// <summary>
        /// Throws through GetItemData when the sample has no visitMaster row or several distinct
        /// ones. The visit date becomes a 14-digit yyyyMMddHHmmss string and the birth date
        /// yyyyMMdd.
        /// </summary>
        public async Task<LisOrder?> GetOrderDataAsync(string SampleNumber)
        {
            /// Get sample basic data
            var order = new LisOrder();

            var query = @"SELECT DISTINCT vism_seq AS SampleNumber,vism_date AS TransactionDate,patName AS PatientName,patId as PatientId, DOB AS DateOfBirth,Gender AS Sex FROM visitMaster WHERE vism_seq=@SampleNumber";
            var p = new
            {
                SampleNumber
            };

            var data = await db.GetItemData<Transaction, dynamic>(query, p);

            order.SampleNumber = SampleNumber;
            order.TransactionDate = data.TransactionDate.ToString("yyyyMMddHHmmss");

            // Sex "Female" maps to 'F', and any other value, including empty, maps to 'M'.
            var patient = new Patient()
            {
                Name = data.PatientName,
                ID = data.PatientId,
                DateOfBirth = data.DateOfBirth.ToString("yyyyMMdd"),
                Sex = data.Sex == "Female" ? 'F' : 'M',
            };

            order.Patient = patient;

            var tests = await GetSampleTestsAsync(SampleNumber);

            // The as-cast works because GetData hands back a List. A sample with no visitDetails
            // rows gets an empty test list.
            order.Tests = tests as List<string> ?? [];



            return order;
        }

        public async Task<IEnumerable<string>> GetSampleTestsAsync(string SampleNumber)
        {
            // Get tests in the order
            var query = @"SELECT DISTINCT Sub_seq FROM visitDetails WHERE vism_seq=@SampleNumber";
            var p = new
            {
                SampleNumber,
            };


            return await db.GetData<string, dynamic>(query, p);
        }

        /// <summary>
        /// With a filter, WHERE 1=1 lets each non-empty criterion append its own AND clause, so
        /// Name "glu" becomes LIKE '%glu%'. A filter with neither Name nor Code set returns every
        /// test. In both branches the as-cast yields the List built by GetData.
        /// </summary>
        public async Task<List<LisTestData>> GetAllTestsAsync(TestWhere? where = null)
        {
            if (where != null)
            {
                var parameters = new DynamicParameters();
                var query = @"SELECT [Test_Seq] AS ID,[Test_Code] AS Code,[Test_Name] AS Name FROM [testCodes] WHERE 1=1";

                if (!string.IsNullOrEmpty(where.Name))
                {
                    query += " AND Test_Name LIKE @Name";
                    parameters.Add("Name", "%" + where.Name + "%");
                }

                if (!string.IsNullOrEmpty(where.Code))
                {
                    query += " AND Test_Code LIKE @Code";
                    parameters.Add("Code", "%" + where.Code + "%");
                }

                return await db.GetData<LisTestData, dynamic>(query, parameters) as List<LisTestData>;
            }
            else
            {
                var query = @"SELECT CAST([Test_Seq] AS varchar(10)) AS ID,[Test_Code] AS Code,[Test_Name] AS Name FROM [testCodes]";

                return await db.GetData<LisTestData, dynamic>(query, new { }) as List<LisTestData>;
            }
        }

        /// <summary>
        /// Deleting by sample number removes every queue row for that sample, including duplicates.
        /// </summary>
        protected async Task DeleteQueueRecord(string SampleNumber)
        {
            // remove test from queue list
            var query = @"DELETE FROM Queue WHERE vism_seq =@SampleNumber";
            var p = new
            {
                SampleNumber
            };
            await db.SaveData(query, p);
        }

        /// <summary>
        /// Updates the whole visit by sample number. No per-test status is written.
        /// </summary>
        public async Task SetOrderProcessed(string SampleNumber, IEnumerable<string>? tests = null)
        {
            var query = @"UPDATE [visitMaster] SET [status] = 2 WHERE vism_seq=@SampleNumber";
            var p = new
            {
                SampleNumber
            };

            await db.SaveData(query, p);
        }

        /// <summary>
        /// Never returns. Each sample is handled separately: on success it raises OnOrderMessage,
        /// deletes the queue row and pauses 2 seconds. On failure it raises OnInternalError and
        /// still deletes the queue row, so a failing sample is not retried. A failure while reading
        /// the queue itself, or in the error-path delete, is reported by the outer catch. The loop
        /// then waits delay milliseconds before polling again.
        /// </summary>
        public async Task MonitorAsync()
        {
            while (true)
            {
                try
                {
                    var queueItems = await GetAllQueueAsync();

                    foreach (var queue in queueItems)
                    {
                        try
                        {
                            var order = await GetOrderDataAsync(queue.SampleNumber);

                            if (order != null)
                            {
                                // Raised with a null sender and a fixed device name. The queue row
                                // is removed only after all handlers return.
                                OnOrderMessage?.Invoke(null, new LISAutomaticOrderMessageEventArgs() { Order = order, DeviceName = "Infinity" });
                                await DeleteQueueRecord(queue.SampleNumber);
                            }
                            await Task.Delay(2000);
                        }
                        catch (Exception ex)
                        {
                            var message = "Error getting " + queue.SampleNumber + " : " + ex.Message;
                            OnInternalError?.Invoke(null, new LISInternalErrorEventArgs { Message = message, Location = "Monitor" });
                            await DeleteQueueRecord(queue.SampleNumber);
                        }
                    }
                }
                catch (Exception ex)
                {
                    OnInternalError?.Invoke(null, new LISInternalErrorEventArgs { Message = ex.Message, Location = "Monitor" });
                }
                await Task.Delay(delay);
            }
        }
    }
}
