/*
 * Receives results from a SMART 500 analyzer as HL7-style text. Eval buffers incoming chunks until
 * an FS character closes a message. ProcessCompleteMessage then splits the message into
 * CR-separated segments and reads the MSH header, and only an ORU^R01 message goes on to
 * ProcessResultMessage. That method picks a sample number from the OBR segment or the control ID
 * and starts a session. It then hands every BX segment and then every OBX segment to its own
 * parser, which maps the test through ProcessDeviceResult and adds savable values to the shared
 * _results list, saved to the LIS in one call per message. Per-analyzer JSON settings choose the
 * text encoding and whether tests are looked up by numeric code or by name, and they are reloaded
 * when that setting is updated.
 */
using PelreTo.DatabaseLayer.Models;
using PelreTo.Enums.Logging;
using PelreTo.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Text;

namespace PelreTo.Evaluators.Keysmile
{
    /// <summary>
    /// All parsing state lives in instance fields shared across Eval calls, so every message of one
    /// instance goes through the same buffer and the same result list.
    /// </summary>
    public class SMART500 : Evaluator, IHasExtraOptions
    {
        /// <summary>
        /// Setting record read in the constructor and replaced by Setting_OnSettingsUpdated;
        /// LoadSettings reads the JSON in its Value.
        /// </summary>
        private DatabaseLayer.Models.Setting SettingData;
        /// <summary>
        /// Per-analyzer setting name, e.g. analyzer ID 7 gives "SMART500ExtraOptions_7"; it is used
        /// both to load the record and to filter update events.
        /// </summary>
        private readonly string SettingName;

        public static string SettingKeyPrefix => "SMART500ExtraOptions";

        /// <summary>
        /// Declared with new, so it hides the base GetSchema instead of overriding it. The option
        /// strings here must match the switch labels in LoadSettings exactly, or a chosen encoding
        /// falls through to ASCII. Any TestCodeSource other than "Test Name" means numeric-code
        /// lookup.
        /// </summary>
        public new static System.Collections.Generic.List<PelreTo.Evaluators.ExtraOptionField> GetSchema()
        {
            return new System.Collections.Generic.List<PelreTo.Evaluators.ExtraOptionField>
            {
                new PelreTo.Evaluators.ExtraOptionField
                {
                    Key = "Encoding",
                    Label = "Encoding",
                    Type = "select",
                    Value = "ASCII",
                    Options = new System.Collections.Generic.List<string> { "ASCII", "UTF-8", "Unicode (UTF-16)", "BigEndianUnicode" }
                },
                new PelreTo.Evaluators.ExtraOptionField
                {
                    Key = "TestCodeSource",
                    Label = "Test Code Source",
                    Type = "select",
                    Value = "Numeric Code",
                    Options = new System.Collections.Generic.List<string> { "Numeric Code", "Test Name" }
                }
            };
        }

        /// <summary>
        /// Returns whatever LoadSettings last chose, so it can change at run time after a settings
        /// update.
        /// </summary>
        public override Encoding MessageEncoding => _messageEncoding;

        private string _currentSampleNumber = "";
        /// <summary>
        /// Collects LIS results across all BX and OBX segments of one message; ProcessResultMessage
        /// saves the list in one call and then empties it.
        /// </summary>
        private readonly List<PelreTo.LisLayer.Models.LisResult> _results = new List<PelreTo.LisLayer.Models.LisResult>();
        /// <summary>
        /// Holds received text across Eval calls until an FS arrives, since one message may come in
        /// several chunks.
        /// </summary>
        private StringBuilder _messageBuffer = new StringBuilder();
        /// <summary>
        /// Overwritten from each MSH header; ProcessResultMessage also uses it as the fallback
        /// sample number.
        /// </summary>
        private string _messageControlId = "";
        private string _sendingApplication = "";
        private string _sendingFacility = "";
        private Encoding _messageEncoding = Encoding.ASCII;
        /// <summary>
        /// Only the exact value "Test Name" switches lookups to test names; any other value uses
        /// the numeric test code.
        /// </summary>
        private string _testCodeSource = "Numeric Code";

        // SMART 500 Protocol Constants
        private const string RECORD_TERMINATOR = "\r\n";        // Header/Data/Record message terminator
        private const string FIELD_SEPARATOR = "|";            // Separates segment fields
        private const string ENCODING_CHARACTERS = "^~\\&";    // Field 2 in MSH segment
        private const string COMPONENT_SEPARATOR = "^";

