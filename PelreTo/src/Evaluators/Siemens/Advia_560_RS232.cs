using System;
using System.Collections.Generic;
using System.Linq;
using PelreTo.DatabaseLayer.Models;
using PelreTo.Enums.Logging;
using PelreTo.LisLayer.Exceptions;
using PelreTo.Logging.Events;
using PelreTo.LisLayer.Models;
using PelreTo.Models;
using PelreTo.Models.AppEventArgs;

namespace PelreTo.Evaluators.Siemens
{
    /// <summary>
    /// Siemens Advia 560 evaluator with support for device tests defined as SubTestCode
    /// within SubTest groups.
    /// </summary>
    internal class Advia_560_RS232 : Evaluator, IGroupResultSupport
    {
        // ASTM Control Characters
        protected readonly string ack = ((char)AsciiCodes.ACK).ToString();
        protected readonly string ht = ((char)AsciiCodes.HT).ToString();

        // Control characters (keep CR/LF for backward compatibility if needed)
        protected readonly string lf = ((char)AsciiCodes.LineFeed).ToString();
        protected readonly string cr = ((char)AsciiCodes.CarriageReturn).ToString();

        /// <summary>
        /// Lines are split on CR LF pairs only, so a lone CR or LF stays inside a line and is
        /// cleared by the Trim on the sample number.
        /// </summary>
        internal static readonly string[] separator = new[] { "\r\n" };

        public Advia_560_RS232(DatabaseLayer.Models.Analyzer analyzer) : base(analyzer)
        {
            LogVerbose(VerboseCategory.SessionLifecycle,
                "Siemens Advia 560 RS232 evaluator initialized (tab-separated line-based protocol with group result support, lines 14-49)");
        }

        /// <summary>
        /// A session that stays quiet for 60 seconds is treated as timed out by the base evaluator.
        /// </summary>
        protected override int GetTimeoutSeconds() => 60;

        /// <summary>
        /// Each call handles one complete Advia report: ACK first, then sample number from line 4,
        /// then results from lines 14 to 49, then one batch to the LIS.
        /// </summary>
        protected override void Eval(string message)
        {
            LogVerbose(VerboseCategory.DataReceived,
                $"Siemens Advia 560 RS232 - Received message (length: {message.Length})");

            LogDeviceMessage("Session started (SessionId: " + SessionId + ")", LogDirection.In, Participant.Device);

            var barCode = "";
            var results = new List<LisResult>();
            var lineNumber = 1;

            LogVerbose(VerboseCategory.DataSending, "Siemens Advia 560 RS232 - Sending ACK");
            // The ACK goes out before any parsing, so the device is acknowledged even when a later
            // line fails to parse or map.
            SendAck();

            LogVerbose(VerboseCategory.DataParsing, "Siemens Advia 560 RS232 - Parsing tab-separated lines");
            // RemoveEmptyEntries drops blank lines, so line numbers count only non-empty lines; a
            // blank line in the report shifts every later position.
            var lines = message.Split(separator, StringSplitOptions.RemoveEmptyEntries);

            foreach (var line in lines)
            {
                if (lineNumber == 4)
                {
                    LogVerbose(VerboseCategory.DataParsing, "Siemens Advia 560 RS232 - Processing line 4 for sample number");
                    // Field 1 of line 4 is taken as the sample number; a line 4 without a tab
                    // throws IndexOutOfRangeException here.
                    barCode = line.Split(ht)[1].Trim();
                    LogVerboseParsing("Line4_Field1", "SampleNumber", barCode);
                }

                // Range(14, 36) covers lines 14 through 49 inclusive (14 + 36 - 1 = 49); lines
                // outside it are skipped.
                if (Enumerable.Range(14, 36).Contains(lineNumber))
                {
                    LogVerbose(VerboseCategory.ResultProcessing, $"Siemens Advia 560 RS232 - Processing result line {lineNumber}");

                    // The bar code is whatever line 4 gave; a report with fewer than 4 lines never
                    // reaches this branch.
                    var result = GetResult(line, barCode);

                    // Important: only save if result was really processed and is not empty
                    if (result.ResultValue != null && result.CanSave)
                    {
                        var lisResult = new LisResult
                        {
                            SampleNumber = barCode,
                            TestCode = result.LisTestCode,
                            SubTestCode = result.LisSubTestCode,
                            Result = result.ResultValue
                        };

                        results.Add(lisResult);

                        LogVerbose(VerboseCategory.ResultProcessing,
                            $"Result saved: {result.DeviceTestCode}={result.ResultValue}");

                        LogTestResult(result.DeviceTestCode ?? "", result.TestName, result.ResultValue);
                    }
                    else
                    {
                        LogVerbose(VerboseCategory.ValidationCheck,
                            $"Result ignored: {result.DeviceTestCode} (not mapped or empty)");

                        // Log test ignored (Testname not found or empty value)
                        LogTestIgnored(result.DeviceTestCode ?? "", result.TestName, "not mapped", "", result.ResultValue ?? "");
                    }
                }

                lineNumber++;
            }

            // Nothing is sent to the LIS when no line produced a savable result.
            if (results.Count > 0)
            {
                // Save failures are logged and not rethrown, so the ACK already sent stands and
                // the results are not retried here.
                try
                {
                    LogLISSaving(results.Count);
                    // Optimierung: Alle Ergebnisse in einem Batch an LIS senden
                    SaveLisResults(results);
                }
                catch (LISConnectionException ex)
                {
                    LogDeviceMessage("ERROR: Failed to save results - " + ex.Message, LogDirection.Out, Participant.LIS);

                    LogSystem(
                        $"LIS SaveResult Error: {ex.Message} (Device: {Analyzer.Name}, Sample: {barCode})",
                        "ERROR");

                    LogMonitorError("LIS connection failed");
                }
                catch (Exception ex)
                {
                    LogDeviceMessage("ERROR: Failed to save results - " + ex.Message, LogDirection.Out, Participant.LIS);

                    LogSystem(
                        $"SaveResult Error: {ex.Message} (Device: {Analyzer.Name}, Sample: {barCode})",
                        "ERROR");

                    LogMonitorError("Unknown error occurred");
                }
            }
        }

