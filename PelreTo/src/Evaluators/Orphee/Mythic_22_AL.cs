using PelreTo.DatabaseLayer.Models;
using PelreTo.Enums.Logging;
using PelreTo.LisLayer.Models;
using PelreTo.Models.AppEventArgs;
using PelreTo.Services;
using System;
using System.Collections.Generic;
using System.Linq;

namespace PelreTo.Evaluators.Orphee
{
    /// <summary>
    /// Evaluator for a semicolon-separated, CR-delimited protocol. A message is complete when the
    /// buffer contains END_RESULT; or END_CALI;. Calibration, non-NORMAL and NORMAL messages are
    /// each acknowledged and then the buffer is cleared.
    /// </summary>
    internal class Mythic_22_AL : Evaluator, IGroupResultSupport
    {
        /// <summary>
        /// Lines split on CR alone with empty entries removed, so every line index below counts
        /// only non-empty lines.
        /// </summary>
        internal static readonly string[] separator = { "\r" };

        public Mythic_22_AL(Analyzer analyzer) : base(analyzer, false)
        {
            LogVerbose(VerboseCategory.SessionLifecycle, "Orphee Mythic 22 AL evaluator initialized (custom protocol with END_RESULT/END_CALI termination, group result support, 22 parameters)");
        }

        protected override int GetTimeoutSeconds() => 60;
        /// <summary>
        /// Starts as null; in C# concatenating a string onto null gives that string, so the first
        /// += works.
        /// </summary>
        protected string FullMessage { get; set; }

        #region Processors

