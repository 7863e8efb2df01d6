/*
 * Formats the monitor log lines for one device session. Each line is tagged with the device name
 * and session id fixed at construction and sent through IMonitorFacade at Info, Success, Warning
 * or Error level. Session start, completion, failure, LIS connection errors and timeouts each
 * write the same dashed separator line, which keeps one session's lines apart from the next in the
 * monitor. The methods keep no state beyond the three fields and can be called in any order.
 * Several leave optional parts out when they are empty, and the test lists in LogOrderDetails,
 * LogLisMarkedProcessed and LogMarkingOrderProcessed show at most ten names.
 */
using PelreTo.Facades;
using PelreTo.LisLayer.Models;
using PelreTo.LisLayer.Exceptions;
using PelreTo.DatabaseLayer.Models;

namespace PelreTo.Helpers.Evaluator
{
    /// <summary>
    /// Helper class to standardize monitor message formatting across the application
    /// Eliminates duplicate message creation code throughout the codebase
    /// </summary>
    public class MonitorMessageTemplates
    {
        /// <summary>
        /// Stored as given, without checks, and passed unchanged to every facade call.
        /// </summary>
        private readonly string _deviceName;
        private readonly string _sessionId;
        private readonly IMonitorFacade _monitor;

        public MonitorMessageTemplates(string deviceName, string sessionId, IMonitorFacade monitor)
        {
            _deviceName = deviceName;
            _sessionId = sessionId;
            _monitor = monitor;
        }

        /// <summary>
        /// Log session start message
        /// </summary>
        public void LogSessionStart()
        {
            // The separator comes first here and last in the methods that end a session, so
            // consecutive sessions stay divided.
            _monitor.LogInfo(_deviceName, "────────────────────────────────────────", _sessionId);
            _monitor.LogInfo(_deviceName, "Starting session...", _sessionId);
        }

        /// <summary>
        /// Log order request message
        /// </summary>
        public void LogOrderRequest(string sampleId)
        {
            _monitor.LogInfo(_deviceName, $"Order request for sample {sampleId}", _sessionId);
        }

        /// <summary>
        /// Log results received message
        /// </summary>
        public void LogResultsReceived(string sampleId)
        {
            _monitor.LogInfo(_deviceName, $"Results for sample {sampleId}", _sessionId);
        }

        /// <summary>
        /// Log session completion
        /// </summary>
        public void LogSessionComplete()
        {
            _monitor.LogInfo(_deviceName, "Session completed", _sessionId);
            _monitor.LogInfo(_deviceName, "────────────────────────────────────────", _sessionId);
        }

        /// <summary>
        /// Logs at Error level, then closes the session block with the separator.
        /// </summary>
        public void LogSessionFailed(string sampleId, string reason)
        {
            _monitor.LogError(_deviceName, $"Session failed for sample {sampleId}: {reason}", _sessionId);
            _monitor.LogInfo(_deviceName, "────────────────────────────────────────", _sessionId);
        }

        public void LogTestResult(string deviceCode, string testName, string value, string unit = "", string subTestCode = "")
        {
            // Unit and sub-test code are optional. LogTestResult("GLU", "Glucose", "5.4",
            // "mmol/L") gives "GLU (Glucose): 5.4 mmol/L"; with subTestCode "A" and no name it
            // gives "GLU->A: 5.4 mmol/L".
            var unitStr = string.IsNullOrEmpty(unit) ? "" : $" {unit}";
            var codeStr = !string.IsNullOrEmpty(subTestCode) ? $"{deviceCode}->{subTestCode}" : deviceCode;
            var message = !string.IsNullOrEmpty(testName)
                ? $"{codeStr} ({testName}): {value}{unitStr}"
                : $"{codeStr}: {value}{unitStr}";
            _monitor.LogInfo(_deviceName, message, _sessionId);
        }

        public void LogTestIgnored(string deviceCode, string testName = "", string reason = "not mapped", string subTestCode = "", string value = "")
        {
            var codeStr = !string.IsNullOrEmpty(subTestCode) ? $"{deviceCode}->{subTestCode}" : deviceCode;
            // Same layout as LogTestResult but at Warning level. With only a code it reads "GLU -
            // IGNORED: not mapped", and a value adds " = 5.4" after the code or name.
            var valueStr = !string.IsNullOrEmpty(value) ? $" = {value}" : "";
            var message = !string.IsNullOrEmpty(testName)
                ? $"{codeStr} ({testName}){valueStr} - IGNORED: {reason}"
                : $"{codeStr}{valueStr} - IGNORED: {reason}";
            _monitor.LogWarning(_deviceName, message, _sessionId);
        }

