/*
 * Drives an ASTM conversation with a DIESSE CHORUS EVO analyzer. Received chunks are buffered
 * until EOT, and the joined message is split on carriage returns into records. AnalyzeMessage then
 * sends the message either to the query path, which queues the requested barcodes and starts an
 * order session, or to the result path, which maps R records to LIS results that are then saved.
 * For queries, PrepareOrderMessage gets an LIS order for each queued barcode, writes numbered P
 * and O records between H and L, and makes one checksummed frame per record; Eval sends one frame
 * per ACK and marks each barcode's tests processed once no frames are left. PendingBarcodes
 * carries barcodes from query parsing to order building, BarcodeTestsMap carries each barcode's
 * tests from order building to the final marking, and SetToIdleMode clears both.
 */
using PelreTo.DatabaseLayer.Models;
using PelreTo.Enums.Logging;
using PelreTo.LisLayer.Exceptions;
using PelreTo.LisLayer.Models;
using PelreTo.Models;
using PelreTo.Models.AppEventArgs;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Text;

namespace PelreTo.Evaluators.ASTM.DIESSE
{
    /// <summary>
    /// DIESSE CHORUS EVO Evaluator (ASTM)
    /// </summary>
    public class ChorusEvo : ASTM, IHasExtraOptions
    {
        /// <summary>
        /// Latest stored setting row for this analyzer, replaced when an update with the same name
        /// arrives.
        /// </summary>
        private Setting SettingData;
        /// <summary>
        /// Compared against the name of every updated setting; only a match reloads the options.
        /// </summary>
        private readonly string SettingName;
        /// <summary>
        /// Base name for this evaluator's option settings; the per-analyzer name stored in
        /// SettingName extends it with an underscore and the analyzer ID.
        /// </summary>
        public static string SettingKeyPrefix => "ChorusEvoExtraOptions";

        /// <summary>
        /// Describes the editable options and their defaults, which match the fallbacks the
        /// constructor uses when a key is missing from the stored JSON. The checkbox is tied to
        /// ResultFormat=ValueOnly through DisableWhen; under ValueOnly, GetResult discards the
        /// interpretation, so the checkbox would have no effect there.
        /// </summary>
        public static List<ExtraOptionField> GetSchema() => new List<ExtraOptionField>
        {
            new ExtraOptionField { Key = "DeviceName", Label = "Device Name", Type = "text", Value = "CHORUS EVO" },
            new ExtraOptionField { Key = "HostName", Label = "Host Name", Type = "text", Value = HostName },
            new ExtraOptionField
            {
                Key = "ResultFormat", Label = "Result Format", Type = "select", Value = "ValueWithInterpretation",
                Options = new List<string> { "ValueWithInterpretation", "ValueOnly", "InterpretationOnly" }
            },
            new ExtraOptionField
            {
                Key = "UseFullInterpretationText", Label = "Use Full Interpretation Text", Type = "checkbox",
                Value = false, DisableWhen = "ResultFormat=ValueOnly"
            }
        };

        private string ConfiguredDeviceName { get; set; }
        private string ConfiguredHostName { get; set; }
        /// <summary>
        /// The schema offers ValueWithInterpretation, ValueOnly and InterpretationOnly; GetResult
        /// treats any other text like ValueWithInterpretation.
        /// </summary>
        private string ResultFormat { get; set; }
        /// <summary>
        /// When true, GetResult expands the codes N, E and P to Negative, Equivocal and Positive;
        /// other codes pass through unchanged.
        /// </summary>
        private bool UseFullInterpretationText { get; set; }
        /// <summary>
        /// Barcodes taken from the current message, in arrival order. The query path fills it and
        /// PrepareOrderMessage drains it; the result path reuses it to collect distinct O-record
        /// sample numbers. It is cleared at the start of each message analysis and when going idle.
        /// </summary>
        private Queue<string> PendingBarcodes { get; set; } = new Queue<string>();
        /// <summary>
        /// Tests sent for each barcode, copied from ProcessedTests while order records are built.
        /// Eval reads it after the last frame is acknowledged and marks each barcode's order
        /// processed in LIS. It is cleared when a new order message is built and when going idle.
        /// </summary>
        private Dictionary<string, List<string>> BarcodeTestsMap { get; set; } = new Dictionary<string, List<string>>();
        /// <summary>
        /// Carriage return used as the record separator, both for the reassembled incoming message
        /// and for the built order message.
        /// </summary>
        private static readonly string[] separator = new string[] { "\r" };

        /// <summary>
        /// Initializes a new instance of the ChorusEvo evaluator
        /// </summary>
        public ChorusEvo(Analyzer analyzer) : base(analyzer)
        {
            // Reads this analyzer's JSON options with a default for each missing key, copies the
            // device name into the inherited DeviceName, and subscribes to setting updates so
            // later edits are applied by Setting_OnSettingsUpdated.
            LogVerbose(VerboseCategory.SessionLifecycle, "CHORUS EVO evaluator initializing");
            
            // Load per-device settings
            SettingName = $"ChorusEvoExtraOptions_{Analyzer.ID}";
            SettingData = Setting.GetSettingsByName(SettingName);
            
            // A null stored value becomes an empty object, so every key below takes its default; a
            // non-null value that is not valid JSON makes JObject.Parse throw and construction
            // fails.
            var settings = SettingData.Value == null ? new JObject() : JObject.Parse(SettingData.Value);
            // Missing keys fall back to the schema defaults; the host name falls back to the
            // inherited HostName value.
            ConfiguredDeviceName = settings["DeviceName"]?.ToString() ?? "CHORUS EVO";
            ConfiguredHostName = settings["HostName"]?.ToString() ?? HostName;
            ResultFormat = settings["ResultFormat"]?.ToString() ?? "ValueWithInterpretation";
            // The flag is true only when the key exists and its text converts to true;
            // Convert.ToBoolean accepts true or false in any letter case, and any other text, such
            // as yes, throws FormatException.
            UseFullInterpretationText = settings["UseFullInterpretationText"] != null && Convert.ToBoolean(settings["UseFullInterpretationText"].ToString());
            
            // DeviceName is inherited; it is set to the configured name here and again in the
            // update handler, so both stay equal.
            DeviceName = ConfiguredDeviceName;
            
            // Subscribe to settings update events
            Setting.OnSettingsUpdated += Setting_OnSettingsUpdated;
            
            LogVerbose(VerboseCategory.SessionLifecycle, $"CHORUS EVO initialized: {ConfiguredDeviceName}, {ConfiguredHostName}, {ResultFormat}, {UseFullInterpretationText}");
        }
        
