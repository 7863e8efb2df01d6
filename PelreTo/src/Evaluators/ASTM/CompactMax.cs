/*
 * Adapts the shared ASTM evaluator to a device that can send sample IDs with trailing caret
 * components, which are cut back to the text before the first caret when the per-analyzer
 * UseSatelliteMaxFormat option is on. The constructor switches on record-level splitting with ETX
 * framing in the base class. It then reads the option from a setting named after the analyzer ID
 * and subscribes to Setting.OnSettingsUpdated, so later edits reload the flag while the instance
 * is alive. The overridden builders produce the header, patient, order and termination record
 * strings. Results resolve device codes through the group-capable lookup. AnalyzeMessage defers to
 * the base parser unless the option is on; in that case it walks the records itself, opening
 * sessions on Q and O records and collecting mapped R results.
 */
using PelreTo.DatabaseLayer.Models;
using PelreTo.LisLayer.Models;
using LIS = PelreTo.LisLayer.Models.LIS;
using PelreTo.DatabaseLayer.Models.DatabaseEventArgs;
using PelreTo.Enums.Logging;
using PelreTo.Enums.Protocol;
using PelreTo.Models;
using Newtonsoft.Json.Linq;

namespace PelreTo.Evaluators.ASTM
{
    public class CompactMax : ASTM,IHasExtraOptions
    {

        #region Private Fields
        /// <summary>
        /// Written only by LoadSettings. It is false when the setting is empty, lacks the key or
        /// cannot be parsed. It controls the caret trimming in both sample-number getters and
        /// chooses between the base and custom AnalyzeMessage paths.
        /// </summary>
        private bool _useSatelliteMaxFormat;
        /// <summary>
        /// Replaced by Setting_OnSettingsUpdated when a setting with the matching name arrives, so
        /// LoadSettings always reads the most recent copy.
        /// </summary>
        private Setting _settingData;
        /// <summary>
        /// Equals SettingKeyPrefix, an underscore and Analyzer.ID; for example, analyzer ID 7 gives
        /// "CompactMaxExtraOptions_7". Update events are filtered on this exact name.
        /// </summary>
        private readonly string _settingName;
        #endregion

        public static string SettingKeyPrefix => "CompactMaxExtraOptions";
        /// <summary>
        /// Describes the single checkbox option, default false. Its Key is the same JSON property
        /// name that LoadSettings reads, so renaming one without the other leaves the flag stuck at
        /// false.
        /// </summary>
        public static List<ExtraOptionField> GetSchema()
        {
            return
            [
                new()
                {
                    Key   = $"UseSatelliteMaxFormat",
                    Label = "Use Satellite Max format",
                    Type  = "checkbox",
                    Value = false
                }
            ];
        }

        /// <summary>
        /// Analyzer is read below to build the setting name, which works because the base
        /// constructor has already run by then.
        /// </summary>
        public CompactMax(Analyzer analyzer) : base(analyzer)
        {
            DeviceName = "STA Compact Max";
            LogVerbose(VerboseCategory.SessionLifecycle,
                "CompactMax evaluator initialized (ASTM E1381-91: Record-level splitting with ETX)");

            // CRITICAL: CompactMax uses ASTM E1381-91 two-level system
            // Record-level splitting BEFORE frame-level splitting
            // Each ASTM record becomes a complete ASTM message with own frame number
            UseRecordLevelSplitting = true;
            // Both switches belong to the base class and are set in the constructor, before this
            // instance handles any traffic.
            UseEtxOnlyForAllFrames = true;


            // load corrected settings
            _settingName = $"CompactMaxExtraOptions_{Analyzer.ID}";
            // The setting is fetched before LoadSettings because LoadSettings reads
            // _settingData.Value. Any exception raised there, including on a null result, is
            // caught inside LoadSettings and leaves the flag false.
            _settingData = Setting.GetSettingsByName(_settingName);
            LoadSettings();
            Setting.OnSettingsUpdated += Setting_OnSettingsUpdated;
        }

        /// <summary>
        /// Load settings from database – fall back to false if missing.
        /// </summary>
        private void LoadSettings()
        {
            try
            {
                // A null or empty Value means the option was never saved, so the device is treated
                // as sending plain IDs.
                if (string.IsNullOrEmpty(_settingData.Value))
                {
                    _useSatelliteMaxFormat = false;
                    return;
                }

                // The expected shape is a JSON object such as {"UseSatelliteMaxFormat":true}. A
                // missing key yields null and falls to false. Malformed JSON or a value that
                // cannot convert to bool goes to the catch below.
                var json = JObject.Parse(_settingData.Value);
                _useSatelliteMaxFormat = json[$"UseSatelliteMaxFormat"]?.Value<bool>() ?? false;
            }
            catch (Exception ex)
            {
                LogSystem($"Error loading CompactMax settings: {ex.Message}", "ERROR");
                _useSatelliteMaxFormat = false; // ensure safe default
            }
        }

