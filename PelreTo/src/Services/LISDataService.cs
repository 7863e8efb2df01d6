using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using Newtonsoft.Json;
using PelreTo.DatabaseLayer.Models;
using PelreTo.Enums.Logging;
using PelreTo.Helpers.Logging;
using PelreTo.LisHttpDriver;
using PelreTo.LisLayer;
using PelreTo.LisLayer.Exceptions;
using PelreTo.LisLayer.LisEventArgs;
using PelreTo.LisLayer.Models;
using PelreTo.LisLayer.Services;
using PelreTo.LisSqlServerDriver;
using PelreTo.Models;

namespace PelreTo.Services
{
    /// <summary>
    /// The program's one way to the LIS. Builds the configured ILisDriver (HTTP or SQL Server; the
    /// production settings, or the test-environment settings when asked) and keeps it while its
    /// settings stay the same, blocks on its calls with a bounded wait, caches the LIS test
    /// catalogue, and forwards the driver's events. Failures reach the caller as
    /// LISConnectionException.
    /// </summary>
    public static class LISDataService
    {
        public static event EventHandler<LISActionNeededEventArgs>? OnLISActionNeeded;
        public static event EventHandler<ApiCallDetailsEventArgs>? OnApiCallCompleted;
        public static event EventHandler<LISLogMessageEventArgs>? OnLISLogMessage;
        public static event EventHandler<LISAutomaticOrderMessageEventArgs>? OnLISAutomaticOrderMessage;

        /// <summary>Wait used when the caller gives no timeout.</summary>
        private static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(60);
        /// <summary>Added to the caller's timeout so the driver's own timeout error comes first.</summary>
        private static readonly TimeSpan TimeoutGrace = TimeSpan.FromSeconds(5);
        private const int DefaultTestsCacheTtlSeconds = 300;

        private sealed record DriverEntry(string Key, LISDriverType Type, ILisDriver Driver);
        private sealed record TestsCacheEntry(string Key, DateTime LoadedAt, List<LisTestData> Tests);

        private static readonly object _lock = new();
        private static readonly DriverEntry?[] _drivers = new DriverEntry?[2];
        private static readonly TestsCacheEntry?[] _testsCache = new TestsCacheEntry?[2];
        private static readonly ConcurrentDictionary<string, DateTime> _pendingRequests = new();
        /// <summary>Set around an order request whose raw response body the caller wants.</summary>
        private static readonly AsyncLocal<StrongBox<string?>?> _rawCapture = new();

        /// <summary>Builds the production driver, so a polling driver starts delivering orders.</summary>
        public static void Prepare()
        {
            try
            {
                GetDriver(false);
            }
            catch (Exception ex)
            {
                Logger.LogSystem(LogComponent.LIS_API, "LIS driver could not be prepared: " + ex.Message,
                    logLevel: LogLevel.ERROR, exceptionDetails: ex.ToString());
            }
        }

        #region Tests

        public static List<LisTestData> GetAllTests(bool useTestEnvironment = false)
        {
            var entry = _testsCache[Slot(useTestEnvironment)];
            var ttl = GetTestsCacheTtlSeconds();
            if (entry != null && entry.Key == GetDriver(useTestEnvironment).Key
                && DateTime.UtcNow - entry.LoadedAt < TimeSpan.FromSeconds(ttl))
                return new List<LisTestData>(entry.Tests);
            return RefreshTestsCache(useTestEnvironment);
        }

        public static List<LisTestData> RefreshTestsCache(bool useTestEnvironment = false)
        {
            var driver = GetDriver(useTestEnvironment);
            var tests = Call(driver, d => d.GetAllTestsAsync(), null) ?? new List<LisTestData>();
            _testsCache[Slot(useTestEnvironment)] = new TestsCacheEntry(driver.Key, DateTime.UtcNow, tests);
            return new List<LisTestData>(tests);
        }

        /// <summary>
        /// "LisSide" asks the LIS to filter; "Local" (the default) filters the cached catalogue: every
        /// filled field of the filter must be contained in the test's field, ignoring case.
        /// </summary>
        public static List<LisTestData> GetLisTestDataByFilter(TestWhere where, bool useTestEnvironment = false)
        {
            if (GetTestSearchMode() == "LisSide")
                return Call(GetDriver(useTestEnvironment), d => d.GetTestsByFilterAsync(where), null) ?? new List<LisTestData>();

            return GetAllTests(useTestEnvironment)
                .Where(t => Matches(t.Name, where?.Name) && Matches(t.Code, where?.Code))
                .ToList();
        }

