using System.Diagnostics;
using System.Text;
using System.Text.Json;
using PelreTo.DatabaseLayer.Models;
using PelreTo.Enums.Logging;
using PelreTo.Facades;
using PelreTo.Facades.Implementations;
using PelreTo.Helpers.Core;
using PelreTo.Helpers.Evaluator;
using PelreTo.Helpers.Logging;
using PelreTo.LisLayer.Exceptions;
using PelreTo.LisLayer.Models;
using PelreTo.Models;
using PelreTo.Models.AppEventArgs;
using PelreTo.Models.Logging;
using PelreTo.Services;

namespace PelreTo.Evaluators
{
    /// <summary>
    /// Base of every analyzer driver. The device hands it the received text through GetMessage;
    /// the subclass parses it in Eval and answers through SendMessage. The base keeps the session
    /// (id, barcode, per-session caches, the one-shot timeout), talks to the LIS through
    /// LISDataService, maps device results through TestResultProcessor and writes the raw, device,
    /// system, verbose and monitor logs.
    /// </summary>
    public abstract class Evaluator
    {
        private static IMonitorFacade s_monitor = NullMonitorFacade.Instance;

        /// <summary>
        /// Serialises the device's receive threads, the session timer and the keep-alive tickers.
        /// </summary>
        private readonly object _sync = new();
        private readonly Dictionary<string, LisOrder> _sessionOrders = new();
        private readonly Dictionary<string, TestData?> _resolutionCache = new();
        private SessionType _sessionType = SessionType.Result;
        private string _connectionId = "";

        public static void SetMonitorFacade(IMonitorFacade monitor)
        {
            s_monitor = monitor ?? NullMonitorFacade.Instance;
        }

        /// <summary>
        /// The analyzer may be null (an evaluator built for its static helpers only).
        /// </summary>
        protected Evaluator(Analyzer analyzer, bool isMultiClient = false)
        {
            Analyzer = analyzer;
            Timer = new SessionTimer(_sync, GetTimeoutSeconds, OnSessionTimeout);
            // Asked once at construction too: evaluators load their extra options when asked
            // (HLC_723G8, Mythic_18) and log their start there (H100, MQ3000).
            GetTimeoutSeconds();
        }

        #region Transport side

        public event EventHandler<EvaluatorMessageEventArgs>? OnMessage;
        /// <summary>
        /// Raised with MonitorMessageEventArgs.
        /// </summary>
        public event EventHandler? OnLogMessage;
        /// <summary>
        /// Tells an accumulating transport that the buffered text was consumed.
        /// </summary>
        public event EventHandler? OnMessageComplete;

        public virtual Encoding MessageEncoding => Encoding.ASCII;
        public virtual bool RequiresMessageAccumulation => false;
        public string SessionId { get; protected set; } = "";

        /// <summary>
        /// File devices: one call per file.
        /// </summary>
        public void GetMessage(string msg) => Receive(msg, msg);

        /// <summary>
        /// Serial devices: the decoded text and the bytes it came from.
        /// </summary>
        public void GetMessage(string msg, byte[] raw) => Receive(msg, msg);

        /// <summary>
        /// TCP devices: the accumulated text (or the chunk when not accumulating), the chunk and its bytes.
        /// </summary>
        public void GetMessage(string accumulatedOrChunk, string chunk, byte[] raw) => Receive(accumulatedOrChunk, chunk);

        private void Receive(string message, string received)
        {
            LogRaw("In", received);
            lock (_sync)
            {
                try
                {
                    Eval(message);
                }
                catch (Exception ex)
                {
                    ExceptionLogger.LogEvaluatorException(ex, DeviceName, GetCurrentSampleNumber(), SessionId, "Eval");
                    LogMonitorError($"Message processing failed: {ex.Message}");
                }
            }
        }

        public virtual void OnDeviceConnected()
        {
            lock (_sync)
            {
                _connectionId = Helper.GenerateConnectionId(DeviceName);
                GetMonitorTemplates().LogDeviceConnected();
                Timer.Stop();
                ResetSession();
            }
        }

        public virtual void OnDeviceDisconnected()
        {
            lock (_sync)
            {
                GetMonitorTemplates().LogDeviceDisconnected();
                Timer.Stop();
                ResetSession();
            }
        }

        protected void SendMessage(EvaluatorMessageEventArgs e)
        {
            LogRaw("Out", e.Message);
            OnMessage?.Invoke(this, e);
        }

        protected void NotifyMessageComplete()
        {
            OnMessageComplete?.Invoke(this, EventArgs.Empty);
        }

