/*
 * Defines what the driver needs from a schema-specific database service: order lookup, result
 * writing, status marking, test listing and queue access, plus the two events the driver forwards.
 * MonitorAsync is the polling loop that raises OnOrderMessage, and the shown implementation starts
 * it itself.
 */
using PelreTo.LisLayer.LisEventArgs;
using PelreTo.LisLayer.Models;
using PelreTo.LisSqlServerDriver.Models;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace PelreTo.LisSqlServerDriver.Services
{
    public interface IDatabaseService
    {
        public event EventHandler<LISInternalErrorEventArgs> OnInternalError;
        public event EventHandler<LISAutomaticOrderMessageEventArgs> OnOrderMessage;

        public Task SaveResultsAsync(string result, string testCode, string SampleNumber);

        public Task<IEnumerable<Queue>> GetAllQueueAsync();
        /// <summary>
        /// The shown implementation throws rather than returning null when the sample is missing.
        /// </summary>
        public Task<LisOrder?> GetOrderDataAsync(string SampleNumber);
        public Task<IEnumerable<string>> GetSampleTestsAsync(string SampleNumber);
        public Task<List<LisTestData>> GetAllTestsAsync(TestWhere? where = null);
        public Task MonitorAsync();

        public Task SetOrderProcessed(string SampleNumber, IEnumerable<string>? tests = null);
    }
}
