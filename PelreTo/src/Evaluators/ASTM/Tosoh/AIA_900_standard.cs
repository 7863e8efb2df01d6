using PelreTo.DatabaseLayer.Models;
using PelreTo.Enums.Logging;
using PelreTo.Enums.Protocol;
using PelreTo.LisLayer.Models;
using PelreTo.Models;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Ports;
using System.Linq;
using System.Text;
using static PelreTo.Helpers.Core.Helper;

namespace PelreTo.Evaluators.ASTM.Tosoh
{
    /// <summary>
    /// Tosoh AIA-900 Immunoassay Analyzer Evaluator (ASTM 1394 Protocol)
    /// Created after AIA-900 Communication Specifications (Doc. No. 260-811114-002 Ver. 1.0, Sep 19, 2024)
    /// Delegates ASTM E1381-02 session logic to base ASTM class.
    /// </summary>
    /// <remarks>
    /// EXTRA OPTIONS:
    /// - ProtocolMode: Standard (ASTM 1394) vs AIA600IICompatible (Legacy)
    /// - OrderFormat: Collated (P/O/L structure) vs NonCollated (per-test orders)
    /// - IncludePatientData: PHI toggle for privacy compliance
    /// - IncludeSpecimenType: Toggle specimen type in order records
    /// Runtime adjustments (no restart needed):
    /// - Protocol mode switching (Standard ↔ AIA600IICompatible)
    /// - Order format toggle (Collated ↔ Non-Collated)
    /// </remarks>
    internal class AIA_900_standard : ASTM, PelreTo.Evaluators.IHasExtraOptions
    {
        #region Extra Options Schema

        /// <summary>
        /// Extra options schema for AIA-900 device configuration
        /// Defines default DB settings: AIA900ExtraOptions_{AnalyzerID}
        /// </summary>
        public static List<ExtraOptionField> GetSchema() => new()
        {
            new() {
                // These keys must match the JSON property names read in LoadSettings, or a saved
                // value falls back to its default.
                Key = "ProtocolMode",
                Label = "Protocol Mode",
                Type = "select",
                Value = "Standard",
                Options = new List<string> { "Standard", "AIA600IICompatible" }
            },
            new() {
                Key = "OrderFormat",
                Label = "Order Format",
                Type = "select",
                Value = "Collated",
                Options = new List<string> { "Collated", "NonCollated" }
            },
            new() {
                Key = "IncludePatientData",
                Label = "Include Patient Data",
                Type = "checkbox",
                Value = true
            },
            new() {
                Key = "IncludeSpecimenType",
                Label = "Include Specimen Type",
                Type = "checkbox",
                Value = true
            }
        };

        #endregion

        #region Settings Management (Hot Reload + Runtime Switching)

        private string SettingName = "";
        private Setting SettingData = new Setting();

        /// <summary>
        /// Left at the enum default until LoadSettings assigns it. With no saved settings, that
        /// default is what the header, patient and order builders see.
        /// </summary>
        private TosohProtocolMode ProtocolMode;
        private string OrderFormat = "Collated";  // Default per spec
        private bool IncludePatientData = true;
        private bool IncludeSpecimenType = true;

        #endregion

        #region State Tracking

        /// <summary>
        /// Set by GetOrderRecord and then read by GetOrderSampleType and the AIA-600II builder, so
        /// those calls must come after it within the same order.
        /// </summary>
        private string CurrentSampleType = string.Empty;

        /// <summary>
        /// Key prefix for extra options settings lookup.
        /// Must match AIA900ExtraOptions.cs: $"{Key}_{AnalyzerId}"
        /// </summary>
        public static string SettingKeyPrefix => "AIA900ExtraOptions";

        #endregion

        /// <summary>
        /// Initializes AIA-900 evaluator instance with extra options support.
        /// </summary>
        /// <param name="analyzer">Analyzer configuration from database</param>
        public AIA_900_standard(Analyzer analyzer) : base(analyzer)
        {
            DeviceName = "AIA-900";
            LogVerbose(VerboseCategory.SessionLifecycle,
                "AIA-900 evaluator initialized (ASTM protocol with 230-byte frame splitting)");

            // Load settings from database
            InitializeSettings();
        }

