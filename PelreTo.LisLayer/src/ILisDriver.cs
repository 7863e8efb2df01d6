/*
 * Contract for an LIS driver. It fetches an order by sample number, marks that sample's tests as
 * processed, saves results, and reads the test catalog, either all tests or filtered by a
 * TestWhere. Three events report log traffic, internal errors, and orders arriving with a device
 * name. The optional device name, session id and timeout default to empty strings and null.
 */
using PelreTo.LisLayer.LisEventArgs;
using PelreTo.LisLayer.Models;

namespace PelreTo.LisLayer;

public interface ILisDriver
{
    event EventHandler<LISLogMessageEventArgs>? OnLISDriverLogMessage;
    event EventHandler<LISInternalErrorEventArgs>? OnLISInternalError;
    event EventHandler<LISAutomaticOrderMessageEventArgs>? OnLISDriverOrderMessage;

    Task<LisOrder> GetOrderBySampleNumberAsync(
        string SampleNumber,
        bool allTests,
        string deviceName = "",
        string sessionId = "",
        TimeSpan? requestTimeout = null);

    Task SetOrderAsProcessedAsync(
        string SampleNumber,
        IEnumerable<string> tests,
        string deviceName = "",
        string sessionId = "",
        TimeSpan? requestTimeout = null);

    Task SaveResultsAsync(
        List<LisResult> results,
        string deviceName = "",
        string sessionId = "",
        TimeSpan? requestTimeout = null);

    Task<List<LisTestData>> GetAllTestsAsync();

    Task<List<LisTestData>> GetTestsByFilterAsync(TestWhere where);
}
