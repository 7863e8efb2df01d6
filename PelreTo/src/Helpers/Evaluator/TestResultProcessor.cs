/*
 * Maps analyzer results onto the LIS tests configured for the analyzer's device and test list. The
 * output is a Result whose CanSave and SkipReason say whether it will be stored and why not.
 * Logging and the lookup of a sample's ordered LIS tests come in as callbacks, and the resolution
 * cache is a caller-supplied dictionary. When one device code matches several configured tests,
 * the sample's LIS order picks among them. Sub-test results are mapped only under a main test
 * passed as currentUsedTest, which GetCurrentUsedTest or ResolveTestForGroupCapableDevice can
 * supply.
 */
using PelreTo.DatabaseLayer.Models;
using PelreTo.Enums.Logging;
using PelreTo.Helpers.Logging;
using PelreTo.LisLayer;
using PelreTo.LisLayer.Exceptions;
using PelreTo.LisLayer.Models;
using PelreTo.Models;
using PelreTo.Models.AppEventArgs;
using System.Globalization;

namespace PelreTo.Helpers.Evaluator
{
    /// <summary>
    /// Processes and evaluates test results from device communications
    /// Handles test mapping, validation, and result preparation for LIS transmission
    /// </summary>
    public class TestResultProcessor
    {
        private readonly Analyzer _currentAnalyzer;
        private readonly string _sessionId;
        private readonly Action<MonitorMessageEventArgs> _sendLogMessage;
        private readonly Action<VerboseCategory, string, Dictionary<string, string>?> _logVerbose;
        private readonly Action<string, string, bool> _logVerboseTestMapping;
        private readonly Action<string, string> _logSystem;
        /// <summary>
        /// Takes a sample number and returns the LIS test ids ordered for it. It is called on every
        /// multi-match lookup; only ResolveTestForGroupCapableDevice consults the cache first.
        /// </summary>
        private readonly Func<string, List<string>> _getOrderedLisTests;
        /// <summary>
        /// Keyed by device code and held by reference, so entries written here are visible to
        /// whoever passed the dictionary in.
        /// </summary>
        private readonly Dictionary<string, TestData?> _resolutionCache;

        public TestResultProcessor(
            Analyzer analyzer,
            string sessionId,
            Action<MonitorMessageEventArgs> sendLogMessage,
            Action<VerboseCategory, string, Dictionary<string, string>?> logVerbose,
            Action<string, string, bool> logVerboseTestMapping,
            Action<string, string> logSystem,
            Func<string, List<string>> getOrderedLisTests,
            Dictionary<string, TestData?> resolutionCache)
        {
            _currentAnalyzer = analyzer;
            _sessionId = sessionId;
            _sendLogMessage = sendLogMessage;
            _logVerbose = logVerbose;
            _logVerboseTestMapping = logVerboseTestMapping;
            _logSystem = logSystem;
            _getOrderedLisTests = getOrderedLisTests;
            _resolutionCache = resolutionCache;
        }