        /// <summary>
        /// Loads extra options from database and subscribes to hot-reload events.
        /// </summary>
        private void InitializeSettings()
        {
            // Setting name format: {SettingKeyPrefix}_{AnalyzerId}
            SettingName = $"AIA900ExtraOptions_{Analyzer.ID}";
            // The name must match the one compared in Setting_OnSettingsUpdated, or hot reloads
            // for this analyzer are ignored.
            SettingData = PelreTo.DatabaseLayer.Models.Setting.GetSettingsByName(SettingName);

            // Settings are loaded before the event is subscribed, so the first state comes from
            // the database read rather than from an update event.
            LoadSettings();

            // Subscribe to hot reload events
            PelreTo.DatabaseLayer.Models.Setting.OnSettingsUpdated += Setting_OnSettingsUpdated;
        }

        /// <summary>
        /// Parses settings JSON and applies to evaluator state.
        /// </summary>
        private void LoadSettings()
        {
            // An empty or missing value keeps the current fields unchanged. On the first load
            // these are the field initializers.
            if (!string.IsNullOrEmpty(SettingData.Value))
            {
                try
                {
                    // If parsing fails partway, fields assigned before the exception keep their
                    // new values and later ones keep their old values.
                    JObject oSettings = JObject.Parse(SettingData.Value);

                    // Parse protocol mode
                    string? sProtocolMode = oSettings["ProtocolMode"]?.ToString() ?? "Standard";
                    // Any value other than "AIA600IICompatible", including misspellings, selects
                    // Standard.
                    ProtocolMode = sProtocolMode == "AIA600IICompatible" ?
                        TosohProtocolMode.AIA600IICompatible : TosohProtocolMode.Standard;

                    // Parse order format (with fallback to Collated)
                    OrderFormat = oSettings["OrderFormat"]?.ToString() ?? "Collated";

                    // Parse checkboxes (with fallback to true)
                    IncludePatientData = oSettings["IncludePatientData"]?.ToObject<bool>() ?? true;
                    // A non-boolean JSON value throws here and is caught below. IncludePatientData
                    // may already have been updated by then.
                    IncludeSpecimenType = oSettings["IncludeSpecimenType"]?.ToObject<bool>() ?? true;

                    LogVerbose(VerboseCategory.SessionLifecycle,
                        $"AIA-900 - Settings loaded: ProtocolMode={ProtocolMode}, OrderFormat={OrderFormat}, " +
                        $"IncludePatientData={IncludePatientData}, IncludeSpecimenType={IncludeSpecimenType}");
                }
                catch (Exception ex)
                {
                    LogVerbose(VerboseCategory.SessionLifecycle,
                        $"AIA-900 - Settings parse error, using defaults: {ex.Message}");
                }
            }
            else
            {
                LogVerbose(VerboseCategory.SessionLifecycle,
                    "AIA-900 - No saved settings, using defaults");
            }
        }

        /// <summary>
        /// Hot-reload handler for settings changes.
        /// Applies immediately without device disconnect.
        /// </summary>
        private void Setting_OnSettingsUpdated(object? sender,
            PelreTo.DatabaseLayer.Models.DatabaseEventArgs.SettingsUpdatedEventArgs e)
        {
            // Only this analyzer's setting name triggers a reload; updates for other analyzers are
            // ignored.
            if (e.NewSetting.Name == SettingName)
            {
                // The incoming setting replaces the cached one before reparsing, so LoadSettings
                // reads the new value.
                SettingData = e.NewSetting;
                LoadSettings();

                LogVerbose(VerboseCategory.SessionLifecycle,
                    "AIA-900 - Settings hot-reloaded");
            }
        }

        /// <summary>
        /// Header record (content depends on protocol mode)
        /// </summary>
        protected override string GetHeaderRecord()
        {
            // AIA-600II mode: Minimal header with timestamp
            if (ProtocolMode == TosohProtocolMode.AIA600IICompatible)
            {
                LogVerbose(VerboseCategory.DataSending,
                    "AIA-900 - Generating AIA-600II compatible header record (with timestamp)");
                // Uses local time in 14-digit form, for example 20250101093000.
                string dateString = DateTime.Now.ToString("yyyyMMddHHmmss");
                // Three pipes after the delimiters put the sender name in field 5. Nine more put
                // the timestamp in field 14.
                return $"H|\\^&{new string('|', 3)}AIA-900{new string('|', 9)}{dateString}{cr}";
            }

            // Standard mode: ASTM 1394 header (minimal)
            LogVerbose(VerboseCategory.DataSending,
                "AIA-900 - Generating minimal header record (STANDARD mode)");
            // Standard mode sends only the record type and delimiter definition.
            return $"H|\\^&{cr}";
        }