        // Control Characters
        private const char END_OF_MESSAGE = '\x1C';           // <FS> - End of message marker
        private const char CARRIAGE_RETURN = '\r';            // <CR> - Segment terminator
        private const char VERTICAL_TAB = '\x0B';             // <VT> - Start of MSH segment

        // Message Type Constants
        private const string SEGMENT_MSH = "MSH";               // Message Header
        private const string SEGMENT_OBX = "OBX";               // Observation Data
        private const string SEGMENT_BX = "BX";                 // SMART 500 specific data segment
        private const string SEGMENT_OBR = "OBR";               // Observation Request
        private const string MESSAGE_TYPE_RESULT = "ORU^R01";   // Results only (no export)

        // MSH Field Positions (0-based indexing after splitting by |)
        private const int MSH_SENDING_APPLICATION = 3;
        private const int MSH_SENDING_FACILITY = 4;
        private const int MSH_MESSAGE_TYPE = 8;
        private const int MSH_MESSAGE_CONTROL_ID = 9;

        // OBR Field Positions
        private const int OBR_PATIENT_ID = 3;

        public SMART500(PelreTo.DatabaseLayer.Models.Analyzer analyzer) : base(analyzer, false)
        {
            LogVerbose(VerboseCategory.SessionLifecycle, "SMART500 evaluator initialized (HL7-like protocol with MSH/QRD/DSP segments)");

            SettingName = "SMART500ExtraOptions_" + Analyzer.ID;
            SettingData = PelreTo.DatabaseLayer.Models.Setting.GetSettingsByName(SettingName);

            LoadSettings();

            // Static event raised for setting changes in general; the handler filters by
            // SettingName.
            PelreTo.DatabaseLayer.Models.Setting.OnSettingsUpdated += Setting_OnSettingsUpdated;
        }

        private void LoadSettings()
        {
            try
            {
                // A null Value gives an empty object, so both lookups below fall back to their
                // defaults; invalid JSON throws and is handled by the catch.
                JObject settingValue = SettingData.Value == null
                    ? new JObject()
                    : JObject.Parse(SettingData.Value);

                var encoding = settingValue["Encoding"]?.ToString() ?? "ASCII";
                // Unknown names, and "ASCII" itself, map to ASCII.
                _messageEncoding = encoding switch
                {
                    "UTF-8" => Encoding.UTF8,
                    "Unicode (UTF-16)" => Encoding.Unicode,
                    "BigEndianUnicode" => Encoding.BigEndianUnicode,
                    _ => Encoding.ASCII
                };

                _testCodeSource = settingValue["TestCodeSource"]?.ToString() ?? "Numeric Code";
            }
            catch (Exception ex)
            {
                // Any exception here resets both options to their defaults instead of keeping
                // values that were only partly loaded.
                LogSystem("Error loading SMART500 settings: " + ex.Message, "ERROR");
                _messageEncoding = Encoding.ASCII;
                _testCodeSource = "Numeric Code";
            }
        }

        private void Setting_OnSettingsUpdated(object sender, DatabaseLayer.Models.DatabaseEventArgs.SettingsUpdatedEventArgs e)
        {
            // Updates for any other setting name, such as another analyzer's options, are ignored.
            if (e.NewSetting.Name == SettingName)
            {
                SettingData = e.NewSetting;
                LoadSettings();
            }
        }

        protected override int GetTimeoutSeconds()
        {
            return 60; // SMART 500 sends complete messages quickly
        }

        protected override void Eval(string message)
        {
            try
            {
                LogVerboseDataReceived($"Raw message received", message.Length);

                // Accumulate message data
                _messageBuffer.Append(message);

                // Check if we have a complete HL7 message (ends with \x1C)
                var currentMessage = _messageBuffer.ToString();
                // Only the text up to the first FS is passed on; any bytes after it stay in the
                // buffer as the start of the next message.
                if (currentMessage.Contains(END_OF_MESSAGE))
                {
                    // Complete message received
                    int fsIndex = currentMessage.IndexOf(END_OF_MESSAGE);
                    // completeMessage keeps the FS and ProcessCompleteMessage strips it; e.g.
                    // buffer "AB\x1CC" gives "AB\x1C" here and leaves "C" buffered.
                    var completeMessage = currentMessage.Substring(0, fsIndex + 1);
                    _messageBuffer.Clear();
                    _messageBuffer.Append(currentMessage.Substring(fsIndex + 1));

                    LogVerbose(VerboseCategory.DataParsing, $"Complete HL7 message received: {completeMessage.Length} bytes");
                    ProcessCompleteMessage(completeMessage);
                    // If the leftover text already holds another FS, Eval calls itself with no new
                    // text so that message is handled now instead of waiting for the next chunk.
                    // Each call handles one message, so n queued messages take n nested calls.
                    if (_messageBuffer.ToString().Contains(END_OF_MESSAGE))
                    {
                        Eval(string.Empty);
                    }
                }
                else
                {
                    LogVerbose(VerboseCategory.DataParsing, $"Partial message received ({currentMessage.Length} bytes), waiting for more data");
                    Timer.Reset(); // Reset timeout while waiting for complete message
                }
            }
            catch (Exception ex)
            {
                LogSystem("Error processing message: " + ex.Message, "ERROR");
                LogMonitorError("Message processing error: " + ex.Message);
                // A failure drops everything buffered, including any partial next message, so
                // parsing restarts at the next chunk.
                _messageBuffer.Clear();
            }
        }