        /// <summary>
        /// The record must have at least three tab-separated fields: code in field 0, value in
        /// field 2; a record with fewer fields yields a Result that cannot be saved.
        /// </summary>
        protected virtual Result GetResult(string record, string BarCode)
        {
            var fields = record.Split(ht);

            if (fields.Length < 3)
            {
                return new Result
                {
                    CanSave = false,
                    DeviceTestCode = fields[0]
                };
            }

            var deviceCode = fields[0];
            var resultValue = fields[2];

            LogVerboseParsing("Field0", "TestCode", deviceCode);
            LogVerboseParsing("Field2", "ResultValue", resultValue);

            // Step 1: Resolve whether the device code itself resolves to a test (single test)
            // or whether it is a subtest code inside a group test.
            LogVerbose(VerboseCategory.TestMapping,
                $"Resolving test configuration for device code '{deviceCode}' (group-capable device)");

            // Returns null when the code matches neither a test nor a subtest for this analyzer.
            var testData = ResolveTestForGroupCapableDevice(deviceCode, BarCode);

            if (testData == null)
            {
                LogVerbose(VerboseCategory.TestMapping,
                    $"Test resolution failed: Device code '{deviceCode}' not configured");

                return new Result
                {
                    CanSave = false,
                    DeviceTestCode = deviceCode
                };
            }

            LogVerbose(VerboseCategory.TestMapping,
                $"Test resolved: DeviceCode={deviceCode} ? Test={testData.Name} (ID={testData.ID})");

            // Step 2: Check configuration
            // If SubTest with this DeviceTestCode exists, it's a "Group" test and requires DecodeSubTest.
            // If not, it's an individual test and can use direct ProcessDeviceResult.
            var hasSubTests = SubTest.GetSubTestsByTestID(testData.ID)
                .Any(st => st.SubTestCode == deviceCode);

            var processingMode = hasSubTests
                ? "Group mode (subtest processing)"
                : "Individual mode (direct test)";

            LogVerbose(VerboseCategory.ResultProcessing,
                $"Processing mode: {processingMode} (HasSubTests={hasSubTests})");

            // Step 3: Process based on mode
            if (hasSubTests)
            {
                // Group test - device returns SubTestCode in deviceCode position.
                return ProcessDeviceResult("", resultValue, BarCode, deviceCode);
            }

            // Individual test - device returns DeviceTestCode in deviceCode position
            return ProcessDeviceResult(deviceCode, resultValue, BarCode, "");
        }

        /// <summary>
        /// ACK is sent bare, with no framing.
        /// </summary>
        protected virtual void SendAck() =>
            SendMessage(new EvaluatorMessageEventArgs(ack, ""));
    }
}