        protected override string GetPatientRecord(LisLayer.Models.LIS.Patient patient)
        {
            // AIA-600II mode: P|sequence|sample-ID (no PHI)
            if (ProtocolMode == TosohProtocolMode.AIA600IICompatible)
            {
                LogVerbose(VerboseCategory.DataSending,
                    $"AIA-900 - Generating AIA-600II compatible patient record with sample ID: {BarCode}");
                // In AIA-600II mode the barcode is sent instead of patient data, whatever
                // IncludePatientData is set to.
                return $"P|1|{BarCode}{cr}";
            }

            // Standard mode: Respect settings
            if (!IncludePatientData)
            {
                LogVerbose(VerboseCategory.DataSending,
                    "AIA-900 - Generating minimal patient record (no PHI, STANDARD mode)");
                // Keeps the field positions of the full record, with a blank name component, while
                // sending no patient values.
                return $"P|1{new string('|', 4)}^{new string('|', 3)}{cr}";
            }

            LogVerbose(VerboseCategory.DataSending,
                $"AIA-900 - Generating patient record with data (STANDARD mode): ID={patient.ID}, Name={patient.Name}");

            string sPatientID = patient.ID ?? "";
            string sPatientName = patient.Name ?? "";
            string sMiddleName = "";  // Patient.MiddleName not available
            string sDOB = patient.DateOfBirth ?? "";
            // Any sex value other than 'F' or 'M' is sent as "U".
            string sSex = patient.Sex switch
            {
                'F' => "F",
                'M' => "M",
                _ => "U"
            };

            string sPatientNameFormatted = $"{sPatientName}^{sMiddleName}";

            // Three pipes between the ID and the name, and two between the name and the date of
            // birth, set the field positions. Null ID, name or date of birth become empty fields.
            return $"P|1|{sPatientID}{new string('|', 3)}{sPatientNameFormatted}{new string('|', 2)}{sDOB}|{sSex}{cr}";
        }

        /// <summary>
        /// Termination record
        /// </summary>
        protected override string GetTerminationRecord()
        {
            LogVerbose(VerboseCategory.DataSending,
                "AIA-900 - Generating termination record (no code per PDF spec)");
            // The termination record has no termination code field.
            return $"L|1{cr}";
        }

        protected override string GetOrderInstrumentSpecimen(string message)
        {
            LogVerbose(VerboseCategory.OrderRequest,
                "AIA-900 - Instrument specimen not used (returning empty)");
            return "";
        }

        protected override string GetOrderSampleType(string message)
        {
            if (!IncludeSpecimenType)
            {
                LogVerbose(VerboseCategory.OrderRequest,
                    "AIA-900 - Specimen type disabled in settings (returning empty)");
                // When the specimen type setting is off, an empty string is returned before
                // CurrentSampleType is read.
                return "";
            }

            // Use runtime state
            string sampleType = CurrentSampleType;

            LogVerbose(VerboseCategory.DataParsing,
                $"AIA-900 - Resolving specimen type: {sampleType}");

            // Map sample types to AIA-900 specimen codes per PDF specification
            string materialCode = sampleType switch
            {
                "Serum" => "Sp.1",
                "Plasma" => "Sp.1",  // Per PDF - Serum and Plasma both use Sp.1
                "Urine" => "Sp.2",
                "CSF" => "Sp.2",     // Per PDF - Urine and CSF both use Sp.2
                "Suprnt" => "Sp.2",
                "EDTA" => "Sp.2",    // Per PDF - EDTA uses Sp.2
                "Control" => "Control",
                "QC" => "Control",
                _ => ""  // Empty if unknown - let device use default
            };

            // An unmapped sample type gives an empty code, and the specimen field is then sent
            // blank.
            if (string.IsNullOrEmpty(materialCode))
            {
                LogVerbose(VerboseCategory.DataParsing,
                    "AIA-900 - No sample type mapping found, device will use default (Sp.1)");
            }
            else
            {
                LogVerbose(VerboseCategory.DataParsing,
                    $"AIA-900 - Mapped '{sampleType}' to material code '{materialCode}'");
            }

            return materialCode;
        }