        /// <summary>
        /// Handles settings update events from the database
        /// </summary>
        private void Setting_OnSettingsUpdated(object sender, DatabaseLayer.Models.DatabaseEventArgs.SettingsUpdatedEventArgs e)
        {
            // Runs for every setting update raised through the static Setting event; updates whose
            // name differs from SettingName are ignored.
            var newSetting = e.NewSetting;
            
            // Update our settings if this is the setting that changed
            if (newSetting.Name == SettingName)
            {
                SettingData = newSetting;
                
                // Repeats the constructor's parsing and defaults, so a reload yields the same
                // values a fresh start would; the same JSON and boolean conversion failures apply
                // here.
                var settings = SettingData.Value == null ? new JObject() : JObject.Parse(SettingData.Value);
                ConfiguredDeviceName = settings["DeviceName"]?.ToString() ?? "CHORUS EVO";
                ConfiguredHostName = settings["HostName"]?.ToString() ?? HostName;
                ResultFormat = settings["ResultFormat"]?.ToString() ?? "ValueWithInterpretation";
                UseFullInterpretationText = settings["UseFullInterpretationText"] != null && Convert.ToBoolean(settings["UseFullInterpretationText"].ToString());
                DeviceName = ConfiguredDeviceName;
                
                LogVerbose(VerboseCategory.SessionLifecycle, $"Settings updated: {ConfiguredDeviceName}, {ConfiguredHostName}, {ResultFormat}, {UseFullInterpretationText}");
            }
        }

        /// <summary>
        /// Extracts sample number from Query record (Q record)
        /// </summary>
        protected override string GetQuerySampleNumber(string message)
        {
            // Takes the third pipe-separated field of a Q record and removes one leading caret;
            // for example, Q|1|^S1\S2 gives S1\S2, which ProcessQueryMessage then splits into two
            // barcodes. A record with fewer than three fields yields an empty string, which the
            // caller does not queue.
            LogVerbose(VerboseCategory.OrderRequest, "Extracting sample number(s) from Query record");
            var fields = message.Split('|');
            if (fields.Length < 3)
            {
                LogVerbose(VerboseCategory.ErrorRecovery, "Query record has insufficient fields");
                return "";
            }
            
            // Trimming happens before the caret check, so surrounding spaces do not hide the
            // caret; only the first caret is removed.
            var startingRangeId = fields[2].Trim();
            if (startingRangeId.StartsWith('^'))
                startingRangeId = startingRangeId.Substring(1);
            
            LogVerboseParsing("Q", "StartingRangeID", startingRangeId);
            return startingRangeId;
        }

        /// <summary>
        /// Extracts sample number from Order record (O record)
        /// </summary>
        protected override string GetOrderSampleNumber(string message)
        {
            // The specimen ID is the third pipe-separated field of an O record, for example S1
            // from O|1|S1||^^^T4. An empty string is returned for a short record; the first pass
            // of ProcessResultMessage skips it, while the second pass still keys results under the
            // empty string.
            LogVerbose(VerboseCategory.ResultProcessing, "Extracting sample number from Order record");
            var fields = message.Split('|');
            if (fields.Length < 3)
            {
                LogVerbose(VerboseCategory.ErrorRecovery, "Order record has insufficient fields");
                return "";
            }
            
            var specimenID = fields[2].Trim();
            LogVerboseParsing("O", "SpecimenID", specimenID);
            return specimenID;
        }

        /// <summary>
        /// CHORUS EVO doesn't send instrument specimen
        /// </summary>
        protected override string GetOrderInstrumentSpecimen(string message) => "";

        /// <summary>
        /// CHORUS EVO doesn't send sample type
        /// </summary>
        protected override string GetOrderSampleType(string message) => "";

        /// <summary>
        /// Gets result from Result record (R record)
        /// </summary>
        protected override Result GetResult(string record)
        {
            // Reads the device test code and the value from an R record, shapes the value by
            // ResultFormat and UseFullInterpretationText, and passes both to ProcessDeviceResult
            // with the current BarCode. For R|1|^^^T4|7.630^N with default settings the code is T4
            // and the value 7.630 (N); with expansion enabled it becomes 7.630 (Negative).
            LogVerbose(VerboseCategory.ResultProcessing, "Parsing CHORUS EVO result record");
            var fields = record.Split('|');
            
            // Extract test code from field 2 (^^^TestCode)
            var testCodeField = fields.Length > 2 ? fields[2].Trim() : "";
            string deviceTestCode = "";
            if (!string.IsNullOrEmpty(testCodeField))
            {
                var subFields = testCodeField.Split('^');
                // The code is the fourth caret component; a field with fewer than four components,
                // such as ^^T4, leaves the code empty.
                if (subFields.Length >= 4)
                    deviceTestCode = subFields[3].Trim();
            }
            
            // Extract result value from field 3 (5.40\F)
            var resultField = fields.Length > 3 ? fields[3].Trim() : "";
            // A missing fourth field gives an empty value, which ProcessResultMessage later
            // reports as an empty value.
            string value = resultField;
            string interpretation = "";
            // Without a caret, the whole field is the value and the interpretation stays empty, so
            // a field like 5.40\F is kept as written.
            if (resultField.Contains('^'))
            {
                var resultSubFields = resultField.Split('^');
                value = resultSubFields[0].Trim();
                // Only the first two caret components are used; anything after the interpretation
                // is dropped.
                interpretation = resultSubFields.Length > 1 ? resultSubFields[1].Trim() : "";
            }

            // Determine result value based on ResultFormat setting
            // Field 3 format: value^interpretation (e.g., 7.630^N or Ag67^P)
            // ResultFormat controls what gets saved to database
            string resultValue = value;
            // With no interpretation the raw value is kept whatever ResultFormat says, so
            // InterpretationOnly still stores the number in that case.
            if (!string.IsNullOrEmpty(interpretation))
            {
                // Expand single-letter interpretation to full text if enabled
                string fullInterpretation = interpretation;
                if (UseFullInterpretationText)
                {
                    fullInterpretation = interpretation switch
                    {
                        "N" => "Negative",
                        "E" => "Equivocal",
                        "P" => "Positive",
                        _ => interpretation // Unknown code - keep as is
                    };
                }
                
                // Any ResultFormat text other than ValueOnly or InterpretationOnly produces value
                // (interpretation); for example, Ag67^P gives Ag67 (P), or Ag67 (Positive) with
                // expansion enabled.
                resultValue = ResultFormat switch
                {
                    "ValueOnly" => value,
                    "InterpretationOnly" => fullInterpretation,
                    _ => $"{value} ({fullInterpretation})" // Default: ValueWithInterpretation
                };
            }
            
            // ProcessResultMessage reads LisTestCode, CanSave and the other fields of the returned
            // Result to decide whether the result is kept.
            return ProcessDeviceResult(deviceTestCode, resultValue, BarCode, "");
        }

