using System;
using System.Collections.Generic;
using System.Linq;
using PelreTo.DatabaseLayer.Models;
using PelreTo.Enums.Logging;
using PelreTo.Evaluators;
using PelreTo.LisLayer.Exceptions;
using PelreTo.LisLayer.Models;
using PelreTo.Models;
using PelreTo.Models.AppEventArgs;
using System.Text.Json;
using LogLevel = PelreTo.Enums.Logging.LogLevel;
using PelreTo.DatabaseLayer.Models.DatabaseEventArgs;

namespace PelreTo.Evaluators.Orphee
{
    /// <summary>
    /// Evaluator for Activite Mythic 18 - Custom framing protocol with message-terminator detection
    /// </summary>
    public class Mythic_18 : Evaluator, IGroupResultSupport, IHasExtraOptions
    {
        #region Settings (Extra Options)
        /// <summary>
        /// Same prefix that InitializeSettings puts before the analyzer ID to form the stored
        /// setting name.
        /// </summary>
        public static string SettingKeyPrefix => "Mythic18ExtraOptions";

        /// <summary>
        /// Describes the one editable option. Its option strings match the BarcodeSource enum
        /// names, because LoadSettings feeds the stored value straight into Enum.Parse.
        /// </summary>
        public static List<ExtraOptionField> GetSchema() => new()
        {
            new ExtraOptionField
            {
                Key = "BarcodeSource",
                Label = "Barcode Source",
                Type = "select",
                Value = "SID",
                Options = new List<string> { "SID", "PID", "ID" }
            }
        };
        #endregion


        /// <summary>
        /// Per-analyzer setting name. It stays empty until InitializeSettings runs, so before that
        /// no settings-updated event can match it.
        /// </summary>
        private string SettingName = "";
        private Setting SettingData = new Setting();
        /// <summary>
        /// Source Eval actually uses for the sample number. It is SID until a stored setting says
        /// otherwise.
        /// </summary>
        private BarcodeSource ConfiguredBarcodeSource = BarcodeSource.SID;

        /// <summary>
        /// Public mirror of the configured source, updated by LoadSettings. Eval reads
        /// ConfiguredBarcodeSource, so assigning this property alone does not change parsing.
        /// </summary>
        public BarcodeSource BarcodeSourceOption { get; set; } = BarcodeSource.SID;

        public Mythic_18(Analyzer analyzer) : base(analyzer, false)
        {
            LogVerbose(VerboseCategory.SessionLifecycle, "Orphee Mythic 18 evaluator initialized (custom protocol with END_RESULT/END_CALI termination, group result support, 24 parameters)");
        }

        /// <summary>
        /// Builds the setting name from the analyzer ID, fetches and applies the stored value, then
        /// subscribes to later changes so edits take effect without a restart.
        /// </summary>
        private void InitializeSettings()
        {
            SettingName = $"Mythic18ExtraOptions_{Analyzer.ID}";
            SettingData = Setting.GetSettingsByName(SettingName);
            LoadSettings();

            Setting.OnSettingsUpdated += Setting_OnSettingsUpdated;
        }

        private void LoadSettings()
        {
            // An empty stored value keeps the current source, which is SID on first load.
            if (string.IsNullOrEmpty(SettingData.Value))
            {
                return;
            }

            try
            {
                var jsonDocument = JsonDocument.Parse(SettingData.Value);
                var root = jsonDocument.RootElement;

                // Only the BarcodeSource property is read; other JSON properties are ignored. A
                // JSON null is read as "SID".
                if (root.TryGetProperty("BarcodeSource", out JsonElement acknowledgementValue))
                {
                    // Enum.Parse is case-sensitive, so "sid" or an unknown name throws. The catch
                    // below logs it and leaves the previous source in place.
                    ConfiguredBarcodeSource = Enum.Parse<BarcodeSource>(
                        acknowledgementValue.GetString() ?? "SID");
                    BarcodeSourceOption = ConfiguredBarcodeSource;
                }
            }
            catch (Exception ex)
            {
                this.LogSystem("Error loading Mythic 18 settings: " + ex.Message, "ERROR");
            }
        }

        /// <summary>
        /// Any setting change is broadcast here, so the name check keeps this evaluator from
        /// applying another analyzer's options.
        /// </summary>
        private void Setting_OnSettingsUpdated(object sender, SettingsUpdatedEventArgs e)
        {
            var setting = e.NewSetting;

            if (setting.Name == SettingName)
            {
                SettingData = setting;
                LoadSettings();
                this.LogSystem($"Settings reloaded for device {Analyzer.Name}", LogLevel.INFO);
            }
        }