        private void LogRaw(string direction, string text)
        {
            if (string.IsNullOrEmpty(text) || Analyzer == null) return;
            if (_connectionId == "") _connectionId = Helper.GenerateConnectionId(DeviceName);
            DatabaseLogService.LogRawMessage(DeviceName, _connectionId, direction, "Device", PartsJson(MessagePartType.RAW_PROTOCOL, text));
        }

        #endregion

        #region Subclass contract

        protected abstract void Eval(string message);

        protected abstract int GetTimeoutSeconds();

        /// <summary>
        /// Runs when the session timer elapses, after the timeout is logged.
        /// </summary>
        protected virtual void HandleTimeout()
        {
            ResetSession();
        }

        protected virtual string GetCurrentSampleNumber() => CurrentBarCode;

        protected virtual OrderTestResolutionOptions GetResolutionOptions(LisOrder order) => OrderTestResolutionOptions.Default;

        protected Analyzer Analyzer { get; }

        protected SessionTimer Timer { get; }

        private string DeviceName => Analyzer?.Name ?? "";

        private void OnSessionTimeout()
        {
            try
            {
                GetMonitorTemplates().LogSessionTimeout(GetTimeoutSeconds(), GetCurrentSampleNumber());
                HandleTimeout();
            }
            catch (Exception ex)
            {
                ExceptionLogger.LogEvaluatorException(ex, DeviceName, GetCurrentSampleNumber(), SessionId, "HandleTimeout");
            }
        }

        #endregion

        #region Session state

        protected string CurrentBarCode { get; set; } = "";

        /// <summary>
        /// Parent test of the sub-test results that follow.
        /// </summary>
        protected TestData? CurrentUsedTest { get; set; }

        /// <summary>
        /// LIS test ids sent to the device in this session, marked processed when it accepts them.
        /// </summary>
        protected List<string> ProcessedTests { get; set; } = new();

        protected void StartSession(string barcode, SessionType sessionType = SessionType.Result)
        {
            SessionId = Helper.GenerateSessionId(barcode, DateTime.Now);
            CurrentBarCode = barcode ?? "";
            _sessionType = sessionType;
            CurrentUsedTest = null;
            ClearSessionLisOrderCache();
        }

        protected void ResetSession()
        {
            SessionId = "";
            CurrentBarCode = "";
            CurrentUsedTest = null;
            ClearSessionLisOrderCache();
        }

        protected void ClearProcessedTests() => ProcessedTests.Clear();

        protected void ClearSessionLisOrderCache()
        {
            _sessionOrders.Clear();
            _resolutionCache.Clear();
        }

        #endregion

        #region LIS

        /// <summary>
        /// The LIS order of a sample, asked once per session. An unknown sample gives an order with
        /// no tests. allTests also returns tests already marked processed.
        /// </summary>
        protected LisOrder GetLisOrder(string sampleNumber, bool allTests = false)
        {
            var key = (allTests ? "all|" : "|") + sampleNumber;
            if (_sessionOrders.TryGetValue(key, out var cached)) return cached;

            var templates = GetMonitorTemplates();
            templates.LogLisRequest($"order of sample {sampleNumber}");
            var watch = Stopwatch.StartNew();
            var order = LISDataService.GetOrderBySampleNumber(sampleNumber, allTests, DeviceName, SessionId,
                GetLisRequestTimeout(), Analyzer?.UseTestEnvironment ?? false) ?? new LisOrder { SampleNumber = sampleNumber };
            templates.LogLisReply("order", watch.ElapsedMilliseconds, order.Tests.Count);
            _sessionOrders[key] = order;
            return order;
        }

        protected void SaveLisResults(List<LisResult> results)
        {
            var watch = Stopwatch.StartNew();
            LISDataService.SaveResult(DeduplicateResults(results), DeviceName, SessionId, GetLisRequestTimeout(), Analyzer?.UseTestEnvironment ?? false);
            GetMonitorTemplates().LogLisSaved(watch.ElapsedMilliseconds);
        }

        protected void SetLisOrderProcessed(string sampleNumber, List<string> tests)
        {
            var watch = Stopwatch.StartNew();
            LISDataService.SetOrderAsProcessed(sampleNumber, tests, DeviceName, SessionId, GetLisRequestTimeout(), Analyzer?.UseTestEnvironment ?? false);
            GetMonitorTemplates().LogLisMarkedProcessed(tests.Count, tests, watch.ElapsedMilliseconds);
        }

        /// <summary>
        /// Null leaves the timeout to the LIS driver.
        /// </summary>
        protected TimeSpan? GetLisRequestTimeout() => null;

        /// <summary>
        /// One result per sample, test and sub-test; a repeated one replaces the earlier value.
        /// </summary>
        protected List<LisResult> DeduplicateResults(List<LisResult> results)
        {
            return results.GroupBy(r => (r.SampleNumber, r.TestCode, r.SubTestCode)).Select(g => g.Last()).ToList();
        }