        /// <summary>
        /// If the settings are updated while the evaluator is alive,  
        /// reload the new values.
        /// </summary>
        private void Setting_OnSettingsUpdated(object sender, SettingsUpdatedEventArgs e)
        {
            // Settings for other analyzers also raise this event. Comparing the full name makes
            // each instance reload only its own option.
            if (e.NewSetting.Name == _settingName)
            {
                _settingData = e.NewSetting;
                LoadSettings();
            }
        }

        #region Overrided Methods

        /// <summary>
        /// Takes field 2 of the pipe-split O record. With the option off the whole field is
        /// returned, carets included. For example, "O|1|A0-002^^^1^|..." returns "A0-002^^^1^" with
        /// the option off and "A0-002" with it on.
        /// </summary>
        protected override string GetOrderSampleNumber(string message)
        {
            LogVerbose(VerboseCategory.OrderRequest,
                "CompactMax - Extracting sample number from order record");

            // Order record: O|1|<sample_id>||2M^CRE,2M^...|ROUTINE|||||N
            string fullID = message.Split('|')[2].Trim();

            // Satellite Max Check: Modify Sample ID if Satellite MAX format detected
            // Pattern: SAMPLEID^^^1^
            // ID: A0-002^^^1^ → A0-002
            if (_useSatelliteMaxFormat && fullID.Contains('^'))
            {
                // Only component 0 survives; every later component, such as the "1" in
                // "A0-002^^^1^", is dropped.
                var parts = fullID.Split('^');
                var originalId = fullID;
                fullID = parts[0].Trim();
                LogVerbose(VerboseCategory.OrderRequest,
                    $"Satellite Max format detected: '{originalId}' trimmed to '{fullID}'");
            }

            LogVerboseParsing("O", "Field2_SampleNumber", fullID);
            LogVerbose(VerboseCategory.OrderRequest,
                $"Sample number extracted: {fullID}");

            return fullID;
        }

        protected override string GetQuerySampleNumber(string message)
        {
            LogVerbose(VerboseCategory.OrderRequest,
               $"CompactMax - Extracting sample number from query record");

            // With fewer than three fields there is no ID field, so an empty sample number is
            // returned instead of indexing past the array.
            string[] fields = message.Split('|');
            if (fields.Length < 3)
            {
                LogVerbose(VerboseCategory.ErrorRecovery,
                    "Invalid Q record format: insufficient fields");
                return string.Empty;
            }

            // Parse the ID field (field 2) - may contain multiple parts with complex formatting
            // this to handle patterns like: 185537^^^1^  or  &S1&&1&&...&CRE&&&&&&&
            var idParts = fields[2].Split('^');

            // For Compact Max, the sample number is typically the last non-empty part of the ID field
            var sampleNumber = idParts.LastOrDefault(p => !string.IsNullOrWhiteSpace(p))?.Trim() ?? string.Empty;

            // Satellite Max Check: Modify Sample ID if Satellite MAX format detected
            // Pattern: SAMPLEID^^^1^
            // ID: A0-002^^^1^ → A0-002
            if (_useSatelliteMaxFormat && fields[2].Contains('^'))
            {
                // With the option on, the first component replaces the value chosen above, so
                // "185537^^^1^" gives "185537" rather than "1".
                sampleNumber = idParts[0].Trim();
            }

            LogVerboseParsing("Q", "SampleNumber", sampleNumber);
            LogVerbose(VerboseCategory.OrderRequest,
                $"Sample number extracted from query: {sampleNumber}");

            return sampleNumber;
        }

        protected override string GetOrderInstrumentSpecimen(string message)
        {
            // CompactMax doesn't use Instrument Specimen in order messages
            LogVerbose(VerboseCategory.OrderRequest,
                "CompactMax - Instrument specimen not used (returning empty)");
            // In the option path this empty value becomes InstrumentSpecimen, which
            // BuildOrderRecord writes into field 3 of the O record, leaving that field blank.
            return "";
        }

        protected override string GetOrderSampleType(string message)
        {
            // CompactMax doesn't use sample type in order messages
            // Instead, sample type is determined via CBC test selection in the CAP§ string
            LogVerbose(VerboseCategory.OrderRequest,
                "CompactMax - Sample type not used (returning empty)");
            // The empty result is stored in DeviceSampleType by the Q branch of the custom
            // AnalyzeMessage.
            return "";
        }