        private void ProcessCompleteMessage(string message)
        {
            try
            {
                // Remove the \x1C terminator
                string cleanMessage = message;
                if (cleanMessage.Contains(END_OF_MESSAGE))
                {
                    cleanMessage = cleanMessage.Substring(0, cleanMessage.IndexOf(END_OF_MESSAGE));
                }

                // Split into segments by \r
                var segments = cleanMessage.Split(CARRIAGE_RETURN)
                    .Where(s => !string.IsNullOrWhiteSpace(s))
                    .Select(s => s.TrimStart(VERTICAL_TAB)) // Remove <VT> at start
                    .ToArray();

                // The split above keeps only non-blank pieces between CRs and strips leading VT
                // characters, so "\x0BMSH|..." starts with "MSH". The array is empty only when the
                // text before the FS was blank.
                if (segments.Length == 0)
                {
                    LogVerbose(VerboseCategory.DataParsing, "No segments found in message");
                    return;
                }

                LogVerbose(VerboseCategory.DataParsing, $"Processing {segments.Length} HL7 segments");

                // Find MSH segment (message header)
                string mshSegment = segments.FirstOrDefault(s => s.StartsWith(SEGMENT_MSH));
                // Only the first segment starting with "MSH" is used; without one the message is
                // dropped with only a verbose log.
                if (mshSegment == null)
                {
                    LogVerbose(VerboseCategory.DataParsing, "No MSH segment found in message");
                    return;
                }

                // mshFields is only used for the count logged below; each GetMSHField call splits
                // the segment again.
                var mshFields = SplitSegment(mshSegment);
                LogVerbose(VerboseCategory.DataParsing, $"MSH segment has {mshFields.Length} fields");

                // Extract message information
                string messageType = GetMSHField(mshSegment, MSH_MESSAGE_TYPE);
                _messageControlId = GetMSHField(mshSegment, MSH_MESSAGE_CONTROL_ID);
                _sendingApplication = GetMSHField(mshSegment, MSH_SENDING_APPLICATION);
                _sendingFacility = GetMSHField(mshSegment, MSH_SENDING_FACILITY);

                LogVerbose(VerboseCategory.DataParsing, $"Message type: {messageType}, Control ID: {_messageControlId}");

                // Process based on message type (SMART 500 only supports ORU^R01 - results only)
                if (messageType == MESSAGE_TYPE_RESULT)
                {
                    // The type comparison is exact, so a value with extra components such as
                    // "ORU^R01^ORU_R01" is reported as unsupported.
                    ProcessResultMessage(segments);
                }
                else
                {
                    LogVerbose(VerboseCategory.DataParsing, $"Unsupported message type: {messageType}");
                    LogMonitorWarning($"Unsupported message type: {messageType} - Device only supports ORU^R01");
                }
            }
            catch (Exception ex)
            {
                LogSystem("Error processing complete message: " + ex.Message, "ERROR");
                LogMonitorError("Message processing error: " + ex.Message);
            }
        }