        /// <summary>
        /// Process individual result and prepare for LIS transmission
        /// </summary>
        public Result ProcessDeviceResult(string deviceTestCode = "", string resultValue = "", string sampleNumber = "", string deviceSubTestCode = "", TestData? currentUsedTest = null)
        {
            // Starts unsavable, so a code that matches nothing returns a Result with CanSave
            // false.
            var result = new Result
            {
                DeviceTestCode = deviceTestCode,
                DeviceSubTestCode = deviceSubTestCode,
                ResultValue = resultValue,
                CanSave = false
            };

            try
            {
                // A device test code takes precedence over a sub-test code. When both are empty,
                // the Result comes back unsavable with no SkipReason.
                if (!string.IsNullOrEmpty(deviceTestCode))
                {
                    var possibleTests = TestData.GetTestsDataByDeviceID(_currentAnalyzer.SupportedDeviceID)
                        .Where(t => t.Code == deviceTestCode && t.TestListID == _currentAnalyzer.TestListID)
                        .ToList();

                    // With exactly one configured test, its settings, rounding included, decide
                    // the Result. A test with ReceiveFromDevice off is marked "disabled for
                    // receive".
                    if (possibleTests.Count == 1)
                    {
                        _logVerboseTestMapping(deviceTestCode, possibleTests[0].LISTestID.ToString()!, true);
                        ApplyTestConfiguration(possibleTests[0], ref result);

                        if (!result.CanSave)
                        {
                            result.SkipReason = "disabled for receive";
                        }
                    }
                    else if (possibleTests.Count > 1)
                    {
                        _logVerbose(VerboseCategory.TestMapping,
                            $"Multiple tests found for code '{deviceTestCode}' ({possibleTests.Count} matches) - querying LIS to resolve",
                            null);
                        // If none of the candidates is in the sample's LIS order, the Result stays
                        // unsavable and SkipReason stays empty.
                        HandleMultipleTestMatches(sampleNumber, possibleTests, ref result);
                    }
                    else
                    {
                        _logVerboseTestMapping(deviceTestCode, null!, false);
                        result.SkipReason = "not mapped";
                    }
                }
                else if (!string.IsNullOrEmpty(deviceSubTestCode))
                {
                    if (currentUsedTest != null)
                    {
                        // A sub-test inherits the LIS test id and both direction flags from its
                        // main test. It is then refused if its own LIS sub-test code is empty,
                        // which overrides the inherited CanSave.
                        result.LisTestCode = currentUsedTest.LISTestID.ToString()!;
                        result.SendToDevice = currentUsedTest.SendToDevice; // Inherit from main test
                        result.CanSave = currentUsedTest.ReceiveFromDevice; // Inherit from main test for sub-tests

                        if (!result.CanSave)
                        {
                            result.SkipReason = "disabled for receive";
                        }

                        var lisSubTest = SubTest.GetSubTest(currentUsedTest.ID, deviceSubTestCode);

                        if (string.IsNullOrEmpty(lisSubTest.LisSubTestCode))
                        {
                            result.CanSave = false;
                            result.SkipReason = "sub-test not mapped";
                        }
                        else
                        {
                            result.LisSubTestCode = lisSubTest.LisSubTestCode;

                            if (!string.IsNullOrEmpty(lisSubTest.Precision))
                            {
                                // Rounding follows the sub-test's own Precision and RoundUp, not
                                // the main test's.
                                if (double.TryParse(resultValue, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out double doubleValue))
                                {
                                    int decimalPlaces = int.Parse(lisSubTest.Precision);
                                    if (decimalPlaces >= 0 && decimalPlaces <= 5)
                                    {
                                        result.ResultValue = RoundingHelper.RoundAndFormat(doubleValue, decimalPlaces, lisSubTest.RoundUp);
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        result.SkipReason = "no test configured for sub-test processing";
                    }
                }
            }
            catch (LISConnectionException lisEx)
            {
                // A LIS failure leaves SkipReason unset. The general catch below, by contrast,
                // records the exception message as the reason.
                _sendLogMessage(new MonitorMessageEventArgs(lisEx.ToMonitorMessage()));
                ExceptionLogger.LogLISConnectionException(lisEx, "ProcessDeviceResult", _currentAnalyzer.Name, sampleNumber, _sessionId);
            }
            catch (Exception ex)
            {
                _sendLogMessage(new MonitorMessageEventArgs($"Result processing error: {ex.Message}"));
                result.SkipReason = $"processing error: {ex.Message}";
            }

            return result;
        }

        /// <summary>
        /// Get current test being processed for sub-test context
        /// </summary>
        public TestData? GetCurrentUsedTest(string sampleNumber)
        {
            // The candidates here are every test of this device and test list regardless of code,
            // so the result depends only on the sample.
            var mainTests = TestData.GetTestsDataByDeviceID(_currentAnalyzer.SupportedDeviceID)
                .Where(t => t.TestListID == _currentAnalyzer.TestListID)
                .ToList();

            TestData? currentTest = null;

            // A single configured test is returned without asking the LIS; with no tests, null is
            // returned.
            if (mainTests.Count == 1)
            {
                currentTest = mainTests[0];
            }
            else if (mainTests.Count > 1)
            {
                try
                {
                    var orderedTests = _getOrderedLisTests(sampleNumber);
                    // The first LIS-ordered test id that matches a configured test wins, so here
                    // the LIS order sets priority. If the lookup fails, null is returned after
                    // logging.
                    foreach (var lisTest in orderedTests)
                    {
                        currentTest = mainTests.Find(t => lisTest == t.LISTestID);
                        if (currentTest != null) break;
                    }
                }
                catch (LISConnectionException lisEx)
                {
                    _sendLogMessage(new MonitorMessageEventArgs(lisEx.ToMonitorMessage()));
                    ExceptionLogger.LogLISConnectionException(lisEx, "GetCurrentUsedTest", _currentAnalyzer.Name, sampleNumber, _sessionId);
                }
                catch (Exception ex)
                {
                    _sendLogMessage(new MonitorMessageEventArgs($"Error resolving current test: {ex.Message}"));
                    _logSystem($"GetCurrentUsedTest Error: {ex.Message}", "ERROR");
                }
            }

            return currentTest;
        }

        /// <summary>
        /// Apply test configuration including rounding
        /// </summary>
        private static void ApplyTestConfiguration(TestData testConfig, ref Result result)
        {
            // Rounding is skipped when the value is not a number or the places fall outside 0 to
            // 5, which leaves the device text unchanged. A Precision that is not an integer makes
            // int.Parse throw. Example: "1,234.5" with Precision "0" parses as 1234.5 and becomes
            // "1235" when RoundUp is true, while "12.5" with RoundUp false becomes "12".
            if (!string.IsNullOrEmpty(testConfig.Precision))
            {
                if (double.TryParse(result.ResultValue, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out double doubleValue))
                {
                    int decimalPlaces = int.Parse(testConfig.Precision);
                    if (decimalPlaces >= 0 && decimalPlaces <= 5)
                    {
                        result.ResultValue = RoundingHelper.RoundAndFormat(doubleValue, decimalPlaces, testConfig.RoundUp);
                    }
                }
            }

            result.LisTestCode = testConfig.LISTestID.ToString()!;
            result.TestName = testConfig.Name;
            result.SendToDevice = testConfig.SendToDevice;
            // ProcessDeviceResult adds a skip reason when this is false for a single match, but
            // HandleMultipleTestMatches does not.
            result.CanSave = testConfig.ReceiveFromDevice; // Default from test config
        }

        /// <summary>
        /// Handle multiple test matches - always queries LIS to determine correct test
        /// </summary>
        private void HandleMultipleTestMatches(string sampleNumber, List<TestData> possibleTests, ref Result result)
        {
            try
            {
                var orderedTests = _getOrderedLisTests(sampleNumber);
                // Picks the first candidate, in configured-list order, whose LIS test id the
                // sample has ordered. If nothing matches, result is left untouched.
                var matchingTest = possibleTests.FirstOrDefault(t => orderedTests.Contains(t.LISTestID));

                if (matchingTest != null)
                {
                    ApplyTestConfiguration(matchingTest, ref result);
                }
            }
            catch (Exception ex)
            {
                // Any failure here, a LIS connection error included, is reported only as a monitor
                // message and makes the Result unsavable. It therefore never reaches the
                // LISConnectionException handler in ProcessDeviceResult.
                _sendLogMessage(new MonitorMessageEventArgs($"Multiple Test Matching Error: {ex.Message}"));
                result.CanSave = false;
            }
        }

        /// <summary>
        /// Resolve the correct LIS test for a device that uses a shared main code by querying which tests in the order match.
        /// </summary>
        public TestData? ResolveTestForGroupCapableDevice(string deviceCode, string sampleNumber)
        {
            try
            {
                // Skip database and LIS round trips when this code was already resolved.
                if (_resolutionCache.TryGetValue(deviceCode, out var cached))
                {
                    // Within this class, entries are written only after a LIS-based resolution
                    // below. Single-candidate results are never cached, and each hit logs the same
                    // reuse line.
                    _sendLogMessage(new MonitorMessageEventArgs($"↻ {deviceCode}: reusing cached LIS resolution → {cached!.LISTestID}"));
                    return cached;
                }

                var mainTests = TestData.GetTestsDataByDeviceID(_currentAnalyzer.SupportedDeviceID)
                    .Where(t => t.Code == deviceCode && t.TestListID == _currentAnalyzer.TestListID)
                    .ToList();

                var subTestsList = TestData.GetTestsWithSubTestCode(_currentAnalyzer.SupportedDeviceID, _currentAnalyzer.TestListID, deviceCode);
                // Main tests come before tests found by sub-test code, so they win when both are
                // in the order.
                var matchingPossibleTests = mainTests.Concat(subTestsList).ToList();

                if (matchingPossibleTests.Count == 0)
                    return null;

                // A single candidate is returned without asking the LIS and without caching.
                if (matchingPossibleTests.Count == 1)
                    return matchingPossibleTests[0];

                try
                {
                    // Only the first five candidates are named in the monitor line, though the
                    // count covers all of them.
                    var deviceNames = string.Join(", ",
                        matchingPossibleTests.Select(t => $"{t.LISTestID} {t.Name}").Take(5));
                    _sendLogMessage(new MonitorMessageEventArgs(
                        $"⏳ {deviceCode} matches {matchingPossibleTests.Count} configured tests ({deviceNames}) — asking LIS..."));

                    var orderedTests = _getOrderedLisTests(sampleNumber);
                    foreach (var possiblePossibleTest in matchingPossibleTests)
                    {
                        if (orderedTests.Contains(possiblePossibleTest.LISTestID))
                        {
                            _logSystem($"Resolved '{deviceCode}' to test '{possiblePossibleTest.Name}' (ID={possiblePossibleTest.ID}) via LIS order", "INFO");
                            _sendLogMessage(new MonitorMessageEventArgs($"✓ {deviceCode} resolved to {possiblePossibleTest.LISTestID}"));
                            _resolutionCache[deviceCode] = possiblePossibleTest;
                            return possiblePossibleTest;
                        }
                    }

                    // An unresolved code is not cached, so a later call for the same code queries
                    // the LIS again.
                    _logSystem($"Cannot resolve '{deviceCode}' - {matchingPossibleTests.Count} matches found, but none in LIS order for sample {sampleNumber}", "WARNING");
                    return null;
                }
                catch (LISConnectionException connExn)
                {
                    _sendLogMessage(new MonitorMessageEventArgs(connExn.ToMonitorMessage()));
                    ExceptionLogger.LogLISConnectionException(connExn, "ResolveTestForGroupCapableDevice", _currentAnalyzer.Name, sampleNumber, _sessionId);
                    return null;
                }
            }
            catch (Exception resExn)
            {
                _logSystem($"Error resolving test for device code '{deviceCode}': {resExn.Message}", "ERROR");
                return null;
            }
        }
    }
}
