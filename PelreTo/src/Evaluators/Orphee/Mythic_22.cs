using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using PelreTo.DatabaseLayer.Models;
using PelreTo.Enums.Logging;
using PelreTo.Evaluators;
using PelreTo.LisLayer.Exceptions;
using PelreTo.LisLayer.Models;
using System.Text.RegularExpressions;
using PelreTo.Models;
using PelreTo.Models.AppEventArgs;
using LogLevel = PelreTo.Enums.Logging.LogLevel;

namespace PelreTo.Evaluators.Orphee
{
    /// <summary>
    /// Evaluator for Activite Mythic 22 - Custom framing protocol with message-terminator detection
    /// </summary>
    public class Mythic_22 : Evaluator, IGroupResultSupport
    {
        public Mythic_22(Analyzer analyzer) : base(analyzer, false)
        {
            LogVerbose(VerboseCategory.SessionLifecycle, "Orphee Mythic 22 evaluator initialized (custom protocol with END_RESULT/END_CALI termination, group result support, 22 parameters)");
        }

        /// <summary>
        /// Fixed 60-second timeout with no settings loading.
        /// </summary>
        protected override int GetTimeoutSeconds()
        {
            return 60;
        }

        /// <summary>
        /// Holds the text received since the last complete message. It is emptied once a terminator
        /// is seen.
        /// </summary>
        protected string FullMessage { get; set; }

        protected override void Eval(string message)
        {
            LogVerbose(VerboseCategory.DataReceived, $"Orphee Mythic 22 - Received message (length: {message.Length})");
            // Appends each chunk because a message can arrive in pieces. The timer is then reset
            // on every chunk.
            this.FullMessage += message;
            LogVerbose(VerboseCategory.DataReceived, $"Orphee Mythic 22 - Accumulated message length: {FullMessage?.Length ?? 0}");

            Timer.Reset();

            if (FullMessage == null)
            {
                LogVerbose(VerboseCategory.ErrorRecovery, "Orphee Mythic 22 - FullMessage is null, resetting");
                FullMessage = "";
                return;
            }

            // Processing starts only when either terminator appears somewhere in the buffer;
            // otherwise Eval returns and waits for more chunks.
            if (!FullMessage.Contains("END_RESULT;") && !FullMessage.Contains("END_CALI;"))
            {
                LogVerbose(VerboseCategory.ProtocolState, "Orphee Mythic 22 - Waiting for END_RESULT or END_CALI, message incomplete");
                return;
            }

            LogVerbose(VerboseCategory.ProtocolState, "Orphee Mythic 22 - Message terminator detected, parsing lines");
            // The buffer is copied and cleared first, so a failure while parsing this message does
            // not leave stale text for the next one.
            string received = FullMessage;
            FullMessage = "";
            // Splits on carriage return alone and drops empty entries, so blank lines cannot shift
            // the fixed line positions below.
            string[] lines = received.Split(separator, StringSplitOptions.RemoveEmptyEntries);

            if (isCalibration(lines[0]))
            {
                LogVerbose(VerboseCategory.ValidationCheck, "Orphee Mythic 22 - Calibration message detected (Line0), ignoring");
                GetMonitorTemplates().LogQcIgnored("Calibration");
                LogVerbose(VerboseCategory.DataSending, "Orphee Mythic 22 - Sending ACK_CALI");
                SendMessage(new EvaluatorMessageEventArgs("ACK_CALI ;Lot;OK\r"));
                FullMessage = "";
                return;
            }

            if (!isNormalMessage(lines[3]))
            {
                LogVerbose(VerboseCategory.ValidationCheck, "Orphee Mythic 22 - Non-NORMAL mode detected (Line3), ignoring (Repeatability/QC)");
                GetMonitorTemplates().LogQcIgnored("Repeatability/QC");
                LogVerbose(VerboseCategory.DataSending, "Orphee Mythic 22 - Sending ACK_RESULT");
                SendMessage(new EvaluatorMessageEventArgs("ACK_RESULT;OK;\r"));
                FullMessage = "";
                return;
            }

            LogVerbose(VerboseCategory.ProtocolState, "Orphee Mythic 22 - NORMAL mode result message detected");
            LogVerbose(VerboseCategory.DataSending, "Orphee Mythic 22 - Sending ACK_RESULT");
            // The device is acknowledged before the sample number is read or anything is saved, so
            // a later save failure does not change the reply.
            SendMessage(new EvaluatorMessageEventArgs("ACK_RESULT;OK;\r"));

            LogVerbose(VerboseCategory.DataParsing, "Orphee Mythic 22 - Extracting sample number (Line7)");
            var sampleNumber = GetSampleNumber(lines[7]);
            LogVerboseParsing("Line7", "SampleNumber", sampleNumber);

            StartSession(sampleNumber, SessionType.Result);
            LogDeviceMessage($"RESULT process started for sample {sampleNumber} (SessionId: {SessionId})",
                LogDirection.In, Participant.Device);
            this.LogSystem($"Session started: RESULT processing for sample {sampleNumber}");
            LogDeviceMessage(received, LogDirection.In, Participant.Device);

            LogOrderRequest(sampleNumber);
            LogVerbose(VerboseCategory.ResultProcessing, "Orphee Mythic 22 - Processing 22 parameters (lines 25-46) with group result support");
            List<LisResult> lisResults = new List<LisResult>();
            // DeviceCode line 25-46 :
            for (int i = 25; i <= 46 && i < lines.Length; i++)
            {
                Result result = GetResult(lines[i], sampleNumber);
                if (result.ResultValue != null && result.CanSave)
                {
                    LisResult lisResult = new LisResult()
                    {
                        SampleNumber = sampleNumber,
                        TestCode = result.LisTestCode,
                        SubTestCode = result.LisSubTestCode,
                        Result = result.ResultValue
                    };
                    lisResults.Add(lisResult);
                    LogTestResult(result.DeviceTestCode ?? "", result.TestName, result.ResultValue, "", result.DeviceSubTestCode);
                }
                else
                {
                    string reason = string.IsNullOrEmpty(result.ResultValue) ? "empty value" : "not mapped";
                    LogTestIgnored(result.DeviceTestCode ?? "", result.TestName, reason, result.DeviceSubTestCode, result.ResultValue ?? "");
                }
            }

            LogVerbose(VerboseCategory.ResultProcessing, $"Orphee Mythic 22 - Parsed {lisResults.Count} valid result(s)");
            // One batch save per message. A connection failure and any other exception are logged
            // separately and not rethrown.
            if (lisResults.Count > 0)
            {
                LogVerbose(VerboseCategory.ResultProcessing, $"Orphee Mythic 22 - Saving {lisResults.Count} result(s) to LIS");
                try
                {
                    LogLISSaving(lisResults.Count);
                    SaveLisResults(lisResults);
                }
                catch (LISConnectionException ex)
                {
                    LogDeviceMessage($"ERROR: Failed to save results - {ex.Message}", LogDirection.Out, Participant.LIS);
                    this.LogSystem($"LIS SaveResult Error: {ex.Message} (Device: {Analyzer.Name}, Sample: {sampleNumber})", "ERROR");
                    LogMonitorError("LIS connection failed");
                }
                catch (Exception ex)
                {
                    LogDeviceMessage($"ERROR: Failed to save results - {ex.Message}", LogDirection.Out, Participant.LIS);
                    this.LogSystem($"SaveResult Error: {ex.Message} (Device: {Analyzer.Name}, Sample: {sampleNumber})", "ERROR");
                    LogMonitorError($"Result processing error: {ex.Message}");
                }
            }
            else
            {
                LogVerbose(VerboseCategory.ValidationCheck, "Orphee Mythic 22 - No valid results to save");
            }
        }