        /// <summary>
        /// Builds ASTM Header record (H)
        /// Format: H|\^&amp;|||DEVICE_NAME|||||||P||DATETIME&lt;CR&gt;
        /// </summary>
        protected override string GetHeaderRecord()
        {
            // Builds the H record. After splitting on pipes, the delimiter definition is element
            // 1, the device name element 4, P element 11 and the timestamp element 13; an empty
            // configured name falls back to the vendor name plus the analyzer name.
            LogVerbose(VerboseCategory.DataSending, "Building CHORUS EVO Header record");
            // Use configured device name or fallback to "DIESSE CHORUS EVO" + analyzer name
            var deviceName = !string.IsNullOrEmpty(ConfiguredDeviceName) ? ConfiguredDeviceName : "DIESSE CHORUS EVO " + Analyzer.Name;
            // Local time, formatted as yyyy-MM-dd HH:mm:ss.
            var timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            // The doubled backslash in the literal writes a single backslash, so the record begins
            // H|\^&.
            return $"H|\\^&|||{deviceName}|||||||P||{timestamp}{cr}";
        }

        /// <summary>
        /// Not used - CHORUS EVO requires sequence numbers in P record.
        /// Use BuildPatientRecord(sequenceNum) instead.
        /// </summary>
        protected override string GetPatientRecord(LisLayer.Models.LIS.Patient patient)
        {
            // Produces the same text as BuildPatientRecord(1), so callers of this override get the
            // first patient record of a sequence.
            LogVerbose(VerboseCategory.DataSending, "Building Patient record (sequence based, minimal)");
            // CHORUS EVO uses minimal P record: P|1 followed by 33 empty field delimiters
            var record = $"P|1{new string('|', 33)}{cr}";
            LogVerbose(VerboseCategory.DataSending, "Patient record built (minimal format per CHORUS EVO spec)");
            return record;
        }

        /// <summary>
        /// Builds Patient record (P) with sequence number for CHORUS EVO.
        /// Format: P|{sequenceNum} followed by 33 empty field delimiters
        /// </summary>
        private string BuildPatientRecord(int sequenceNum)
        {
            // Only the sequence number varies. PrepareOrderMessage passes 1 for the primary
            // barcode and adds one for each further barcode, so three barcodes give P|1, P|2 and
            // P|3, each followed by 33 pipes and a carriage return.
            LogVerbose(VerboseCategory.DataSending, $"Building Patient record P|{sequenceNum}");
            var record = $"P|{sequenceNum}{new string('|', 33)}{cr}";
            LogVerbose(VerboseCategory.DataSending, $"Patient record built: P|{sequenceNum}");
            return record;
        }

        /// <summary>
        /// Legacy override — delegates to BuildOrderRecordsFromContract so the active
        /// path uses the new order builder contract.
        /// </summary>
        protected override string GetOrderRecord(LisOrder order, out List<TestData> testsToSend)
        {
            // The first assignment only satisfies the out rule, and the call then overwrites
            // testsToSend. Numbering starts at O|1 on every call, and the advanced counter is
            // discarded.
            testsToSend = new List<TestData>();
            int dummySeq = 1;
            return BuildOrderRecordsFromContract(order, ref dummySeq, out testsToSend);
        }

        /// <summary>
        /// Wraps BuildOrderRecordsFromContract with the two outputs swapped: the tests are returned
        /// and the record text goes out. PrepareOrderMessage uses it to pass one sequence counter
        /// through all barcodes.
        /// </summary>
        private List<TestData> BuildOrderRecords(LisOrder order, ref int sequenceNum, out string orderRecords)
        {
            orderRecords = BuildOrderRecordsFromContract(order, ref sequenceNum, out var tests);
            return tests;
        }

        /// <summary>
        /// Writes one O record per test that ResolveOrderTests returns for this order, numbered
        /// from sequenceNum, and leaves sequenceNum one past the last number used so the next
        /// barcode continues the count. It also appends the resolved LIS test codes to the shared
        /// ProcessedTests list, which PrepareOrderMessage copies and then clears. An order with no
        /// tests to send gives an empty string and leaves sequenceNum unchanged.
        /// </summary>
        private string BuildOrderRecordsFromContract(LisOrder order, ref int sequenceNum, out List<TestData> testsToSend)
        {
            testsToSend = new List<TestData>();
            LogVerbose(VerboseCategory.OrderParsing, $"Building Order records for sample: {order.SampleNumber} (starting at O|{sequenceNum})");

            // Resolution is limited to this analyzer's supported device ID and test list ID.
            var orderResolution = ResolveOrderTests(order, Analyzer.SupportedDeviceID, Analyzer.TestListID);
            foreach (var testCode in orderResolution.ProcessedLisTests)
                ProcessedTests.Add(testCode);

            testsToSend = orderResolution.TestsToSend;

            string out_orderRecords = "";
            foreach (var test in orderResolution.TestsToSend)
            {
                var deviceCode = test.Code ?? string.Empty;
                // The sample number goes in the third field and the device test code in the fifth,
                // followed by 26 pipes. For sequence 3, sample S1 and code T4 this reads
                // O|3|S1||T4, then the pipes and a carriage return; a null code is written as an
                // empty field.
                out_orderRecords += $"O|{sequenceNum}|{order.SampleNumber}||{deviceCode}{new string('|', 26)}{cr}";
                LogVerbose(VerboseCategory.TestMapping, $"Order record O|{sequenceNum}: Device={deviceCode}");
                sequenceNum++;
            }
            LogVerbose(VerboseCategory.DataSending, $"Order records built for {order.SampleNumber}: {testsToSend.Count} tests");
            return out_orderRecords;
        }

        /// <summary>
        /// Builds Termination record (L)
        /// Format: L|1|N&lt;CR&gt;
        /// </summary>
        protected override string GetTerminationRecord()
        {
            // Terminator with sequence 1 and code N, appended after the last O record of every
            // order message.
            LogVerbose(VerboseCategory.DataSending, "Building Termination record (L|1|N)");
            return $"L|1|N{cr}";
        }