        public static string GetTestSearchMode()
        {
            var value = Setting.GetSettingsByName("LisTestSearchMode")?.Value;
            return string.Equals(value?.Trim(), "LisSide", StringComparison.OrdinalIgnoreCase) ? "LisSide" : "Local";
        }

        public static int GetTestsCacheTtlSeconds()
        {
            return int.TryParse(Setting.GetSettingsByName("LisTestsCacheTtlSeconds")?.Value, out var ttl) && ttl >= 0
                ? ttl : DefaultTestsCacheTtlSeconds;
        }

        private static bool Matches(string? value, string? filter) =>
            string.IsNullOrWhiteSpace(filter) || (value ?? "").Contains(filter.Trim(), StringComparison.OrdinalIgnoreCase);

        #endregion

        #region Orders and results

        public static LisOrder? GetOrderBySampleNumber(string sampleNumber, bool allTests = false, string deviceName = "",
            string sessionId = "", TimeSpan? requestTimeout = null, bool useTestEnvironment = false)
        {
            return Call(GetDriver(useTestEnvironment),
                d => d.GetOrderBySampleNumberAsync(sampleNumber, allTests, deviceName, sessionId, requestTimeout), requestTimeout);
        }

        /// <summary>
        /// The order and the raw body the LIS answered with (taken from the driver's incoming order
        /// log message of this call; null when the driver gives none).
        /// </summary>
        public static (LisOrder? order, string? rawResponseBody) GetOrderBySampleNumberWithRaw(string sampleNumber,
            bool allTests = false, string deviceName = "", string sessionId = "", TimeSpan? requestTimeout = null,
            bool useTestEnvironment = false)
        {
            var box = new StrongBox<string?>();
            _rawCapture.Value = box;
            try
            {
                var order = GetOrderBySampleNumber(sampleNumber, allTests, deviceName, sessionId, requestTimeout, useTestEnvironment);
                return (order, box.Value);
            }
            finally
            {
                _rawCapture.Value = null;
            }
        }

        public static void SaveResult(List<LisResult> results, string deviceName = "", string sessionId = "",
            TimeSpan? requestTimeout = null, bool useTestEnvironment = false)
        {
            Call(GetDriver(useTestEnvironment), async d =>
            {
                await d.SaveResultsAsync(results, deviceName, sessionId, requestTimeout);
                return true;
            }, requestTimeout);
        }

        public static void SetOrderAsProcessed(string sampleNumber, IEnumerable<string> tests, string deviceName = "",
            string sessionId = "", TimeSpan? requestTimeout = null, bool useTestEnvironment = false)
        {
            Call(GetDriver(useTestEnvironment), async d =>
            {
                await d.SetOrderAsProcessedAsync(sampleNumber, tests, deviceName, sessionId, requestTimeout);
                return true;
            }, requestTimeout);
        }

        /// <summary>
        /// Hands an order to the analyzer named, as an order the LIS pushes (manual send).
        /// </summary>
        public static void PublishOrder(LisOrder order, string deviceName)
        {
            OnLISAutomaticOrderMessage?.Invoke(null, new LISAutomaticOrderMessageEventArgs { Order = order, DeviceName = deviceName });
        }

        #endregion

        #region Driver

        private static int Slot(bool useTestEnvironment) => useTestEnvironment ? 1 : 0;

        private static DriverEntry GetDriver(bool useTestEnvironment)
        {
            var settings = useTestEnvironment
                ? LISSettingsService.GetTestDriverTypeSettings()
                  ?? throw new LISConfigurationException("The LIS test environment is not configured")
                : LISSettingsService.GetDriverTypeSettings();
            var labDataStructure = LISSettingsService.GetLabDataStructureSettings();
            var key = $"{settings.Type}|{settings.Connection}|{JsonConvert.SerializeObject(labDataStructure)}";

            lock (_lock)
            {
                var current = _drivers[Slot(useTestEnvironment)];
                if (current != null && current.Key == key) return current;

                // A replaced driver is detached and, when it can be, disposed before its successor
                // is built (the HTTP driver frees its local API port). ILisDriver has no Dispose,
                // so a driver that is not disposable only loses its events.
                if (current != null)
                {
                    current.Driver.OnLISDriverLogMessage -= Driver_OnLogMessage;
                    current.Driver.OnLISInternalError -= Driver_OnInternalError;
                    current.Driver.OnLISDriverOrderMessage -= Driver_OnOrderMessage;
                    (current.Driver as IDisposable)?.Dispose();
                    _drivers[Slot(useTestEnvironment)] = null;
                }

                ILisDriver driver;
                try
                {
                    driver = settings.Type switch
                    {
                        LISDriverType.HTTP => new LISHttpDriverService(settings.HttpConnectionSettings, labDataStructure),
                        LISDriverType.SQLServer => new LISSqlServerDriverService(settings.SqlServerConnectionSettings, labDataStructure),
                        _ => throw new LISConfigurationException($"Unknown LIS driver type {settings.Type}")
                    };
                }
                catch (Exception ex) when (ex is not LISConnectionException)
                {
                    throw new LISConfigurationException("Can't create the LIS driver: " + ex.Message, ex);
                }

                driver.OnLISDriverLogMessage += Driver_OnLogMessage;
                driver.OnLISInternalError += Driver_OnInternalError;
                driver.OnLISDriverOrderMessage += Driver_OnOrderMessage;
                _testsCache[Slot(useTestEnvironment)] = null;
                return _drivers[Slot(useTestEnvironment)] = new DriverEntry(key, settings.Type, driver);
            }
        }

