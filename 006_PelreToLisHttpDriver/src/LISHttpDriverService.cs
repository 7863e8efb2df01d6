using PelreTo.LisLayer;
using PelreTo.LisLayer.LisEventArgs;
using PelreTo.LisLayer.Models;
using PelreTo.LisLayer.Models.LabDataStructure;
using PelreTo.LisLayer.Models.Settings;

namespace PelreTo.LisHttpDriver
{
    public class LISHttpDriverService : ILisDriver
    {
        private readonly HttpConnectionSettings connectionSettings;
        private readonly LabDataStructure labDataStructure;

        public event EventHandler<LISLogMessageEventArgs>? OnLISDriverLogMessage;
        public event EventHandler<LISAutomaticOrderMessageEventArgs>? OnLISDriverOrderMessage;
        public event EventHandler<LISInternalErrorEventArgs>? OnLISInternalError;

        public LISHttpDriverService(HttpConnectionSettings connectionSettings, LabDataStructure labDataStructure)
        {
            this.connectionSettings = connectionSettings;
            this.labDataStructure = labDataStructure;
        }

        public Task<LisOrder> GetOrderBySampleNumberAsync(string SampleNumber, bool allTests, string deviceName = "", string sessionId = "", TimeSpan? requestTimeout = null) => throw new NotImplementedException();
        public Task SetOrderAsProcessedAsync(string SampleNumber, IEnumerable<string> tests, string deviceName = "", string sessionId = "", TimeSpan? requestTimeout = null) => throw new NotImplementedException();
        public Task SaveResultsAsync(List<LisResult> results, string deviceName = "", string sessionId = "", TimeSpan? requestTimeout = null) => throw new NotImplementedException();
        public Task<List<LisTestData>> GetAllTestsAsync() => throw new NotImplementedException();
        public Task<List<LisTestData>> GetTestsByFilterAsync(TestWhere where) => throw new NotImplementedException();
    }
}