        /// <summary>
        /// Legacy method for backward compatibility
        /// Calls new method and discards the resolved test list
        /// </summary>
        protected override string GetOrderRecord(LisOrder order)
        {
            // Delegate to new method, ignoring the tests list
            return GetOrderRecord(order, out _);
        }

        /// <summary>
        /// Order message builder with runtime output mode branching
        /// Supports AIA-600II compatibility and Collated/Non-Collated formats
        /// </summary>
        protected override string GetOrderRecord(LisOrder order, out List<PelreTo.DatabaseLayer.Models.TestData> testsToSend)
        {
            // The mode and format are read at call time, so a hot reload between orders changes
            // the output of the next order.
            LogVerbose(VerboseCategory.DataSending,
                $"AIA-900 - Building order record for sample: {order.SampleNumber} (Mode: {ProtocolMode}, Format: {OrderFormat})");

            // Reset sample type tracking
            CurrentSampleType = string.Empty;

            // Get tests and sample type from standardized resolver
            var resolution = ResolveOrderTests(order, Analyzer.SupportedDeviceID, Analyzer.TestListID);
            // Populate ProcessedTests set
            foreach (var testCode in resolution.ProcessedLisTests)
            {
                // Every LIS test reported by the resolver is recorded here, before any output mode
                // is chosen.
                ProcessedTests.Add(testCode);
            }

            // Pass tests back to caller
            testsToSend = resolution.TestsToSend;

            // Store sample type in runtime state for use in helper methods
            CurrentSampleType = resolution.SampleType;

            // Output mode decision based on runtime settings
            if (ProtocolMode == TosohProtocolMode.AIA600IICompatible)
            {
                // AIA-600II mode always uses non-collated orders; OrderFormat is ignored in this
                // branch.
                return BuildNonCollatedOrderAIA600II(order.SampleNumber, testsToSend);
            }
            else
            {
                // Standard mode: Check format preference
                return OrderFormat == "Collated" ?
                    BuildCollatedOrder(order.SampleNumber, testsToSend) :
                    BuildNonCollatedOrder(order.SampleNumber, testsToSend);
            }
        }

        /// <summary>
        /// Builds collated order (AIA-900 Spec Section 3.2.2.3)
        /// Format: O|1|sample-id|||[^^^test^1\...]||priority|...
        /// </summary>
        private string BuildCollatedOrder(string sampleNumber, List<PelreTo.DatabaseLayer.Models.TestData> testsToSend)
        {
            // Each test adds "^^^code^1\". For codes A and B the result is "^^^A^1\^^^B^1".
            string sTests = "";
            foreach (var test in testsToSend)
            {
                sTests += new string('^', 3) + test.Code + "^1\\";
            }
            // The trailing repeat delimiter is removed. With no tests the field stays empty.
            if (sTests != "") sTests = sTests.Substring(0, sTests.Length - 1);

            LogVerbose(VerboseCategory.DataSending,
                $"Collated order: Sample={sampleNumber}, Tests={sTests}");

            if (IncludeSpecimenType)
            {
                var specimen = GetOrderSampleType("");
                // Eleven pipes after the test field place the specimen code in field 15.
                return $"O|1|{sampleNumber}{new string('|', 2)}{sTests}{new string('|', 11)}{specimen}{cr}";
            }
            else
            {
                return $"O|1|{sampleNumber}{new string('|', 2)}{sTests}{cr}";
            }
        }

