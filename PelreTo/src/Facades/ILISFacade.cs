using PelreTo.LisLayer.LisEventArgs;
using PelreTo.LisLayer.Models;
using PelreTo.LisLayer.Models.Settings;
using PelreTo.Models;

namespace PelreTo.Facades
{
    /// <summary>
    /// Facade for LIS integration operations.
    /// Provides access to laboratory information system commands and settings.
    /// </summary>
    public interface ILISFacade
    {
        /// <summary>
        /// Event raised when LIS action is needed.
        /// </summary>
        event EventHandler<LISActionNeededEventArgs> OnLISActionNeeded;

        /// <summary>
        /// Raised after an HTTP API call completes in the LIS layer.
        /// Carries endpoint, status, and duration without including credentials or response bodies.
        /// </summary>
        event EventHandler<ApiCallDetailsEventArgs> OnApiCallCompleted;

        /// <summary>
        /// Raised for infrastructure-level LIS log messages (e.g. HTTP failures in GetOrder/SaveResult)
        /// that do not belong to a specific device session. Handlers should forward these to
        /// ILoggingFacade.LogSystem(LogComponent.LIS).
        /// </summary>
        event EventHandler<LISLogMessageEventArgs> OnLISLogMessage;

        /// <summary>
        /// Raised when the LIS layer has completed a non-verbose operation worth surfacing to the
        /// device log (e.g. order fetched with test count, result accepted/rejected). Handlers
        /// should forward these to ILoggingFacade.LogDevice so they appear in the device log panel.
        /// </summary>
        event EventHandler<LISAutomaticOrderMessageEventArgs> OnLISAutomaticOrderMessage;

        /// <summary>
        /// Initializes the LIS driver.
        /// </summary>
        void Initialize();

        /// <summary>
        /// Gets all available tests from LIS.
        /// </summary>
        /// <param name="useTestEnvironment">If true, uses lis_tests driver (for diagnostics). If false, uses production driver.</param>
        /// <returns>List of test data.</returns>
        List<LisTestData> GetAllTests(bool useTestEnvironment = false);

        /// <summary>
        /// Gets test data from LIS by filter criteria.
        /// </summary>
        /// <param name="where">Filter criteria.</param>
        /// <param name="useTestEnvironment">If true, uses lis_tests driver (for diagnostics). If false, uses production driver.</param>
        /// <returns>List of matching test data.</returns>
        List<LisTestData> GetLisTestDataByFilter(TestWhere @where, bool useTestEnvironment = false);

        /// <summary>
        /// Returns the currently effective test search mode (imetric/vitros).
        /// </summary>
        string GetLisTestSearchMode();

        /// <summary>
        /// Returns the maximum age (seconds) of cached test data before it is considered stale.
        /// </summary>
        int GetLisTestsCacheTtlSeconds();

        /// <summary>
        /// Refreshes the LIS test catalog cache and returns the freshly loaded list.
        /// Useful for FrmTestPick when the user requests "Refresh from LIS".
        /// </summary>
        List<LisTestData> RefreshTestsCache(bool useTestEnvironment = false);

        /// <summary>
        /// Gets an order by sample number from LIS.
        /// When requestTimeout is provided, overrides the configured HTTP timeout for this request —
        /// use a short value (e.g. TimeSpan.FromSeconds(2)) for live polling during device warmup
        /// to prevent listener thread stalls behind blocking HTTP calls.
        /// </summary>
        /// <param name="sampleNumber">Sample number to search for.</param>
        /// <param name="allTests">If true, requests the full test list from LIS (editor); nonstandard scope whose response is not cached.</param>
        /// <param name="deviceName">Device name for logging context.</param>
        /// <param name="sessionId">Session ID for logging correlation.</param>
        /// <param name="requestTimeout">Optional timeout override for this specific request.</param>
        /// <param name="useTestEnvironment">If true, uses lis_tests driver (for diagnostics). If false, uses production driver.</param>
        /// <returns>LIS order if found; otherwise null.</returns>
        LisOrder? GetOrderBySampleNumber(string sampleNumber, bool allTests = false, string deviceName = "", string sessionId = "",
            TimeSpan? requestTimeout = null, bool useTestEnvironment = false);

        /// <summary>
        /// Gets an order by sample number from LIS and returns the raw response body.
        /// Used for diagnostics to enable field-level mapping validation.
        /// </summary>
        /// <param name="sampleNumber">Sample number to search for.</param>
        /// <param name="allTests">If true, requests the full test list from LIS.</param>
        /// <param name="deviceName">Device name for logging context.</param>
        /// <param name="sessionId">Session ID for logging correlation.</param>
        /// <param name="requestTimeout">Optional timeout override for this specific request.</param>
        /// <param name="useTestEnvironment">If true, uses lis_tests driver (for diagnostics). If false, uses production driver.</param>
        /// <returns>Tuple of (LisOrder, rawResponseBody). LisOrder may be null if not found.</returns>
        (LisOrder? order, string? rawResponseBody) GetOrderWithRawResponse(
            string sampleNumber, bool allTests = false, string deviceName = "", string sessionId = "",
            TimeSpan? requestTimeout = null, bool useTestEnvironment = false);

        /// <summary>
        /// Saves test results to LIS.
        /// </summary>
        /// <param name="results">Results to save.</param>
        /// <param name="deviceName">Device name for logging context.</param>
        /// <param name="sessionId">Session ID for logging correlation.</param>
        /// <param name="requestTimeout">Optional timeout override for this specific request.</param>
        void SaveResult(List<LisResult> results, string deviceName = "", string sessionId = "",
            TimeSpan? requestTimeout = null, bool useTestEnvironment = false);

        /// <summary>
        /// Sets an order as processed in LIS.
        /// </summary>
        /// <param name="sampleNumber">Sample number.</param>
        /// <param name="tests">Tests that were processed.</param>
        /// <param name="deviceName">Device name for logging context.</param>
        /// <param name="sessionId">Session ID for logging correlation.</param>
        /// <param name="requestTimeout">Optional timeout override for this specific request.</param>
        void SetOrderAsProcessed(string sampleNumber, IEnumerable<string> tests,
            string deviceName = "", string sessionId = "",
            TimeSpan? requestTimeout = null, bool useTestEnvironment = false);

        /// <summary>
        /// Gets the production LIS driver connection settings. Used by Settings → HTTP tab.
        /// </summary>
        LISDriverSettings GetDriverTypeSettings();

        /// <summary>
        /// Gets the test LIS driver connection settings. Used by Settings → Test tab.
        /// </summary>
        LISDriverSettings GetTestDriverTypeSettings();

        /// <summary>
        /// Saves the non-sensitive production LIS driver settings used by users and support log exports.
        /// </summary>
        void SaveDriverTypeSettings(LISDriverSettings settings);

        /// <summary>
        /// Saves the LIS HTTP connection settings.
        /// </summary>
        void SaveDriverTypeSettings(HttpConnectionSettings settings);

        /// <summary>
        /// Saves the LIS SQL Server connection settings.
        /// </summary>
        void SaveDriverTypeSettings(SqlServerConnectionSettings settings);

        /// <summary>
        /// Saves the non-sensitive test LIS driver settings used by diagnostics.
        /// </summary>
        void SaveTestDriverTypeSettings(LISDriverSettings settings);
    }
}