        /// <summary>
        /// Maps the LIS test ids of an order to the device tests configured to be sent.
        /// </summary>
        protected OrderTestResolutionResult ResolveOrderTests(LisOrder order, int supportedDeviceId, int testListId, OrderTestResolutionOptions? options = null)
        {
            options ??= OrderTestResolutionOptions.Default;
            var templates = GetMonitorTemplates();
            var candidates = TestData.GetTestsDataByDeviceID(supportedDeviceId)
                .Where(t => (!options.IncludeTestListIdFilter || t.TestListID == testListId)
                            && t.SendToDevice
                            && (options.CustomTestFilter?.Invoke(t) ?? true))
                .ToList();

            var result = new OrderTestResolutionResult();
            foreach (var lisTestId in order.Tests)
            {
                var matches = candidates.Where(t => string.Equals(t.LISTestID, lisTestId, StringComparison.OrdinalIgnoreCase)).ToList();
                templates.LogOrderMappingRow(lisTestId, matches.FirstOrDefault()?.Name ?? "", string.Join(", ", matches.Select(t => t.Code)), matches.Count > 0);
                if (matches.Count == 0) continue;
                result.ProcessedLisTests.Add(lisTestId);
                result.TestsToSend.AddRange(matches.Where(m => !result.TestsToSend.Any(t => t.Code == m.Code)));
            }

            result.SampleType = options.SampleTypeOverride
                ?? (!string.IsNullOrEmpty(order.SampleType) ? order.SampleType : result.TestsToSend.FirstOrDefault()?.SampleType ?? "");
            result.Priority = options.PriorityOverride
                ?? (order.Priority == "S" || result.TestsToSend.Any(t => t.Priority == "Stat") ? "S" : "R");
            templates.LogOrderMappingSummary(result.TestsToSend.Count, order.Tests.Count);
            return result;
        }

        protected Result ProcessDeviceResult(string deviceCode, string resultValue, string selectedSampleNumber, string subTestCode = "")
        {
            var processor = CreateResultProcessor();
            // A sub-test result without a main code belongs to the test in use for the sample.
            if (string.IsNullOrEmpty(deviceCode) && !string.IsNullOrEmpty(subTestCode) && CurrentUsedTest == null)
                CurrentUsedTest = processor.GetCurrentUsedTest(selectedSampleNumber);
            return processor.ProcessDeviceResult(deviceCode, resultValue, selectedSampleNumber, subTestCode, CurrentUsedTest);
        }

        /// <summary>
        /// The configured test a (group) code belongs to; it becomes the parent of the sub-test
        /// results that follow.
        /// </summary>
        protected TestData? ResolveTestForGroupCapableDevice(string deviceCode, string sampleNumber)
        {
            return CurrentUsedTest = CreateResultProcessor().ResolveTestForGroupCapableDevice(deviceCode, sampleNumber);
        }

        /// <summary>
        /// Built per call for the current session. Ambiguous codes are resolved against the whole
        /// order, because results come after the order was marked processed.
        /// </summary>
        private TestResultProcessor CreateResultProcessor()
        {
            return new TestResultProcessor(Analyzer, SessionId, PublishLog, LogVerbose,
                (code, lisTestId, found) => LogVerbose(VerboseCategory.TestMapping, found ? $"{code} → {lisTestId}" : $"{code}: no test configured"),
                LogSystem, sampleNumber => GetLisOrder(sampleNumber, true).Tests, _resolutionCache);
        }

        #endregion

        #region Logging

        protected MonitorMessageTemplates GetMonitorTemplates() => new(DeviceName, SessionId, s_monitor);

        private void PublishLog(MonitorMessageEventArgs e)
        {
            e.Message.DeviceName = DeviceName;
            e.Message.SessionId = SessionId;
            OnLogMessage?.Invoke(this, e);
        }

        private static string PartsJson(MessagePartType type, string content)
        {
            return JsonSerializer.Serialize(new List<LogMessagePart> { new() { Type = type, Content = content } });
        }

        protected void LogVerbose(VerboseCategory category, string message, Dictionary<string, string>? metadata = null)
        {
            VerboseLogger.Log(DeviceName, category, message, SessionId, metadata);
        }

        protected void LogVerboseParsing(string recordType, string field, string value)
        {
            LogVerbose(VerboseCategory.DataParsing, $"{recordType}.{field} = {value}");
        }

        protected void LogVerboseDataReceived(string message, int length)
        {
            LogVerbose(VerboseCategory.DataReceived, $"{message} ({length} bytes)");
        }

        protected void LogVerboseDataSending(string message)
        {
            LogVerbose(VerboseCategory.DataSending, message);
        }