        /// <summary>
        /// Log error with processing details
        /// </summary>
        public void LogProcessingError(string sampleId, string errorDescription)
        {
            _monitor.LogError(_deviceName, $"Processing error for sample {sampleId}: {errorDescription}", _sessionId);
        }

        /// <summary>
        /// Variant for errors that are not tied to a sample.
        /// </summary>
        public void LogProcessingError(string errorDescription)
        {
            _monitor.LogError(_deviceName, $"Processing error: {errorDescription}", _sessionId);
        }

        /// <summary>
        /// Pairs with LogLisReply: the request line shows an hourglass, and the reply line shows a
        /// check mark with the elapsed time.
        /// </summary>
        public void LogLisRequest(string operation)
        {
            _monitor.LogInfo(_deviceName, $"⏳ {operation} — asking LIS...", _sessionId);
        }

        public void LogLisReply(string operation, long elapsedMs, int testCount = -1)
        {
            // A negative testCount, the default -1, leaves the count out of the line; 0 is still
            // shown as "(0 tests)".
            var countStr = testCount >= 0 ? $" ({testCount} tests)" : "";
            _monitor.LogInfo(_deviceName, $"✓ LIS reply received in {elapsedMs}ms{countStr} — {operation}", _sessionId);
        }

        public void LogLisSaved(long elapsedMs)
        {
            _monitor.LogSuccess(_deviceName, $"✓ Results saved to LIS in {elapsedMs}ms", _sessionId);
        }

        public void LogLisMarkedProcessed(int count, List<string> tests, long elapsedMs)
        {
            // Only the first ten names are joined, and ", ..." marks the rest. The count shown is
            // the count argument, not tests.Count.
            var testsStr = string.Join(", ", tests.Take(10));
            if (tests.Count > 10)
            {
                testsStr += ", ...";
            }
            _monitor.LogSuccess(_deviceName, $"✓ Marked as processed in LIS ({count} tests: {testsStr}) ({elapsedMs}ms)", _sessionId);
        }

        /// <summary>
        /// The request, resolved and cached lines follow the wording TestResultProcessor uses when
        /// it resolves a shared device code through the LIS.
        /// </summary>
        public void LogTestResolutionRequest(string deviceCode, int candidateCount, string candidateList)
        {
            _monitor.LogInfo(_deviceName, $"⏳ {deviceCode} matches {candidateCount} configured tests ({candidateList}) — asking LIS...", _sessionId);
        }

        public void LogTestResolutionResolved(string deviceCode, string lisTestId, long elapsedMs)
        {
            _monitor.LogInfo(_deviceName, $"✓ LIS reply in {elapsedMs}ms → {deviceCode} resolved to {lisTestId}", _sessionId);
        }

        public void LogTestResolutionCached(string deviceCode, string lisTestId)
        {
            _monitor.LogInfo(_deviceName, $"↻ {deviceCode}: reusing cached LIS resolution → {lisTestId}", _sessionId);
        }

        public void LogTestResultMapped(string deviceCode, string value, string unit, string lisTestId, string lisSubTestCode)
        {
            var unitStr = string.IsNullOrEmpty(unit) ? "" : $" {unit}";
            // The target is "lisTestId/subCode" when a LIS sub-test code is given, otherwise just
            // the LIS test id.
            var targetStr = string.IsNullOrEmpty(lisSubTestCode) ? lisTestId : $"{lisTestId}/{lisSubTestCode}";
            _monitor.LogInfo(_deviceName, $"→ {deviceCode}: {value}{unitStr} → {targetStr}", _sessionId);
        }

        public void LogOrderMappingRow(string lisTestId, string lisTestName, string deviceCode, bool mapped)
        {
            var nameStr = string.IsNullOrEmpty(lisTestName) ? "" : $" ({lisTestName})";
            // An unmapped row shows a dash in place of the device code.
            var codeStr = mapped ? deviceCode : "—";
            var statusStr = mapped ? "✓ mapped" : "✗ no device test configured";
            _monitor.LogInfo(_deviceName, $"  {lisTestId}{nameStr} → {codeStr}   {statusStr}", _sessionId);
        }