        protected override void Eval(string message)
        {
            LogVerbose(VerboseCategory.DataReceived, $"Orphee Mythic 22 AL - Received message (length: {message.Length})");

            FullMessage += message;
            LogVerbose(VerboseCategory.DataParsing, $"Orphee Mythic 22 AL - Accumulated message length: {FullMessage?.Length ?? 0}");

            // The whole buffer is checked for a terminator, so one split across two chunks is
            // still detected.
            if (!FullMessage.Contains("END_RESULT;") && !FullMessage.Contains("END_CALI;"))
            {
                LogVerbose(VerboseCategory.ProtocolState, "Orphee Mythic 22 AL - Waiting for END_RESULT or END_CALI, message incomplete");
                return;
            }

            if (FullMessage == null)
            {
                LogVerbose(VerboseCategory.ErrorRecovery, "Orphee Mythic 22 AL - FullMessage is null, resetting");
                FullMessage = "";
                return;
            }

            LogVerbose(VerboseCategory.ProtocolState, "Orphee Mythic 22 AL - Message terminator detected, parsing lines");

            // The buffer is copied and cleared before parsing, so a message that fails to parse is
            // not kept and the next chunk starts fresh.
            string received = FullMessage;
            FullMessage = "";
            string[] LINES = received.Split(separator, StringSplitOptions.RemoveEmptyEntries);

            if (isCalibration(LINES[0]))
            {
                LogVerbose(VerboseCategory.ValidationCheck, "Orphee Mythic 22 AL - Calibration message detected (Line0), ignoring");
                GetMonitorTemplates().LogQcIgnored("Calibration");
                LogVerbose(VerboseCategory.DataSending, "Orphee Mythic 22 AL - Sending ACK_CALI");
                SendMessage(new EvaluatorMessageEventArgs("ACK_CALI ;Lot;OK\r"));
                FullMessage = "";
                return;
            }

            if (!isNormalMessage(LINES[3]))
            {
                LogVerbose(VerboseCategory.ValidationCheck, "Orphee Mythic 22 AL - Non-NORMAL mode detected (Line3), ignoring (Repeatability/QC)");
                GetMonitorTemplates().LogQcIgnored("Repeatability/QC");
                LogVerbose(VerboseCategory.DataSending, "Orphee Mythic 22 AL - Sending ACK_RESULT");
                SendMessage(new EvaluatorMessageEventArgs($"ACK_RESULT;OK;\r"));
                FullMessage = "";
                return;
            }

            LogVerbose(VerboseCategory.ProtocolState, "Orphee Mythic 22 AL - NORMAL mode result message detected");
            LogVerbose(VerboseCategory.DataSending, "Orphee Mythic 22 AL - Sending ACK_RESULT");
            // The acknowledgement goes out before any record is parsed, so the device gets
            // ACK_RESULT even when nothing is saved.
            SendMessage(new EvaluatorMessageEventArgs($"ACK_RESULT;OK;\r"));

            LogVerbose(VerboseCategory.DataParsing, "Orphee Mythic 22 AL - Extracting sample number (Line6)");
            string barcode = GetSampleNumber(LINES[6]);
            LogVerboseParsing("Line6", "SampleNumber", barcode);
            LogDeviceMessage(received, LogDirection.In, Participant.Device);

            LogSystem($"Session started: RESULT processing for sample {barcode}", LogLevel.INFO);
            LogOrderRequest(barcode);

            LogVerbose(VerboseCategory.ResultProcessing, "Orphee Mythic 22 AL - Processing 28 parameters (lines 14-41) with group result support");
            List<LisResult> results = new List<LisResult>();
            // Fixed layout: result records occupy split lines 14 to 41 inclusive, 28 lines. A
            // shorter message gives the lines it has.
            for (int i = 14; i <= 41 && i < LINES.Length; i++)
            {
                // Records are resolved one by one, so an unmapped line does not stop the rest.
                var parsedResult = GetResult(LINES[i], barcode);
                // A result is kept only if a value was produced and the mapping allows saving.
                if (parsedResult.ResultValue != null && parsedResult.CanSave)
                {
                    var result = new LisResult
                    {
                        SampleNumber = barcode,
                        TestCode = parsedResult.LisTestCode,
                        SubTestCode = parsedResult.LisSubTestCode,
                        Result = parsedResult.ResultValue
                    };
                    results.Add(result);
                    LogTestResult(parsedResult.DeviceTestCode ?? "", parsedResult.TestName, parsedResult.ResultValue, "", parsedResult.DeviceSubTestCode);
                }
                else
                {
                    // A null or empty value is logged as "empty value"; anything else as "not
                    // mapped".
                    var reason = string.IsNullOrEmpty(parsedResult.ResultValue) ? "empty value" : "not mapped";
                    LogTestIgnored(parsedResult.DeviceTestCode ?? "", parsedResult.TestName, reason, parsedResult.DeviceSubTestCode, parsedResult.ResultValue ?? "");
                }
            }
            LogVerbose(VerboseCategory.ResultProcessing, $"Orphee Mythic 22 AL - Parsed {results.Count} valid result(s)");

            if (results.Count > 0)
            {
                LogVerbose(VerboseCategory.ResultProcessing, $"Orphee Mythic 22 AL - Saving {results.Count} result(s) to LIS");
                LogLISSaving(results.Count);
                // The task is discarded, not awaited, so Eval returns before the save finishes;
                // all outcomes are logged inside SaveLisResultsAsync.
                _ = SaveLisResultsAsync(results, barcode);
            }
            else
            {
                LogVerbose(VerboseCategory.ValidationCheck, "Orphee Mythic 22 AL - No valid results to save");
            }
        }