        /// <summary>
        /// Processes QUERY message (order request from analyzer)
        /// </summary>
        private void ProcessQueryMessage(string[] records)
        {
            // Collects barcodes from every Q record into PendingBarcodes. When at least one is
            // found, it sets the combined BarCode, marks the request as an order and starts an
            // order session. If the Q records give no usable barcode, no session starts and
            // RequestType is left as it was.
            if (records == null || records.Length == 0)
            {
                LogVerbose(VerboseCategory.ErrorRecovery, "ProcessQueryMessage called with empty records - ignoring");
                return;
            }
            
            LogVerbose(VerboseCategory.OrderRequest, "Message type: QUERY (Q records detected)");

            // Extract barcode(s) from Q record(s)
            foreach (var record in records)
            {
                var recordType = GetRecordType(record);
                if (recordType == "Q")
                {
                    // Barcodes are queued in the order they appear across all Q records; a barcode
                    // repeated in the message is queued again, whereas the result path skips
                    // repeats.
                    var sampleNumber = GetQuerySampleNumber(record);
                    
                    // CHORUS uses backslash delimiter for multiple barcodes
                    if (sampleNumber.Contains('\\'))
                    {
                        LogVerbose(VerboseCategory.OrderRequest, $"Multi-barcode format detected: {sampleNumber}");
                        // Each backslash-separated part is trimmed and empty parts are dropped, so
                        // S1\S2\ queues S1 and S2 and ignores the empty part after the last
                        // backslash.
                        var barcodes = sampleNumber.Split('\\');
                        foreach (var barcode in barcodes)
                        {
                            var trimmedBarcode = barcode.Trim();
                            if (!string.IsNullOrWhiteSpace(trimmedBarcode))
                            {
                                PendingBarcodes.Enqueue(trimmedBarcode);
                                LogVerbose(VerboseCategory.OrderRequest, $"Barcode queued: {trimmedBarcode}");
                            }
                        }
                    }
                    else if (!string.IsNullOrWhiteSpace(sampleNumber))
                    {
                        PendingBarcodes.Enqueue(sampleNumber);
                        LogVerbose(VerboseCategory.OrderRequest, $"Barcode queued: {sampleNumber}");
                    }
                }
            }
            
            if (PendingBarcodes.Count > 0)
            {
                // Combine all barcodes with underscore separator for display
                BarCode = string.Join("_", PendingBarcodes);
                RequestType = PelreTo.Enums.Protocol.RequestType.Order;
                
                LogVerbose(VerboseCategory.OrderRequest, $"Combined barcode: {BarCode} ({PendingBarcodes.Count} samples)");
                // StartSession receives the combined barcode, for example S1_S2, so one session
                // covers every barcode in the query.
                StartSession(BarCode, DatabaseLayer.Models.SessionType.Order);
                LogDeviceMessage($"ORDER request for {PendingBarcodes.Count} sample(s): {BarCode} (SessionId: {SessionId})", LogDirection.In, Participant.Device);
                LogSystem($"Session started: ORDER query for {PendingBarcodes.Count} barcodes ({BarCode})", LogLevel.INFO);
                LogOrderRequest(BarCode);
            }
        }