        /// <summary>
        /// Settings are loaded here, so the configured barcode source applies only once this method
        /// has been called. The timeout itself is a fixed 60 seconds.
        /// </summary>
        protected override int GetTimeoutSeconds()
        {
            InitializeSettings();

            return 60;
        }

        /// <summary>
        /// Holds the text received since the last complete message. It is cleared as soon as a
        /// terminator is found.
        /// </summary>
        protected string FullMessage { get; set; }

        protected override void Eval(string message)
        {
            LogVerbose(VerboseCategory.DataReceived, $"Orphee Mythic 18 - Received message (length: {message.Length})");
            // Chunks can split a message anywhere, so text is appended until a terminator is
            // present.
            this.FullMessage += message;
            LogVerbose(VerboseCategory.DataReceived, $"Orphee Mythic 18 - Accumulated message length: {FullMessage?.Length ?? 0}");

            // The timer is reset on every chunk, including partial ones.
            Timer.Reset();

            if (FullMessage == null)
            {
                LogVerbose(VerboseCategory.ErrorRecovery, "Orphee Mythic 18 - FullMessage is null, resetting");
                FullMessage = "";
                return;
            }

            // Either marker anywhere in the buffer completes the message. For example, a buffer
            // holding "...END_RESULT;\r" is processed, while one ending mid-record waits for more
            // data.
            if (!FullMessage.Contains("END_RESULT;") && !FullMessage.Contains("END_CALI;"))
            {
                LogVerbose(VerboseCategory.ProtocolState, "Orphee Mythic 18 - Waiting for END_RESULT or END_CALI, message incomplete");
                return;
            }

            LogVerbose(VerboseCategory.ProtocolState, "Orphee Mythic 18 - Message terminator detected, parsing lines");
            // The buffer is copied and cleared before parsing, so the next message starts fresh
            // even if parsing of this one fails.
            string received = FullMessage;
            FullMessage = "";
            // Splits on carriage return alone and drops empty entries, so blank lines do not shift
            // the fixed line indexes used below.
            string[] lines = received.Split(separator, StringSplitOptions.RemoveEmptyEntries);

            if (isCalibration(lines[0]))
            {
                LogVerbose(VerboseCategory.ValidationCheck, "Orphee Mythic 18 - Calibration message detected (Line0), ignoring");
                GetMonitorTemplates().LogQcIgnored("Calibration");
                LogVerbose(VerboseCategory.DataSending, "Orphee Mythic 18 - Sending ACK_CALI");
                SendMessage(new EvaluatorMessageEventArgs("ACK_CALI ;Lot;OK\r"));
                FullMessage = "";
                return;
            }

            if (!isNormalMessage(lines[3]))
            {
                LogVerbose(VerboseCategory.ValidationCheck, "Orphee Mythic 18 - Non-NORMAL mode detected (Line3), ignoring (Repeatability/QC)");
                GetMonitorTemplates().LogQcIgnored("Repeatability/QC");
                LogVerbose(VerboseCategory.DataSending, "Orphee Mythic 18 - Sending ACK_RESULT");
                SendMessage(new EvaluatorMessageEventArgs("ACK_RESULT;OK;\r"));
                FullMessage = "";
                return;
            }

            LogVerbose(VerboseCategory.ProtocolState, "Orphee Mythic 18 - NORMAL mode result message detected");
            LogVerbose(VerboseCategory.DataSending, "Orphee Mythic 18 - Sending ACK_RESULT");
            // The acknowledgement is sent before any LIS work, so the device is answered even when
            // saving later fails.
            SendMessage(new EvaluatorMessageEventArgs("ACK_RESULT;OK;\r"));

            LogVerbose(VerboseCategory.DataParsing, $"Orphee Mythic 18 - Extracting sample number from {ConfiguredBarcodeSource}");
            // Returns an empty string when the chosen line is missing or has no second field, and
            // the session still starts with that value.
            var sampleNumber = GetSampleNumber(lines, ConfiguredBarcodeSource);
            LogVerboseParsing(ConfiguredBarcodeSource.ToString(), "SampleNumber", sampleNumber);

            StartSession(sampleNumber, SessionType.Result);
            LogDeviceMessage($"RESULT process started for sample {sampleNumber} (SessionId: {SessionId})",
                LogDirection.In, Participant.Device);
            this.LogSystem($"Session started: RESULT processing for sample {sampleNumber}");
            LogDeviceMessage(received, LogDirection.In, Participant.Device);

            LogOrderRequest(sampleNumber);
            LogVerbose(VerboseCategory.ResultProcessing, "Orphee Mythic 18 - Processing 24 parameters (lines 12-35) with group result support");
            List<LisResult> lisResults = new List<LisResult>();
            // DeviceCode line 12-35 :
            for (int i = 12; i <= 35 && i < lines.Length; i++)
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
                    // A null or empty value is reported as "empty value"; anything else that could
                    // not be saved is reported as "not mapped".
                    string reason = string.IsNullOrEmpty(result.ResultValue) ? "empty value" : "not mapped";
                    LogTestIgnored(result.DeviceTestCode ?? "", result.TestName, reason, result.DeviceSubTestCode, result.ResultValue ?? "");
                }
            }