        /// <summary>
        /// Runs one driver call and waits for it at most the timeout plus a grace period. Errors
        /// come out as LISConnectionException (the driver's own, or one wrapping the cause).
        /// </summary>
        private static T Call<T>(DriverEntry entry, Func<ILisDriver, Task<T>> call, TimeSpan? timeout)
        {
            var wait = (timeout ?? DefaultTimeout) + TimeoutGrace;
            try
            {
                var task = call(entry.Driver);
                if (task.Wait(wait)) return task.Result;
            }
            catch (AggregateException ae) when (ae.GetBaseException() is LISConnectionException lis)
            {
                ExceptionDispatchInfo.Throw(lis);
            }
            catch (Exception ex) when (ex is not LISConnectionException)
            {
                throw Failure(entry.Type, ex.GetBaseException().Message, ex.GetBaseException());
            }
            throw Failure(entry.Type, $"The LIS did not answer within {wait.TotalSeconds:0} s", null);
        }

        private static LISConnectionException Failure(LISDriverType type, string message, Exception? inner) =>
            type == LISDriverType.SQLServer ? new LISSqlException(message, inner) : new LISHttpException(message, inner);

        private static void Driver_OnLogMessage(object? sender, LISLogMessageEventArgs e)
        {
            if (e.Location == Location.Order && !e.IsOut && _rawCapture.Value is { } box)
                box.Value = e.Data;

            OnLISLogMessage?.Invoke(null, e);

            if (e.Transport != "HTTP") return;
            var requestKey = string.IsNullOrEmpty(e.RequestId) ? $"{e.HttpMethod} {e.Url}" : e.RequestId;
            if (e.IsOut)
            {
                _pendingRequests[requestKey] = DateTime.UtcNow;
                return;
            }
            var now = DateTime.UtcNow;
            DateTime? sentAt = _pendingRequests.TryRemove(requestKey, out var t) ? t : null;
            var success = e.HttpStatusCode is >= 200 and < 300;
            OnApiCallCompleted?.Invoke(null, new ApiCallDetailsEventArgs
            {
                Details = new ApiCallDetails
                {
                    Method = e.HttpMethod,
                    Url = e.Url,
                    StatusCode = e.HttpStatusCode == 0 ? null : e.HttpStatusCode,
                    StatusText = e.StatusText,
                    IsSuccess = success,
                    ErrorCategory = success ? ApiErrorCategory.None : e.HttpStatusCode == 0 ? ApiErrorCategory.Connection : ApiErrorCategory.HttpError,
                    ErrorMessage = success ? "" : e.StatusText,
                    RequestTimestamp = sentAt ?? now,
                    ResponseTimestamp = now,
                    Duration = sentAt.HasValue ? now - sentAt.Value : null
                }
            });
        }

        /// <summary>
        /// An error inside the driver's own work (e.g. the SQL Server order poller) is logged and
        /// asks the host to close (CLOSE_APP); the service host restarts it.
        /// </summary>
        private static void Driver_OnInternalError(object? sender, LISInternalErrorEventArgs e)
        {
            Logger.LogSystem(LogComponent.LIS_API, $"LIS driver error ({e.Location}): {e.Message}", logLevel: LogLevel.ERROR);
            OnLISActionNeeded?.Invoke(null, new LISActionNeededEventArgs { Action = "CLOSE_APP" });
        }

        private static void Driver_OnOrderMessage(object? sender, LISAutomaticOrderMessageEventArgs e)
        {
            OnLISAutomaticOrderMessage?.Invoke(null, e);
        }

        #endregion
    }
}