        protected void LogVerboseState(string from, string to, string reason)
        {
            LogVerbose(VerboseCategory.ProtocolState, $"{from} → {to}: {reason}");
        }

        protected void LogVerboseTimer(string action, int seconds)
        {
            LogVerbose(VerboseCategory.TimerEvent, $"Timer {action} ({seconds}s)");
        }

        /// <summary>
        /// Writes a protocol message to the session's device log; outside a session there is no
        /// log to write to.
        /// </summary>
        protected void LogDeviceMessage(string message, LogDirection direction = LogDirection.In, Participant participant = Participant.Device)
        {
            if (string.IsNullOrEmpty(SessionId) || string.IsNullOrEmpty(message)) return;
            var ns = GetType().Namespace ?? "";
            var type = ns.Contains(".HL7") ? MessagePartType.PROTOCOL_HL7
                : ns.Contains(".ASTM") ? MessagePartType.PROTOCOL_ASTM
                : MessagePartType.RAW_PROTOCOL;
            DatabaseLogService.LogDeviceMessage(DeviceName, CurrentBarCode, SessionId, direction.ToString(), participant.ToString(),
                PartsJson(type, message), LogLevel.INFO, _sessionType.ToSessionTypeString());
        }

        protected void LogSystem(string message, string level = "INFO")
        {
            LogSystem(message, LogLevelExtensions.ParseLogLevel(level));
        }

        protected void LogSystem(string message, LogLevel level)
        {
            Logger.LogSystem(LogComponent.EVALUATOR, message, SessionId, level);
        }

        protected void LogMonitorInfo(string message) => s_monitor.LogInfo(DeviceName, message, SessionId);
        protected void LogMonitorWarning(string message) => s_monitor.LogWarning(DeviceName, message, SessionId);
        protected void LogMonitorError(string message) => s_monitor.LogError(DeviceName, message, SessionId);
        protected void LogMonitorSuccess(string message) => s_monitor.LogSuccess(DeviceName, message, SessionId);

        protected void LogSessionStart() => GetMonitorTemplates().LogSessionStart();
        protected void LogSessionComplete() => GetMonitorTemplates().LogSessionComplete();
        protected void LogSessionFailed(string sampleId, string reason) => GetMonitorTemplates().LogSessionFailed(sampleId, reason);
        protected void LogOrderRequest(string sampleId) => GetMonitorTemplates().LogOrderRequest(sampleId);
        protected void LogResultsReceived(string sampleId) => GetMonitorTemplates().LogResultsReceived(sampleId);

        protected void LogTestResult(string deviceCode, string testName, string value, string unit = "", string subTestCode = "")
            => GetMonitorTemplates().LogTestResult(deviceCode, testName, value, unit, subTestCode);

        protected void LogTestIgnored(string deviceCode, string testName = "", string reason = "not mapped", string subTestCode = "", string value = "")
            => GetMonitorTemplates().LogTestIgnored(deviceCode, testName, reason, subTestCode, value);

        protected void LogLISSaving(int count) => GetMonitorTemplates().LogLISSaving(count);
        protected void LogLISError(string operation) => GetMonitorTemplates().LogLISError(operation);
        protected void LogLISError(string operation, LISConnectionException exception) => GetMonitorTemplates().LogLISError(operation, exception);
        protected void LogProcessingError(string errorDescription) => GetMonitorTemplates().LogProcessingError(errorDescription);
        protected void LogProcessingError(string sampleId, string errorDescription) => GetMonitorTemplates().LogProcessingError(sampleId, errorDescription);
        protected void LogOrderDetails(LisOrder order) => GetMonitorTemplates().LogOrderDetails(order);
        protected void LogOrderSentToDevice() => GetMonitorTemplates().LogOrderSentToDevice();
        protected void LogRequestingOrderFromLIS() => GetMonitorTemplates().LogRequestingOrderFromLIS();

        protected void LogRetry(int attempt, int maxRetries, string reason = "")
        {
            if (string.IsNullOrEmpty(reason)) GetMonitorTemplates().LogRetry(attempt, maxRetries);
            else GetMonitorTemplates().LogRetryWithReason(attempt, maxRetries, reason);
        }

        protected void LogPreparingOrderMessage() => GetMonitorTemplates().LogPreparingOrderMessage();
        protected void LogDeviceAcknowledged() => GetMonitorTemplates().LogDeviceAcknowledged();
        protected void LogOrderTransmissionComplete() => GetMonitorTemplates().LogOrderTransmissionComplete();
        protected void LogMarkingOrderProcessed(List<string> processedTestIds) => GetMonitorTemplates().LogMarkingOrderProcessed(processedTestIds);
        protected void LogTestsToSend(List<TestData> testsToSend) => GetMonitorTemplates().LogTestsToSend(testsToSend);

        #endregion
    }
}