        /// <summary>
        /// mappedCount and totalCount are printed as given and are not checked against each other.
        /// </summary>
        public void LogOrderMappingSummary(int mappedCount, int totalCount)
        {
            _monitor.LogInfo(_deviceName, $"Sending {mappedCount} of {totalCount} ordered tests to device", _sessionId);
        }

        public void LogSessionSummary(int mapped, int unmapped, double elapsedSeconds)
        {
            // Elapsed seconds print with one decimal place in the current culture, so 12.34 shows
            // as 12.3.
            _monitor.LogInfo(_deviceName, $"Session summary: {mapped} mapped · {unmapped} unmapped · {elapsedSeconds:0.0}s", _sessionId);
        }

        /// <summary>
        /// attempt and maxRetries print as given, for example "(3/3)", followed by the context and
        /// FAILED.
        /// </summary>
        public void LogMaxRetriesReached(int attempt, int maxRetries, string context)
        {
            _monitor.LogError(_deviceName, $"❌ Max retry attempts reached ({attempt}/{maxRetries}) - {context} FAILED", _sessionId);
        }

        public void LogNoValidResults(string sampleId = "")
        {
            // An empty sampleId leaves out the " for sample" phrase.
            var sampleStr = string.IsNullOrEmpty(sampleId) ? "" : $" for sample {sampleId}";
            _monitor.LogWarning(_deviceName, $"No valid results to save{sampleStr}", _sessionId);
        }

        /// <summary>
        /// kind defaults to "QC/Calibration", which gives "QC/Calibration result ignored".
        /// </summary>
        public void LogQcIgnored(string kind = "QC/Calibration")
        {
            _monitor.LogInfo(_deviceName, $"{kind} result ignored", _sessionId);
        }

        public void LogInvalidFormat(string detail)
        {
            _monitor.LogWarning(_deviceName, $"Invalid format: {detail}", _sessionId);
        }

        /// <summary>
        /// Connect is logged as Success and disconnect as Warning.
        /// </summary>
        public void LogDeviceConnected()
        {
            _monitor.LogSuccess(_deviceName, "Device connected", _sessionId);
        }

        public void LogDeviceDisconnected()
        {
            _monitor.LogWarning(_deviceName, "Device disconnected", _sessionId);
        }

        /// <summary>
        /// source is inserted as given, so "LIS" gives "Order canceled by LIS".
        /// </summary>
        public void LogOrderCanceled(string source)
        {
            _monitor.LogWarning(_deviceName, $"Order canceled by {source}", _sessionId);
        }

        public void LogResultsSummary(string sampleId, int count)
        {
            _monitor.LogInfo(_deviceName, $"Received {count} results for sample {sampleId}", _sessionId);
        }

        public void LogOrderReceived(string sampleId, List<string> tests)
        {
            // Lists every test name, with no ten-item limit.
            var testsStr = string.Join(", ", tests);
            _monitor.LogInfo(_deviceName, $"Order received for sample {sampleId}: {tests.Count} tests ({testsStr})", _sessionId);
        }

        /// <summary>
        /// testCount is printed as passed, separately from the number of names in tests.
        /// </summary>
        public void LogOrderRetrieved(int testCount, List<string> tests)
        {
            var testsStr = string.Join(", ", tests);
            _monitor.LogInfo(_deviceName, $"Retrieved from LIS: {testCount} tests ({testsStr})", _sessionId);
        }

        public void LogOrderSentToDevice()
        {
            _monitor.LogInfo(_deviceName, "Sending order to device", _sessionId);
        }

        public void LogRequestingOrderFromLIS()
        {
            _monitor.LogInfo(_deviceName, "Requesting order from LIS...", _sessionId);
        }

        public void LogOrderDetails(LisOrder order)
        {
            // An empty priority prints as "Normal" and an empty sample type as "Unknown".
            var priority = string.IsNullOrEmpty(order.Priority) ? "Normal" : order.Priority;
            var sampleType = string.IsNullOrEmpty(order.SampleType) ? "Unknown" : order.SampleType;
            _monitor.LogInfo(_deviceName, $"Sample: {order.SampleNumber} | Priority: {priority} | Type: {sampleType}", _sessionId);

            // order.Patient and order.Tests must be non-null, since they are read directly. An age
            // of 0 or less prints as N/A, and any sex other than 'M' or 'F' prints as U.
            var patient = order.Patient;
            var ageStr = patient.Age > 0 ? $"{patient.Age}{patient.AgeUnit}" : "N/A";
            var sexStr = patient.Sex == 'M' ? "M" : patient.Sex == 'F' ? "F" : "U";
            var nameStr = string.IsNullOrEmpty(patient.Name) ? "N/A" : patient.Name;
            _monitor.LogInfo(_deviceName, $"Patient: {nameStr} | ID: {patient.ID} | Age: {ageStr} | Sex: {sexStr}", _sessionId);

            // Same ten-name limit, with the full count taken from order.Tests.Count.
            var testsStr = string.Join(", ", order.Tests.Take(10));
            if (order.Tests.Count > 10)
            {
                testsStr += ", ...";
            }
            _monitor.LogInfo(_deviceName, $"Tests ordered: {order.Tests.Count} tests ({testsStr})", _sessionId);
        }

