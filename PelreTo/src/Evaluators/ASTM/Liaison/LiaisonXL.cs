/*
 * Drives the host side of an ASTM exchange with a Liaison XL analyzer, for both incoming queries
 * and incoming results that may name several barcodes in one message. Incoming chunks pass through
 * GettingMessageTransfer until an EOT arrives. AnalyzeMessage then splits the text into records
 * and routes it to ProcessQueryMessage or ProcessResultMessage, which fill PendingBarcodes and
 * join them into BarCode. For results, every saved value goes to the LIS in one call. For queries,
 * each pending barcode's order is fetched, PrepareMultipleOrdersMessage builds one H, P/O, L
 * message and cuts it into numbered frames, and Eval sends one frame per device ACK before marking
 * the barcodes recorded in BarcodeTestsMap. The header and the two compact modes come from a
 * per-analyzer JSON setting that is parsed again whenever it is updated.
 */
using System;
using System.Collections.Generic;
using System.Text;
using PelreTo.DatabaseLayer.Models;
using PelreTo.DatabaseLayer.Models.DatabaseEventArgs;
using PelreTo.Enums.Logging;
using PelreTo.Enums.Protocol;
using PelreTo.LisLayer.Models;
using PelreTo.LisLayer.Models.LIS;
using PelreTo.Models;
using PelreTo.Models.AppEventArgs;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PelreTo.Evaluators.ASTM.Liaison
{
    /// <summary>
    /// Adds multi-barcode queries and results and the four extra options from GetSchema to the ASTM
    /// base. Per-message state lives in PendingBarcodes and BarcodeTestsMap, which the message
    /// handlers below fill and read in a fixed order.
    /// </summary>
    public class LiaisonXL : ASTM, IHasExtraOptions
    {

        #region Extra Options (V2)

        /// <summary>
        /// The last stored setting for this analyzer; it is replaced whenever an update with the
        /// same name arrives.
        /// </summary>
        private Setting SettingData = null!;
        /// <summary>
        /// Built in the constructor from the analyzer ID, so ID 7 gives "LiaisonXLExtraOptions_7".
        /// Update events for any other name are ignored.
        /// </summary>
        private readonly string SettingName = null!;

        /// <summary>
        /// Same text as the start of SettingName, which appends "_" and the analyzer ID to it.
        /// </summary>
        public static string SettingKeyPrefix => "LiaisonXLExtraOptions";

        /// <summary>
        /// Lists the editable options with their defaults. The keys must match the ones the
        /// constructor and Setting_OnSettingsUpdated read from the stored JSON, or saved values are
        /// never picked up. HostName is used in this static method, so it must be a static member.
        /// </summary>
        public static List<ExtraOptionField> GetSchema()
        {
            return new List<ExtraOptionField>
            {
                new ExtraOptionField
                {
                    Key = "DeviceName",
                    Label = "Device Name",
                    Type = "text",
                    Value = "LiaisonXL"
                },
                new ExtraOptionField
                {
                    Key = "HostName",
                    Label = "Host Name",
                    Type = "text",
                    Value = HostName
                },
                new ExtraOptionField
                {
                    Key = "SupportCompactQuery",
                    Label = "Support Compact Query",
                    Type = "checkbox",
                    Value = false
                },
                new ExtraOptionField
                {
                    Key = "SupportCompactComments",
                    Label = "Support Compact Comments",
                    Type = "checkbox",
                    Value = false
                }
            };
        }

        /// <summary>
        /// Set by the constructor and again by Setting_OnSettingsUpdated, so the header and the
        /// compact modes follow the newest saved setting.
        /// </summary>
        private string ConfiguredDeviceName { get; set; }
        /// <summary>
        /// Written into the header record by GetHeaderRecord. It falls back to HostName when the
        /// key is missing from the stored JSON.
        /// </summary>
        private string ConfiguredHostName { get; set; }
        /// <summary>
        /// When true, ProcessQueryMessage splits a query's sample field on backslashes into several
        /// barcodes.
        /// </summary>
        private bool SupportCompactQuery { get; set; }
        /// <summary>
        /// When true, the text of a comment record is split on backslashes and each piece is logged
        /// as its own line.
        /// </summary>
        private bool SupportCompactComments { get; set; }

        #endregion

        #region Properties

        /// <summary>
        /// Barcodes named by the current message, in arrival order. AnalyzeMessage and
        /// SetToIdleMode clear it. The order workflow in GettingMessageTransfer only enumerates it,
        /// while PrepareOrderMessage dequeues from it until it is empty.
        /// </summary>
        private Queue<string> PendingBarcodes { get; set; } = new Queue<string>();
        /// <summary>
        /// Maps each barcode to what was written or received for it. Order building stores the LIS
        /// test codes per barcode, and Eval passes them to SetLisOrderProcessed after the last
        /// frame. Result parsing stores one "&lt;count&gt;_results" entry per barcode instead.
        /// </summary>
        private Dictionary<string, List<string>> BarcodeTestsMap { get; set; } = new Dictionary<string, List<string>>();

        /// <summary>
        /// Records inside a message end with a carriage return, so AnalyzeMessage splits the
        /// gathered text on this.
        /// </summary>
        private static readonly string[] separator = new string[] { "\r" };

        #endregion

        #region Constructor

        /// <summary>
        /// Initializes a new LiaisonXL evaluator with extra options.
        /// </summary>
        /// <param name="analyzer">Analyzer model (holds unique Device ID and configuration)</param>
        public LiaisonXL(Analyzer analyzer) : base(analyzer)
        {
            LogVerbose(VerboseCategory.SessionLifecycle,
                "Liaison XL evaluator initializing (ASTM protocol with multi-barcode support)");

            // Enable batch messaging for Liaison XL (multi-frame transmissions)
            AllowBatchMessages = true;

            // Setting name uses analyzer ID
            SettingName = "LiaisonXLExtraOptions_" + Analyzer.ID.ToString();
            // Loads the stored options for this analyzer. A null Value means nothing was saved,
            // and every option then takes its GetSchema default.
            SettingData = Setting.GetSettingsByName(SettingName);

            // JObject.Parse throws on text that is not a JSON object, which aborts construction.
            // Keys missing from a valid object fall back to defaults below.
            JObject settingsObject = (SettingData.Value == null)
                ? new JObject()
                : JObject.Parse(SettingData.Value);

            // Each option uses its stored token when the token is present, and otherwise the same
            // default that GetSchema shows.
            ConfiguredDeviceName = settingsObject["DeviceName"] != null ? settingsObject["DeviceName"]!.ToString() : "LiaisonXL";
            ConfiguredHostName = settingsObject["HostName"] != null ? settingsObject["HostName"]!.ToString() : HostName;
            // The token's text goes through Convert.ToBoolean. A JSON true or false becomes "True"
            // or "False" and parses in any letter case, but other text such as "1" throws a
            // FormatException.
            SupportCompactQuery = settingsObject["SupportCompactQuery"] != null && Convert.ToBoolean(settingsObject["SupportCompactQuery"]!.ToString());
            SupportCompactComments = settingsObject["SupportCompactComments"] != null && Convert.ToBoolean(settingsObject["SupportCompactComments"]!.ToString());

            // DeviceName is the member that GetHeaderRecord writes, so the configured name is
            // copied into it here and again on every update.
            DeviceName = ConfiguredDeviceName;

            // This handler can receive changes to any setting, which is why it compares the
            // setting name before doing anything.
            Setting.OnSettingsUpdated += Setting_OnSettingsUpdated;

            LogVerbose(VerboseCategory.SessionLifecycle,
                $"Liaison XL evaluator initialized: DeviceName={ConfiguredDeviceName}, HostName={ConfiguredHostName}, CompactQuery={SupportCompactQuery}, CompactComments={SupportCompactComments}");
        }

        /// <summary>
        /// Repeats the constructor's parsing, but only for this analyzer's setting. When an option
        /// is added or renamed, both places and GetSchema must change together.
        /// </summary>
        private void Setting_OnSettingsUpdated(object? sender, SettingsUpdatedEventArgs e)
        {
            Setting newSettings = e.NewSetting;
            if (newSettings.Name == SettingName)
            {
                // Keeps the new setting object so that later reads see its current Value.
                SettingData = newSettings;
                JObject settingsObject = (SettingData.Value == null)
                    ? new JObject()
                    : JObject.Parse(SettingData.Value);

                ConfiguredDeviceName = settingsObject["DeviceName"] != null ? settingsObject["DeviceName"]!.ToString() : "LiaisonXL";
                ConfiguredHostName = settingsObject["HostName"] != null ? settingsObject["HostName"]!.ToString() : HostName;
                SupportCompactQuery = settingsObject["SupportCompactQuery"] != null && Convert.ToBoolean(settingsObject["SupportCompactQuery"]!.ToString());
                SupportCompactComments = settingsObject["SupportCompactComments"] != null && Convert.ToBoolean(settingsObject["SupportCompactComments"]!.ToString());
                // Takes effect for the next header built. Frames already queued in OrderMessage
                // keep the name they were built with.
                DeviceName = ConfiguredDeviceName;

                LogVerbose(VerboseCategory.SessionLifecycle,
                    $"Settings updated: DeviceName={ConfiguredDeviceName}, HostName={ConfiguredHostName}, CompactQuery={SupportCompactQuery}, CompactComments={SupportCompactComments}");
            }
        }

        #endregion

        #region Message Parsing

        /// <summary>
        /// Extracts sample number from Query (Q) record.
        /// </summary>
        protected override string GetQuerySampleNumber(string message)
        {
            // Returns the third '|' field, trimmed but otherwise unchanged, so "Q|1|A1\A2|" yields
            // "A1\A2". The record needs at least three fields, because fewer make the index throw.
            LogVerbose(VerboseCategory.OrderRequest, "Extracting query sample number from query message");

            // Split by '|' and get field 2
            string sampleNumber = message.Split('|')[2].Trim();

            LogVerboseParsing("Q", "Field2_SampleNumber", sampleNumber);
            LogVerbose(VerboseCategory.OrderRequest, $"Query sample number extracted: {sampleNumber}");

            return sampleNumber;
        }

        #endregion

        #region Multi-Barcode Order Support

        /// <summary>
        /// Prepares order message for Liaison XL with multi-barcode support.
        /// Includes additional barcodes from PendingBarcodes queue.
        /// </summary>
        protected override Queue<string> PrepareOrderMessage(LisOrder lisOrder)
        {
            // Writes the primary order and then every barcode still queued into one H, P, O..., L
            // message. This call empties PendingBarcodes.
            LogVerbose(VerboseCategory.OrderParsing,
                "Building multi-barcode order message");
            LogVerbose(VerboseCategory.OrderParsing,
                $"Primary barcode: {BarCode}, Pending barcodes: {PendingBarcodes.Count}");

            // Build message queue (split on 200-byte frames)
            Queue<string> MessagesQueue = new Queue<string>();

            // Starts the test map afresh, so afterwards it describes only the message built here.
            BarcodeTestsMap.Clear();

            // Header Record (H)
            LogVerbose(VerboseCategory.OrderParsing, "Building Header Record (H)");
            string OrderMessageToPrepare = GetHeaderRecord();

            // Primary barcode Patient Record (P)
            LogVerbose(VerboseCategory.OrderParsing,
                $"Building Patient/Order records for primary barcode: {BarCode}");
            // Each sample gets a P record followed by its O records. The out overload also returns
            // the tests to send, which are used only by the log call below.
            OrderMessageToPrepare += GetPatientRecord(lisOrder.Patient);
            List<TestData> tempTestsToSend;
            OrderMessageToPrepare += GetOrderRecord(lisOrder, out tempTestsToSend);

            LogTestsToSend(tempTestsToSend);

            // GetOrderRecord appends to ProcessedTests. The list is copied for this barcode and
            // then cleared, so each barcode keeps only its own tests. Without the Clear, earlier
            // tests would also be credited to later barcodes.
            BarcodeTestsMap[BarCode] = new List<string>(ProcessedTests);
            LogVerbose(VerboseCategory.OrderParsing, $"Saved {ProcessedTests.Count} test(s) for {BarCode}");
            ProcessedTests.Clear();

            // Additional pending barcodes
            while (PendingBarcodes.Count > 0)
            {
                // Each queued barcode is fetched from the LIS on its own. A failed fetch drops
                // only that barcode, and the rest of the message is still built.
                string pendingBarcode = PendingBarcodes.Dequeue();
                LogVerbose(VerboseCategory.OrderRequest,
                    $"Processing pending barcode: {pendingBarcode} ({PendingBarcodes.Count} remaining)");

                try
                {
                    LogRequestingOrderFromLIS();
                    LisOrder pendingOrder = GetLisOrder(pendingBarcode, false);
                    LogOrderDetails(pendingOrder);

                    // Records for a queued barcode are appended only after its fetch succeeds.
                    OrderMessageToPrepare += GetPatientRecord(pendingOrder.Patient);
                    OrderMessageToPrepare += GetOrderRecord(pendingOrder);

                    BarcodeTestsMap[pendingBarcode] = new List<string>(ProcessedTests);
                    LogVerbose(VerboseCategory.OrderParsing, $"Saved {ProcessedTests.Count} test(s) for {pendingBarcode}");
                    ProcessedTests.Clear();
                    LogDeviceMessage("ORDER: Included in multi-barcode order message",
                        LogDirection.Out, Participant.LIS);
                }
                catch (PelreTo.LisLayer.Exceptions.LISConnectionException lisEx)
                {
                    // LIS connection failures and all other exceptions go to different log
                    // messages, but both simply skip the barcode and continue the loop.
                    LogDeviceMessage($"ERROR: LIS connection failed for {pendingBarcode} - skipping from order",
                        LogDirection.Out, Participant.LIS);
                    LogSystem($"LIS error for barcode {pendingBarcode}: {lisEx.Message}", "ERROR");
                    LogMonitorWarning($"Skipping {pendingBarcode} - LIS error");
                }
                catch (Exception ex)
                {
                    LogDeviceMessage($"ERROR: Failed to retrieve order for {pendingBarcode} - skipping from order",
                        LogDirection.Out, Participant.LIS);
                    LogSystem($"Error retrieving order for {pendingBarcode}: {ex.Message}", "ERROR");
                    LogMonitorWarning($"Skipping {pendingBarcode} - retrieval error");
                }
            }

            // Message Terminator Record (L)
            LogVerbose(VerboseCategory.OrderParsing, "Building Termination Record (L)");
            OrderMessageToPrepare += GetTerminationRecord();

            LogDeviceMessage(OrderMessageToPrepare, LogDirection.Out, Participant.Device);
            // Frames are cut by byte count, so the text is ASCII-encoded first. Encoding.ASCII
            // turns any non-ASCII character into '?'.
            byte[] OrderMessageBytes = Encoding.ASCII.GetBytes(OrderMessageToPrepare);

            LogVerbose(VerboseCategory.DataSending, $"Complete multi-barcode order message: {OrderMessageBytes.Length} bytes");

            // Split into 200-byte frames
            int FrameMaxBytes = 200;
            // Rounds up for longer text: 450 bytes give ceil(2.25) = 3 frames, and anything up to
            // 200 bytes is a single frame.
            int FramesCount = OrderMessageBytes.Length <= FrameMaxBytes ? 1 : (int)Math.Ceiling(OrderMessageBytes.Length / (double)FrameMaxBytes);

            LogVerbose(VerboseCategory.DataSending,
                $"Splitting message into {FramesCount} frames (max {FrameMaxBytes} bytes per frame)");

            // ReadNext is the offset of the first message byte not yet framed. It advances by each
            // frame's payload.
            int ReadNext = 0;
            int FrameBytesCount;

            for (int i = 1; i <= FramesCount; i++)
            {
                // A buffer holds the frame number, the payload and the terminator, so it is the
                // payload plus two. For 450 bytes, frames 1 and 2 carry 200 bytes in 202-byte
                // buffers and frame 3 carries the last 50 in a 52-byte buffer.
                if ((OrderMessageBytes.Length - ReadNext) >= FrameMaxBytes)
                    FrameBytesCount = FrameMaxBytes + 2;
                else
                    FrameBytesCount = OrderMessageBytes.Length - ReadNext + 2;

                byte[] FrameBytes = new byte[FrameBytesCount];

                // The payload goes in at index 1, between the frame number at index 0 and the
                // terminator at the last index.
                Array.Copy(OrderMessageBytes, ReadNext, FrameBytes, 1, FrameBytesCount - 2);

                // The frame number is the index modulo 8, so frames are numbered '1' to '7', then
                // '0', '1' and so on.
                FrameBytes[0] = Encoding.ASCII.GetBytes((i % 8).ToString())[0];

                // Only the last frame ends with ETX. Earlier frames end with ETB, which tells the
                // receiver that more frames follow.
                if (i == FramesCount)
                    FrameBytes[FrameBytesCount - 1] = (byte)etxDec; // ETX terminator
                else
                    FrameBytes[FrameBytesCount - 1] = (byte)etbDec; // ETB terminator

                string Frame = Encoding.ASCII.GetString(FrameBytes, 0, FrameBytesCount);
                // The checksum is computed over the whole buffer, frame number and terminator
                // included, before STX is added.
                string CheckSumStr = CalculateCheckSum(FrameBytes);

                // The finished frame reads: STX, frame number, payload, terminator, checksum, CR,
                // LF.
                Frame = stx + Frame + CheckSumStr + cr + lf;

                LogVerbose(VerboseCategory.DataSending,
                    $"Frame {i}/{FramesCount} prepared: {FrameBytesCount} bytes, checksum={CheckSumStr}, terminator={(i == FramesCount ? "ETX" : "ETB")}");

                MessagesQueue.Enqueue(Frame);

                // Moves past the payload only, excluding the two added bytes, so the next frame
                // starts exactly where this one stopped.
                ReadNext += FrameBytesCount - 2;
            }

            LogVerbose(VerboseCategory.DataSending,
                $"Multi-barcode order message preparation complete: {FramesCount} frames queued");
            return MessagesQueue;
        }

        /// <summary>
        /// Prepares order message for multiple orders (batch mode).
        /// Builds multi-sample order with separate Patient (P) and Order (O) records per barcode.
        /// </summary>
        protected Queue<string> PrepareMultipleOrdersMessage(List<LisOrder> orders)
        {
            // Unlike PrepareOrderMessage, this receives orders that are already fetched. Nothing
            // here calls the LIS or touches PendingBarcodes.
            LogVerbose(VerboseCategory.OrderParsing,
                $"Building multi-barcode order message for {orders.Count} orders");

            Queue<string> MessagesQueue = new Queue<string>();
            // Cleared so that, when Eval marks barcodes after the last frame, the map holds only
            // this message's barcodes.
            BarcodeTestsMap.Clear();

            // Header Record (H)
            LogVerbose(VerboseCategory.OrderParsing, "Building Header Record (H)");
            string OrderMessageToPrepare = GetHeaderRecord();

            // Build Patient and Order records for each barcode
            int orderIndex = 1;
            // Orders are written in list order, each as a P record followed by its O records.
            // GetPatientRecord writes sequence 1 for every patient.
            foreach (LisOrder lisOrder in orders)
            {
                LogVerbose(VerboseCategory.OrderParsing,
                    $"Building Patient/Order records for barcode: {lisOrder.SampleNumber} (order {orderIndex}/{orders.Count})");

                OrderMessageToPrepare += GetPatientRecord(lisOrder.Patient);
                OrderMessageToPrepare += GetOrderRecord(lisOrder);

                // The map is keyed by SampleNumber. Two orders with the same number both appear in
                // the message, but only the later one's tests stay in the map.
                BarcodeTestsMap[lisOrder.SampleNumber] = new List<string>(ProcessedTests);
                LogVerbose(VerboseCategory.OrderParsing,
                    $"Saved {ProcessedTests.Count} test(s) for {lisOrder.SampleNumber}");
                // Clearing here keeps each sample's tests separate, because GetOrderRecord only
                // ever appends to ProcessedTests.
                ProcessedTests.Clear();

                orderIndex++;
            }

            // Message Terminator Record (L)
            LogVerbose(VerboseCategory.OrderParsing, "Building Termination Record (L)");
            OrderMessageToPrepare += GetTerminationRecord();

            LogDeviceMessage(OrderMessageToPrepare, LogDirection.Out, Participant.Device);
            byte[] OrderMessageBytes = Encoding.ASCII.GetBytes(OrderMessageToPrepare);

            LogVerbose(VerboseCategory.DataSending,
                $"Complete multi-barcode order message: {OrderMessageBytes.Length} bytes");

            // Split into 200-byte frames
            int FrameMaxBytes = 200;
            // Uses the same framing as PrepareOrderMessage: at least one frame, with at most 200
            // payload bytes in each.
            int FramesCount = OrderMessageBytes.Length <= FrameMaxBytes ? 1 : (int)Math.Ceiling(OrderMessageBytes.Length / (double)FrameMaxBytes);

            LogVerbose(VerboseCategory.DataSending,
                $"Splitting message into {FramesCount} frames (max {FrameMaxBytes} bytes per frame)");

            int ReadNext = 0;
            int FrameBytesCount;

            for (int i = 1; i <= FramesCount; i++)
            {
                if ((OrderMessageBytes.Length - ReadNext) >= FrameMaxBytes)
                    FrameBytesCount = FrameMaxBytes + 2;
                else
                    FrameBytesCount = OrderMessageBytes.Length - ReadNext + 2;

                byte[] FrameBytes = new byte[FrameBytesCount];

                Array.Copy(OrderMessageBytes, ReadNext, FrameBytes, 1, FrameBytesCount - 2);

                // In a ten-frame message, frames 8, 9 and 10 carry the digits '0', '1' and '2'.
                FrameBytes[0] = Encoding.ASCII.GetBytes((i % 8).ToString())[0];

                if (i == FramesCount)
                    FrameBytes[FrameBytesCount - 1] = (byte)etxDec; // ETX terminator
                else
                    FrameBytes[FrameBytesCount - 1] = (byte)etbDec; // ETB terminator

                string Frame = Encoding.ASCII.GetString(FrameBytes, 0, FrameBytesCount);
                // The checksum covers the numbered, terminated buffer, not the STX or the trailing
                // CR LF.
                string CheckSumStr = CalculateCheckSum(FrameBytes);

                Frame = stx + Frame + CheckSumStr + cr + lf;

                LogVerbose(VerboseCategory.DataSending,
                    $"Frame {i}/{FramesCount} prepared: {FrameBytesCount} bytes, checksum={CheckSumStr}, terminator={(i == FramesCount ? "ETX" : "ETB")}");

                MessagesQueue.Enqueue(Frame);

                // With an exact fit of 400 bytes, both frames take full 202-byte buffers and
                // ReadNext ends at 400, the message length.
                ReadNext += FrameBytesCount - 2;
            }

            LogVerbose(VerboseCategory.DataSending,
                $"Multi-barcode order message preparation complete: {FramesCount} frames queued for {BarcodeTestsMap.Count} barcodes");
            // GettingMessageTransfer stores this queue in OrderMessage, and Eval dequeues one
            // frame from it for each device ACK.
            return MessagesQueue;
        }

        #region ASTM Protocol Record Building

        /// <summary>
        /// Builds Patient (P) record.
        /// Format: P|1|ID|||NAME||DOB|SEX
        /// </summary>
        protected override string GetPatientRecord(Patient patient)
        {
            LogVerbose(VerboseCategory.DataSending,
                $"Building patient record (PatientID={patient.ID}, Name={patient.Name})");

            // Builds a single line ending in CR, which the message builders append after the
            // header or the previous sample's O records.
            string Record = "P";
            string truncatedName = patient.Name.Trim();
            string originalName = truncatedName;
            // Names longer than 52 characters after trimming are cut to the first 52, so a
            // 60-character name loses its last 8 characters.
            if (truncatedName.Length > 52)
            {
                truncatedName = truncatedName.Substring(0, 52);
                LogVerbose(VerboseCategory.ValidationCheck,
                    $"Patient name truncated: '{originalName}' → '{truncatedName}' (max 52 chars)");
            }

            // Field order: P, sequence 1, patient ID, two empty fields, name, one empty field,
            // birth date, sex, then empty trailing fields. The values are inserted as their string
            // forms.
            Record += "|1" +
                      "|" + patient.ID +
                      "|||" + truncatedName +
                      "||" + patient.DateOfBirth +
                      "|" + patient.Sex +
                      "|||||" + cr;

            LogVerbose(VerboseCategory.DataSending,
                $"Patient record built: ID={patient.ID}, Sex={patient.Sex}, DOB={patient.DateOfBirth}");
            return Record;
        }

        /// <summary>
        /// Liaison XL order does not include instrument specimen ID.
        /// </summary>
        protected override string GetOrderInstrumentSpecimen(string message)
        {
            return ""; // Not used in Liaison XL
        }

        /// <summary>
        /// Liaison XL order does not include specific sample type in Order record.
        /// </summary>
        protected override string GetOrderSampleType(string message)
        {
            return ""; // Not used in Liaison XL
        }

        /// <summary>
        /// Liaison XL header includes HostName and DeviceName fields.
        /// Format: H|\^&|||HostName|||||DeviceName||P|1
        /// </summary>
        protected override string GetHeaderRecord()
        {
            // Produces one line ending in CR. With host "LIS" and device "LiaisonXL" it reads
            // H|\^&|||LIS|||||LiaisonXL||P|1. The \^& field declares the repeat, component and
            // escape delimiters that follow the field delimiter.
            string Record = "H";

            // Use configured values from extra options (ConfiguredHostName, ConfiguredDeviceName)
            Record += "|\\^&" +
                      "|||" + ConfiguredHostName +
                      "|||||" + DeviceName + "||P|1" + cr;

            return Record;
        }

        /// <summary>
        /// Builds Order (O) records, one per test to send.
        /// Format: O|SEQ|BARCODE||^^^TestCode^|Priority|DateTime...
        /// </summary>
        protected override string GetOrderRecord(LisOrder order)
        {
            // Appends to ProcessedTests as a side effect. Callers copy that list per barcode and
            // clear it before building the next sample.
            LogVerbose(VerboseCategory.OrderParsing,
                $"Building order records for {order.Tests.Count} LIS tests (Sample={order.SampleNumber})");

            // Resolves the LIS tests against this analyzer's supported device and test list. Only
            // TestsToSend become O records, while ProcessedLisTests are added to ProcessedTests
            // for the marking step after sending.
            var resolution = ResolveOrderTests(order, Analyzer.SupportedDeviceID, Analyzer.TestListID);

            foreach (var lisTest in resolution.ProcessedLisTests)
                ProcessedTests.Add(lisTest);

            string oCommand = "";

            // Sequence numbers restart at 1 on each call, so they count tests within one sample.
            int i = 1;

            foreach (TestData test in resolution.TestsToSend)
            {
                // Only the exact text "Stat" gives S. Any other priority, including null, gives
                // the routine R.
                string Priority = (test.Priority == "Stat") ? "S" : "R";
                // The timestamp is taken per test in local time. Records of one sample can carry
                // different seconds if building crosses a second boundary.
                string OrderDateTime = DateTime.Now.ToString("yyyyMMddHHmmss");

                // For sample 123 with routine test TSH this gives
                // O|1|123||^^^TSH^|R|<yyyyMMddHHmmss>|||||||||N||||||||||O and a CR. The test code
                // sits in the fourth component of the test field.
                oCommand += "O|" +
                               i +
                               "|" + order.SampleNumber + "||^^^" +
                               test.Code + "^|" +
                               Priority + "|" + OrderDateTime +
                               "|||||||||" + "N||||||||||O" + cr;

                LogVerbose(VerboseCategory.TestMapping,
                    $"O record #{i}: Device={test.Code}, Priority={Priority}");
                i++;
            }

            LogVerbose(VerboseCategory.DataSending,
                $"Order records built: {resolution.TestsToSend.Count} tests");

            // Returns an empty string when no test resolves, so that sample then has a P record
            // with no O records.
            return oCommand;
        }

        #endregion

        #region Message Analysis - Multi-Barcode Support

        /// <summary>
        /// Processes Query (Q) message.
        /// Supports compact query mode with backslash-separated barcodes.
        /// </summary>
        private void ProcessQueryMessage(string[] records)
        {
            // Fills PendingBarcodes from the Q records and, if any barcode results, starts an
            // order session under the joined name.
            LogVerbose(VerboseCategory.OrderRequest,
                "Message type: QUERY (Q records detected)");

            // Every Q record contributes, so several Q records in one message add to the same
            // queue.
            foreach (string record in records)
            {
                if (GetRecordType(record) == "Q")
                {
                    string queryBarcodes = GetQuerySampleNumber(record);

                    // Compact query support: backslash-separated barcodes
                    if (SupportCompactQuery && queryBarcodes.Contains('\\'))
                    {
                        // For example, "A1\ B2\\C3" gives A1, B2 and C3. Each piece is trimmed,
                        // and the empty piece between the two backslashes is dropped.
                        LogVerbose(VerboseCategory.OrderRequest,
                            $"Compressed format detected: {queryBarcodes}");

                        string[] barcodes = queryBarcodes.Split('\\');
                        foreach (string barcode in barcodes)
                        {
                            string trimmedBarcode = barcode.Trim();
                            if (!string.IsNullOrWhiteSpace(trimmedBarcode))
                            {
                                PendingBarcodes.Enqueue(trimmedBarcode);
                                LogVerbose(VerboseCategory.OrderRequest,
                                    $"Barcode queued: {trimmedBarcode}");
                            }
                        }
                    }
                    else
                    {
                        // Without compact mode, or when the field has no backslash, the whole
                        // field is one barcode, backslashes included. A blank field is skipped.
                        if (!string.IsNullOrWhiteSpace(queryBarcodes))
                        {
                            PendingBarcodes.Enqueue(queryBarcodes);
                            LogVerbose(VerboseCategory.OrderRequest,
                                $"Barcode queued: {queryBarcodes}");
                        }
                    }
                }
            }

            // BarCode becomes the queued barcodes joined by underscores, such as A1_B2_C3, and
            // names the session. If every Q field was blank, no session starts and RequestType
            // keeps its earlier value.
            if (PendingBarcodes.Count > 0)
            {
                BarCode = string.Join("_", PendingBarcodes.ToArray());
                // This value makes GettingMessageTransfer run the order workflow after analysis.
                RequestType = RequestType.Order;

                LogVerbose(VerboseCategory.OrderRequest,
                    $"Combined barcode created: {BarCode} ({PendingBarcodes.Count} individual barcodes)");

                // Start session (Q = Order request = Client-initiated)
                StartSession(BarCode, DatabaseLayer.Models.SessionType.Order);

                // Log to session-specific logs
                LogDeviceMessage($"ORDER request received for multi-barcode query: {BarCode} (SessionId: {SessionId})", LogDirection.In, Participant.Device);
                LogSystem($"Session started: ORDER query for {PendingBarcodes.Count} barcodes ({BarCode})", LogLevel.INFO);
                LogOrderRequest(BarCode);
            }
        }

        /// <summary>
        /// Processes Result (O, R) messages.
        /// Multi-barcode support with test-to-barcode mapping.
        /// </summary>
        private void ProcessResultMessage(string[] records)
        {
            // Makes two passes over the records: the first names the session from the O records,
            // the second collects results per barcode.
            LogVerbose(VerboseCategory.ResultProcessing, "Message type: RESULT (O records detected)");

            // Extract barcodes from position 2 of O records
            foreach (string record in records)
            {
                // In the first pass, each non-blank O sample number is queued only to build
                // BarCode. The results themselves are gathered in the second pass.
                if (GetRecordType(record) == "O")
                {
                    string resultBarcode = GetOrderSampleNumber(record);
                    if (!string.IsNullOrWhiteSpace(resultBarcode))
                    {
                        // Duplicates are kept, so two O records for A1 give the session name
                        // A1_A1.
                        PendingBarcodes.Enqueue(resultBarcode);
                        LogVerbose(VerboseCategory.ResultProcessing,
                            $"Barcode queued for result processing: {resultBarcode}");
                    }
                }
            }

            if (PendingBarcodes.Count > 0)
            {
                // RequestType.Result sends GettingMessageTransfer into the result-saving branch
                // once this method returns.
                BarCode = string.Join("_", PendingBarcodes.ToArray());
                RequestType = RequestType.Result;

                LogVerbose(VerboseCategory.ResultProcessing,
                    $"Combined barcode created: {BarCode} ({PendingBarcodes.Count} individual samples)");

                // Start session (R = Result sending = Device-initiated)
                StartSession(BarCode, DatabaseLayer.Models.SessionType.Result);

                // Log to session-specific logs
                LogDeviceMessage($"RESULT process started for multi-sample message: {BarCode} (SessionId: {SessionId})", LogDirection.In, Participant.Device);
                LogSystem($"Session started: RESULT processing for {PendingBarcodes.Count} samples ({BarCode})", LogLevel.INFO);
                LogResultsReceived(BarCode);
            }

            // Parse results with barcode mapping
            var resultsByBarcode = new Dictionary<string, List<LisResult>>();
            // State carried from record to record. An O record sets the barcode for the R records
            // that follow, and the last R record sets the test code and failure flag used by the C
            // records that follow.
            string currentOrderBarcode = "";
            string lastTestCode = "";
            bool lastTestFailed = false;

            foreach (string record in records)
            {
                string recordType = GetRecordType(record);
                LogVerbose(VerboseCategory.DataParsing, $"Processing record type: {recordType}");

                if (recordType == "O")
                {
                    // An O record switches the target barcode. A barcode seen again reuses its
                    // existing list, so its results merge.
                    currentOrderBarcode = GetOrderSampleNumber(record);
                    LogVerbose(VerboseCategory.ResultProcessing,
                        $"Processing results for sample: {currentOrderBarcode}");

                    // Initialize results list for this barcode
                    if (!resultsByBarcode.ContainsKey(currentOrderBarcode))
                        resultsByBarcode[currentOrderBarcode] = new List<LisResult>();
                }
                else if (recordType == "R")
                {
                    // Result Record
                    LogVerbose(VerboseCategory.ResultProcessing,
                        "Result Record (R) detected - extracting test result");
                    try
                    {
                        // Check if this result is marked as failed BEFORE parsing
                        string[] fields = record.Split('|');
                        // Field 9 is checked before GetResult parses the record. Only a trimmed
                        // value of exactly X marks a failure, and a record with fewer than ten
                        // fields counts as not failed.
                        string resultStatus = fields.Length > 9 ? fields[9].Trim() : "";
                        lastTestFailed = resultStatus == "X";

                        var result = GetResult(record);
                        // Kept for the comment records that follow, with a null device code stored
                        // as an empty string.
                        lastTestCode = result.DeviceTestCode ?? "";

                        LogVerbose(VerboseCategory.ResultProcessing,
                            $"Extracted result: DeviceCode={result.DeviceTestCode}, Value={result.ResultValue}, Status={resultStatus}, Failed={lastTestFailed}");

                        // Handle results with failure indicator FIRST
                        if (lastTestFailed)
                        {
                            // A failed result is logged and warned about but never added, whatever
                            // value it carries.
                            LogDeviceMessage($"⚠ Result FAILED for test {lastTestCode} (Status=X)",
                                LogDirection.In, Participant.Device);
                            LogMonitorWarning($"Failed result: {lastTestCode} for {currentOrderBarcode}");
                        }
                        // Normal result handling
                        else if (!string.IsNullOrEmpty(result.ResultValue) && result.CanSave)
                        {
                            // A result is kept only when it has a value and GetResult marked it
                            // savable. The LIS test and subtest codes go into the result, not the
                            // device codes.
                            LisResult lisResult = new LisResult
                            {
                                SampleNumber = currentOrderBarcode,
                                TestCode = result.LisTestCode,
                                SubTestCode = result.LisSubTestCode,
                                Result = result.ResultValue,
                            };
                            // Relies on an earlier O record having created the list for
                            // currentOrderBarcode.
                            resultsByBarcode[currentOrderBarcode].Add(lisResult);

                            LogVerbose(VerboseCategory.ResultProcessing,
                                $"Result added to barcode {currentOrderBarcode} (Total for this barcode: {resultsByBarcode[currentOrderBarcode].Count})");
                            LogTestResult(result.DeviceTestCode ?? "", result.TestName, result.ResultValue, "", result.DeviceSubTestCode);
                        }
                        else
                        {
                            // Test not mapped or other ignore reasons
                            string reason = string.IsNullOrEmpty(result.ResultValue) ? "empty value" : "not mapped";
                            // An empty value is reported as "empty value". Any non-empty value
                            // that cannot be saved is reported as "not mapped".
                            LogVerbose(VerboseCategory.ResultProcessing,
                                $"Result ignored: {reason}");
                            LogTestIgnored(result.DeviceTestCode ?? "", result.TestName, reason, result.DeviceSubTestCode, result.ResultValue ?? "");
                        }
                    }
                    catch (Exception ex)
                    {
                        // A record that throws is logged and skipped, and the loop continues with
                        // the next record.
                        LogSystem($"Error processing result for sample {currentOrderBarcode}: {ex.Message}", "ERROR");
                        LogMonitorError($"Result processing error: {ex.Message}");
                    }
                }
                else if (recordType == "C")
                {
                    // Comment Record (C) - May include compact comment format
                    try
                    {
                        // Field 3 holds the comment text, as in C|1|I|Line one\Line two. With
                        // compact comments on, Line one and Line two are logged separately;
                        // otherwise they form one line with the backslash kept.
                        string[] fields = record.Split('|');
                        string comment = (fields.Length > 3) ? fields[3].Trim() : "";

                        // Support compact comment format (backslash-separated)
                        string[] commentLines = (SupportCompactComments && comment.Contains('\\'))
                            ? comment.Split('\\')
                            : new[] { comment };

                        foreach (string line in commentLines)
                        {
                            string trimmedLine = line.Trim();
                            if (!string.IsNullOrWhiteSpace(trimmedLine))
                            {
                                // Check if this comment is associated with a failed result
                                if (lastTestFailed)
                                {
                                    // A comment that follows a failed R record is raised as an
                                    // error naming that test. Comments that come before any R
                                    // record name an empty test code.
                                    LogDeviceMessage($"ERROR: Test {lastTestCode} failed - {trimmedLine}",
                                        LogDirection.In, Participant.Device);
                                    LogMonitorError($"Test failed: {lastTestCode} - {trimmedLine}");
                                }
                                else
                                {
                                    LogDeviceMessage($"INFO: Comment for {lastTestCode} - {trimmedLine}",
                                        LogDirection.In, Participant.Device);
                                }

                                LogVerbose(VerboseCategory.ResultProcessing,
                                    $"Comment: {trimmedLine} (Test: {lastTestCode}, Failed: {lastTestFailed})");
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        LogSystem($"Error processing comment for sample {currentOrderBarcode}: {ex.Message}", "ERROR");
                    }
                }
                else if (recordType == "H")
                {
                    // H, P and L records carry nothing this parser keeps. Record types not listed
                    // here are passed over without a log line.
                    LogVerbose(VerboseCategory.DataParsing, "Header Record (H) detected");
                }
                else if (recordType == "P")
                {
                    LogVerbose(VerboseCategory.DataParsing, "Patient Record (P) detected");
                }
                else if (recordType == "L")
                {
                    LogVerbose(VerboseCategory.DataParsing, "Message Terminator Record (L) detected");
                }
            }

            // Flatten results for main Results property
            int totalResults = 0;
            // Results is replaced rather than appended to. It is filled barcode by barcode, in the
            // dictionary's enumeration order.
            Results = new List<LisResult>();
            foreach (var kvp in resultsByBarcode)
            {
                string barcode = kvp.Key;
                List<LisResult> barcodeResults = kvp.Value;
                Results.AddRange(barcodeResults);
                totalResults += barcodeResults.Count;

                LogVerbose(VerboseCategory.ResultProcessing,
                    $"Collected {barcodeResults.Count} results for barcode {barcode}");
            }

            // Store the result count per barcode
            BarcodeTestsMap.Clear();
            foreach (var kvp in resultsByBarcode)
            {
                // Overwrites whatever order building left in the map. Two results for A1 store
                // ["2_results"], and a barcode whose results were all ignored still gets
                // "0_results".
                BarcodeTestsMap[kvp.Key] = new List<string> { $"{kvp.Value.Count}_results" };
            }

            LogVerbose(VerboseCategory.DataParsing,
                $"Result message processing complete: {totalResults} results collected from {resultsByBarcode.Count} barcodes");
        }

        /// <summary>
        /// Main message analysis dispatcher.
        /// Supports both Query (Q) and Result (O, R) messages.
        /// </summary>
        protected override void AnalyzeMessage()
        {
            // Runs once per complete message. It decides between query and result handling and
            // leaves BarCode, RequestType and the barcode state for GettingMessageTransfer.
            LogVerbose(VerboseCategory.DataParsing, "Analyzing ASTM message");

            // Split message into records (use static readonly to avoid repeated allocation)
            string[] records = FullMessage.Split(separator, StringSplitOptions.RemoveEmptyEntries);

            LogVerbose(VerboseCategory.DataParsing, $"Message split into {records.Length} record(s)");

            // Cleared before routing so that barcodes from an earlier message never carry into
            // this one.
            PendingBarcodes.Clear();

            bool HasQueryRecords = false;
            bool HasResultRecords = false;

            // Check for query or result records
            foreach (string record in records)
            {
                // The first pass only detects record types; the chosen processor walks the records
                // again.
                string recordType = GetRecordType(record);

                if (recordType == "Q")
                {
                    HasQueryRecords = true;
                }

                if (recordType == "O")
                {
                    HasResultRecords = true;
                }
            }

            // Route to appropriate processor
            if (HasQueryRecords)
            {
                // Q takes precedence when a message has both Q and O records. A message with
                // neither calls no processor and leaves RequestType as it was.
                ProcessQueryMessage(records);
            }
            else if (HasResultRecords)
            {
                ProcessResultMessage(records);
            }

            LogVerbose(VerboseCategory.DataParsing,
                $"Message analysis complete: RequestType={RequestType}");
        }

        #endregion

        #region Protocol Implementation

        /// <summary>
        /// Handles incoming message transfer.
        /// Supports batch mode for Liaison XL (multi-frame transmissions).
        /// </summary>
        protected override void GettingMessageTransfer(string message)
        {
            // Handles device input received during an active session. EOT completes the message,
            // ENQ is refused, and anything else is gathered as frame text.
            LogVerbose(VerboseCategory.DataReceived, "GettingMessageTransfer called");

            if (message == enq)
            {
                // An ENQ here means the device is trying to open a new session while one is
                // running. It gets a NAK, and the current session carries on.
                LogVerbose(VerboseCategory.ProtocolState, "ENQ received while session active - rejecting with NAK");
                SendMessage(new EvaluatorMessageEventArgs(nack, ""));
                // The monitor warning appears only when the count moves from zero to one. Later
                // rejections only raise the count.
                _sessionRejectionCount++;
                if (_sessionRejectionCount == 1)
                {
                    LogMonitorWarning("Incoming request rejected - session in progress (subsequent rejections suppressed)");
                }

                return;
            }

            // The bytes are needed to test the final byte, because a data chunk can arrive with
            // EOT attached at its end.
            byte[] messageBytes = Encoding.ASCII.GetBytes(message);

            // Reached for a bare EOT and for text whose final byte is EOT. Either one ends
            // reception of the message.
            if (message == eot || messageBytes[messageBytes.Length - 1] == eotDec)
            {
                LogVerboseDataReceived("EOT received from device", 1);
                LogVerboseState(ProcessPhase.ToString(), ProcessPhase.Termination.ToString(),
                    "EOT received");

                // A bare EOT gets no reply. A chunk that carries EOT is ACKed before it is
                // processed.
                if (message != eot)
                    SendAck();

                // The chunk's content is passed on without its trailing EOT, so "<frame><EOT>"
                // hands "<frame>" to PrepareMessage.
                if (messageBytes.Length > 1 && messageBytes[messageBytes.Length - 1] == eotDec)
                {
                    // Ignore the EOT character at the end of the message
                    PrepareMessage(message.Substring(0, message.Length - 1));
                }

                // Nothing is analyzed when Error is set or no text was gathered. The session
                // simply goes idle.
                if (Error || FullMessage == "")
                {
                    LogVerbose(VerboseCategory.ErrorRecovery, "Error detected or empty message - ending session");
                    LogMonitorWarning("Session ended by device");
                    SetToIdleMode();
                    return;
                }

                // A message that fails the structure check gets a NAK and is dropped before any
                // barcode is queued or any LIS call is made.
                if (!StructureValidator.TryFinalize(out string structureError))
                {
                    LogMonitorError($"Message rejected - invalid structure: {structureError}");
                    LogSystem($"Session rejected ({structureError}) sample {BarCode}: {FullMessage}", "ERROR");
                    LogDeviceMessage($"REJECTED (structure: {structureError}): {FullMessage}", LogDirection.In, Participant.Device);
                    SendNAck();
                    SetToIdleMode();
                    return;
                }

                LogVerbose(VerboseCategory.DataParsing, $"Analyzing complete message ({FullMessage.Length} bytes)");
                // Sets BarCode, PendingBarcodes, RequestType and, for results, Results. The
                // branches below read these values.
                AnalyzeMessage();
                LogDeviceMessage(FullMessage, LogDirection.In, Participant.Device);

                // Handle RESULT workflow (multi-barcode support)
                if (RequestType == RequestType.Result)
                {
                    LogVerbose(VerboseCategory.ResultProcessing,
                        $"Starting RESULT workflow for {BarCode} ({Results.Count} results)");
                    LogVerbose(VerboseCategory.ResultProcessing,
                        $"Processing {Results.Count} results for sample {BarCode}");
                    LogMonitorInfo($"Processing {Results.Count} results for {BarcodeTestsMap.Count} samples");

                    // All barcodes' results go to the LIS in a single SaveLisResults call. Any
                    // exception from it is only logged, and LogSessionComplete and SetToIdleMode
                    // run either way.
                    if (Results.Count > 0)
                    {
                        try
                        {
                            // Save all results for all barcodes in one LIS call
                            LogLISSaving(Results.Count);
                            SaveLisResults(Results);
                            LogVerbose(VerboseCategory.SessionLifecycle, $"RESULT session completed successfully for {BarCode}");
                            LogSystem($"Session ended: RESULT completed successfully for sample {BarCode}", LogLevel.INFO);
                        }
                        catch (PelreTo.LisLayer.Exceptions.LISConnectionException lisEx)
                        {
                            LogVerbose(VerboseCategory.ErrorRecovery, $"LIS connection failed during result save: {lisEx.Message}");
                            LogLISError("results not saved");
                            // Results are lost, but analyzer is unblocked
                        }
                        catch (Exception ex)
                        {
                            LogVerbose(VerboseCategory.ErrorRecovery, $"Unexpected error during result save: {ex.Message}");
                            LogMonitorError($"Processing error: {ex.Message}");
                        }
                    }
                    else
                    {
                        LogVerbose(VerboseCategory.ResultProcessing, "No results to save - completing session");
                    }

                    LogSessionComplete();
                    SetToIdleMode();
                    return;
                }

                // Handle ORDER workflow (multi-barcode support)
                if (RequestType == RequestType.Order)
                {
                    // From here until SendEnq, every exit ends the session or hands it to the
                    // empty-order path. Only the final path arms Eval to send frames.
                    LogVerbose(VerboseCategory.OrderRequest,
                        $"Starting ORDER workflow for {BarCode} ({PendingBarcodes.Count} barcodes)");

                    try
                    {
                        // Check for order cancellation before attempting LIS retrieval
                        if (RequestInformationStatusCode == "A")
                        {
                            // Status code A is cleared here so the next session does not see it.
                            // No frames are sent and the session goes idle.
                            LogVerbose(VerboseCategory.OrderRequest,
                                "Order canceled by LIS (status code 'A')");
                            RequestInformationStatusCode = "";
                            GetMonitorTemplates().LogOrderCanceled("server");
                            SetToIdleMode();
                            return;
                        }

                        LogVerbose(VerboseCategory.OrderRequest,
                            $"Fetching LIS orders for {PendingBarcodes.Count} barcodes");
                        LogRequestingOrderFromLIS();
                        LogMonitorInfo($"Fetching orders for {PendingBarcodes.Count} barcodes from LIS");

                        // Fetch all orders from LIS
                        List<LisOrder> lisOrders = new List<LisOrder>();
                        List<string> processedBarcodes = new List<string>();
                        int fetchCounter = 1;

                        // PendingBarcodes is only enumerated here, not dequeued, so its Count
                        // stays the total used in the progress messages.
                        foreach (string pendingBarcode in PendingBarcodes)
                        {
                            try
                            {
                                LogVerbose(VerboseCategory.OrderRequest,
                                    $"Fetching order from LIS for barcode: {pendingBarcode} ({fetchCounter}/{PendingBarcodes.Count})");
                                LogMonitorInfo($"Fetching order {fetchCounter}/{PendingBarcodes.Count}: {pendingBarcode}");

                                // Each barcode has its own try block, so one failed lookup skips
                                // only that barcode.
                                LisOrder order = GetLisOrder(pendingBarcode, false);

                                LogVerbose(VerboseCategory.OrderParsing,
                                    $"Order received: {order.Tests.Count} tests found for {pendingBarcode}");
                                LogOrderDetails(order);

                                lisOrders.Add(order);
                                processedBarcodes.Add(pendingBarcode);
                                LogVerbose(VerboseCategory.OrderRequest,
                                    $"Successfully retrieved order for {pendingBarcode}");
                            }
                            catch (PelreTo.LisLayer.Exceptions.LISConnectionException lisEx)
                            {
                                LogVerbose(VerboseCategory.ErrorRecovery,
                                    $"LIS connection failed for {pendingBarcode}: {lisEx.Message}");
                                LogDeviceMessage($"ERROR: LIS connection failed during order retrieval",
                                    LogDirection.Out, Participant.LIS);
                                LogSystem($"Can't connect to LIS for barcode {pendingBarcode}: {lisEx.Message}", "ERROR");
                                LogMonitorWarning($"Skipping {pendingBarcode} - LIS connection failed");
                            }
                            catch (Exception ex)
                            {
                                LogVerbose(VerboseCategory.ErrorRecovery,
                                    $"Order retrieval failed for {pendingBarcode}: {ex.Message}");
                                LogDeviceMessage($"ERROR: Order retrieval failed - unexpected error occurred",
                                    LogDirection.Out, Participant.LIS);
                                LogSystem($"Unknown error retrieving order for {pendingBarcode}: {ex.Message}", "ERROR");
                                LogMonitorWarning($"Skipping {pendingBarcode} - retrieval error");
                            }
                            fetchCounter++;
                        }

                        // When every lookup failed, the empty-order path runs instead of building
                        // any frames.
                        if (lisOrders.Count == 0)
                        {
                            LogVerbose(VerboseCategory.OrderRequest, "No successful orders retrieved - sending empty order");
                            LogMonitorWarning("No orders available - all barcodes failed LIS lookup");
                            SendEmptyOrder();
                            return;
                        }

                        LogVerbose(VerboseCategory.OrderParsing,
                            $"Successfully fetched {lisOrders.Count}/{PendingBarcodes.Count} orders from LIS");
                        LogPreparingOrderMessage();
                        LogMonitorInfo($"Preparing combined order message for {lisOrders.Count} samples");

                        // Process all orders (using batch mode)
                        LogVerbose(VerboseCategory.OrderParsing,
                            $"Building combined order message for {lisOrders.Count} orders");
                        // Builds the frames and refills BarcodeTestsMap from the fetched orders.
                        // The queue is stored in OrderMessage for Eval to send.
                        OrderMessage = PrepareMultipleOrdersMessage(lisOrders);

                        if (OrderMessage.Count == 0)
                        {
                            LogVerbose(VerboseCategory.OrderParsing,
                                "Order message preparation returned 0 frames - sending empty order");
                            LogMonitorWarning("No order available");
                            SendEmptyOrder(lisOrders[0]);
                            return;
                        }

                        LogVerbose(VerboseCategory.OrderParsing,
                            $"Order message prepared: {OrderMessage.Count} frames ready to send");

                        // Start sending sequence
                        LogVerboseState(ProcessType.ToString(), ProcessType.SendingOrder.ToString(),
                            "Order prepared, switching to SendingOrder mode");
                        // These two assignments route later device replies into the SendingOrder
                        // branch of Eval. The phase starts at Establishment so that a NAK to the
                        // ENQ repeats the ENQ.
                        ProcessType = ProcessType.SendingOrder;
                        LogVerboseState(ProcessPhase.ToString(), ProcessPhase.Establishment.ToString(),
                            "Preparing to send order");
                        ProcessPhase = ProcessPhase.Establishment;
                        LogVerbose(VerboseCategory.ProtocolState, "Sending ENQ to initiate order transmission");
                        LogMonitorInfo("Sending order to device");

                        // The first frame goes out only after the device ACKs this ENQ.
                        SendEnq();
                        return;
                    }
                    catch (Exception ex)
                    {
                        // Any exception outside the per-barcode lookups ends the session here, and
                        // nothing further is sent from this method.
                        LogVerbose(VerboseCategory.ErrorRecovery,
                            $"Fatal error during order preparation: {ex.Message}");
                        LogDeviceMessage($"ERROR: Order processing failed - unexpected error occurred",
                            LogDirection.Out, Participant.LIS);
                        LogSystem($"Unknown processing error during order preparation: {ex.Message}", "ERROR");
                        LogMonitorError($"Processing error: {ex.Message}");
                        SetToIdleMode();
                        return;
                    }
                }

                // Neither a query nor a result was found, so the session ends here.
                SetToIdleMode();
                return;
            }

            // A chunk without EOT is a data frame. The timer is reset and the text is passed to
            // PrepareMessage to be added to the message.
            LogVerbose(VerboseCategory.TimerEvent, "Resetting timer for frame reception");
            Timer.Reset();
            PrepareMessage(message);
        }

        /// <summary>
        /// Evaluates received message for sending order in batch mode.
        /// Transmits all frames, then marks all barcodes as processed.
        /// </summary>
        protected override void Eval(string message)
        {
            LogVerbose(VerboseCategory.DataReceived, "Eval called");

            // While an order is being sent, every device reply is handled in this branch and the
            // base Eval never sees it.
            if (ProcessType == ProcessType.SendingOrder)
            {
                LogVerbose(VerboseCategory.ProtocolState, "Processing message in SendingOrder mode");

                if (message == ack)
                {
                    LogVerbose(VerboseCategory.DataReceived, "ACK received from device");
                    LogDeviceMessage("<ACK>", LogDirection.In, Participant.Device);
                    LogVerbose(VerboseCategory.TimerEvent, "Resetting timer after ACK");
                    Timer.Reset();

                    // Send next frame if any remain
                    if (OrderMessage.Count > 0)
                    {
                        LogVerbose(VerboseCategory.DataSending,
                            $"Sending next frame ({OrderMessage.Count} frames remaining)");
                        // The first ACK answers the ENQ. Setting the phase to Transfer makes later
                        // NAKs resend CurrentFrame instead of the ENQ.
                        ProcessPhase = ProcessPhase.Transfer;
                        // CurrentFrame keeps the frame just sent so that a NAK can resend it
                        // unchanged.
                        CurrentFrame = OrderMessage.Dequeue();
                        SendMessage(new EvaluatorMessageEventArgs(CurrentFrame, ""));
                    }
                    else
                    {
                        // All frames sent successfully - now mark barcodes as processed
                        LogVerbose(VerboseCategory.DataSending,
                            "All order frames sent successfully");
                        // An ACK that arrives with the queue empty acknowledges the last frame.
                        // Barcodes are marked only at this point, so a transmission that was
                        // abandoned marks nothing.
                        LogDeviceAcknowledged();
                        LogOrderTransmissionComplete();
                        LogMonitorInfo($"Order transmitted successfully, marking {BarcodeTestsMap.Count} samples in LIS");
                        LogVerbose(VerboseCategory.OrderRequest,
                            $"Marking {BarcodeTestsMap.Count} barcodes as processed in LIS");

                        int markedCount = 0;
                        int failedCount = 0;

                        // Each barcode is marked with the test codes stored while the message was
                        // built. Failures are counted, and the loop continues with the next
                        // barcode.
                        foreach (var kvp in BarcodeTestsMap)
                        {
                            string barcode = kvp.Key;
                            List<string> testCodes = kvp.Value;

                            try
                            {
                                LogVerbose(VerboseCategory.OrderRequest,
                                    $"Marking barcode {barcode} as processed ({testCodes.Count} tests)");
                                LogDeviceMessage($"Marking {testCodes.Count} test(s) as processed for {barcode}", LogDirection.Out, Participant.LIS);

                                SetLisOrderProcessed(barcode, testCodes);

                                LogDeviceMessage($"✓ Order marked as processed ({testCodes.Count} tests)", LogDirection.Out, Participant.LIS);
                                LogVerbose(VerboseCategory.OrderRequest, $"Successfully marked {barcode} as processed");
                                markedCount++;
                            }
                            catch (PelreTo.LisLayer.Exceptions.LISConnectionException lisEx)
                            {
                                LogVerbose(VerboseCategory.ErrorRecovery,
                                    $"LIS connection failed marking {barcode}: {lisEx.Message}");
                                failedCount++;
                                // Order was transmitted but not marked - note this as a partial success
                            }
                            catch (Exception ex)
                            {
                                LogVerbose(VerboseCategory.ErrorRecovery,
                                    $"Unexpected error marking {barcode}: {ex.Message}");
                                failedCount++;
                                // Order was transmitted but not marked - note this as a partial success
                            }
                        }

                        // The order counts as sent either way. Failed marks only change the
                        // summary and the kind of monitor message.
                        if (failedCount > 0)
                        {
                            LogVerbose(VerboseCategory.OrderRequest,
                                $"LIS marking completed: {markedCount} success, {failedCount} failed");
                            LogMonitorWarning($"Orders sent: {markedCount} marked, {failedCount} failed to mark");
                        }
                        else
                        {
                            LogVerbose(VerboseCategory.OrderRequest,
                                $"All {markedCount} barcodes marked successfully in LIS");
                            LogMonitorSuccess($"All {markedCount} samples marked as processed in LIS");
                        }

                        LogSessionComplete();
                        LogVerbose(VerboseCategory.SessionLifecycle,
                            $"ORDER session completed: {BarcodeTestsMap.Count} orders sent ({markedCount} marked, {failedCount} failed)");
                        LogSystem($"Session ended: {BarcodeTestsMap.Count} orders sent ({markedCount} marked, {failedCount} failed)", LogLevel.INFO);
                        LogVerbose(VerboseCategory.ProtocolState, "Sending EOT to device");
                        // SetToIdleMode, which also empties PendingBarcodes, runs before the EOT
                        // goes out to the device.
                        SetToIdleMode();
                        SendEot();
                    }
                    return;
                }

                if (message == nack)
                {
                    LogVerbose(VerboseCategory.DataReceived, "NAK received from device");
                    LogDeviceMessage("<NAK>", LogDirection.In, Participant.Device);

                    // A NAK resends the current frame, or the ENQ while no frame has been sent
                    // yet. After three resends the transmission is
                    // abandoned and the session goes idle without marking any barcode.
                    if (Retry < 3)
                    {
                        LogVerbose(VerboseCategory.ErrorRecovery,
                            $"Retrying frame transmission (attempt {Retry + 1}/3)");
                        LogDeviceMessage($"Retry sending order (attempt {Retry + 1}/3)", LogDirection.Out, Participant.Device);
                        LogRetry(Retry + 1, 3, "Device sent NAK");
                        if (ProcessPhase == ProcessPhase.Establishment)
                            SendEnq();
                        else
                            SendMessage(new EvaluatorMessageEventArgs(CurrentFrame, ""));
                        // Retry rises after each resend. Starting from 0, resends go out at 0, 1
                        // and 2, and the fourth NAK ends the session.
                        Retry++;
                    }
                    else
                    {
                        LogVerbose(VerboseCategory.ErrorRecovery,
                            "Max retry attempts reached - transmission failed");
                        LogMonitorError("❌ Max retry attempts reached (3/3) - Order transmission FAILED");
                        LogDeviceMessage("ERROR: Max retry attempts reached (3/3) - Order transmission failed", LogDirection.Out, Participant.Device);
                        SetToIdleMode();
                    }
                    return;
                }

                // An EOT from the device ends the session with nothing marked. Any other reply in
                // this mode is ignored.
                if (message == eot)
                {
                    LogVerbose(VerboseCategory.DataReceived, "EOT received during SendingOrder - device aborted");
                    LogVerbose(VerboseCategory.SessionLifecycle, "Session ended by device during order sending");
                    SetToIdleMode();
                }

                return;
            }

            // Delegate to base implementation for other modes
            LogVerbose(VerboseCategory.ProtocolState, "Delegating to base Eval implementation");
            // Every mode other than SendingOrder follows the base ASTM handling.
            base.Eval(message);
        }

        #endregion

        #region Override SetToIdleMode

        /// <summary>
        /// Empties PendingBarcodes before the base reset so the next session starts without this
        /// session's barcodes. BarcodeTestsMap is left as it is until the next message build or
        /// result parse rewrites it.
        /// </summary>
        protected override void SetToIdleMode()
        {
            LogVerbose(VerboseCategory.SessionLifecycle,
                $"Liaison XL - Setting to Idle mode (clearing {PendingBarcodes.Count} pending barcodes)");
            PendingBarcodes.Clear();
            LogVerbose(VerboseCategory.SessionLifecycle, "Pending barcodes queue cleared");
            base.SetToIdleMode();
            LogVerbose(VerboseCategory.SessionLifecycle, "Liaison XL now in Idle mode");
        }

        #endregion

        #endregion
    }
}