        protected override string GetHeaderRecord()
        {
            LogVerbose(VerboseCategory.DataSending,
                "CompactMax - Building header record (H record with PelreTo v2.00)");

            const string RECORD_TYPE = "H";
            // Produces "H|\^&|||PelreTo^2.00|||||||P" followed by CR. The sender name sits in
            // field 4, fields 5 to 10 are empty and the processing ID P is field 11.
            var fullMessage =
                RECORD_TYPE +
                "|" +
                @"\^&" +
                new string('|', 3) +
                @"PelreTo^2.00" +
                new string('|', 7) +
                "P" +
                cr;

            LogVerbose(VerboseCategory.DataSending,
                "Header record constructed with processing ID 'P' and protocol version 'PelreTo^2.00'");

            return fullMessage;
        }

        protected override string GetPatientRecord(LIS.Patient patient)
        {
            LogVerbose(VerboseCategory.DataSending,
                $"CompactMax - Building patient record for: {patient.Name}");

            const string RECORD_TYPE = "P";
            var patientId = FormatPatientIdForCompactMax(patient);

            // Produces "P|1|||" followed by the four-part ID and "^^^", so the patient data sits
            // in field 4, followed by three empty components.
            var fullMessage =
                RECORD_TYPE +
                "|1" +
                new string('|', 3) +
                $"{patientId}" +
                new string('^', 3) +
                cr;

            LogVerbose(VerboseCategory.DataSending,
                $"Patient record constructed: '{patientId}' (Compact Max format)");

            return fullMessage;
        }

        /// <summary>
        /// Builds the four caret-separated parts from the patient. Info1 is the ID, or the name
        /// when ID is null, cut to 16 characters. Info2 and Info3 are the first and second
        /// space-separated words of the name, cut to 12 and 6 characters. Info4 is Sex as text, cut
        /// to 4. For example, the name "AAA BBBBBBBBBB" gives Info2 "AAA" and Info3 "BBBBBB". Words
        /// after the second are dropped, and doubled spaces produce empty words.
        /// </summary>
        private string FormatPatientIdForCompactMax(LIS.Patient patient)
        {
            var info1 = TruncateField(patient.ID ?? patient.Name ?? string.Empty, 16, "Info1");
            var names = (patient.Name ?? "").Split(' ');
            var info2 = TruncateField(names.Length > 0 ? names[0] : string.Empty, 12, "Info2");
            var info3 = TruncateField(names.Length > 1 ? names[1] : string.Empty, 6, "Info3");
            var info4 = !string.IsNullOrEmpty(patient.Sex.ToString()) ?
                        TruncateField(patient.Sex.ToString(), 4, "Info4") :
                        string.Empty;

            return $"{info1}^{info2}^{info3}^{info4}";
        }

        /// <summary>
        /// Keeps the first maxLength characters and logs the cut. For example, "ABCDEFGH" with a
        /// limit of 6 becomes "ABCDEF". Null or empty input returns an empty string, and shorter
        /// values pass through unchanged.
        /// </summary>
        private string TruncateField(string value, int maxLength, string fieldName)
        {
            if (string.IsNullOrEmpty(value))
                return string.Empty;

            if (value.Length <= maxLength)
                return value;

            var truncated = value[..maxLength];
            LogVerbose(VerboseCategory.ValidationCheck,
                $"{fieldName} truncated: '{value}' → '{truncated}' (max {maxLength} chars)");
            return truncated;
        }

        /// <summary>
        /// Builds the test payload string for Compact Max.
        /// Compact Max uses resolved test codes (like Stago), NOT raw SubTest codes.
        /// Format: ^^^{TestCode}\ for each test
        /// </summary>
        protected override string FormatTestsForPayload(OrderTestResolutionResult resolution, LisLayer.Models.LisOrder order)
        {
            string formattedTestPayload = "";

            // Each code gets a "^^^" prefix and a "\" repeat separator. The final separator is
            // stripped afterwards, so codes A and B give "^^^A\^^^B". An empty TestsToSend returns
            // "".
            foreach (var test in resolution.TestsToSend)
            {
                formattedTestPayload += (new string('^', 3)) + test.Code + @"\";
            }

            if (formattedTestPayload != "")
            {
                formattedTestPayload = formattedTestPayload[..^1]; // Remove trailing '\'
            }

            return formattedTestPayload;
        }