        public void LogPreparingOrderMessage()
        {
            _monitor.LogInfo(_deviceName, "Preparing order message...", _sessionId);
        }

        public void LogTestsToSend(List<TestData> testsToSend)
        {
            // An empty list logs nothing, not even the header line.
            if (testsToSend.Count == 0)
            {
                return;
            }

            _monitor.LogInfo(_deviceName, $"Tests to send: {testsToSend.Count}", _sessionId);
            foreach (var test in testsToSend)
            {
                // A null name, device code or LIS id falls back to "Unknown" or empty text, so
                // each row still prints.
                var name = test.Name ?? "Unknown";
                var code = test.Code ?? "";
                var lisId = test.LISTestID ?? "";
                _monitor.LogInfo(_deviceName, $"  {name} (Device: {code}, LIS: {lisId})", _sessionId);
            }
        }

        public void LogDeviceAcknowledged()
        {
            _monitor.LogInfo(_deviceName, "Device acknowledged", _sessionId);
        }

        public void LogOrderTransmissionComplete()
        {
            _monitor.LogInfo(_deviceName, "Order transmission complete", _sessionId);
        }

        /// <summary>
        /// Same ten-name limit as LogLisMarkedProcessed, but the count shown is the list's own
        /// length.
        /// </summary>
        public void LogMarkingOrderProcessed(List<string> processedTestIds)
        {
            var testsStr = string.Join(", ", processedTestIds.Take(10));
            if (processedTestIds.Count > 10)
            {
                testsStr += ", ...";
            }
            _monitor.LogInfo(_deviceName, $"Marking as processed: {processedTestIds.Count} tests ({testsStr})", _sessionId);
        }

        public void LogLISSaving(int count)
        {
            _monitor.LogInfo(_deviceName, $"Saving {count} results to LIS", _sessionId);
        }

        /// <summary>
        /// Both overloads end with the separator. This one logs a fixed message; the other logs the
        /// exception's own text from ToMonitorMessage.
        /// </summary>
        public void LogLISError(string operation)
        {
            _monitor.LogError(_deviceName, $"LIS connection failed - {operation}", _sessionId);
            _monitor.LogInfo(_deviceName, "────────────────────────────────────────", _sessionId);
        }

        public void LogLISError(string operation, LISConnectionException exception)
        {
            var message = exception.ToMonitorMessage();
            _monitor.LogError(_deviceName, $"LIS Error ({operation}): {message}", _sessionId);
            _monitor.LogInfo(_deviceName, "────────────────────────────────────────", _sessionId);
        }

        public void LogRetry(int attempt, int maxRetries)
        {
            _monitor.LogWarning(_deviceName, $"⟳ RETRY: Attempt {attempt}/{maxRetries}", _sessionId);
        }

        /// <summary>
        /// Same Warning line as LogRetry, with the reason appended after a dash.
        /// </summary>
        public void LogRetryWithReason(int attempt, int maxRetries, string reason)
        {
            _monitor.LogWarning(_deviceName, $"⟳ RETRY: Attempt {attempt}/{maxRetries} - {reason}", _sessionId);
        }

        public void LogSessionTimeout(int seconds, string sampleId = "")
        {
            // As in LogNoValidResults, an empty sampleId drops the sample phrase; the separator
            // then closes the session block.
            var sampleStr = string.IsNullOrEmpty(sampleId) ? "" : $" for sample {sampleId}";
            _monitor.LogWarning(_deviceName, $"⏱ Session timed out after {seconds}s{sampleStr}", _sessionId);
            _monitor.LogInfo(_deviceName, "────────────────────────────────────────", _sessionId);
        }
    }
}