        private void ProcessResultMessage(string[] segments)
        {
            LogMonitorInfo("Result message received from device");
            LogVerbose(VerboseCategory.ResultProcessing, "Result message (ORU^R01) received from device");

            try
            {
                // Extract sample number from OBR segment
                _currentSampleNumber = "";
                // Only the first OBR segment is read.
                var obrSegment = segments.FirstOrDefault(s => s.StartsWith(SEGMENT_OBR));
                if (obrSegment != null)
                {
                    var obrFields = SplitSegment(obrSegment);
                    var patientId = GetField(obrFields, OBR_PATIENT_ID); // PID^NAME^^SEQ format
                    if (!string.IsNullOrEmpty(patientId))
                    {
                        // Use the second component when present, otherwise the whole value
                        var pidParts = patientId.Split(COMPONENT_SEPARATOR);
                        // For "12^34^^1" this gives "34", and for "12" it gives "12". For "12^"
                        // the second component is empty, which leads to the control ID fallback
                        // below.
                        _currentSampleNumber = pidParts.Length > 1 ? pidParts[1] : pidParts[0];
                    }
                    LogVerboseParsing("Result", "SampleNumber", _currentSampleNumber);
                }

                // _currentSampleNumber is cleared for each message, so a message with no usable
                // OBR ID falls back to the message control ID.
                if (string.IsNullOrEmpty(_currentSampleNumber))
                {
                    // Fallback to message control ID if no sample number
                    _currentSampleNumber = _messageControlId;
                    LogVerboseParsing("Result", "FallbackSampleNumber", _currentSampleNumber);
                }

                // Reached when both the OBR value and the MSH control ID are empty; no session is
                // started and no segment is parsed.
                if (string.IsNullOrEmpty(_currentSampleNumber))
                {
                    LogMonitorWarning("Result message with empty sample number");
                    return;
                }

                // StartSession is called before any BX or OBX segment is mapped.
                StartSession(_currentSampleNumber);
                LogDeviceMessage($"RESULT for sample {_currentSampleNumber}", LogDirection.In);
                LogSessionStart();
                LogResultsReceived(_currentSampleNumber);

                // Process BX segments (SMART 500 specific)
                var bxSegments = segments.Where(s => s.StartsWith(SEGMENT_BX)).ToList();
                // BX segments are handled before OBX ones, so their results come first in
                // _results.
                LogVerbose(VerboseCategory.DataParsing, $"Found {bxSegments.Count} BX segments");

                foreach (var bxSegment in bxSegments)
                {
                    ProcessBxSegment(bxSegment);
                }

                // Process OBX segments (standard HL7)
                var obxSegments = segments.Where(s => s.StartsWith(SEGMENT_OBX)).ToList();
                LogVerbose(VerboseCategory.DataParsing, $"Found {obxSegments.Count} OBX segments");

                foreach (var obxSegment in obxSegments)
                {
                    ProcessObxSegment(obxSegment);
                }

                // Results from both segment kinds are sent together in one SaveLisResults call.
                if (_results.Count > 0)
                {
                    LogLISSaving(_results.Count);
                    SaveLisResults(_results);
                    _results.Clear();
                }
                else
                {
                    // The ! asserts the templates object is not null; no segment produced a
                    // savable result, so only a no-valid-results entry is logged.
                    GetMonitorTemplates()!.LogNoValidResults(_currentSampleNumber);
                }
            }
            catch (Exception ex)
            {
                LogSystem("Error processing result: " + ex.Message, "ERROR");
                LogMonitorError("Result processing error: " + ex.Message);
            }
        }

        private void ProcessBxSegment(string bxSegment)
        {
            try
            {
                var fields = SplitSegment(bxSegment);

                // Indexes count into the split array, where element 0 is the segment name;
                // positions past the end come back from GetField as empty strings.
                var testCode = GetField(fields, 3);
                var testName = GetField(fields, 4);
                var unitsAfter = GetField(fields, 6);
                var resultValue = GetField(fields, 13); // Result position in SMART ProtocolData B section
                var abnormalFlag = GetField(fields, 14);

                LogVerboseParsing(SEGMENT_BX, "TestCode", testCode);
                LogVerboseParsing(SEGMENT_BX, "TestName", testName);
                LogVerboseParsing(SEGMENT_BX, "Value", resultValue);
                LogVerboseParsing(SEGMENT_BX, "Units", unitsAfter);
                LogVerboseParsing(SEGMENT_BX, "AbnormalFlag", abnormalFlag);

                // Determine lookup code based on TestCodeSource setting
                string lookupCode = _testCodeSource == "Test Name" ? testName : testCode;
                LogVerbose(VerboseCategory.TestMapping, $"Using {_testCodeSource} for mapping: {lookupCode}");

                // The raw resultValue from the segment is what gets stored, not any value returned
                // by ProcessDeviceResult.
                var result = ProcessDeviceResult(lookupCode, resultValue, _currentSampleNumber);
                if (result.CanSave && !string.IsNullOrEmpty(resultValue))
                {
                    var lisResult = new PelreTo.LisLayer.Models.LisResult
                    {
                        SampleNumber = _currentSampleNumber,
                        TestCode = result.LisTestCode,
                        SubTestCode = result.LisSubTestCode,
                        Result = resultValue
                    };
                    _results.Add(lisResult);
                    LogTestResult(testCode, result.TestName, resultValue, unitsAfter, result.DeviceSubTestCode);
                }
                else
                {
                    // An empty value is reported as the reason even if the test is also unmapped.
                    string reason = string.IsNullOrEmpty(resultValue) ? "empty value" : "not mapped";
                    LogTestIgnored(testCode, result.TestName, reason, result.DeviceSubTestCode, resultValue);
                }
            }
            catch (Exception ex)
            {
                // Errors are caught per segment, so the remaining segments of the message are
                // still processed.
                LogSystem("Error processing BX segment: " + ex.Message, "ERROR");
                LogMonitorError("BX segment error: " + ex.Message);
            }
        }