        /// <summary>
        /// Processes RESULT message from analyzer
        /// </summary>
        private void ProcessResultMessage(string[] records)
        {
            // Turns a result message into LisResult entries using two passes over the records. The
            // first pass gathers distinct O-record sample numbers, builds the combined BarCode and
            // starts a result session. The second pass walks the records in order, takes the
            // current sample and test from each O record, and turns each following R record into a
            // result for that sample. C records are only logged, as warnings when the latest R
            // record had status W.
            if (records == null || records.Length == 0)
            {
                LogVerbose(VerboseCategory.ErrorRecovery, "ProcessResultMessage called with empty records - ignoring");
                return;
            }
            
            LogVerbose(VerboseCategory.ResultProcessing, $"Processing RESULT message with {records.Length} records");
            // The query path may have filled the queue; clearing it lets this method reuse the
            // queue as the list of distinct result samples.
            PendingBarcodes.Clear();
            Results = new List<LisResult>();

            // First pass: collect all unique barcodes
            string currentSampleNumber = "";
            var barcodeTestMap = new Dictionary<string, List<string>>();

            foreach (var record in records)
            {
                var recordType = GetRecordType(record);
                
                if (recordType == "O")
                {
                    // Only O records matter in this pass; a sample number already queued is not
                    // queued again, so O|1|S1 and O|2|S1 give a single S1 entry.
                    currentSampleNumber = GetOrderSampleNumber(record);
                    
                    // Count unique samples
                    if (!string.IsNullOrWhiteSpace(currentSampleNumber) && !PendingBarcodes.Contains(currentSampleNumber))
                    {
                        PendingBarcodes.Enqueue(currentSampleNumber);
                        
                        if (!barcodeTestMap.ContainsKey(currentSampleNumber))
                        {
                            barcodeTestMap[currentSampleNumber] = new List<string>();
                        }
                        LogVerbose(VerboseCategory.ResultProcessing, $"Sample for result: {currentSampleNumber}");
                    }
                }
            }
            
            // Convert barcodes queue to list for combined barcode
            if (PendingBarcodes.Count > 0)
            {
                // With samples S1 and S2 the combined BarCode is S1_S2; with none, no session
                // starts, but the second pass still runs.
                BarCode = string.Join("_", PendingBarcodes);
                RequestType = PelreTo.Enums.Protocol.RequestType.Result;
                
                LogVerbose(VerboseCategory.ResultProcessing, $"Combined barcode: {BarCode} ({PendingBarcodes.Count} samples)");
                StartSession(BarCode, DatabaseLayer.Models.SessionType.Result);
                LogDeviceMessage($"RESULT for {PendingBarcodes.Count} sample(s): {BarCode} (SessionId: {SessionId})", LogDirection.In, Participant.Device);
                LogSystem($"Session started: RESULT processing for {BarCode}", LogLevel.INFO);
                LogResultsReceived(BarCode);
            }

            // Second pass: collect results grouped by sample
            var resultsBySample = new Dictionary<string, List<LisResult>>();
            // State carried from record to record in the second pass: the sample and test from the
            // latest O or R record, and whether the latest R record had status W.
            currentSampleNumber = "";
            string currentTestCode = "";
            bool hasAnomaly = false;
            int processedResults = 0;
            int errors = 0;

            foreach (var record in records)
            {
                var recordType = GetRecordType(record);
                LogVerbose(VerboseCategory.DataParsing, $"Processing record type: {recordType}");
                
                // Each record is handled inside its own try, so a failing record is logged and
                // counted and the loop moves on to the next one.
                try
                {
                    switch (recordType)
                    {
                        case "O":
                            // Each O record switches the current sample; its test code is the
                            // fourth caret component of the fifth pipe field, for example T4 from
                            // ^^^T4.
                            currentSampleNumber = GetOrderSampleNumber(record);
                            
                            // Extract test code from O record to track results
                            var orderFields = record.Split('|');
                            // A missing or short test field leaves currentTestCode at its previous
                            // value.
                            if (orderFields.Length > 4)
                            {
                                var universalTestId = orderFields[4].Trim();
                                var testFields = universalTestId.Split('^');
                                if (testFields.Length >= 4)
                                {
                                    currentTestCode = testFields[3].Trim();
                                    if (!string.IsNullOrEmpty(currentTestCode) && barcodeTestMap.ContainsKey(currentSampleNumber))
                                    {
                                        barcodeTestMap[currentSampleNumber].Add(currentTestCode);
                                    }
                                }
                            }
                            
                            LogVerbose(VerboseCategory.ResultProcessing, $"Processing results for sample: {currentSampleNumber}, test: {currentTestCode}");
                            
                            // Makes sure a list exists for the sample before its R records arrive.
                            // An R record before any O record finds no list under the empty key,
                            // so the indexer throws and the outer catch counts an error.
                            if (!resultsBySample.ContainsKey(currentSampleNumber))
                            {
                                resultsBySample[currentSampleNumber] = new List<LisResult>();
                            }
                            break;
                            
                        case "R":
                            LogVerbose(VerboseCategory.ResultProcessing, "Result Record (R) detected");
                            
                            var resFields = record.Split('|');
                            // An R record needs at least three fields; shorter ones are counted as
                            // errors and skipped without changing hasAnomaly or the current test.
                            if (resFields.Length < 3)
                            {
                                LogMonitorWarning($"Invalid R record: insufficient fields ({resFields.Length})");
                                errors++;
                                // continue inside the switch moves the foreach on to the next
                                // record rather than just leaving the switch.
                                continue;
                            }

                            // Parse result and determine if it's an anomaly
                            var resultStatus = resFields.Length > 8 ? resFields[8].Trim() : "F";
                            // The status is the ninth field and defaults to F when absent; only W
                            // makes the following C records anomalies, and each R record
                            // overwrites the flag.
                            hasAnomaly = resultStatus == "W"; // W = Warning/Anomaly
                            
                            Result result = GetResult(record);
                            // The R record's device code becomes the current test for later C
                            // records; the previous test is kept only when the code is null.
                            currentTestCode = result.DeviceTestCode ?? currentTestCode;
                            LogVerbose(VerboseCategory.ResultProcessing, $"Result: DeviceCode={result.DeviceTestCode}, Value={result.ResultValue}, Status={resultStatus}");
                            
                            // A result is kept only when it has a value and CanSave is set; the
                            // ignore reason below reports an empty value first and otherwise not
                            // mapped.
                            if (!string.IsNullOrEmpty(result.ResultValue) && result.CanSave)
                            {
                                // The sample comes from the latest O record, not from the R
                                // record; the LIS test codes come from the mapping done in
                                // GetResult.
                                LisResult lisResult = new LisResult
                                {
                                    SampleNumber = currentSampleNumber,
                                    TestCode = result.LisTestCode,
                                    SubTestCode = result.LisSubTestCode,
                                    Result = result.ResultValue
                                };

                                resultsBySample[currentSampleNumber].Add(lisResult);
                                processedResults++;
                                LogTestResult(result.DeviceTestCode ?? "", result.TestName, result.ResultValue, "", result.DeviceSubTestCode);
                            }
                            else
                            {
                                string reason = string.IsNullOrEmpty(result.ResultValue) 
                                    ? "empty value" 
                                    : "not mapped";
                                LogTestIgnored(result.DeviceTestCode ?? "", result.TestName, reason, result.DeviceSubTestCode, result.ResultValue ?? "");
                            }
                            break;

                        case "C":
                            // The inner try keeps comment failures inside this case; they are
                            // logged with the sample and counted like the outer failures.
                            try
                            {
                                var commentFields = record.Split('|');
                                // A C record needs at least four fields because its text is the
                                // fourth.
                                if (commentFields.Length < 4)
                                {
                                    LogMonitorWarning($"Invalid C record: insufficient fields ({commentFields.Length})");
                                    errors++;
                                    continue;
                                }
                                
                                // Several anomalies separated by backslashes are logged one by
                                // one, so A1\A2 gives two entries and blank parts are skipped.
                                var commentValue = commentFields[3].Trim();
                                
                                // CHORUS uses backslash delimiter for multiple anomalies
                                var anomalies = commentValue.Contains('\\') 
                                    ? commentValue.Split('\\') 
                                    : new[] { commentValue };
                                
                                foreach (var anomaly in anomalies)
                                {
                                    var trimmedAnomaly = anomaly.Trim();
                                    if (!string.IsNullOrWhiteSpace(trimmedAnomaly))
                                    {
                                        // hasAnomaly comes from the most recent R record, so a
                                        // comment after an R record with status W becomes a
                                        // monitor warning, while other comments are logged as
                                        // information.
                                        if (hasAnomaly)
                                        {
                                            LogDeviceMessage($"WARNING: Test {currentTestCode} - Anomaly {trimmedAnomaly}", LogDirection.In, Participant.Device);
                                            LogMonitorWarning($"Anomaly for {currentTestCode}: {trimmedAnomaly}");
                                        }
                                        else
                                        {
                                            LogDeviceMessage($"INFO: Comment for {currentTestCode} - {trimmedAnomaly}", LogDirection.In, Participant.Device);
                                        }
                                        LogVerbose(VerboseCategory.ResultProcessing, $"Comment: {trimmedAnomaly} (Test: {currentTestCode})");
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                LogSystem($"Error processing comment for {currentSampleNumber}: {ex.Message}", "ERROR");
                                errors++;
                            }
                            break;
                            
                        case "H":
                            LogVerbose(VerboseCategory.DataParsing, "Header Record (H) detected");
                            break;
                            
                        case "P":
                            LogVerbose(VerboseCategory.DataParsing, "Patient Record (P) detected");
                            break;
                            
                        case "L":
                            LogVerbose(VerboseCategory.DataParsing, "Terminator Record (L) detected");
                            break;
                            
                        default:
                            LogVerbose(VerboseCategory.DataParsing, $"Unknown record type: {recordType}");
                            break;
                    }
                }
                catch (Exception ex)
                {
                    LogSystem($"Error processing record type {recordType} for {currentSampleNumber}: {ex.Message}", "ERROR");
                    LogMonitorError("Record processing error: " + ex.Message);
                    errors++;
                }
            }
            
            // Combine all results from different samples
            Results = new List<LisResult>();
            // Results is rebuilt from the per-sample lists after both passes; a sample with no
            // kept results adds nothing.
            foreach (var resultList in resultsBySample)
            {
                Results.AddRange(resultList.Value);
                LogVerbose(VerboseCategory.ResultProcessing, $"Collected {resultList.Value.Count} results for {resultList.Key}");
            }
            
            LogVerbose(VerboseCategory.ResultProcessing, $"Result processing complete: {Results.Count} total results, {processedResults} processed, {errors} errors");
            // The ACK is sent here, before GettingMessageTransfer saves Results and sends its own
            // ACK.
            SendAck();
        }

        /// <summary>
        /// Analyzes received message from CHORUS EVO
        /// </summary>
        protected override void AnalyzeMessage()
        {
            // Splits FullMessage into records, decides the message kind by scanning record types,
            // and dispatches to the query or result handler. RemoveEmptyEntries drops the empty
            // piece after a trailing carriage return. A message with any Q record is treated as a
            // query even if it also has O records; one with neither reaches no handler, and this
            // method leaves RequestType untouched.
            LogVerbose(VerboseCategory.DataParsing, "Analyzing ASTM message");
            
            // Split message into records
            var records = FullMessage.Split(separator, StringSplitOptions.RemoveEmptyEntries);
            LogVerbose(VerboseCategory.DataParsing, $"Message contains {records.Length} record(s)");
            
            // Reset barcodes queue for new message analysis (prevents duplicates from previous messages)
            PendingBarcodes.Clear();
            
            // Scan for record types
            bool hasQuery = false;
            bool hasOrder = false;
            
            foreach (var record in records)
            {
                var recordType = GetRecordType(record);
                
                if (recordType == "Q")
                    hasQuery = true;
                
                if (recordType == "O")
                    hasOrder = true;
            }
            
            // Route to appropriate handler
            if (hasQuery)
            {
                // ProcessQueryMessage adds to the queue cleared above, so barcodes from earlier
                // messages are not carried into this query.
                ProcessQueryMessage(records);
            }
            else if (hasOrder)
            {
                ProcessResultMessage(records);
            }
            
            LogVerbose(VerboseCategory.DataParsing, $"Message analysis complete: RequestType={RequestType}");
        }

        /// <summary>
        /// Prepares order message (sequential records P[n], O, P[n+1], O, ...)
        /// Overrides base to produce CHORUS EVO specific format with sequential patient records
        /// </summary>
        protected override Queue<string> PrepareOrderMessage(LisOrder lisOrder)
        {
            // Builds one order transmission covering every queued barcode: H, then a P record and
            // its O records for each barcode, then L, split into one frame per record. lisOrder is
            // used for the first barcode, taken from the queue head or from BarCode when the queue
            // is empty; each further barcode's order is fetched from LIS here. A barcode whose
            // fetch or build throws is logged and skipped, so it gets no BarcodeTestsMap entry and
            // is not marked processed later.
            LogVerbose(VerboseCategory.OrderParsing, $"Building order message for {PendingBarcodes.Count} barcode(s)");
            var orderMessages = new Queue<string>();
            BarcodeTestsMap.Clear();
            
            // Initialize sequence numbers (start at 1)
            int patientSeq = 1;
            // patientSeq counts barcodes and orderSeq counts O records across the whole message;
            // with two tests for the first barcode and one for the second, the records run P|1,
            // O|1, O|2, P|2, O|3.
            int orderSeq = 1;
            
            // Build Header
            LogVerbose(VerboseCategory.OrderParsing, "Building Header Record (H)");
            var fullMessage = GetHeaderRecord();
            
            // Process primary barcode
            var barcode = PendingBarcodes.Count > 0 ? PendingBarcodes.Peek() : BarCode;
            // The primary barcode is removed from the queue so the loop below handles only the
            // others; GettingMessageTransfer fetched lisOrder for the same head barcode with Peek.
            if (PendingBarcodes.Count > 0)
                barcode = PendingBarcodes.Dequeue();
            LogVerbose(VerboseCategory.OrderParsing, $"Building P/O records for primary barcode: {barcode}");
            
            // Build P record with sequence number for primary barcode
            fullMessage += BuildPatientRecord(patientSeq);
            patientSeq++;
            
            // Build O records for first barcode with continuing sequence
            var testsToSend = BuildOrderRecords(lisOrder, ref orderSeq, out string orderRecords);
            fullMessage += orderRecords;
            LogTestsToSend(testsToSend);
            
            // Store tests for primary barcode - use new() to create independent copy
            BarcodeTestsMap[barcode] = new List<string>(ProcessedTests);
            LogVerbose(VerboseCategory.OrderParsing, $"Saved {ProcessedTests.Count} test(s) for {barcode}");
            // ProcessedTests is shared with BuildOrderRecordsFromContract, which appends to it;
            // clearing it after each copy keeps one barcode's tests out of the next barcode's
            // entry.
            ProcessedTests.Clear(); // Reset for next barcode

            // Process remaining barcodes (with sequential P and O numbering)
            while (PendingBarcodes.Count > 0)
            {
                var barcodeSecondary = PendingBarcodes.Dequeue();
                LogVerbose(VerboseCategory.OrderRequest, $"Processing barcode: {barcodeSecondary} ({PendingBarcodes.Count} remaining)");
                try
                {
                    LogRequestingOrderFromLIS();
                    var additionalOrder = GetLisOrder(barcodeSecondary, false);
                    LogOrderDetails(additionalOrder);
                    
                    // Build P record with sequence number for this barcode
                    fullMessage += BuildPatientRecord(patientSeq);
                    patientSeq++;
                    
                    // Build O records with continuing sequence
                    BuildOrderRecords(additionalOrder, ref orderSeq, out var additionalRecords);
                    fullMessage += additionalRecords;
                    
                    // Store tests for this barcode - create independent copy to avoid reference issues
                    BarcodeTestsMap[barcodeSecondary] = new List<string>(ProcessedTests);
                    LogVerbose(VerboseCategory.OrderParsing, $"Saved {ProcessedTests.Count} test(s) for {barcodeSecondary}");
                    ProcessedTests.Clear(); // Reset for next iteration
                }
                catch (LISConnectionException ex)
                {
                    LogDeviceMessage($"ERROR: LIS connection failed for {barcodeSecondary}", LogDirection.Out, Participant.LIS);
                    LogSystem($"LIS error for {barcodeSecondary}: {ex.Message}", "ERROR");
                    LogMonitorWarning($"Skipping {barcodeSecondary} - LIS error");
                }
                catch (Exception ex)
                {
                    LogDeviceMessage($"ERROR: Failed to retrieve order for {barcodeSecondary}", LogDirection.Out, Participant.LIS);
                    LogSystem($"Error for {barcodeSecondary}: {ex.Message}", "ERROR");
                    LogMonitorWarning($"Skipping {barcodeSecondary} - retrieval error");
                }
            }
            
            // Both counters end one past their last used number, hence the subtraction.
            LogVerbose(VerboseCategory.OrderParsing, $"Sequence summary: {patientSeq-1} patients, {orderSeq-1} orders");

            // Termination
            LogVerbose(VerboseCategory.OrderParsing, "Building Termination Record (L)");
            fullMessage += GetTerminationRecord();
            LogDeviceMessage(fullMessage, LogDirection.Out, Participant.Device);
            
            // Split into frames and calculate checksums (one record per frame)
            var records = fullMessage.Split(separator, StringSplitOptions.RemoveEmptyEntries);
            // Splitting again on carriage return turns each built record into its own frame, so
            // one barcode with two tests gives five frames: H, P, O, O, L.
            int totalFrames = records.Length;
            int frameCounter = 1;
            LogVerbose(VerboseCategory.DataSending, $"Splitting into {totalFrames} frame(s) (record per frame)");
            
            foreach (var singleRecord in records)
            {
                // The frame body is the record with its carriage return restored, preceded by the
                // frame number and followed by ETX; for L|1|N that is 6 record bytes and a body of
                // 8.
                byte[] messageBytes = Encoding.ASCII.GetBytes(singleRecord + cr);
                int length = messageBytes.Length + 2; // Frame number(1) + content + ETX(1)
                byte[] messageFrames = new byte[length];
                Array.Copy(messageBytes, 0, messageFrames, 1, messageBytes.Length);
                // The frame number is frameCounter modulo 8 written as one ASCII digit, so frames
                // run 1 to 7, then 0, then 1 again.
                messageFrames[0] = Encoding.ASCII.GetBytes((frameCounter % 8).ToString())[0]; // Frame number
                messageFrames[length - 1] = (byte)etxDec; // ETX
                string messageAscii = Encoding.ASCII.GetString(messageFrames, 0, length);
                // CalculateCheckSum receives the whole body, including the frame number and ETX;
                // the frame sent is STX, that body, the checksum, CR and LF.
                string checkSum = CalculateCheckSum(messageFrames);
                messageAscii = stx + messageAscii + checkSum + cr + lf;
                
                LogVerbose(VerboseCategory.DataSending, $"Frame {frameCounter}/{totalFrames}: {singleRecord[0]} record, {length} bytes, checksum={checkSum}");
                orderMessages.Enqueue(messageAscii);
                frameCounter++;
            }

            LogVerbose(VerboseCategory.DataSending, $"Order message prepared: {orderMessages.Count} frame(s) for {BarcodeTestsMap.Count} barcode(s)");
            LogOrderSentToDevice();
            return orderMessages;
        }

        /// <summary>
        /// Handles messages received in transfer mode
        /// </summary>
        protected override void GettingMessageTransfer(string message)
        {
            // Handles input while a message is being received. Data chunks are buffered, and an
            // EOT, alone or at the end of a chunk, closes the message so it can be checked,
            // analyzed and then answered by saving results or by starting to send an order. An ENQ
            // during reception is refused with NAK.
            LogVerbose(VerboseCategory.DataReceived, "GettingMessageTransfer called");
            
            if (string.IsNullOrEmpty(message))
            {
                LogVerbose(VerboseCategory.ErrorRecovery, "Empty message received - ignoring");
                return;
            }

            if (message == enq)
            {
                LogVerbose(VerboseCategory.ProtocolState, "ENQ rejected - session in progress");
                SendMessage(new EvaluatorMessageEventArgs(nack));
                // Only the first refusal raises a monitor warning; later ones just increase the
                // counter.
                _sessionRejectionCount++;
                if (_sessionRejectionCount == 1)
                {
                    LogMonitorWarning("Incoming request rejected - session in progress (subsequent rejections suppressed)");
                }
                return;
            }

            byte[] rawMessage = Encoding.ASCII.GetBytes(message);
            // EOT is recognised both as a message on its own and as the last byte of a chunk, so a
            // final frame with EOT attached still ends reception.
            if (message == eot || rawMessage[rawMessage.Length - 1] == eotDec)
            {
                LogVerboseDataReceived("EOT received from device", 1);
                
                // Clear partial frame buffer on EOT to prevent stale garbage from persisting
                if (!string.IsNullOrEmpty(MessageFrame))
                {
                    LogVerbose(VerboseCategory.ErrorRecovery, $"Clearing incomplete partial frame ({MessageFrame.Length} bytes) on EOT");
                    MessageFrame = "";
                }
                
                // A lone EOT gets no reply; a chunk that carried EOT is acknowledged like a frame
                // before it is buffered.
                if (message != eot)
                    SendAck();

                // The EOT byte is cut off before buffering, so a four-byte chunk ending in EOT
                // buffers only its first three bytes.
                if (rawMessage.Length > 1 && rawMessage[rawMessage.Length - 1] == eotDec)
                    PrepareMessage(message[..^1]);

                // An error flag or an empty buffered message ends the session without analysis.
                if (Error || string.IsNullOrEmpty(FullMessage))
                {
                    LogMonitorWarning("Session ended by device");
                    SetToIdleMode();
                    return;
                }
                // The structure check runs before any parsing; a rejected message is answered with
                // NAK and the evaluator goes idle.
                if (!StructureValidator.TryFinalize(out var structureRejection))
                {
                    LogMonitorError("Message rejected - invalid structure: " + structureRejection);
                    LogSystem($"Session rejected ({structureRejection}) sample {BarCode}: {FullMessage}", "ERROR");
                    LogDeviceMessage("REJECTED (structure: " + structureRejection + "): " + FullMessage, LogDirection.In, Participant.Device);
                    SendNAck();
                    SetToIdleMode();
                    return;
                }

                LogVerbose(VerboseCategory.DataParsing, $"Analyzing message ({FullMessage.Length} bytes)");
                // AnalyzeMessage sets RequestType and, for results, fills Results, which together
                // decide the branch below.
                AnalyzeMessage();
                LogDeviceMessage(FullMessage, LogDirection.In, Participant.Device);

                if (RequestType == PelreTo.Enums.Protocol.RequestType.Result)
                {
                    LogVerbose(VerboseCategory.ResultProcessing, $"RESULT workflow for {BarCode} ({Results.Count} results)");
                    
                    // Saving is attempted only when results exist; save failures are logged, but
                    // the device still gets an ACK and the session closes.
                    if (Results.Count > 0)
                    {
                        try
                        {
                            LogLISSaving(Results.Count);
                            SaveLisResults(Results);
                            LogSystem($"Session ended: RESULT completed for {BarCode}", LogLevel.INFO);
                        }
                        catch (LISConnectionException ex)
                        {
                            LogLISError("results not saved", ex);
                        }
                        catch (Exception ex)
                        {
                            LogMonitorError("Processing error: " + ex.Message);
                        }
                    }
                    
                    LogSessionComplete();
                    SendAck();
                    SetToIdleMode();
                    return;
                }
                else if (RequestType == PelreTo.Enums.Protocol.RequestType.Order)
                {
                    LogVerbose(VerboseCategory.OrderRequest, $"ORDER workflow for {BarCode} ({PendingBarcodes.Count} barcodes)");
                    
                    try
                    {
                        LogRequestingOrderFromLIS();
                        // The head barcode is read with Peek rather than removed, because
                        // PrepareOrderMessage dequeues it itself; with an empty queue the combined
                        // BarCode is used.
                        var primaryBarcode = PendingBarcodes.Count > 0 ? PendingBarcodes.Peek() : BarCode;
                        var lisOrder = GetLisOrder(primaryBarcode, false);
                        LogOrderDetails(lisOrder);
                        
                        LogPreparingOrderMessage();
                        OrderMessage = PrepareOrderMessage(lisOrder);
                        
                        if (OrderMessage.Count == 0)
                        {
                            LogMonitorWarning("No order available");
                            SendEmptyOrder(lisOrder);
                            return;
                        }

                        // From here the SendingOrder branch of Eval handles the device's replies:
                        // an ACK to the ENQ brings the first frame, and a NAK in the Establishment
                        // phase repeats the ENQ.
                        ProcessType = PelreTo.Enums.Protocol.ProcessType.SendingOrder;
                        ProcessPhase = PelreTo.Enums.Protocol.ProcessPhase.Establishment;
                        
                        LogMonitorInfo("Sending order to device");
                        SendEnq();
                        return;
                    }
                    catch (LISConnectionException ex)
                    {
                        LogDeviceMessage("ERROR: LIS connection failed during order retrieval", LogDirection.Out, Participant.LIS);
                        LogSystem($"Can't connect to LIS: {ex.Message}", "ERROR");
                        LogLISError("order retrieval", ex);
                        // A LIS connection failure sends an empty order instead, while any other
                        // failure makes the evaluator go idle without answering.
                        SendEmptyOrder();
                        return;
                    }
                    catch (Exception ex)
                    {
                        LogDeviceMessage("ERROR: Order retrieval failed", LogDirection.Out, Participant.LIS);
                        LogSystem($"Error during order retrieval: {ex.Message}", "ERROR");
                        LogMonitorError("Processing error: " + ex.Message);
                        SetToIdleMode();
                        return;
                    }
                }

                // Neither a query nor a result was found, so the session ends here.
                SetToIdleMode();
                return;
            }

            // Reached for ordinary data frames. The timer is reset and the chunk is buffered.
            Timer.Reset();
            PrepareMessage(message);
        }

        /// <summary>
        /// Handles evaluation messages
        /// </summary>
        protected override void Eval(string message)
        {
            // Handles device replies outside data reception. While an order is being sent, an ACK
            // moves to the next frame or, after the last, marks orders in LIS and ends with EOT; a
            // NAK triggers a re-send; an EOT abandons the transfer; any other input is ignored.
            // During reception, ACK and NAK are only logged, and all other input goes to the base
            // Eval.
            LogVerbose(VerboseCategory.DataReceived, "Eval called");

            if (string.IsNullOrEmpty(message))
            {
                LogVerbose(VerboseCategory.ErrorRecovery, "Empty message received in Eval - ignoring");
                return;
            }

            if (ProcessType == PelreTo.Enums.Protocol.ProcessType.SendingOrder)
            {
                if (message == ack)
                {
                    LogDeviceMessage("<ACK>", LogDirection.In, Participant.Device);
                    Timer.Reset();

                    // One frame goes out per ACK, and the first ACK answers the ENQ, so n frames
                    // need n plus one ACKs before completion.
                    if (OrderMessage.Count > 0)
                    {
                        ProcessPhase = PelreTo.Enums.Protocol.ProcessPhase.Transfer;
                        // CurrentFrame keeps the last frame sent so that a NAK can repeat it.
                        CurrentFrame = OrderMessage.Dequeue();
                        SendMessage(new EvaluatorMessageEventArgs(CurrentFrame));
                    }
                    else
                    {
                        LogDeviceAcknowledged();
                        LogOrderTransmissionComplete();
                        
                        // Mark orders as processed in LIS for all barcodes using stored tests
                        LogVerbose(VerboseCategory.OrderRequest, $"Marking {BarcodeTestsMap.Count} barcodes in LIS");
                        int successCount = 0;
                        int failureCount = 0;
                        
                        // Each barcode is marked separately, so one LIS failure does not stop the
                        // others; failures are only counted.
                        foreach (var kvp in BarcodeTestsMap)
                        {
                            var barcode = kvp.Key;
                            var testsForBarcode = kvp.Value;
                            try
                            {
                                LogVerbose(VerboseCategory.OrderRequest, $"Marking {barcode} ({testsForBarcode.Count} tests)");
                                SetLisOrderProcessed(barcode, testsForBarcode);
                                LogDeviceMessage($"Order marked as processed ({testsForBarcode.Count} tests)", LogDirection.Out, Participant.LIS);
                                successCount++;
                            }
                            catch (LISConnectionException)
                            {
                                failureCount++;
                            }
                            catch (Exception)
                            {
                                failureCount++;
                            }
                        }
                        
                        if (failureCount > 0)
                        {
                            LogMonitorWarning($"Orders: {successCount} marked, {failureCount} failed");
                        }
                        
                        LogSessionComplete();
                        LogSystem($"Session ended: {BarcodeTestsMap.Count} orders sent ({successCount} marked, {failureCount} failed)", LogLevel.INFO);
                        // SetToIdleMode clears BarcodeTestsMap, so the counts above must be taken
                        // first; the EOT then closes the transmission.
                        SetToIdleMode();
                        SendEot();
                    }
                    return;
                }
                
                if (message == nack)
                {
                    LogDeviceMessage("<NAK>", LogDirection.In, Participant.Device);
                    
                    // A NAK re-sends the same frame, or the ENQ while no frame has been sent yet.
                    // Retry counts up to 3 re-sends, after which the transfer is abandoned and the
                    // evaluator goes idle.
                    if (Retry < 3)
                    {
                        LogRetry(Retry + 1, 3, "Device sent NAK");
                        if (ProcessPhase == PelreTo.Enums.Protocol.ProcessPhase.Establishment)
                            SendMessage(new EvaluatorMessageEventArgs(enq));
                        else
                            SendMessage(new EvaluatorMessageEventArgs(CurrentFrame));
                        // Starting from 0, NAKs arriving at counts 0, 1 and 2 each cause a
                        // re-send, and the fourth NAK reaches the else branch.
                        Retry++;
                    }
                    else
                    {
                        LogMonitorError($"❌ Max retry attempts reached ({3}/{3}) - Order transmission FAILED");
                        LogDeviceMessage($"ERROR: Max retry attempts ({3}) - transmission failed", LogDirection.In, Participant.Device);
                        SetToIdleMode();
                    }
                    return;
                }
                
                // An EOT from the device abandons the order; going idle clears BarcodeTestsMap, so
                // no barcode is marked processed.
                if (message == eot)
                {
                    LogVerbose(VerboseCategory.DataReceived, "EOT during SendingOrder - device aborted");
                    SetToIdleMode();
                }
                // Any other reply during SendingOrder is dropped without reaching base.Eval.
                return;
            }
            
            // During reception, ACK and NAK are only logged and get no answer; everything else,
            // and every message in other process types, is passed to base.Eval.
            if (ProcessType == PelreTo.Enums.Protocol.ProcessType.GettingMessage)
            {
                if (message == ack)
                {
                    LogDeviceMessage("<ACK>", LogDirection.In, Participant.Device);
                    Timer.Reset();
                    LogVerbose(VerboseCategory.ProtocolState, "ACK received during message reception - device ready for next frame");
                    return;
                }
                
                if (message == nack)
                {
                    LogDeviceMessage("<NAK>", LogDirection.In, Participant.Device);
                    LogMonitorWarning("NAK received during message reception - frame may need to be resent");
                    return;
                }
            }

            base.Eval(message);
        }

        /// <summary>
        /// Sets evaluator to Idle mode
        /// Overrides base SetToIdleMode() to clear CHORUS EVO specific queues
        /// </summary>
        protected override void SetToIdleMode()
        {
            // Clears this class's barcode queue and test map before the base reset, so a session
            // that ends early, for example after a failed order send, leaves no barcodes or test
            // lists for the next session.
            LogVerbose(VerboseCategory.SessionLifecycle, "CHORUS EVO - Setting to Idle mode");
            PendingBarcodes.Clear();
            BarcodeTestsMap.Clear();
            base.SetToIdleMode();
            LogVerbose(VerboseCategory.SessionLifecycle, "CHORUS EVO now in Idle mode");
        }
    }
}