        protected override string BuildOrderRecord(OrderTestResolutionResult resolution, LisLayer.Models.LisOrder order, string formattedTestPayload)
        {
            // PelreTo format: O|1|<sample>|<specimen_id>|<tests>|<priority>
            const string RECORD_TYPE = "O";
            // Produces "O|1|<sample>|<InstrumentSpecimen>|<tests>|<priority>" ending in CR.
            // InstrumentSpecimen is the instance property, not a value parsed from this call's
            // arguments.
            return RECORD_TYPE + "|" +
                              "1" + "|" +
                              order.SampleNumber + "|" +
                              InstrumentSpecimen + "|" +
                              formattedTestPayload + "|" +
                              resolution.Priority + cr;
        }

        protected override string GetTerminationRecord()
        {
            // PelreTo termination
            return "L" + "|" + "1" + "|" + "N" + cr;
        }

        protected override Result GetResult(string record)
        {
            LogVerbose(VerboseCategory.ResultProcessing,
                $"CompactMax - Extracting result from ASTM result record");

            // The device code is component 3 of field 2, or empty when there are fewer than four
            // components. The value is field 3, untouched. For example, "R|1|^^^106|5.2|..." gives
            // code "106" and value "5.2".
            string[] messageFields = record.Split('|');
            string[] components = messageFields[2].Split('^');
            string deviceCode = components.Length > 3 ? components[3].Trim() : string.Empty;
            string value = messageFields[3];

            LogVerboseParsing("R", "Field2_Component3_DeviceCode", deviceCode);
            LogVerboseParsing("R", "Field3_ResultValue", value);

            // CRITICAL: CompactMax uses ResolveTestForGroupCapableDevice (like Stago)
            // This handles both Individual and Group mode correctly
            LogVerbose(VerboseCategory.TestMapping,
                $"Resolving test configuration for device code '{deviceCode}'");

            // A null return means no test is configured for this code and the current BarCode. The
            // result then carries CanSave false, which the R branch of AnalyzeMessage treats as
            // not mapped.
            var test = ResolveTestForGroupCapableDevice(deviceCode, BarCode);
            if (test == null)
            {
                LogVerbose(VerboseCategory.TestMapping,
                    $"Test resolution failed: Device code '{deviceCode}' not configured");
                LogTestIgnored(deviceCode, "", "not configured", "", value);
                return new Result { CanSave = false };
            }

            LogVerbose(VerboseCategory.TestMapping,
                $"Test resolved: DeviceCode={deviceCode} → Test={test.Name} (ID={test.ID})");

            // Determine processing mode for logging
            var subtests = SubTest.GetSubTestsByTestID(test.ID);
            // If the device code matches a subtest code of the resolved test, it is passed as a
            // subtest code with an empty test code; otherwise it is passed as the test code
            // itself.
            var hasSubTests = subtests.Any(st => st.SubTestCode == deviceCode);
            var processingMode = hasSubTests ? "Group mode (subtest processing)" : "Individual mode (direct test)";

            LogVerbose(VerboseCategory.ResultProcessing,
                $"Processing mode: {processingMode} (HasSubTests={hasSubTests})");

            var result = hasSubTests
                ? ProcessDeviceResult("", value, BarCode, deviceCode)  // Group mode
                : ProcessDeviceResult(deviceCode, value, BarCode);    // Individual mode

            LogVerbose(VerboseCategory.ResultProcessing,
                $"Result processed: TestCode={result.LisTestCode}, SubTestCode={result.LisSubTestCode}, CanSave={result.CanSave}");

            return result;


        }