        /// <summary>
        /// Builds non-collated orders (AIA-900 Spec Section 3.2.2.3)
        /// Format: Separate O records per test with incrementing sequence
        /// </summary>
        private string BuildNonCollatedOrder(string sampleNumber, List<PelreTo.DatabaseLayer.Models.TestData> testsToSend)
        {
            // Each test gets its own O record, with sequence numbers starting at 1. With no tests,
            // no O record is produced.
            System.Text.StringBuilder orders = new System.Text.StringBuilder();
            int seq = 1;
            foreach (var test in testsToSend)
            {
                // Unlike the collated form, each test field holds a single entry with no repeat
                // delimiter.
                string sTest = new string('^', 3) + test.Code + "^1";

                if (IncludeSpecimenType)
                {
                    string specimen = GetOrderSampleType("");
                    orders.Append($"O|{seq}|{sampleNumber}{new string('|', 2)}{sTest}{new string('|', 11)}{specimen}{cr}");
                }
                else
                {
                    orders.Append($"O|{seq}|{sampleNumber}{new string('|', 2)}{sTest}{cr}");
                }

                LogVerbose(VerboseCategory.DataSending,
                    $"Non-collated order {seq}: Sample={sampleNumber}, Test={test.Code}");
                seq++;
            }

            return orders.ToString();
        }

        /// <summary>
        /// Builds non-collated orders for AIA-600II backward compatibility mode
        /// Format: O|sequence|sample-id|instrument-spec|test-code-info||||||control-flag\r
        /// Example: O|1|ID-123|0001^01|^^^tT3U||||||2\r
        /// </summary>
        private string BuildNonCollatedOrderAIA600II(string sampleNumber, List<PelreTo.DatabaseLayer.Models.TestData> testsToSend)
        {
            System.Text.StringBuilder orders = new System.Text.StringBuilder();
            int seq = 1;
            // Never incremented, so every record carries specimen number 0001. Only the sequence
            // part changes.
            int instrSpecNum = 1;

            foreach (var test in testsToSend)
            {
                // Instrument specimen: {SpecimenNo-padded-to-4-digits}\^{SampleSeq-optional-2-digits}
                string instrSpec = $"{instrSpecNum:D4}^{seq:D2}";

                // Test info: unused^unused^unused^{TestCode}^{unused}^{unused}^{ShortName}
                string testInfo = new string('^', 3) + test.Code;  // ^^^TestCode
                testInfo += "^";  // unused
                testInfo += "^";  // unused

                // Short Name: Truncate to 5 chars, fallback to blank
                string shortName = string.IsNullOrEmpty(test.Name) ? "" : test.Name.Length > 5 ? test.Name.Substring(0, 5) : test.Name;
                testInfo = testInfo + "^" + shortName;

                // Control flag: 2 if control, 1 if patient
                string controlFlag = CurrentSampleType == "Control" || CurrentSampleType == "QC" ? "2" : "1";

                // O|seq|sample|instrspec|testinfo||||||controlflag
                // Spec shows 11 empty fields between testinfo (field 4) and controlFlag (field 16)
                orders.Append($"O|{seq}|{sampleNumber}|{instrSpec}|{testInfo}{new string('|', 11)}{controlFlag}{cr}");

                LogVerbose(VerboseCategory.DataSending,
                    $"AIA-600II non-collated order {seq}: Sample={sampleNumber}, InstrSpec={instrSpec}, " +
                    $"Test={test.Code}, Name={shortName}");

                seq++;
            }

            return orders.ToString();
        }