        /// <summary>
        /// Runs the blocking LIS call on the thread pool. LIS connection failures and all other
        /// exceptions are caught inside the task, so the outer catch only sees failures of the
        /// await itself.
        /// </summary>
        private async System.Threading.Tasks.Task SaveLisResultsAsync(System.Collections.Generic.List<PelreTo.LisLayer.Models.LisResult> results, string barCode)
        {
            try
            {
                LogVerbose(VerboseCategory.ResultProcessing, $"Orphee Mythic 22 AL - Async LIS save started for sample {barCode}");
                await System.Threading.Tasks.Task.Run(() =>
                {
                    try
                    {
                        // Results are deduplicated before the call and sent with the analyzer
                        // name, the current SessionId, the LIS request timeout and the
                        // test-environment flag.
                        PelreTo.Services.LISDataService.SaveResult(DeduplicateResults(results), Analyzer.Name, SessionId, GetLisRequestTimeout(), Analyzer.UseTestEnvironment);
                        LogVerbose(VerboseCategory.ResultProcessing, $"Orphee Mythic 22 AL - Results saved to LIS successfully for sample {barCode}");
                        LogMonitorSuccess($"Results saved to LIS for sample {barCode}");
                    }
                    catch (PelreTo.LisLayer.Exceptions.LISConnectionException ex)
                    {
                        LogVerbose(VerboseCategory.ErrorRecovery, $"LISConnectionException caught: {ex.Message}");
                        LogVerbose(VerboseCategory.ErrorRecovery, $"LISConnectionException details: {ex.ToLogString()}");
                        LogDeviceMessage($"ERROR: Failed to save results - {ex.Message}", LogDirection.Out, Participant.LIS);
                        LogSystem($"LIS SaveResult Error: {ex.Message} (Device: {Analyzer.Name}, Sample: {barCode})", "ERROR");
                        LogMonitorError($"LIS connection failed for sample {barCode}");
                    }
                    catch (Exception ex)
                    {
                        LogVerbose(VerboseCategory.ErrorRecovery, $"Generic Exception caught: {ex.Message}");
                        LogVerbose(VerboseCategory.ErrorRecovery, $"Exception type: {ex.GetType().Name}");
                        LogDeviceMessage($"ERROR: Failed to save results - {ex.Message}", LogDirection.Out, Participant.LIS);
                        LogSystem($"SaveResult Error: {ex.Message} (Device: {Analyzer.Name}, Sample: {barCode})", "ERROR");
                        LogMonitorError($"Result processing error: {ex.Message}");
                    }
                });
            }
            catch (Exception ex)
            {
                LogVerbose(VerboseCategory.ErrorRecovery, $"Orphee Mythic 22 AL - Async save task failed: {ex.Message}");
            }
        }
        #endregion Processors
        #region Housekeepers

        /// <summary>
        /// Each helper splits on ';' and reads a fixed field, throwing when the line has too few
        /// fields for that index.
        /// </summary>
        private static bool isCalibration(string messageHeadline) => messageHeadline.Split(';')[2] != "RESULT";
        private static bool isNormalMessage(string messageMode) => messageMode.Split(';')[1] == "NORMAL";
        private static string GetSampleNumber(string messageSid) => messageSid.Split(';')[1];

        #endregion Housekeepers

        #region Specializations
        /// <summary>
        /// Splits a "code;value" record and resolves the code to a test. When the code matches one
        /// of that test's sub-tests it is passed as a sub-test code, otherwise as a test code; e.g.
        /// "X;7.2" with X a sub-test gives ProcessDeviceResult("", "7.2", barcode, "X"). An
        /// unresolved code returns a result that cannot be saved.
        /// </summary>
        protected virtual Models.Result GetResult(string record, string BarCode)
        {
            // Field 0 is the device code and field 1 the value; a record with no ';' throws when
            // field 1 is read.
            string[] resultRecParts = record.Split(";");
            string deviceCode = resultRecParts[0];
            string result = resultRecParts[1];

            LogVerboseParsing("Field0", "DeviceCode", deviceCode);
            LogVerboseParsing("Field1", "ResultValue", result);

            LogVerbose(VerboseCategory.TestMapping, $"Orphee Mythic 22 AL - Resolving test for device code '{deviceCode}' (group-capable)");
            var test = ResolveTestForGroupCapableDevice(deviceCode, BarCode);
            if (test == null)
            {
                LogVerbose(VerboseCategory.TestMapping, $"Orphee Mythic 22 AL - Device code '{deviceCode}' not configured, skipping");
                return new Models.Result { CanSave = false, DeviceTestCode = deviceCode };
            }

            // The resolved test's sub-tests are looked up again for each record.
            bool isSubTestCode = SubTest.GetSubTestsByTestID(test.ID).Any(st => st.SubTestCode == deviceCode);
            string mode = isSubTestCode ? "Group mode (subtest)" : "Individual mode";
            LogVerbose(VerboseCategory.ResultProcessing, $"Orphee Mythic 22 AL - Processing {deviceCode}: {mode}");

            return isSubTestCode
                ? ProcessDeviceResult("", result, BarCode, deviceCode)
                : ProcessDeviceResult(deviceCode, result, BarCode, "");
        }
        #endregion
    }
}