        protected override void AnalyzeMessage()
        {
            // With the option off the base class parses the whole message, and none of the
            // branches below run.
            if (!_useSatelliteMaxFormat)
            {
                base.AnalyzeMessage();
                return;
            }

            // Split message into records
            string[] records = FullMessage.Split(['\r'], StringSplitOptions.RemoveEmptyEntries);

            // The message was split on CR with empty entries removed, so a trailing CR adds no
            // empty record. Results is then reset, so it holds only this message's results.
            LogVerbose(VerboseCategory.DataParsing,
                $"Analyzing CompactMax message: {records.Length} records found (Satellite Max Mode)");

            // Process each record individually - ASTM E1381-91 record-level approach
            Results = [];

            foreach (var record in records)
            {
                // A record type that matches none of the branches below is skipped without a log
                // entry.
                var recordType = GetRecordType(record);
                LogVerbose(VerboseCategory.DataParsing, $"Processing record type: {recordType}");

                // Satellite Max: Sample ID with "^^^1^" pattern → Extract base ID before "^"
                // Query: Q|1|185537^^^1^||||||||O requested test
                // Result: R|1|^^^121^^^^^^^1.54915|CBC|||||5.AC0E9D9 Transfer mode
                if (recordType == "Q")
                {
                    LogVerbose(VerboseCategory.DataParsing,
                        "Query Record (Q) detected - extracting order request details");

                    // BarCode is set before the session check, so StartSession receives the new
                    // sample. A new session starts only when none is active or the sample differs
                    // from CurrentBarCode, so a repeated query for the same sample reuses its
                    // session.
                    BarCode = GetQuerySampleNumber(record);
                    LogVerboseParsing("Q", "SampleNumber", BarCode);

                    DeviceSampleType = GetOrderSampleType(record);
                    LogVerboseParsing("Q", "SampleType", DeviceSampleType);

                    InstrumentSpecimen = GetOrderInstrumentSpecimen(record);
                    LogVerboseParsing("Q", "InstrumentSpecimen", InstrumentSpecimen);

                    RequestType = RequestType.Order;

                    if (string.IsNullOrEmpty(SessionId) || BarCode != CurrentBarCode)
                    {
                        StartSession(BarCode, SessionType.Order);
                        LogDeviceMessage($"ORDER process started (Isolated) for sample {BarCode} (SessionId: {SessionId})",LogDirection.In, Participant.Device);
                    }

                    LogSystem($"Session active: ORDER processing for sample {BarCode}");

                    LogOrderRequest(BarCode);
                }
                else if (recordType == "O")
                {
                    LogVerbose(VerboseCategory.DataParsing,
                        "Order Record (O) detected - starting result collection");

                    // Same session rule as the Q branch, but with a Result session. Later R
                    // records attribute their results to the BarCode set here.
                    BarCode = GetOrderSampleNumber(record);
                    LogVerboseParsing("O", "SampleNumber", BarCode);

                    RequestType = RequestType.Result;
                    if (string.IsNullOrEmpty(SessionId) || BarCode != CurrentBarCode)
                    {
                        StartSession(BarCode, SessionType.Result);
                        LogDeviceMessage($"RESULT process started (Isolated) for sample {BarCode} (SessionId: {SessionId})",LogDirection.In, Participant.Device);
                    }

                    LogSystem($"Session active: RESULT processing for sample {BarCode}");

                    LogResultsReceived(BarCode);
                }
                else if (recordType == "R")
                {
                    LogVerbose(VerboseCategory.ResultProcessing,
                        "Result Record (R) detected - extracting test result");

                    try
                    {
                        // The try covers one record only, so an exception from a bad R record is
                        // logged and the loop continues with the next record.
                        var result = GetResult(record);

                        LogVerbose(VerboseCategory.ResultProcessing,
                            $"Extracted result: DeviceCode={result.DeviceTestCode}, Value={result.ResultValue}, CanSave={result.CanSave}");

                        // A result is collected only when it has a non-empty value and CanSave is
                        // set.
                        if (!string.IsNullOrEmpty(result.ResultValue) && result.CanSave)
                        {
                            LisResult lisResult = new()
                            {
                                SampleNumber = BarCode,
                                TestCode = result.LisTestCode!,
                                SubTestCode = result.LisSubTestCode,
                                Result = result.ResultValue
                            };

                            Results.Add(lisResult);
                            LogVerbose(VerboseCategory.ResultProcessing,
                                $"Result added to collection (Total: {Results.Count} results)");

                            LogTestResult(result.DeviceTestCode ?? "", result.TestName, result.ResultValue, "", result.DeviceSubTestCode);
                        }
                        else
                        {
                            // When the value is empty, "empty value" is reported even if the code
                            // was also unmapped.
                            var reason = string.IsNullOrEmpty(result.ResultValue) ? "empty value" : "not mapped";
                            LogVerbose(VerboseCategory.ResultProcessing,
                                $"Result ignored: {reason}");

                            LogTestIgnored(result.DeviceTestCode ?? "", result.TestName, reason, result.DeviceSubTestCode, result.ResultValue ?? "");
                        }
                    }
                    catch (Exception ex)
                    {
                        LogSystem($"Error processing result for sample {BarCode}: {ex.Message}", "ERROR");
                        LogMonitorError($"Result processing error: {ex.Message}");
                    }
                }
                else if (recordType == "H")
                {
                    LogVerbose(VerboseCategory.DataParsing, "Header Record (H) detected");
                }
                else if (recordType == "P")
                {
                    LogVerbose(VerboseCategory.DataParsing, "Patient Record (P) detected");
                }
                else if (recordType == "L")
                {
                    LogVerbose(VerboseCategory.DataParsing, "Termination Record (L) detected");
                }
            }

            LogVerbose(VerboseCategory.DataParsing,
                $"CompactMax Analysis complete: {Results.Count} results collected");
        }

        #endregion
    }
}