        /// <summary>
        /// Override for ASTM 1394 with frame-level splitting (230-byte limit)
        /// Pattern: STX|FrameNumber|Data|ETX|Checksum|CR|LF (like QuantStudio)
        /// </summary>
        protected override Queue<string> PrepareOrderMessage(LisOrder lisOrder)
        {
            LogVerbose(VerboseCategory.DataSending,
                $"AIA-900 - Building complete order message for sample: {lisOrder.SampleNumber}");

            // Debug log to confirm code version is active
            LogVerbose(VerboseCategory.DataSending,
                "🔧 DEBUG: AIA-900 PrepareOrderMessage is ACTIVE (Record-Level Splitting)");

            // Use centralized order logging
            LogPreparingOrderMessage();

            Queue<string> toSend = new Queue<string>();
            int iFrameSequence = 0;

            // The records are concatenated in the order header, patient, order, termination, and
            // are split back apart on CR below.
            string _sMessage = GetHeaderRecord();
            _sMessage += GetPatientRecord(lisOrder.Patient);
            // GetOrderRecord runs after GetPatientRecord, so CurrentSampleType is reset and
            // resolved only for the order records.
            _sMessage += GetOrderRecord(lisOrder, out List<PelreTo.DatabaseLayer.Models.TestData> testsToSend);
            _sMessage += GetTerminationRecord();

            // Use centralized device message logging
            LogDeviceMessage(_sMessage, LogDirection.Out, Participant.Device);
            LogTestsToSend(testsToSend);

            // ========================================================================
            // RECORD-BY-RECORD SPLITTING
            // ========================================================================
            // Split the FULL message into records (H|, P|1|, O|1|, L|1|)
            // Each record will be framed separately.
            string[] records = _sMessage.Split(separator, StringSplitOptions.RemoveEmptyEntries);

            LogVerbose(VerboseCategory.DataSending,
                $"Message contains {records.Length} record(s), processing each with frame splitting (max 230 bytes/frame)");

            foreach (string record in records)
            {
                // Process EACH record individually
                byte[] oMessageRecord = Encoding.ASCII.GetBytes(record + "\r");

                const int FRAME_SIZE_BYTES = 230;  // AIA-900 ASTM 1394: 230 bytes per frame (~229 chars data content)
                int iNumberOfFrames;

                // Check if RECORD needs splitting (> 230 bytes)
                if (oMessageRecord.Length > FRAME_SIZE_BYTES)
                {
                    // For example, a 500-byte record gives ceil(500/230) = 3 frames: 230, 230 and
                    // 40 bytes of data.
                    iNumberOfFrames = (int)Math.Ceiling((double)(oMessageRecord.Length) / FRAME_SIZE_BYTES);
                    LogVerbose(VerboseCategory.DataSending,
                        $"Record size {oMessageRecord.Length} bytes exceeds max {FRAME_SIZE_BYTES} - splitting into {iNumberOfFrames} frame(s)");
                }
                else
                {
                    iNumberOfFrames = 1;
                    LogVerbose(VerboseCategory.DataSending,
                        $"Record size {oMessageRecord.Length} bytes fits in single frame (max {FRAME_SIZE_BYTES})");
                }

                int iFrameSizeData;
                int iStart = 0;

                // Generate frames for THIS record
                for (int iFrameNumber = 1; iFrameNumber <= iNumberOfFrames; iFrameNumber++)
                {
                    // Calculate frame size (max 230 bytes per frame plus 2 for frame number + ETB or ETX)
                    if (oMessageRecord.Length - iStart >= FRAME_SIZE_BYTES)
                        iFrameSizeData = FRAME_SIZE_BYTES + 2;
                    else
                        iFrameSizeData = (oMessageRecord.Length - iStart) + 2;

                    byte[] oMessageFrame = new byte[iFrameSizeData];
                    Array.Copy(oMessageRecord, iStart, oMessageFrame, 1, iFrameSizeData - 2);

                    // Frame number (position 0)
                    iFrameSequence = (iFrameSequence + 1) % 8;
                    oMessageFrame[0] = Convert.ToByte(Convert.ToString(iFrameSequence)[0]);
                    oMessageFrame[oMessageFrame.Length - 1] = iFrameNumber < iNumberOfFrames ? (byte)etbDec : (byte)etxDec;

                    LogVerbose(VerboseCategory.DataSending,
                        $"Frame {iFrameNumber}/{iNumberOfFrames} prepared: {oMessageFrame.Length} bytes, terminator={(iFrameNumber < iNumberOfFrames ? "ETB" : "ETX")}");

                    // Get string and format according to AIA-900 spec: STX|FrameNumber|Data|ETX|Checksum|CR|LF
                    string sFrame = Encoding.ASCII.GetString(oMessageFrame, 0, iFrameSizeData);
                    // The checksum is computed over the frame number, the data and ETB or ETX. STX
                    // is added outside that range.
                    sFrame = stx + sFrame + CalculateCheckSum(oMessageFrame) + cr + lf;
                    toSend.Enqueue(sFrame);

                    // Advances by the data bytes only, not counting the frame number and ETX.
                    iStart += iFrameSizeData - 2;
                }
            }

            LogVerbose(VerboseCategory.DataSending,
                $"Order message preparation complete: {toSend.Count} frame(s) ready to send");

            return toSend;
        }

        /// <summary>
        /// Records are split on CR alone, so any LF inside a record stays part of that record.
        /// </summary>
        internal static readonly string[] separator = new string[] { "\r" };
    }

}
