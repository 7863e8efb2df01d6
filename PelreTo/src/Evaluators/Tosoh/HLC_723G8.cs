/*
 * Handles the analyzer's side of a host link. Eval takes each incoming chunk and deals with
 * one-byte ACK, NAK, XON and XOFF messages itself. Other text is routed by the mode chosen in the
 * per-analyzer extra options: either as bare CR-terminated lines, or as STX/ETX frames that build
 * up in _fullMessage until a checksum byte follows ETX. A query ("G,") looks up the LIS order,
 * answers with an "A," record, and stores the resolved LIS tests in _processedTestsBySample under
 * the sample ID. A result is cut into fixed-width hemoglobin components, mapped, and saved to the
 * LIS, and any stored tests for the same sample ID then mark that order processed. _currentMode,
 * set by the handler that took the last message, decides whether replies are framed or
 * CR-terminated.
 */
using PelreTo.DatabaseLayer.Models;
using PelreTo.DatabaseLayer.Models.DatabaseEventArgs;
using PelreTo.Enums.Logging;
using PelreTo.Enums.Device.HLC723G8;
using PelreTo.Helpers.Logging;
using PelreTo.LisLayer.Exceptions;
using PelreTo.LisLayer.Models;
using PelreTo.Models;
using PelreTo.Models.AppEventArgs;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace PelreTo.Evaluators.Tosoh
{
    /// <summary>
    /// The static SettingKeyPrefix and GetSchema describe the extra options for every instance. The
    /// fields below are per-analyzer state that persists between calls to Eval.
    /// </summary>
    public class HLC_723G8 : Evaluator, IHasExtraOptions
    {
        /// <summary>
        /// ASCII control characters used for framing (STX, ETX), acknowledgement (ACK, NAK), flow
        /// control (XON, XOFF) and Basic-mode line ends (CR).
        /// </summary>
        private const char STX = '\x02';
        private const char ETX = '\x03';
        private const char ACK = '\x06';
        private const char CR = '\x0D';
        private const char NAK = '\x15';
        private const char XON = '\x11';
        private const char XOFF = '\x13';

        /// <summary>
        /// Built in InitializeSettings from SettingKeyPrefix and the analyzer ID.
        /// Setting_OnSettingsUpdated compares the name of each incoming setting against it.
        /// </summary>
        private string SettingName = "";
        private Setting SettingData = new Setting();
        /// <summary>
        /// Only Eval reads this, to pick a handler. Replies use _currentMode instead, which that
        /// handler sets for each message.
        /// </summary>
        private CommunicationMode ConfiguredMode = CommunicationMode.HiLevel;

        /// <summary>
        /// Defaults used until LoadSettings finds stored values. SampleNumberFormat and
        /// BarcodeLength stay strings, as in the schema, and are parsed where they are used.
        /// </summary>
        private string SampleNumberFormat = "3";
        private string BarcodeLength = "20";
        /// <summary>
        /// MaxRetries bounds the consecutive NAKs counted in HandleNakReceived. PercentDecimal
        /// chooses 5- or 6-character component fields outside Basic mode.
        /// </summary>
        private int MaxRetries = 5;
        private int PercentDecimal = 2;

        private DateTime _currentDateTime;
        private CommunicationMode _currentMode;
        /// <summary>
        /// Counts NAKs since the last ACK, or since the retry limit was last reached.
        /// </summary>
        private int _retryCount;
        private bool _waitingForAck;
        /// <summary>
        /// Holds framed input across calls to ProcessHiLevelMessage until ETX plus one checksum
        /// byte is present. It is emptied after a checksum failure and after each processed frame.
        /// </summary>
        private string _fullMessage = "";
        /// <summary>
        /// Sample ID of the latest query or result. SaveResults uses it as the key for tracked
        /// tests and for the LIS order.
        /// </summary>
        private string _currentBarCode = "";
        /// <summary>
        /// Maps a query's sample ID to the LIS tests resolved for its order, so a result arriving
        /// in a later message can mark that order processed. Keys use the default string comparer,
        /// so the result's sample ID must match the query's exactly, case included.
        /// </summary>
        private readonly Dictionary<string, List<string>> _processedTestsBySample = new();

        public HLC_723G8(Analyzer analyzer) : base(analyzer, false) { }

        /// <summary>
        /// Joined with the analyzer ID to form the stored setting name; for example, analyzer ID 7
        /// gives "HLC723G8ExtraOptions_7".
        /// </summary>
        public static string SettingKeyPrefix => "HLC723G8ExtraOptions";

        /// <summary>
        /// Returns the fields that LoadSettings reads by the same keys, and their Value entries
        /// equal the defaults LoadSettings falls back to. MaxRetries is given as a number and the
        /// others as strings. LoadSettings converts each one through ToString, so either form
        /// parses.
        /// </summary>
        public static List<ExtraOptionField> GetSchema()
        {
            return new List<ExtraOptionField>
            {
                new ExtraOptionField
                {
                    // Each option must match a CommunicationMode member name exactly, because
                    // LoadSettings uses Enum.Parse, which is case-sensitive.
                    Key = "CommunicationMode",
                    Label = "Communication Mode",
                    Type = "select",
                    Value = "HiLevel",
                    Options = new List<string> { "Basic", "HiLevel", "Raw" }
                },
                new ExtraOptionField
                {
                    Key = "SampleNumberFormat",
                    Label = "Sample Number Format",
                    Type = "select",
                    Value = "3",
                    Options = new List<string> { "3", "5", "8" }
                },
                new ExtraOptionField
                {
                    Key = "BarcodeLength",
                    Label = "Barcode Length",
                    Type = "select",
                    Value = "20",
                    Options = new List<string> { "None", "18", "20" }
                },
                new ExtraOptionField
                {
                    Key = "MaxRetries",
                    Label = "Max Retries",
                    Type = "number",
                    Value = 5,
                    Min = 1,
                    Max = 10
                },
                new ExtraOptionField
                {
                    Key = "PercentDecimal",
                    Label = "Percent Decimal",
                    Type = "select",
                    Value = "2",
                    Options = new List<string> { "1", "2" }
                }
            };
        }

        /// <summary>
        /// Until this runs, parsing uses the field defaults. It also subscribes to the static
        /// Setting.OnSettingsUpdated event, so later edits to this analyzer's options take effect
        /// without recreating the evaluator.
        /// </summary>
        private void InitializeSettings()
        {
            SettingName = $"{SettingKeyPrefix}_{Analyzer.ID}";
            SettingData = Setting.GetSettingsByName(SettingName);
            LoadSettings();
            Setting.OnSettingsUpdated += Setting_OnSettingsUpdated;
        }

        protected override int GetTimeoutSeconds()
        {
            // Settings are loaded as a side effect of the base class asking for the timeout. The
            // value returned is a fixed 60 seconds.
            InitializeSettings();
            LogVerbose(VerboseCategory.SessionLifecycle, "HLC-723G8 evaluator initialized (Proprietary protocol, glycohemoglobin analyzer, 60s timeout)");
            return 60;
        }

        private void LoadSettings()
        {
            // An empty stored value leaves the current fields as they are; on first load, those
            // are the defaults.
            if (string.IsNullOrEmpty(SettingData.Value)) return;
            // Fields are assigned in order, so when one parse throws, the fields already assigned
            // keep their new values and the rest keep their old ones. A missing key falls back to
            // its default. An unknown mode name or a non-numeric count throws, and the error is
            // logged.
            try
            {
                var json = JObject.Parse(SettingData.Value);
                ConfiguredMode = Enum.Parse<CommunicationMode>(json["CommunicationMode"]?.ToString() ?? "HiLevel");
                SampleNumberFormat = json["SampleNumberFormat"]?.ToString() ?? "3";
                BarcodeLength = json["BarcodeLength"]?.ToString() ?? "20";
                MaxRetries = int.Parse(json["MaxRetries"]?.ToString() ?? "5");
                PercentDecimal = int.Parse(json["PercentDecimal"]?.ToString() ?? "2");
            }
            catch (Exception ex)
            {
                Logger.LogSystem(LogComponent.EVALUATOR, $"Error loading settings: {ex.Message}", "", LogLevel.ERROR);
            }
        }

        private void Setting_OnSettingsUpdated(object? sender, SettingsUpdatedEventArgs e)
        {
            // The event fires for every setting in the system, so only this analyzer's setting
            // name triggers a reload.
            if (e.NewSetting.Name == SettingName)
            {
                SettingData = e.NewSetting;
                LoadSettings();
                Logger.LogSystem(LogComponent.EVALUATOR, $"Settings reloaded for device {Analyzer.Name}", "", LogLevel.INFO);
            }
        }

        // ============================================================
        // MAIN MESSAGE HANDLER
        // ============================================================

        protected override void Eval(string message)
        {
            // Control bytes are recognised only when the whole chunk equals that single character.
            // An ACK that arrives together with other text falls through to the mode handlers as
            // data.
            LogVerboseDataReceived($"Message received ({message.Length} bytes)", message.Length);
            _currentDateTime = DateTime.Now;

            // Check for protocol control bytes
            if (message == ACK.ToString())
            {
                LogVerbose(VerboseCategory.ProtocolState, "ACK received - acknowledgment processed");
                HandleAckReceived();
                return;
            }
            else if (message == NAK.ToString())
            {
                LogVerbose(VerboseCategory.ProtocolState, "NAK received - negative acknowledgment, retry needed");
                HandleNakReceived();
                return;
            }
            else if (message == XOFF.ToString() || message == XON.ToString())
            {
                // Flow-control bytes are logged and dropped, and nothing here pauses or resumes
                // sending.
                LogVerbose(VerboseCategory.ProtocolState, $"{(message == XOFF.ToString() ? "XOFF" : "XON")} received - flow control (ignored)");
                return;
            }

            // ============================================================
            // USE CONFIGURED MODE (No auto-detection for TOSOH)
            // The analyzer is configured once in Extra Options, not switched dynamically
            // ============================================================

            switch (ConfiguredMode)
            {
                case CommunicationMode.Basic:
                    LogVerbose(VerboseCategory.DataParsing, "Using BASIC mode (from Extra Options configuration)");
                    ProcessBasicMessage(message);
                    break;

                case CommunicationMode.HiLevel:
                    LogVerbose(VerboseCategory.DataParsing, "Using HI-LEVEL mode (from Extra Options configuration)");
                    ProcessHiLevelMessage(message);
                    break;

                // Raw shares the HiLevel handler, so it expects STX/ETX frames with a checksum.
                // That handler sets _currentMode to HiLevel, so replies in Raw mode are framed as
                // well.
                case CommunicationMode.Raw:
                    LogVerbose(VerboseCategory.DataParsing, "Using RAW mode (from Extra Options configuration)");
                    ProcessHiLevelMessage(message);
                    break;

                // Reached only if the enum holds a value outside these three members.
                default:
                    LogVerbose(VerboseCategory.ValidationCheck, $"Unknown configured mode: {ConfiguredMode}");
                    LogMonitorWarning($"Unknown configured mode: {ConfiguredMode}");
                    break;
            }
        }

        // ============================================================
        // BASIC MODE HANDLER
        // ============================================================

        private void ProcessBasicMessage(string message)
        {
            LogVerbose(VerboseCategory.DataParsing, "Processing BASIC mode message (no protocol wrapper)");
            // Recording Basic here makes any reply to this message end with CR instead of STX/ETX
            // framing. The trim below removes only trailing CR characters, so a trailing LF stays
            // in the message.
            _currentMode = CommunicationMode.Basic;

            // Basic mode: no STX/ETX, just CR termination
            message = message.TrimEnd('\r');
            // The order of the checks matters. "G," is a query; then any text of five or more
            // characters starting with 0 to 2 counts as a result before the status check runs. So
            // "0999999999" is parsed as a result even though it is mostly 9s.
            LogVerbose(VerboseCategory.DataParsing, $"Message after trimming CR: {message.Length} bytes");

            // Check message type by content
            if (message.StartsWith("G,"))
            {
                LogVerbose(VerboseCategory.OrderRequest, "BASIC message type: Query (G,) detected");
                ProcessQueryMessage(message);
            }
            else if (IsResultMessage(message))
            {
                LogVerbose(VerboseCategory.ResultProcessing, "BASIC message type: Result data detected");
                ProcessResultMessage(message);
            }
            else if (IsErrorOrStatusMessage(message))
            {
                // Status lines get no reply and no device-message log entry.
                LogVerbose(VerboseCategory.ValidationCheck, "BASIC message type: Error/status message detected (ignored)");
                // Ignore error/status messages
            }
            else
            {
                LogVerbose(VerboseCategory.ValidationCheck, $"Unknown BASIC message type: {message}");
                LogMonitorWarning("Unknown BASIC message type");
            }
        }

        /// <summary>
        /// Checks only the length and the first character. For example, "1A00123" passes, while
        /// "3..." or any text under 5 characters does not. ParseResults later parses the second
        /// character as a digit and throws on anything else; ProcessResultMessage catches that.
        /// </summary>
        private static bool IsResultMessage(string message)
        {
            // Results start with mode digit (0, 1, or 2)
            if (message.Length < 5) return false;
            char mode = message[0];
            return (mode >= '0' && mode <= '2');
        }

        /// <summary>
        /// A leading '9' is enough. Otherwise more than 70% of the characters must be '9': "A9999"
        /// has 4 of 5 (4 &gt; 3.5) and qualifies, while "AB999" has 3 (3 &gt; 3.5 fails).
        /// </summary>
        private static bool IsErrorOrStatusMessage(string message)
        {
            // Error/Status messages are mostly 9's
            if (message.Length < 2) return false;
            if (message[0] == '9') return true;
            return message.Count(c => c == '9') > message.Length * 0.7;
        }

        // ============================================================
        // HI-LEVEL MODE HANDLER
        // ============================================================

        private void ProcessHiLevelMessage(string message)
        {
            LogVerbose(VerboseCategory.DataParsing, "Processing HI-LEVEL mode message (STX/ETX protocol)");
            // Set for Raw mode too, so replies are framed in both modes.
            _currentMode = CommunicationMode.HiLevel;

            // Accumulate hi-level message across multiple reads
            _fullMessage += message;

            // Check for complete message - find first ETX
            int etxPos = _fullMessage.IndexOf(ETX);
            // Only the first ETX counts. A frame is complete once at least one character follows
            // it, and that character is taken as the checksum. STX, "AB" and ETX alone wait; one
            // more byte completes the frame.
            LogVerbose(VerboseCategory.DataParsing, $"Searching for ETX in message ({_fullMessage.Length} bytes), position: {etxPos}");

            // etxPos at Length - 1 means ETX is the last character and the checksum has not
            // arrived yet.
            if (etxPos == -1 || etxPos >= _fullMessage.Length - 1)
            {
                // Message incomplete - ETX not found or no checksum after it
                var reason = etxPos == -1 ? "NO ETX" : $"ETX at {etxPos}, no checksum";
                LogVerbose(VerboseCategory.ProtocolState, $"Partial message - {reason}, accumulating ({message.Length} bytes)");
                LogVerbose(VerboseCategory.ProtocolState, $"Partial message received ({message.Length} bytes), accumulating (total: {_fullMessage.Length} bytes)");
                return;
            }

            // Bytes after the checksum that came in the same chunk stay in the buffer while it is
            // processed. They are discarded when the buffer is cleared at the end.
            LogVerbose(VerboseCategory.DataParsing, $"Complete message received ({_fullMessage.Length} bytes), validating checksum");

            // Validate checksum
            if (!ValidateChecksum(_fullMessage))
            {
                LogVerbose(VerboseCategory.ValidationCheck, "Checksum validation failed - sending NAK");
                LogMonitorError("Checksum validation failed");
                // On a bad checksum the whole buffer is dropped after the NAK, so a retransmitted
                // frame starts a fresh accumulation.
                SendNak();
                _fullMessage = "";
                return;
            }

            LogVerbose(VerboseCategory.ValidationCheck, "Checksum validated successfully");
            // The ACK goes out before the content is read, so the frame is acknowledged even if
            // handling the query or result fails later.
            SendAck();

            // Extract content between STX and ETX
            string content = ExtractContent(_fullMessage);
            // ExtractContent finds the first STX on its own. If no STX comes before the first ETX,
            // content is empty and is reported below as an unknown type. Unlike Basic mode, there
            // is no status check here.
            LogVerbose(VerboseCategory.DataParsing, $"Content extracted: {content.Length} bytes");

            // Process content
            if (content.StartsWith("G,"))
            {
                LogVerbose(VerboseCategory.OrderRequest, "HI-LEVEL message type: Query (G,) detected");
                ProcessQueryMessage(content);
            }
            else if (IsResultMessage(content))
            {
                LogVerbose(VerboseCategory.ResultProcessing, "HI-LEVEL message type: Result data detected");
                ProcessResultMessage(content);
            }
            else
            {
                LogVerbose(VerboseCategory.ValidationCheck, $"Unknown HI-LEVEL message type: {content}");
                LogMonitorWarning("Unknown HI-LEVEL message type");
            }

            // Clear the buffer for next message
            _fullMessage = "";
        }

        // ============================================================
        // QUERY/ORDER HANDLING
        // ============================================================

        private void ProcessQueryMessage(string message)
        {
            // Fields are comma-separated, and only field 1, the sample ID, is used, after
            // trimming: "G,12345 ,,," gives "12345". Callers pass only text that starts with "G,",
            // so Split returns at least two fields.
            LogVerbose(VerboseCategory.OrderRequest, $"Processing query message (order request)");

            // Parse: G,SAMPLE_ID,,,,,,,,,,,,,
            var fields = message.Split(',');

            if (fields.Length < 2)
            {
                LogVerbose(VerboseCategory.ValidationCheck, $"Invalid query format: {fields.Length} parts (expected >= 2)");
                LogMonitorError("Invalid query format");
                return;
            }

            var sampleId = fields[1].Trim();
            // Kept so that SaveResults has a current sample ID. A later result overwrites it with
            // its own ID.
            _currentBarCode = sampleId;
            LogVerboseParsing("Query", "Field1_SampleID", sampleId);
            LogVerbose(VerboseCategory.OrderRequest, $"Query sample ID extracted: {sampleId}");

            LogSessionStart();
            LogOrderRequest(sampleId);
            LogDeviceMessage(message, LogDirection.In);

            // Send order response
            SendOrderResponse(sampleId);
        }

        private void SendOrderResponse(string sampleId)
        {
            // Each outcome ends with a reply to the device. That reply is the order record, or a
            // no-order record when no tests resolve or the lookup throws.
            LogVerbose(VerboseCategory.DataSending, $"Building order response for sample {sampleId}");
            try
            {
                var lisOrder = GetLisOrder(sampleId);
                // ResolveOrderTests returns both the device tests to send and the LIS tests to
                // track. TestsToSend shapes the reply, and ProcessedLisTests is stored for marking
                // the order later.
                var resolved = ResolveOrderTests(lisOrder, Analyzer.SupportedDeviceID, Analyzer.TestListID);
                var tests = resolved.TestsToSend;

                LogVerbose(VerboseCategory.TestMapping, $"Device tests resolved: {tests.Count} tests (from {lisOrder.Tests.Count} LIS tests)");

                if (tests.Count == 0)
                {
                    LogVerbose(VerboseCategory.ValidationCheck, "No tests available for device - sending no order response");
                    LogMonitorWarning("No order available");
                    SendNoOrderResponse(sampleId);
                    return;
                }

                var response = BuildOrderResponse(sampleId, tests);
                LogVerbose(VerboseCategory.DataSending, $"Order response built: {response.Length} bytes");

                // Wrap in STX/ETX protocol if in HI-LEVEL mode
                if (_currentMode == CommunicationMode.HiLevel)
                {
                    // _currentMode comes from the handler that received the query, so the reply
                    // uses the same framing as the request.
                    response = WrapWithProtocol(response);
                    LogVerbose(VerboseCategory.DataSending, $"Order response wrapped with STX/ETX protocol ({response.Length} bytes)");
                }
                else
                {
                    response += '\r';
                    LogVerbose(VerboseCategory.DataSending, $"Order response appended with CR (BASIC mode)");
                }

                SendMessage(new EvaluatorMessageEventArgs(response));
                LogDeviceMessage(response, LogDirection.In);

                // Processed LIS tests are recorded under the sample only after the order is sent.
                // SaveResults later uses them to mark that sample's order processed.
                _processedTestsBySample[sampleId] = new List<string>(resolved.ProcessedLisTests);
                // The indexer assignment replaces any list stored earlier for the same sample ID,
                // so a repeated query keeps only its latest resolved tests.
                LogVerbose(VerboseCategory.DataSending, $"Order response sent: {tests.Count} tests tracked");
            }
            catch (LISConnectionException ex)
            {
                // LIS connection failures are logged under LIS_API and still answered with a
                // no-order record, so the device always gets an answer to its query.
                LogDeviceMessage("ERROR: LIS connection failed - cannot retrieve order", LogDirection.Out, Participant.LIS);
                Logger.LogSystem(LogComponent.LIS_API, $"LIS GetOrder Error: Connection failed - {ex.Message}", SessionId, LogLevel.ERROR);
                LogVerbose(VerboseCategory.ErrorRecovery, $"LIS connection error: {ex.Message} - sending no order response");
                LogLISError("order retrieval");
                SendNoOrderResponse(sampleId);
            }
            catch (Exception ex)
            {
                LogDeviceMessage("ERROR: Failed to process order - unexpected error", LogDirection.Out, Participant.LIS);
                Logger.LogSystem(LogComponent.LIS_API, $"LIS GetOrder Error: Unexpected error - {ex.Message}", SessionId, LogLevel.ERROR);
                LogVerbose(VerboseCategory.ErrorRecovery, $"Order processing error: {ex.Message}");
                LogMonitorError($"Processing error: {ex.Message}");
                SendNoOrderResponse(sampleId);
            }
        }

        private string BuildOrderResponse(string sampleId, List<TestData> tests)
        {
            // TOSOH format: A,SampleID,AnalysisMode,SamplePos,CountCheck,OptionalFlags
            // AnalysisMode: 00 = STD, CountCheck: 00 = no count, Flags: 01 = analyze
            string analysisMode = "00"; // STD
            string samplePos = "00"; // Auto
            // Callers reach this only with at least one test, so the value is "01" in practice.
            // The no-test case goes through SendNoOrderResponse with "00".
            string countCheck = tests.Any() ? "01" : "00"; // 01 = analyze
            // An unparsable or non-positive BarcodeLength, such as the "None" option, falls back
            // to 20.
            int barcodeLen = int.TryParse(BarcodeLength, out var parsedLength) && parsedLength > 0 ? parsedLength : 20;

            // PadRight only pads, so IDs longer than the width pass through unchanged. For ID
            // "AB123" with width 20 the result is "A,AB123" plus 15 spaces, then ",0000  ,01
            // ,        ". Mode and position are joined into "0000".
            return $"A,{sampleId.PadRight(barcodeLen)},{analysisMode}{samplePos}  ,{countCheck}      ,        ";
        }

        private void SendNoOrderResponse(string sampleId)
        {
            LogVerbose(VerboseCategory.DataSending, $"Building 'no order' response for sample {sampleId}");

            int barcodeLen = int.TryParse(BarcodeLength, out var parsedLength) && parsedLength > 0 ? parsedLength : 20;
            // Same layout as BuildOrderResponse, with the count field fixed at "00". Nothing here
            // writes a device-message log entry for the reply.
            string response = "A," + sampleId.PadRight(barcodeLen) + ",0000  ,00      ,        ";

            // Wrap in STX/ETX protocol if in HI-LEVEL mode
            if (_currentMode == CommunicationMode.HiLevel)
            {
                response = WrapWithProtocol(response);
                LogVerbose(VerboseCategory.DataSending, "No order response wrapped with STX/ETX protocol");
            }
            else
            {
                response += '\r';
                LogVerbose(VerboseCategory.DataSending, "No order response appended with CR (BASIC mode)");
            }

            SendMessage(new EvaluatorMessageEventArgs(response));
            LogVerbose(VerboseCategory.DataSending, "No order response sent to device");
        }

        // ============================================================
        // RESULT PROCESSING
        // ============================================================

        private void ProcessResultMessage(string message)
        {
            LogVerbose(VerboseCategory.ResultProcessing, $"Processing result message ({message.Length} bytes)");
            // Any exception from parsing escapes to the catch below, so one bad result message is
            // logged and later messages are still handled. SaveResults catches its own errors
            // before they get here.
            LogSessionStart();

            try
            {
                var results = ParseResults(message);
                LogVerbose(VerboseCategory.ResultProcessing, $"Results parsed: {results.Count} valid results found");

                if (results.Count > 0)
                {
                    SaveResults(results);
                }
                else
                {
                    LogVerbose(VerboseCategory.ValidationCheck, "No valid results found in message");
                    LogMonitorWarning("No valid results found");
                }
            }
            catch (Exception ex)
            {
                LogDeviceMessage($"ERROR: Failed to process results - {ex.Message}", LogDirection.Out, Participant.LIS);
                LogSystem($"Result Error: {ex.Message}", "ERROR");
                LogVerbose(VerboseCategory.ErrorRecovery, $"Result processing error: {ex.Message}");
                LogMonitorError($"Processing error: {ex.Message}");
            }
        }

        private List<LisResult> ParseResults(string message)
        {
            LogVerbose(VerboseCategory.ResultProcessing, "Parsing hemoglobin result components (G8 format)");
            var results = new List<LisResult>();

            // Anything under 10 characters is rejected before indexing. Longer messages can still
            // be too short for all the components; ExtractComponents handles that by stopping
            // early.
            if (message.Length < 10)
            {
                LogVerbose(VerboseCategory.ValidationCheck, $"Message too short for parsing: {message.Length} bytes (expected >= 10)");
                LogMonitorError("Message too short for result parsing");
                return results;
            }

            // Mode (1 char)
            var mode = (AnalysisMode)int.Parse(message.Substring(0, 1));
            // Sample Position (1 char)
            var samplePos = (SamplePosition)int.Parse(message.Substring(1, 1));

            // Both leading characters are parsed as digits and cast to the enums with no range
            // check. A digit with no matching member passes through, and for an unknown analysis
            // mode GetComponentCode returns no codes.
            LogVerboseParsing("Result", "Field0_OperationMode", mode.ToString());
            LogVerboseParsing("Result", "Field1_SamplePosition", samplePos.ToString());
            LogVerbose(VerboseCategory.DataParsing, $"Analysis mode: {mode}, Sample position: {samplePos}");

            // Sample Number (3, 5, or 8 chars) starting at position 2
            var sampleNumber = ExtractSampleNumber(message, 2);
            // If the message is too short for the configured length, the number is empty and every
            // offset below shifts to start at position 2.
            LogVerboseParsing("Result", "SampleNumber_Short", sampleNumber);
            LogVerbose(VerboseCategory.DataParsing, $"Short sample number extracted: {sampleNumber}");

            // Extract Sample ID (barcode) from TRAILING position for LIS lookup
            // After sampleNumber (2 + configured length) + component data + 2 trailing spaces
            int componentDataStartPos = 2 + sampleNumber.Length;
            // The offset of the trailing barcode uses the same component width as ExtractComponents.
            int componentDataLength = 10 * (_currentMode == CommunicationMode.Basic ? 5 : (PercentDecimal == 1 ? 5 : 6)); // 10 components
            // Example with format 3, HiLevel and PercentDecimal 2: components start at 5 and span
            // 10 × 6 = 60, so the barcode starts at 5 + 60 + 2 = 67. In Basic mode the width is 5,
            // so it starts at 57.
            int trailingStringStartPos = componentDataStartPos + componentDataLength + 2; // +2 spaces
            string barcode = ExtractTrailingSampleId(message, trailingStringStartPos);

            // Fallback to short sample number if no barcode found
            if (string.IsNullOrEmpty(barcode))
            {
                // With no trailing barcode, the short number becomes the sample ID for LIS saving
                // and for finding the tracked order tests.
                barcode = sampleNumber;
                LogVerbose(VerboseCategory.DataParsing, "Using short sample number as Sample ID (no barcode found)");
            }

            // Overwrites the ID from the last query. SaveResults looks up tracked tests by this
            // value.
            _currentBarCode = barcode;
            LogVerboseParsing("Result", "SampleID_Barcode", barcode);
            LogVerbose(VerboseCategory.DataParsing, $"Sample ID for LIS: {barcode}");

            LogResultsReceived(barcode);
            LogDeviceMessage(message, LogDirection.In);

            // Component data starts after sample number (dynamic based on SampleNumberFormat)
            // Format: Mode(1) + Pos(1) + SampleNumber(N) + Components
            int componentStartPos = GetComponentStartPosition(message, sampleNumber.Length);
            // GetComponentStartPosition returns the same 2 + length as componentDataStartPos
            // above, so the components and the barcode offset stay aligned.
            LogVerbose(VerboseCategory.DataParsing, $"Component data starts at position {componentStartPos}");

            // Extract components
            var components = ExtractComponents(message, componentStartPos, mode, _currentMode);
            LogVerbose(VerboseCategory.ResultProcessing, $"Extracted {components.Count} hemoglobin components");

            int validResults = 0;
            foreach (var comp in components)
            {
                if (string.IsNullOrEmpty(comp.Value) || comp.Value.Trim() == "" || comp.Value.Contains("999.9"))
                {
                    // Values containing "999.9" anywhere, as well as blank values, are dropped
                    // before mapping and produce no result.
                    LogVerbose(VerboseCategory.ValidationCheck, $"Component {comp.Code} skipped: invalid value (empty or 999.9)");
                    continue;
                }

                LogVerbose(VerboseCategory.TestMapping, $"Processing component: {comp.Code} = {comp.Value}");
                var processedResult = ProcessHemoglobinResult(comp.Code, comp.Value, barcode);

                if (processedResult.CanSave && !string.IsNullOrEmpty(processedResult.LisTestCode))
                {
                    // Only results that have a mapped LIS test code and that ProcessDeviceResult
                    // marks as savable are kept. The sample number is the barcode or short number
                    // chosen above.
                    results.Add(new LisResult
                    {
                        SampleNumber = barcode,  // Use barcode for LIS save!
                        TestCode = processedResult.LisTestCode,
                        SubTestCode = processedResult.LisSubTestCode,
                        Result = processedResult.ResultValue
                    });
                    validResults++;

                    LogVerbose(VerboseCategory.ResultProcessing, $"Component saved: {comp.Code} → LIS={processedResult.LisTestCode}, SubTest={processedResult.LisSubTestCode}");
                    LogTestResult(processedResult.DeviceTestCode ?? "", processedResult.TestName, processedResult.ResultValue, "", processedResult.DeviceSubTestCode);
                }
                else
                {
                    // The reason separates a component with no LIS mapping from a mapped one that
                    // CanSave refused.
                    string reason = string.IsNullOrEmpty(processedResult.LisTestCode) ? "not mapped" : "cannot save";
                    LogTestIgnored(comp.Code, processedResult.TestName, reason, "", processedResult.ResultValue ?? comp.Value);
                    LogVerbose(VerboseCategory.ValidationCheck, $"Component {comp.Code} rejected: CanSave={processedResult.CanSave}, LISTestCode={processedResult.LisTestCode}");
                }
            }

            LogVerbose(VerboseCategory.ResultProcessing, $"Parsing complete: {validResults} valid results from {components.Count} components");
            return results;
        }

        /// <summary>
        /// Extract sample number from message based on configured length
        /// </summary>
        private string ExtractSampleNumber(string message, int startPos)
        {
            // int.Parse throws on a non-numeric format, and ProcessResultMessage's handler catches
            // that. Example: format "5" with start 2 returns characters 2 to 6.
            int sampleNumberLength = int.Parse(SampleNumberFormat);
            if (message.Length >= startPos + sampleNumberLength)
            {
                return message.Substring(startPos, sampleNumberLength);
            }
            LogVerbose(VerboseCategory.ValidationCheck, $"Message too short for configured sample number length: {message.Length} bytes (need {startPos + sampleNumberLength})");
            return "";
        }

        /// <summary>
        /// Extract trailing Sample ID (barcode) from message
        /// Pattern: After component data and reserved bytes, barcode appears as plain text
        /// </summary>
        private string ExtractTrailingSampleId(string message, int startPos)
        {
            // A start at or past the end means there is no barcode. Trim removes surrounding
            // spaces, so a tail made only of spaces also counts as no barcode.
            if (startPos >= message.Length)
            {
                LogVerbose(VerboseCategory.ValidationCheck, $"Cannot extract Sample ID - start position {startPos} exceeds message length {message.Length}");
                return "";
            }

            string barcode = message[startPos..].Trim();
            if (string.IsNullOrEmpty(barcode))
            {
                LogVerbose(VerboseCategory.ValidationCheck, "Trailing Sample ID is empty - using short sample number as fallback");
                return "";
            }

            return barcode;
        }

        /// <summary>
        /// Get the starting position for component data based on sample number length
        /// </summary>
        private static int GetComponentStartPosition(string message, int sampleNumberLength)
        {
            // Always calculate from actual sampleNumberLength to support all SampleNumberFormat configs (3, 5, 8)
            return 2 + sampleNumberLength;
        }

        /// <summary>
        /// Reads ten fixed-width slots back to back from startPos and stops at the first slot that
        /// would run past the end. The width is 5 in Basic mode; otherwise it is 5 when
        /// PercentDecimal is 1 and 6 when it is 2. It must equal the width used for
        /// componentDataLength in ParseResults, or the barcode offset is wrong. Width 6 from
        /// position 5 gives slots 5–10, 11–16, and so on.
        /// </summary>
        private List<HemoglobinComponent> ExtractComponents(string message, int startPos, AnalysisMode mode, CommunicationMode commMode)
        {
            LogVerbose(VerboseCategory.DataParsing, $"Extracting hemoglobin components (Mode={mode}, StartPos={startPos})");
            var components = new List<HemoglobinComponent>();

            try
            {
                int componentLength = commMode == CommunicationMode.Basic ? 5 : (PercentDecimal == 1 ? 5 : 6);
                LogVerbose(VerboseCategory.DataParsing, $"Extracting up to 10 components (length={componentLength} each, precision={PercentDecimal} decimal places)");

                for (int i = 0; i < 10; i++)
                {
                    int pos = startPos + (i * componentLength);
                    if (pos + componentLength > message.Length)
                    {
                        LogVerbose(VerboseCategory.DataParsing, $"Component extraction stopped at index {i}: position {pos} exceeds message length {message.Length}");
                        break;
                    }

                    // Surrounding spaces are trimmed, and the value text is otherwise passed on as
                    // received.
                    string value = message.Substring(pos, componentLength).Trim();
                    string code = GetComponentCode(i, mode);

                    // Only an empty code skips a slot. "Reserved" is not empty, so reserved slots
                    // still reach result mapping under that code.
                    if (!string.IsNullOrEmpty(code))
                    {
                        components.Add(new HemoglobinComponent { Code = code, Value = value });
                        LogVerbose(VerboseCategory.DataParsing, $"Component {i}: {code} = {value}");
                    }
                    else
                    {
                        LogVerbose(VerboseCategory.DataParsing, $"Component {i}: Skipped (reserved/unmapped)");
                    }
                }

                LogVerbose(VerboseCategory.DataParsing, $"Component extraction complete: {components.Count} components extracted");
            }
            catch (Exception ex)
            {
                LogVerbose(VerboseCategory.ErrorRecovery, $"Component extraction error: {ex.Message}");
                LogMonitorError($"Component extraction error: {ex.Message}");
            }

            return components;
        }

        /// <summary>
        /// Maps a slot index to a component code for each analysis mode. STD and VAR name all ten
        /// slots; BetaThalassemia names six and returns "Reserved" for the rest. An unknown mode
        /// returns empty for every slot, which leaves no components.
        /// </summary>
        private static string GetComponentCode(int componentIndex, AnalysisMode mode)
        {
            return mode switch
            {
                AnalysisMode.STD => componentIndex switch
                {
                    0 => "FP",
                    1 => "A1a",
                    2 => "A1b",
                    3 => "F",
                    4 => "LA1c",
                    5 => "SA1c",
                    6 => "A0",
                    7 => "Reserved",
                    8 => "Reserved",
                    9 => "TotalA1",
                    _ => ""
                },
                AnalysisMode.VAR => componentIndex switch
                {
                    0 => "A1a",
                    1 => "A1b",
                    2 => "F",
                    3 => "LA1c",
                    4 => "SA1c",
                    5 => "A0",
                    6 => "H-V0",
                    7 => "H-V1",
                    8 => "H-V2",
                    9 => "TotalA1",
                    _ => ""
                },
                AnalysisMode.BetaThalassemia => componentIndex switch
                {
                    0 => "HbF",
                    1 => "A0",
                    2 => "HbA2",
                    3 => "HbD+",
                    4 => "HbS+",
                    5 => "HbC+",
                    _ => "Reserved"
                },
                _ => ""
            };
        }

        /// <summary>
        /// Passes the device code, value and barcode unchanged to the shared device-to-LIS mapping.
        /// </summary>
        private PelreTo.Models.Result ProcessHemoglobinResult(string deviceCode, string value, string sampleNumber)
        {
            // Use standard test mapping: Device Code → LIS Code → Analyte
            return ProcessDeviceResult(deviceCode, value, sampleNumber);
        }

        // ============================================================
        // PROTOCOL HELPERS
        // ============================================================

        private string WrapWithProtocol(string content)
        {
            // The checksum here is taken over the content and ETX, as on incoming frames. STX and
            // ETX are added around it afterwards.
            byte checksum = CalculateChecksum(Encoding.ASCII.GetBytes(content + ETX));
            // Example: content "AB" XORs 0x41, 0x42 and 0x03 to 0x00, so the frame is STX, "AB",
            // ETX, then a 0x00 byte. The checksum is one raw character, not hex text.
            string combined = $"{STX}{content}{ETX}{(char)checksum}";
            LogVerbose(VerboseCategory.DataSending, $"Protocol wrapper added: STX + {content.Length} bytes + ETX + checksum (0x{checksum:X2})");
            return combined;
        }

        private static string ExtractContent(string protocolMessage)
        {
            // Input under three characters returns empty before any search.
            if (protocolMessage.Length < 3) return "";

            int stxPos = protocolMessage.IndexOf(STX);
            int etxPos = protocolMessage.IndexOf(ETX);

            // Content is taken between the first STX and the first ETX. A missing marker, or ETX
            // before STX, gives an empty string.
            if (stxPos == -1 || etxPos == -1 || etxPos <= stxPos)
                return "";

            return protocolMessage.Substring(stxPos + 1, etxPos - stxPos - 1);
        }

        private bool ValidateChecksum(string message)
        {
            LogVerbose(VerboseCategory.ValidationCheck, "Validating message checksum (XOR)");

            // Four characters is the smallest frame that holds STX, one content character, ETX and
            // the checksum.
            if (message.Length < 4)
            {
                LogVerbose(VerboseCategory.ValidationCheck, $"Message too short for checksum: {message.Length} bytes (expected >= 4)");
                return false;
            }

            try
            {
                int etxPos = message.IndexOf(ETX);
                if (etxPos == -1)
                {
                    LogVerbose(VerboseCategory.ValidationCheck, "ETX marker not found in message");
                    return false;
                }

                if (etxPos >= message.Length - 1)
                {
                    LogVerbose(VerboseCategory.ValidationCheck, $"No checksum byte after ETX (ETX at position {etxPos}, message length {message.Length})");
                    return false;
                }

                LogVerbose(VerboseCategory.ValidationCheck, $"ETX marker found at position {etxPos}, Message length={message.Length}");

                // Substring(1, etxPos) covers index 1 through ETX inclusive, which matches the
                // content plus ETX that WrapWithProtocol checksums. Index 0 is left out whatever
                // it holds.
                string messageContent = message.Substring(1, etxPos);
                byte[] data = Encoding.ASCII.GetBytes(messageContent);
                byte calculatedChecksum = CalculateChecksum(data);
                // The checksum travels as a single raw byte right after the first ETX, so it is
                // compared as a char value and not as hex text.
                byte receivedChecksum = (byte)message[etxPos + 1];

                bool isValid = calculatedChecksum == receivedChecksum;

                if (isValid)
                {
                    LogVerbose(VerboseCategory.ValidationCheck, $"Checksum VALID: Calculated=0x{calculatedChecksum:X2}, Received=0x{receivedChecksum:X2} (Data length={messageContent.Length} bytes)");
                }
                else
                {
                    LogVerbose(VerboseCategory.ValidationCheck, $"Checksum MISMATCH: Calculated=0x{calculatedChecksum:X2}, Received=0x{receivedChecksum:X2} (Data length={messageContent.Length} bytes)");
                    LogVerbose(VerboseCategory.ValidationCheck, $"Checksum data (hex): {BitConverter.ToString(data).Replace("-", " ")}");
                }

                return isValid;
            }
            catch (Exception ex)
            {
                // Any exception counts as a failed check, so the caller sends NAK and drops the
                // buffer.
                LogVerbose(VerboseCategory.ErrorRecovery, $"Checksum validation error: {ex.Message}");
                return false;
            }
        }

        private static byte CalculateChecksum(byte[] data)
        {
            // XOR of every byte; empty input gives 0 and byte order does not matter, e.g. 0x41 ^
            // 0x42 = 0x03.
            byte checksum = 0;
            foreach (byte b in data)
                checksum ^= b;
            return checksum;
        }

        private void SendAck()
        {
            LogVerbose(VerboseCategory.ProtocolState, "Sending ACK to device");
            SendMessage(new EvaluatorMessageEventArgs(ACK.ToString()));
        }

        private void SendNak()
        {
            LogVerbose(VerboseCategory.ProtocolState, "Sending NAK to device (requesting retransmission)");
            SendMessage(new EvaluatorMessageEventArgs(NAK.ToString()));
        }

        private void HandleAckReceived()
        {
            // Resets the NAK counter so that the next NAK starts counting from one.
            _waitingForAck = false;
            _retryCount = 0;
            LogVerbose(VerboseCategory.ProtocolState, "ACK acknowledged - message accepted by device, retry counter reset");
        }

        private void HandleNakReceived()
        {
            // Example with MaxRetries 5: NAKs one to four only log. The fifth logs the abort and
            // resets the counter to 0, so the next NAK starts a new count.
            _retryCount++;
            LogVerbose(VerboseCategory.ErrorRecovery, $"TOSOH - NAK received, retry count: {_retryCount}/{MaxRetries}");

            if (_retryCount < MaxRetries)
            {
                LogVerbose(VerboseCategory.ErrorRecovery, $"Retry will be attempted (retry logic pending implementation)");
            }
            else
            {
                LogVerbose(VerboseCategory.ErrorRecovery, $"Maximum retries reached ({MaxRetries}) - aborting");
                LogMonitorError($"Failed after {MaxRetries} retries");
                _retryCount = 0;
                _waitingForAck = false;
            }
        }

        // ============================================================
        // RESULT SAVING
        // ============================================================

        private void SaveResults(List<LisResult> results)
        {
            // An empty list returns before the try block, so the finally block does not run and
            // ProcessedTests is not cleared in that case.
            if (results.Count == 0) return;

            try
            {
                LogLISSaving(results.Count);
                // Remove takes the tests tracked for this sample ID and deletes the entry, so a
                // second result for the same sample finds none. If the IDs differ, for instance
                // because the result fell back to its short number, nothing is added.
                if (_processedTestsBySample.Remove(_currentBarCode, out var sampleTests))
                    ProcessedTests.AddRange(sampleTests);
                SaveLisResults(results);

                // Mark order as processed
                if (ProcessedTests.Count > 0)
                {
                    // The order is marked against _currentBarCode, the parsed result's sample,
                    // with the tests sent for that sample's query.
                    SetLisOrderProcessed(_currentBarCode, ProcessedTests);
                    // Reached only when tests were tracked for this sample ID or ProcessedTests
                    // already held entries.
                    LogMonitorInfo("Order marked as processed in LIS");
                }

                LogSystem("Session ended: RESULT completed successfully for sample " + _currentBarCode, LogLevel.INFO);
            }
            catch (LISConnectionException ex)
            {
                LogDeviceMessage($"ERROR: Failed to save results - {ex.Message}", LogDirection.Out, Participant.LIS);
                LogSystem($"LIS SaveResult Error: {ex.Message} (Device: {Analyzer.Name}, Sample: {_currentBarCode})", "ERROR");
                LogLISError("result saving");
            }
            catch (Exception ex)
            {
                LogDeviceMessage($"ERROR: Failed to save results - {ex.Message}", LogDirection.Out, Participant.LIS);
                LogSystem($"SaveResult Error: {ex.Message} (Device: {Analyzer.Name}, Sample: {_currentBarCode})", "ERROR");
                LogMonitorError($"Processing error: {ex.Message}");
            }
            finally
            {
                // Runs after success or failure, so processed tests from this sample do not carry
                // into the next one.
                ClearProcessedTests();
            }
        }

        // ============================================================
        // DATA CLASSES
        // ============================================================

        private class HemoglobinComponent
        {
            /// <summary>
            /// Code comes from GetComponentCode, and Value is the trimmed text of the slot.
            /// </summary>
            public string Code { get; set; } = "";
            public string Value { get; set; } = "";
        }
    }
}