        private void ProcessObxSegment(string obxSegment)
        {
            try
            {
                var fields = SplitSegment(obxSegment);

                // Same field layout as BX but without an abnormal flag. Unlike BX, skipped OBX
                // tests are not logged as ignored.
                GetField(fields, 2); // valueType - Not used directly
                var testCode = GetField(fields, 3);
                var testName = GetField(fields, 4);
                var unitsAfter = GetField(fields, 6);
                var resultValue = GetField(fields, 13);

                LogVerboseParsing(SEGMENT_OBX, "TestCode", testCode);
                LogVerboseParsing(SEGMENT_OBX, "TestName", testName);
                LogVerboseParsing(SEGMENT_OBX, "Value", resultValue);
                LogVerboseParsing(SEGMENT_OBX, "Units", unitsAfter);

                string lookupCode = _testCodeSource == "Test Name" ? testName : testCode;
                LogVerbose(VerboseCategory.TestMapping, $"Using {_testCodeSource} for mapping: {lookupCode}");

                var result = ProcessDeviceResult(lookupCode, resultValue, _currentSampleNumber);
                if (result.CanSave && !string.IsNullOrEmpty(resultValue))
                {
                    var lisResult = new PelreTo.LisLayer.Models.LisResult
                    {
                        SampleNumber = _currentSampleNumber,
                        TestCode = result.LisTestCode,
                        SubTestCode = result.LisSubTestCode,
                        Result = resultValue
                    };
                    _results.Add(lisResult);
                    LogTestResult(testCode, result.TestName, resultValue, unitsAfter, result.DeviceSubTestCode);
                }
            }
            catch (Exception ex)
            {
                LogSystem("Error processing OBX segment: " + ex.Message, "ERROR");
                LogMonitorError("OBX segment error: " + ex.Message);
            }
        }

        /// <summary>
        /// Empty fields are kept, so "BX||A" gives "BX", "" and "A", and later indexes stay aligned
        /// with field positions.
        /// </summary>
        private string[] SplitSegment(string segment)
        {
            // Segment fields are separated by |
            return segment.Split(FIELD_SEPARATOR.ToCharArray());
        }

        /// <summary>
        /// Returns the trimmed field, or an empty string for a negative index or one past the end;
        /// e.g. index 13 on a 10-field segment gives "".
        /// </summary>
        private static string GetField(string[] fields, int index)
        {
            if (fields.Length > index && index >= 0)
            {
                return fields[index].Trim();
            }
            return string.Empty;
        }

        private string GetMSHField(string mshSegment, int fieldIndex)
        {
            var fields = SplitSegment(mshSegment);
            return GetField(fields, fieldIndex);
        }

        private string GenerateMessageControlId()
        {
            return DateTime.Now.ToString("yyyyMMddHHmmssfff");
        }

        /// <summary>
        /// Gives the base class the sample number of the message being processed, or of the last
        /// one.
        /// </summary>
        protected override string GetCurrentSampleNumber()
        {
            return _currentSampleNumber;
        }

        public override void OnDeviceConnected()
        {
            var templates = GetMonitorTemplates();
            templates!.LogDeviceConnected();
            LogSystem("SMART 500 device connected", PelreTo.Enums.Logging.LogLevel.INFO);
        }

        public override void OnDeviceDisconnected()
        {
            var templates = GetMonitorTemplates();
            templates!.LogDeviceDisconnected();
            LogSystem("SMART 500 device disconnected", PelreTo.Enums.Logging.LogLevel.INFO);
        }
    }
}