            LogVerbose(VerboseCategory.ResultProcessing, $"Orphee Mythic 18 - Parsed {lisResults.Count} valid result(s)");
            // All valid results are saved in one call. A connection failure is logged separately
            // from other errors, and neither is rethrown, so Eval returns normally.
            if (lisResults.Count > 0)
            {
                LogVerbose(VerboseCategory.ResultProcessing, $"Orphee Mythic 18 - Saving {lisResults.Count} result(s) to LIS");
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
                LogVerbose(VerboseCategory.ValidationCheck, "Orphee Mythic 18 - No valid results to save");
            }
        }

        /// <summary>
        /// True when the third semicolon field of the header is anything other than "RESULT". For
        /// example, "x;y;RESULT" yields false.
        /// </summary>
        private static bool isCalibration(string messageHeadline)
        {
            return messageHeadline.Split(';')[2] != "RESULT";
        }
        /// <summary>
        /// True only when the second semicolon field equals "NORMAL" exactly, including case.
        /// </summary>
        private static bool isNormalMessage(string messageMode)
        {
            return messageMode.Split(';')[1] == "NORMAL";
        }

        private static string GetSampleNumber(string[] messageLines, BarcodeSource source)
        {
            int lineIndex = source switch
            {
                BarcodeSource.SID => 6,
                BarcodeSource.PID => 7,
                BarcodeSource.ID => 8,
                _ => 6
            };

            // Short messages yield an empty sample number instead of an index error.
            if (lineIndex >= messageLines.Length)
            {
                return string.Empty;
            }

            var result = messageLines[lineIndex].Split(';');
            if (result.Length < 2)
            {
                return string.Empty;
            }

            // The value is the field after the first semicolon. For example, "SID;12345" yields
            // "12345".
            return result[1];
        }

        /// <summary>
        /// Each record is "code;value". The first field is the device code and the second is the
        /// result value.
        /// </summary>
        protected virtual Result GetResult(string record, string BarCode)
        {
            string[] results = record.Split(";");
            string deviceCode = results[0];
            var resultValue = results[1];

            LogVerboseParsing("Field0", "DeviceCode", deviceCode);
            LogVerboseParsing("Field1", "ResultValue", resultValue);

            // Use group-capable test resolution
            LogVerbose(VerboseCategory.TestMapping, $"Orphee Mythic 18 - Resolving test for device code '{deviceCode}' (group-capable)");
            // A null test means the code is not configured for this sample, and the record is
            // returned unsaveable.
            TestData test = ResolveTestForGroupCapableDevice(deviceCode, BarCode);

            if (test == null)
            {
                LogVerbose(VerboseCategory.TestMapping, $"Orphee Mythic 18 - Device code '{deviceCode}' not configured, skipping");
                return new Result { CanSave = false, DeviceTestCode = deviceCode };
            }

            // The code is treated as a group member when any subtest of the resolved test has the
            // same subtest code. In that case the code is passed as subTestCode with an empty
            // device code; otherwise it is passed as the device code.
            var isGroupResult = SubTest.GetSubTestsByTestID(test.ID).Any(st => st.SubTestCode == deviceCode);
            string mode = isGroupResult ? "Group mode (subtest)" : "Individual mode";
            LogVerbose(VerboseCategory.ResultProcessing, $"Orphee Mythic 18 - Processing {deviceCode}: {mode}");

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
        /// Record separator used by Eval. Only carriage return splits lines, so a line feed would
        /// stay in the text.
        /// </summary>
        internal static readonly string[] separator = new string[1] { "\r" };
    }
}