        /// <summary>
        /// True whenever the header's third semicolon field is not exactly "RESULT".
        /// </summary>
        private static bool isCalibration(string messageHeadline)
        {
            return messageHeadline.Split(';')[2] != "RESULT";
        }
        /// <summary>
        /// True only for the exact text "NORMAL" in the second field.
        /// </summary>
        private static bool isNormalMessage(string messageMode)
        {
            return messageMode.Split(';')[1] == "NORMAL";
        }
        /// <summary>
        /// Returns the second semicolon field with no bounds check.
        /// </summary>
        private static string GetSampleNumber(string messageSid)
        {
            return messageSid.Split(';')[1];
        }

        /// <summary>
        /// Splits a "code;value" record. It resolves the code against the sample's configured tests
        /// and returns an unsaveable result when no test matches.
        /// </summary>
        protected virtual Result GetResult(string record, string BarCode)
        {
            string[] results = record.Split(";");
            string deviceCode = results[0];
            var resultValue = results[1];

            LogVerboseParsing("Field0", "DeviceCode", deviceCode);
            LogVerboseParsing("Field1", "ResultValue", resultValue);

            // Use group-capable test resolution
            LogVerbose(VerboseCategory.TestMapping, $"Orphee Mythic 22 - Resolving test for device code '{deviceCode}' (group-capable)");
            TestData test = ResolveTestForGroupCapableDevice(deviceCode, BarCode);

            if (test == null)
            {
                LogVerbose(VerboseCategory.TestMapping, $"Orphee Mythic 22 - Device code '{deviceCode}' not configured, skipping");
                return new Result { CanSave = false, DeviceTestCode = deviceCode };
            }

            // A code matching a subtest of the resolved test is sent as subTestCode with an empty
            // device code; any other code is sent as the device code.
            var isGroupResult = SubTest.GetSubTestsByTestID(test.ID).Any(st => st.SubTestCode == deviceCode);
            string mode = isGroupResult ? "Group mode (subtest)" : "Individual mode";
            LogVerbose(VerboseCategory.ResultProcessing, $"Orphee Mythic 22 - Processing {deviceCode}: {mode}");

            if (!isGroupResult)
            {
                // Individual test result
                return ProcessDeviceResult(
                    deviceCode: deviceCode,
                    resultValue: resultValue,
                    selectedSampleNumber: BarCode,
                    subTestCode: ""
                );
            }

            // Group result: SubTestCode for automatic sub-test resolution
            return ProcessDeviceResult(
                deviceCode: "", // No device code for group sub-tests
                resultValue: resultValue,
                selectedSampleNumber: BarCode,
                subTestCode: deviceCode
            );
        }

        /// <summary>
        /// Carriage return is the only line separator, so a line feed would remain inside the split
        /// lines.
        /// </summary>
        internal static readonly string[] separator = new string[1]{ "\r" };
    }
}
